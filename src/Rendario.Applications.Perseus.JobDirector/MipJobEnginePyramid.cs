/*
 * Builds a minimum- or maximum-intensity projection of a multi-plane image pyramid layer and
 * stores it as a new single-plane layer. Start copies the source layer's metadata into a new layer
 * on the caller's thread, then queues CreateMipProcess on the thread pool. CreateMipProcess sizes
 * the tile grid, creates a MipCreator and runs CreateMip. CreateMip walks channels, time frames
 * and tiles, feeds each selected z plane's tile into the MipCreator, draws the result into the new
 * pyramid and builds a per-channel histogram, then adds and selects the layer. The State and
 * Progress setters copy their values onto the current job and raise events, and Stop sets a flag
 * that the tile loop checks before each plane.
 */
namespace Rendario.Applications.Perseus.JobDirector
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Threading;
    using System.Windows;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    using Rendario.Applications.Perseus.ImagePyramidManager;
    using Rendario.Applications.Perseus.Interfaces;
    using Rendario.Applications.Perseus.Project;

    using Maps.Common;
    using Maps.Common.ImageAnalysis;
    using Maps.Common.PerseusBase;
    using Maps.Common.Pyramid;
    using Maps.Common.Various;
    using Maps.Common.Utils;

    using Maps.Plugins.DataTypes;
    using Maps.Plugins.Data;
    using Maps.Plugins.Interfaces;
    using Maps.Plugins.Interfaces.Services;

    public class MipJobEnginePyramid : IJobEngine, IDisposable
    {
        private readonly IImagePyramidManager imagePyramidManager;

        /// <summary>
        /// Typed copy of CurrentJob, set by Start. The State and Progress setters write through to
        /// it, so Start must set it before either setter runs.
        /// </summary>
        private MipJobPyramid currentJob;
        private MipCreator mipCreator;
        /// <summary>
        /// Tile grid size of the source pyramid, computed in CreateMipProcess and used by CreateMip
        /// for both the loops and the progress total.
        /// </summary>
        private int rows;
        private int columns;
        /// <summary>
        /// Source provider's z plane, saved before processing and restored in CreateMip's finally
        /// block.
        /// </summary>
        private int backupPlane;
        private ImagePyramid mipPyramid;
        private ImagePyramid sourcePyramid;
        private MultiChannelTileImageProvider sourceTileImageProvider;
        private List<Histogram> histograms;
        private List<ImageHistogramCalculator> histogramCalculators;
        /// <summary>
        /// Set by Stop on the caller's thread and read by the worker loop before each plane copy;
        /// CreateMip clears it when it starts.
        /// </summary>
        private bool stopProcess;
        /// <summary>
        /// Scratch buffer kept between tiles by GetImageBuffer, so same-sized results reuse its
        /// memory instead of allocating again.
        /// </summary>
        private ImageBuffer auxImageBuffer;

        private static readonly Guid engineGuid = new Guid("{17b9db01-627c-49b0-a10d-35dfb060c89a}");

        /// <summary>
        /// Each of these service properties looks the service up again in the MapsServices registry
        /// on every access.
        /// </summary>
        private IProjectService projectService
        {
            get
            {
                return Maps.Common.Services.MapsServices.GetService<IProjectService>();
            }
        }

        private IHistogramService histogramService
        {
            get
            {
                return Maps.Common.Services.MapsServices.GetService<IHistogramService>();
            }
        }

        private IImageDataService imageDataService
        {
            get
            {
                return Maps.Common.Services.MapsServices.GetService<IImageDataService>();
            }
        }

        private ISelectionService selectionService
        {
            get
            {
                return Maps.Common.Services.MapsServices.GetService<ISelectionService>();
            }
        }

        public MipJobEnginePyramid(IPerseusApplication application)
        {
            this.imagePyramidManager = application.ImagePyramidManager;
        }

        /// <summary>
        /// Thread-pool callback; the state argument is ignored. If an exception occurs, Error is
        /// raised before the finally block sets Idle, and neither Stopped nor Completed follows. On
        /// the normal path, Stopped or Completed is raised after the state has returned to Idle.
        /// </summary>
        private void CreateMipProcess(object o)
        {
            try
            {
                this.State = JobState.Preparing;

                this.sourcePyramid = this.imagePyramidManager.Get(this.currentJob.SourceLayer.Guid);
                // The as-cast gives null for a provider of any other type; CanStartJob rejects
                // that case beforehand.
                this.sourceTileImageProvider = this.imagePyramidManager.GetTileImageProvider(this.currentJob.SourceLayer.Guid) as MultiChannelTileImageProvider;

                // Ceiling division counts a partial last tile; for example, an image height of
                // 1000 with 256-pixel tiles gives (1000 + 255) / 256 = 4 rows.
                this.rows = (this.sourcePyramid.ImageSize.Height + this.sourcePyramid.TileSize.Height - 1) / this.sourcePyramid.TileSize.Height;
                this.columns = (this.sourcePyramid.ImageSize.Width + this.sourcePyramid.TileSize.Width - 1) / this.sourcePyramid.TileSize.Width;
                this.Progress = 0.0;

                // Convert throws for techniques other than min and max; the catch below turns that
                // into an Error event.
                this.mipCreator = new MipCreator(this.currentJob.InverseProjection, this.Convert(this.currentJob.Technique));

                this.State = JobState.Running;
                this.CreateMip();
            }
            catch (Exception ex)
            {
                this.OnError(ex);
                return;
            }
            finally
            {
                // The creator is closed whether CreateMip finished, stopped early or threw.
                if (this.mipCreator != null)
                {
                    this.mipCreator.Close();
                }
                this.State = JobState.Idle;
            }

            // Checked after the finally block, so a stopped run is reported as Stopped instead of
            // Completed.
            if (this.stopProcess)
            {
                this.OnStopped();
                return;
            }
            this.OnCompleted();
        }

        /// <summary>
        /// Maps the project's technique enum onto the one MipCreator takes; only MinIntensity and
        /// MaxIntensity have a mapping.
        /// </summary>
        private Maps.Common.Utils.ProjectionTechnique Convert(Rendario.Applications.Perseus.Project.ProjectionTechnique projectionTechnique)
        {
            switch (projectionTechnique)
            {
                case Rendario.Applications.Perseus.Project.ProjectionTechnique.MinIntensity:
                    return Maps.Common.Utils.ProjectionTechnique.MinIntensity;
                case Rendario.Applications.Perseus.Project.ProjectionTechnique.MaxIntensity:
                    return Maps.Common.Utils.ProjectionTechnique.MaxIntensity;
                default:
                    throw new NotSupportedException("Unknown ProjectionTechnique: " + projectionTechnique.ToString());
            }
        }

        /// <summary>
        /// Opens the pyramid for one channel, z plane and time frame, stored in its own folder
        /// under the layer's pyramid location. For example, time 2, plane 5 and channel 1 give the
        /// folder T002-Z005-CH1. Tile size, image position, image size and disk pixel format all
        /// come from the source, so output tiles line up with the source tiles. Only the MIP output
        /// passes saveParams, which writes the pyramid parameters into that folder.
        /// </summary>
        private ImagePyramid CreateSimplePyramid(ImagePyramidLayer layer, int channel, int zPlane, int timeFrame, PerseusBitmapCache tileImageProviderCache, bool saveParams)
        {
            string pyramidLocation = Path.Combine(
                PerseusImagePyramidManager.GetPyramidLocation(this.projectService.CurrentProject, layer),
                string.Format("T{0:D3}-Z{1:D3}-CH{2:D1}", timeFrame, zPlane, channel));

            var provider = new PerseusTileImageProvider(
                Path.Combine(pyramidLocation, "data"),
                this.sourcePyramid.TileSize,
                ImagePyramid.DefaultTilePathTemplate,
                tileImageProviderCache,
                false)
            {
                Format = this.sourceTileImageProvider.DiskPixelFormat
            };

            var pyramid = new ImagePyramid(this.sourcePyramid.TileSize, this.sourcePyramid.ImagePos, this.sourcePyramid.ImageSize, provider);
            if (saveParams)
            {
                PerseusImagePyramidManager.WritePyramidParameters(pyramidLocation, pyramid);
            }

            return pyramid;
        }

        /// <summary>
        /// Depends on the fields CreateMipProcess sets beforehand (source pyramid and provider,
        /// rows, columns, mipCreator) and on the MipLayer that Start created. If the plane list is
        /// null or empty, it returns before anything is written or added. CreateMipProcess then
        /// reports Completed.
        /// </summary>
        public void CreateMip()
        {
            this.stopProcess = false;
            if(this.currentJob.PlaneList == null || this.currentJob.PlaneList.Count == 0)
            {
                return;
            }

            string mipPath = PerseusImagePyramidManager.GetPyramidLocation(this.projectService.CurrentProject, this.currentJob.MipLayer);

            // create histograms
            this.histograms = new List<Histogram>(this.currentJob.MipLayer.ChannelDefinitions.Count);
            // Creates one histogram per MIP channel: 16-bit when the source disk format is Gray16,
            // otherwise 8-bit. Each calculator is initialised with its matching histogram, so
            // adding buffers to the calculator fills that histogram.
            this.histogramCalculators = new List<ImageHistogramCalculator>(this.currentJob.MipLayer.ChannelDefinitions.Count);
            for (int ch = 0; ch < this.currentJob.MipLayer.ChannelDefinitions.Count; ch++)
            {
                if (this.sourceTileImageProvider.DiskPixelFormat == PixelFormats.Gray16)
                {
                    this.histograms.Add(Histogram.Create16Bit(ushort.MaxValue));
                }
                else
                {
                    this.histograms.Add(Histogram.Create8Bit(byte.MaxValue));
                }

                var calculator = new ImageHistogramCalculator();
                calculator.Initialize(this.histograms[ch]);
                this.histogramCalculators.Add(calculator);
            }

            // to prevent the imageprovider changing the plane via the projectservice
            this.backupPlane = this.sourceTileImageProvider.CurrentZPlane;
            // The finally block runs on normal completion, on an early return for stop, and on
            // exceptions, so the plane is always restored and the histogram lists are always
            // cleared.
            try
            {
                var totalPlanes = this.currentJob.PlaneList.Count;
                // One bitmap of tile size in the source format is reused for every plane's tile
                // copy.
                var writeableTileBitmap = new WriteableBitmap(this.sourcePyramid.TileSize.Width, this.sourcePyramid.TileSize.Height, 96.0, 96.0, this.sourceTileImageProvider.DiskPixelFormat, null);

                // This cache is shared by every per-plane source pyramid and every MIP pyramid and
                // is disposed once all channels are done.
                using (var tileImageProviderCache = new PerseusBitmapCache(16 * 1024 * 1024))
                {
                    // Progress counts tile-and-plane pairs. For example, 2 channels, 1 frame, a
                    // 4×5 grid and 3 planes give 40 tiles. After 10 tiles plus 2 planes of the
                    // eleventh, progress is (10×3+2)/(40×3) = 32/120 ≈ 0.27.
                    var totalTiles = this.currentJob.MipLayer.ChannelDefinitions.Count * this.currentJob.MipLayer.NumTimeFrames * this.rows * this.columns;
                    int completedTiles = 0;
                    for (int ch = 0; ch < this.currentJob.MipLayer.ChannelDefinitions.Count; ch++)
                    {
                        for (int time = 0; time < this.currentJob.MipLayer.NumTimeFrames; time++)
                        {
                            // One pyramid per selected z plane, keyed by plane number. If a plane
                            // appears twice in PlaneList, Dictionary.Add throws an
                            // ArgumentException.
                            var sourcePyramids = new Dictionary<int, ImagePyramid>();
                            foreach (int zPlane in this.currentJob.PlaneList)
                            {
                                sourcePyramids.Add(zPlane, this.CreateSimplePyramid(this.currentJob.SourceLayer, ch, zPlane, time, tileImageProviderCache, false));
                            }

                            // Output always goes to z plane 0 because the MIP layer has a single
                            // plane.
                            this.mipPyramid = this.CreateSimplePyramid(this.currentJob.MipLayer, ch, 0, time, tileImageProviderCache, true);

                            for (int row = 0; row < this.rows; row++)
                            {
                                for (int col = 0; col < this.columns; col++)
                                {
                                    // Clears the previous tile's accumulation so that each tile is
                                    // projected only from its own planes.
                                    this.mipCreator.Reset();
                                    int processedPlanes = 0;
                                    // Tile rectangle in image pixels; in the last row or column it
                                    // can reach past the image size.
                                    Rectangle tileArea = new Rectangle(col * this.sourcePyramid.TileSize.Width, row * this.sourcePyramid.TileSize.Height, this.sourcePyramid.TileSize.Width, this.sourcePyramid.TileSize.Height);

                                    foreach (int zPlane in this.currentJob.PlaneList)
                                    {
                                        // Returning here runs the finally block. Histograms
                                        // already registered for earlier channels stay registered,
                                        // and the layer is not added to the project.
                                        if (this.stopProcess) return;
                                        // Copies this plane's tile into the shared bitmap; planes
                                        // are fed to the creator in PlaneList order.
                                        sourcePyramids[zPlane].CopyRect(tileArea, writeableTileBitmap);
                                        this.mipCreator.AddBitmapSource(writeableTileBitmap);
                                        processedPlanes++;

                                        this.Progress = (double)(completedTiles * totalPlanes + processedPlanes) / (totalTiles * totalPlanes);
                                    }
                                    completedTiles++;
                                    // The projected tile is written to the same area of the MIP
                                    // pyramid it was read from.
                                    this.mipPyramid.DrawImage(this.mipCreator.GetResult(), tileArea);

                                    // compute histogram
                                    this.histogramCalculators[ch].AddBitmapBuffer(this.GetImageBuffer(this.mipCreator.GetResult()));
                                }
                            }                          
                            sourcePyramids.Clear();
                        } // for each time frame

                        // Registered only after every time frame of this channel, so the histogram
                        // covers all frames.
                        this.histogramService.RegisterHistogram(this.currentJob.MipLayer.ChannelDefinitions[ch].Guid, this.histograms[ch]);
                    }
                }

                // create preprocessing params
                this.imagePyramidManager.CreatePreprocessParameters(this.currentJob.MipLayer.ChannelDefinitions, this.currentJob.MipLayer.ChannelGroups, null).WriteToFile(mipPath);
                // Reached only when the loops finished without a stop. The layer joins the current
                // group and is selected through its adapter.
                this.projectService.CurrentProject.GetCurrentLayerGroup().Layers.Add(this.currentJob.MipLayer);
                var adapter = Adapters.CreateAdapter(this.currentJob.MipLayer);
                this.selectionService.SelectLayer(adapter);
            }
            finally
            {
                this.histogramCalculators.Clear();
                this.histograms.Clear();

                // Puts the provider back on the plane it was showing before processing.
                this.sourceTileImageProvider.CurrentZPlane = this.backupPlane;

                // force GC
                GC.Collect();
            }
        }

        /// <summary>
        /// Reuses auxImageBuffer when the format, width and height match, copying the pixels into
        /// it; otherwise it allocates a new buffer from the source. The returned buffer is
        /// overwritten by the next call, so the caller must use it first.
        /// </summary>
        private ImageBuffer GetImageBuffer(BitmapSource bmpSource)
        {
            if (this.auxImageBuffer == null ||
                this.auxImageBuffer.Format != bmpSource.Format ||
                this.auxImageBuffer.Height != bmpSource.PixelHeight ||
                this.auxImageBuffer.Width != bmpSource.PixelWidth)
            {
                this.auxImageBuffer = ImageBuffer.FromBitmapSource(bmpSource);
            }
            else
            {
                Int32Rect rect = new Int32Rect(0, 0, bmpSource.PixelWidth, bmpSource.PixelHeight);
                bmpSource.CopyPixels(rect, this.auxImageBuffer.Buffer, this.auxImageBuffer.Size, this.auxImageBuffer.Stride);
            }

            return this.auxImageBuffer;
        }

        #region IJobEngine members
        /// <summary>
        /// Fixed identifier shared by every instance of this engine.
        /// </summary>
        public Guid EngineGuid
        {
            get
            {
                return engineGuid;
            }
        }

        public bool UsesMicroscope
        {
            get
            {
                return false;
            }
        }

        public bool CanServeJob(IJob job)
        {
            return job is MipJobPyramid;
        }

        /// <summary>
        /// No checks beyond the job type; errorTuple is always null.
        /// </summary>
        public bool CheckPrerequisites(IJob job, out Tuple<string, Func<bool>> errorTuple)
        {
            errorTuple = null;
            return this.CanServeJob(job);
        }

        /// <summary>
        /// Rejects the job if it is the wrong type, has no source layer, has a source layer with
        /// one plane or fewer, or uses a provider that is not multichannel or not stored as Gray8
        /// or Gray16. On success, reason is an empty string.
        /// </summary>
        public bool CanStartJob(IJob job, out string reason)
        {
            if (!this.CanServeJob(job))
            {
                reason = "Engine cannot server the job.";
                return false;
            }

            var mipJob = job as MipJobPyramid;
            if (mipJob.SourceLayer == null || (mipJob.SourceLayer.NumPlanes <= 1))
            {
                // The null-conditional operator lets this message be built even when SourceLayer
                // is null.
                reason = "The source layer " + mipJob.SourceLayer?.DisplayName + " is not ready for MIP calculation.";
                return false;
            }

            var tileImageProvider = this.imagePyramidManager.GetTileImageProvider(mipJob.SourceLayer.Guid) as MultiChannelTileImageProvider;
            // Because && binds tighter than ||, this reads as "no provider, or a format that is
            // neither Gray8 nor Gray16".
            if (tileImageProvider == null || tileImageProvider.DiskPixelFormat != PixelFormats.Gray8 && tileImageProvider.DiskPixelFormat != PixelFormats.Gray16)
            {
                reason = "MIP calculation is not possible on layer " + mipJob.SourceLayer?.DisplayName + ".";
                return false;
            }

            reason = "";
            return true;
        }

        public IJob CurrentJob { get; private set; }

        public bool CanStart
        {
            get
            {
                return true;
            }
        }
        public event EventHandler CanStartChanged;
        public void OnCanStartChanged()
        {
            var handler = this.CanStartChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Throws for other job types. currentJob is assigned before Progress because the Progress
        /// setter writes to it. The MIP layer is built synchronously here, and the heavy work then
        /// runs on the thread pool, so this method returns at once.
        /// </summary>
        public void Start(IJob job)
        {
            if (!(job is MipJobPyramid))
                throw new NotSupportedException("Wrong job type given");
            this.CurrentJob = job;
            this.currentJob = this.CurrentJob as MipJobPyramid;

            this.Progress = 0;

            // Sets currentJob.MipLayer, which CreateMip and CreateMipProcess read later.
            this.CreateMipLayer(this.currentJob.SourceLayer, this.currentJob.MipLayerName);
            ThreadPool.QueueUserWorkItem(this.CreateMipProcess);
        }

        /// <summary>
        /// Copies position, field widths, rotation, alignment, transform history and time-frame
        /// settings from the source, but sets a single plane. Channel groups are copied, and a
        /// mapping from old to new group Guid is kept so the copied channel definitions point at
        /// the copies; for example, a channel in group A ends up in A's copy. The layer is given a
        /// unique name but is not added to the group here.
        /// </summary>
        private void CreateMipLayer(ImagePyramidLayer sourceLayer, string mipLayerName)
        {
            LayerGroup group = this.projectService.CurrentProject.GetCurrentLayerGroup();
            var mipLayer = new ImagePyramidLayer(mipLayerName, false);
            this.projectService.CurrentProject.AssignUniqueLayerName(group, mipLayer, true);
            mipLayer.StagePosition = sourceLayer.StagePosition;
            mipLayer.HorizontalFieldWidth = sourceLayer.HorizontalFieldWidth;
            mipLayer.VerticalFieldWidth = sourceLayer.VerticalFieldWidth;
            mipLayer.LayerRotation = sourceLayer.LayerRotation;
            mipLayer.IsAligned = sourceLayer.IsAligned;
            foreach (var transfomData in sourceLayer.TransformHistory)
            {
                mipLayer.TransformHistory.Add(transfomData.Copy());
            }
            mipLayer.Visible = true;
            mipLayer.Permissions = LayerPermission.All;
            mipLayer.NumPlanes = 1;
            mipLayer.CurrentPlane = 0;
            mipLayer.NumTimeFrames = sourceLayer.NumTimeFrames;
            mipLayer.CurrentTimeFrame = sourceLayer.CurrentTimeFrame;

            mipLayer.ChannelGroups.Clear();
            Dictionary<Guid, Guid> dictGroupMapping = new Dictionary<Guid, Guid>();
            // add groups
            foreach (var sourceGroup in sourceLayer.ChannelGroups)
            {
                ChannelGroup newGroup = sourceGroup.Copy();
                dictGroupMapping.Add(sourceGroup.Guid, newGroup.Guid);
                mipLayer.ChannelGroups.Add(newGroup);

            }

            mipLayer.ChannelDefinitions.Clear();
            // add channels
            foreach (var chanDef in sourceLayer.ChannelDefinitions)
            {
                var newChanDef = new ChannelDefinition();
                newChanDef.CopyFrom(chanDef);
                // An empty GroupGuid means the channel has no group and is left unchanged. A group
                // Guid missing from the mapping makes the indexer throw KeyNotFoundException.
                if (newChanDef.GroupGuid != Guid.Empty)
                    newChanDef.GroupGuid = dictGroupMapping[newChanDef.GroupGuid];
                mipLayer.ChannelDefinitions.Add(newChanDef);

            }

            this.currentJob.MipLayer = mipLayer;
        }

        /// <summary>
        /// Allowed only while Running, so calling it during Preparing also throws. The worker
        /// notices the flag, sets Idle in its finally block and then raises Stopped.
        /// </summary>
        public void Stop()
        {
            if (this.State != JobState.Running)
                throw new InvalidOperationException("Can only stop when running or paused.");
            this.State = JobState.Stopping;
            this.stopProcess = true;
        }
        public bool SupportsStop { get { return true; } }

        private JobState jobState;
        /// <summary>
        /// The setter acts only on a real change: it copies the value onto the job and raises
        /// StateChanged on the calling thread, which is usually the thread-pool worker.
        /// </summary>
        public JobState State
        {
            get { return this.jobState; }
            private set
            {
                if (value != this.jobState)
                {
                    this.jobState = value;
                    this.currentJob.JobState = value;
                    this.OnStateChanged();
                }
            }
        }
        public event EventHandler StateChanged;
        private void OnStateChanged()
        {
            var handler = this.StateChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        private double progress;
        /// <summary>
        /// The double.Epsilon comparison lets any nonzero change through; equal values raise no
        /// event.
        /// </summary>
        public double Progress
        {
            get { return this.progress; }
            private set
            {
                if (Math.Abs(this.progress - value) > double.Epsilon)
                {
                    this.progress = value;
                    this.currentJob.Progress = value;
                    this.OnProgressChanged();
                }
            }
        }
        public event EventHandler ProgressChanged;
        private void OnProgressChanged()
        {
            var handler = this.ProgressChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler Stopped;
        private void OnStopped()
        {
            var handler = this.Stopped;
            if (null != handler) handler(this, EventArgs.Empty);
        }
        public event EventHandler Completed;
        /// <summary>
        /// Releases the pyramid references and marks the job Completed directly. The engine's own
        /// State stays Idle.
        /// </summary>
        private void OnCompleted()
        {
            this.sourcePyramid = null;
            this.mipPyramid = null;
            this.currentJob.JobState = JobState.Completed;
            var handler = this.Completed;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        private string currentActivityDescription = string.Empty;
        public string CurrentActivityDescription
        {
            get { return this.currentActivityDescription; }
            private set
            {
                if (this.currentActivityDescription != value)
                {
                    this.currentActivityDescription = value;
                    this.OnCurrentActivityDescriptionChanged();
                }
            }
        }
        public event EventHandler CurrentActivityDescriptionChanged;

        private void OnCurrentActivityDescriptionChanged()
        {
            var handler = this.CurrentActivityDescriptionChanged;
            if (null != handler) handler(this, EventArgs.Empty);
        }

        public event EventHandler<JobErrorEventArgs> Error;
        private void OnError(Exception ex)
        {
            Error?.Invoke(this, new JobErrorEventArgs(ex));
        }
        public event EventHandler<WarningEventArgs> Warning;
        /// <summary>
        /// With no subscriber, canContinue defaults to true; otherwise the subscriber's choice in
        /// the event arguments is returned.
        /// </summary>
        private void OnWarning(string warningMessage, out bool canContinue)
        {
            var handler = this.Warning;
            if (null != handler)
            {
                var w = new WarningEventArgs(warningMessage, true);
                handler(this, w);
                canContinue = w.CanContinue;
            }
            else
            {
                canContinue = true;
            }
        }

        #endregion IJobEngine members



        #region IDisposable members

        private bool disposed;

        /// <summary>
        /// Runs OnDispose only once and suppresses the finaliser afterwards.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        /// <summary>
        /// Disposes the creator only on an explicit Dispose; the finaliser path passes false and
        /// releases nothing.
        /// </summary>
        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                if (this.mipCreator != null)
                {
                    this.mipCreator.Dispose();
                    this.mipCreator = null;
                }
            }
        }

        ~MipJobEnginePyramid()
        {
            this.OnDispose(false);
        }
        #endregion
    }
}
