// Stand-in for the host's job classes (Rendario.Applications.Perseus.Project): the processing jobs,
// the holder fiducial acquisition job with its fiducials, and the fiducial matching of HolderUtils.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Maps.Common.PerseusBase;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Host;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Imaging;
using Rendario.Imaging.IO;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>The common base of the host's jobs: new jobs are idle, scheduled and startable.</summary>
    public abstract class Job : IJob
    {
        private JobState jobState = JobState.Idle;
        private bool isScheduled = true;
        private bool canBeStarted = true;

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler DataSpaceNeededChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public Guid? PluginGuid { get; set; }
        public string DisplayName { get; set; }
        public virtual bool UsesMicroscope => false;
        public double Progress { get; set; }

        /// <summary>The time one tile of the job's layer takes, for the time estimate.</summary>
        public TimeSpan TimePerTile { get; set; } = TimeSpan.FromSeconds(1);

        public JobState JobState
        {
            get => jobState;
            set => Set(ref jobState, value, nameof(JobState));
        }

        public bool IsScheduled
        {
            get => isScheduled;
            set => Set(ref isScheduled, value, nameof(IsScheduled));
        }

        public bool CanBeStarted
        {
            get => canBeStarted;
            set => Set(ref canBeStarted, value, nameof(CanBeStarted));
        }

        /// <summary>The tile layer the job works on, if any.</summary>
        protected virtual TileLayer Layer => null;

        /// <summary>The steps of the job, each taking the time per tile: the layer's tiles, or one without a layer.</summary>
        protected virtual int Steps => Layer == null ? 1 : Layer.Rows * Layer.Columns;

        /// <summary>The bytes a tile counts while none of the layer's tiles is acquired.</summary>
        protected virtual long UnmeasuredTileBytes => 0;

        public void OnDataSpaceNeededChanged() => DataSpaceNeededChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Total: all tiles of the layer; Acquired: the acquired ones; each tile counted with the bytes of the first acquired tile's files.</summary>
        public Task<DataSize> EstimateDataSpaceNeededAsync(CancellationToken cancellationToken) => Task.Run(() =>
        {
            var layer = Layer;
            if (layer == null)
            {
                return new DataSize();
            }
            var tiles = layer.Tiles.Cast<TileData>().ToList();
            var measured = tiles.FirstOrDefault(tile => tile.Acquired);
            long tileBytes = measured == null ? UnmeasuredTileBytes : TileBytes(layer, measured);
            return new DataSize { Total = tiles.Count * tileBytes, Acquired = tiles.Count(tile => tile.Acquired) * tileBytes };
        }, cancellationToken);

        /// <summary>Stores the steps still to do times the time per tile with the host's estimation service.</summary>
        public Task EstimateTimeNeededAsync() => Task.Run(() =>
        {
            int tilesToGo = (int)Math.Ceiling(Steps * (1 - Progress));
            MapsServices.GetService<JobTimeEstimationService>()?.SetJobTimeEstimation(Guid, TimeSpan.FromTicks(TimePerTile.Ticks * tilesToGo));
        });

        private static long TileBytes(TileLayer layer, TileData tile)
        {
            string projectLocation = MapsServices.GetService<IProjectService>().CurrentProject.FileSystemLocation;
            long bytes = 0;
            for (int channel = 0; channel < layer.ChannelDefinitions.Count; channel++)
            {
                for (int plane = 0; plane < layer.Planes; plane++)
                {
                    for (int time = 0; time < layer.TimeFrames; time++)
                    {
                        string name = tile.GetImageFilename(channel, plane, time);
                        var file = name == null ? null : new FileInfo(layer.GetFullTileName(projectLocation, name));
                        bytes += file != null && file.Exists ? file.Length : 0;
                    }
                }
            }
            return bytes;
        }

        private void Set<T>(ref T field, T value, string propertyName)
        {
            if (!EqualityComparer<T>.Default.Equals(field, value))
            {
                field = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class StitchJob : Job
    {
        public TileLayer TileLayer { get; set; }
        public string ErrorMessage { get; set; }
        public bool BlendTiles { get; set; }
        public bool NormalizeBrightness { get; set; }
        public int PlaneIndex { get; set; }
        public int TimeFrame { get; set; }
        public bool CropImage { get; set; }
        public string ProjectLocation { get; set; }
        public string TargetFilename { get; set; }
        public string ImageFormat { get; set; } = "tif";
        public Guid TargetImagePyramidGuid { get; set; }
        public System.Drawing.Rectangle? TileLayerSelection { get; set; }
        public int TargetImagePixelWidth { get; set; }
        public bool ImportPyramidToProject { get; set; }
        public bool Flattened { get; set; }
        public bool WaitForRegistration { get; set; }
        public bool EnableScaleBar { get; set; }
        public System.Drawing.Size? CustomSize { get; set; }
        public bool UseCalculatedPositions { get; set; }

        protected override TileLayer Layer => TileLayer;

        public void OnCompleted() { }
    }

    public class RegistrationJob : Job
    {
        public TileLayer TileLayer { get; set; }
        public int RegistrationChannelIndex { get; set; }
        public string RegistrationStitchingProfile { get; set; }

        protected override TileLayer Layer => TileLayer;
    }

    public class MipJob : Job
    {
        public TileLayer SourceTileLayer { get; set; }
        public TileLayer MipTileLayer { get; set; }
        public bool InverseProjection { get; set; }
        public ProjectionTechnique Technique { get; set; }
        public IList<int> PlaneList { get; set; }
        public string MipLayerName { get; set; }

        protected override TileLayer Layer => SourceTileLayer;
    }

    public class MipJobPyramid : Job
    {
        public ImagePyramidLayer SourceLayer { get; set; }
        public ImagePyramidLayer MipLayer { get; set; }
        public bool InverseProjection { get; set; }
        public ProjectionTechnique Technique { get; set; }
        public IList<int> PlaneList { get; set; }
        public string MipLayerName { get; set; }
    }

    public class DeepFocusJob : Job
    {
        public TileLayer TileLayer { get; set; }

        protected override TileLayer Layer => TileLayer;
    }

    public class GridDetectionJob : Job
    {
        public TileLayer TileLayer { get; set; }
        public int DetectionChannelIndex { get; set; }

        protected override TileLayer Layer => TileLayer;
    }

    public enum AdjustResponse { Continue, Retry, Skip, Stop }

    public class HolderFiducialAcquireJob : Job
    {
        public override bool UsesMicroscope => true;
        public HolderLayer Holder { get; set; }
        public Guid HolderAcquisitionPluginGuid { get; set; }
        public IList<FiducialRequest> FiducialRequests { get; set; } = new List<FiducialRequest>();
        public Action<FiducialRequest> AcitveFiducialRequestChanged { get; set; }
        public bool NoParameterSetting { get; set; }
        public bool NoStagePositioning { get; set; }
        public Func<FiducialInfo, string, AdjustResponse> PromptForUser { get; set; }
        public Func<FiducialInfo, string, AdjustResponse> PromptForAdjust { get; set; }

        protected override int Steps => FiducialRequests.Count;
    }

    public class FiducialRequest
    {
        public FiducialRequest(FiducialInfo fiducial, bool reAcquire = false)
        {
            Fiducial = fiducial;
            ReAcquire = reAcquire;
        }

        public FiducialInfo Fiducial { get; }
        public bool ReAcquire { get; }
    }

    /// <summary>A fiducial of a holder: a reference image and where on the stage it is expected.</summary>
    public class FiducialInfo : IFiducialInfo
    {
        private readonly HolderLayer holder;
        private readonly string referenceImagePath;

        public FiducialInfo(HolderLayer holder, string name, string referenceImagePath, PointLength expectedLocation)
        {
            this.holder = holder;
            this.referenceImagePath = referenceImagePath;
            Name = name;
            ExpectedLocation = expectedLocation;
        }

        public string Name { get; }
        public PointLength ExpectedLocation { get; }
        public bool IsLocationExpected { get; set; }
        public bool PromptForUser { get; set; }
        public string DataDirectoryName => "Fiducial " + Name;
        public string DataTargetDirectoryName => "Target";

        public ImageLayer TargetImageLayer { get; private set; }

        /// <summary>Where the reference image lies in the target image, in pixels from the centre.</summary>
        public Point? TargetLocationOffset { get; private set; }

        public bool Located => TargetLocationOffset.HasValue;

        public RawImage GetReferenceImage()
        {
            if (!File.Exists(referenceImagePath))
            {
                return null;
            }
            using (var reader = new TiffFileReader(referenceImagePath))
            {
                return reader.Read();
            }
        }

        public string GetFiducialTargetFilename() => Path.Combine(holder.HolderDataDirectory, DataDirectoryName, DataTargetDirectoryName, Name + ".tif");

        /// <summary>A new target: the earlier match no longer applies.</summary>
        public void SetTarget(PointLength location, object acquisitionParameters, Quantity angle, ImageLayer imageLayer)
        {
            TargetImageLayer = imageLayer;
            TargetLocationOffset = null;
        }

        public void SetTargetLocationOffset(Point? offset) => TargetLocationOffset = offset;

        public Quantity GetRequiredAcquisitionStageAngle() => null;

        /// <summary>The expected location turned by the stage angle.</summary>
        public PointLength GetExpectedStageLocation(Quantity stageAngle)
        {
            double angle = stageAngle?.Value ?? 0, x = ExpectedLocation.X.RawValue, y = ExpectedLocation.Y.RawValue;
            return new PointLength(x * Math.Cos(angle) - y * Math.Sin(angle), x * Math.Sin(angle) + y * Math.Cos(angle), LinearUnit.Meters);
        }

        /// <summary>Ends the location attempt: an unmatched target image is let go.</summary>
        public void FinishLocation()
        {
            IsLocationExpected = false;
            if (!Located)
            {
                TargetImageLayer = null;
            }
        }

        public object GetDefinedAcquisitionParameters() => null;

        public object GetCalibratedAcquisitionParameters() => null;

        public bool GetPromptForUser() => PromptForUser;
    }

    public static class HolderUtils
    {
        /// <summary>The largest mean difference, as a share of the reference's range, that still counts as a match.</summary>
        private const double MatchTolerance = 0.05;

        /// <summary>
        /// Searches the fiducial's reference image in its target image at every position; returns the offset of the
        /// best match from the centred position, in pixels, or null when the reference is not in the target image.
        /// </summary>
        public static Point? FindFiducialLocation(FiducialInfo fiducial)
        {
            using (var reference = fiducial.GetReferenceImage())
            using (var reader = new TiffFileReader(fiducial.TargetImageLayer.FullPath))
            using (var target = reader.Read())
            {
                double range = reference.Data.Max() - reference.Data.Min();
                double best = double.MaxValue;
                int bestX = 0, bestY = 0;
                for (int y = 0; y + reference.Height <= target.Height; y++)
                {
                    for (int x = 0; x + reference.Width <= target.Width; x++)
                    {
                        double difference = MeanDifference(reference, target, x, y, best);
                        if (difference < best)
                        {
                            best = difference;
                            bestX = x;
                            bestY = y;
                        }
                    }
                }
                if (best > MatchTolerance * Math.Max(range, 1))
                {
                    return null;
                }
                return new Point(bestX - (target.Width - reference.Width) / 2, bestY - (target.Height - reference.Height) / 2);
            }
        }

        private static double MeanDifference(RawImage reference, RawImage target, int left, int top, double stopAbove)
        {
            long sum = 0, limit = (long)Math.Min(long.MaxValue / 2, stopAbove * reference.Data.Length);
            for (int y = 0; y < reference.Height && sum <= limit; y++)
            {
                for (int x = 0; x < reference.Width; x++)
                {
                    sum += Math.Abs(reference.Data[y * reference.Width + x] - target.Data[(top + y) * target.Width + left + x]);
                }
            }
            return (double)sum / reference.Data.Length;
        }
    }
}
