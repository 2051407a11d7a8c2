// Stand-in for the host's project model (Rendario.Applications.Perseus.Project): a project folder on
// disk with layer groups; tile layers (a grid of tiles with planes, channels and time frames), image,
// image-pyramid and holder layers; channels.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Maps.Common.PerseusBase;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Project
{
    public enum ProjectionTechnique { MAXIMUM, SUM, MinIntensity, MaxIntensity }

    public interface ILayer
    {
        Guid Guid { get; }
    }

    public abstract class Layer : ILayer, INotifyPropertyChanged
    {
        private bool visible = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public Guid Guid { get; } = Guid.NewGuid();
        public string DisplayName { get; set; }
        public Guid PluginGuid { get; set; }
        public LayerPermission Permissions { get; set; } = LayerPermission.All;
        public global::Common.SAL.Microscope.StagePosition StagePosition { get; set; }
        public Length HorizontalFieldWidth { get; set; }
        public Length VerticalFieldWidth { get; set; }
        public double LayerRotation { get; set; }
        public bool IsAligned { get; set; }
        public IList<TransformData> TransformHistory { get; } = new List<TransformData>();

        public bool Visible
        {
            get => visible;
            set
            {
                if (visible != value)
                {
                    visible = value;
                    OnPropertyChanged(nameof(Visible));
                }
            }
        }

        protected void OnPropertyChanged(string propertyName) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public class TransformData
    {
        public double[] Matrix { get; set; } = { 1, 0, 0, 1, 0, 0 };

        public TransformData Copy() => new TransformData { Matrix = (double[])Matrix.Clone() };
    }

    public class ChannelDefinition : IChannelDefinition
    {
        public Guid Guid { get; } = Guid.NewGuid();
        public Guid GroupGuid { get; set; }
        public string Name { get; set; }

        public void CopyFrom(ChannelDefinition other)
        {
            GroupGuid = other.GroupGuid;
            Name = other.Name;
        }
    }

    public class ChannelGroup
    {
        public Guid Guid { get; } = Guid.NewGuid();
        public string Name { get; set; }

        public ChannelGroup Copy() => new ChannelGroup { Name = Name };
    }

    /// <summary>Where a tile layer's first tile lies on the stage, and how the grid is turned.</summary>
    public class TileLayerOrigin
    {
        public PointLength Position { get; set; } = new PointLength(0, 0, LinearUnit.Meters);
        public double Rotation { get; set; }

        public TileLayerOrigin Copy(bool copyPosition, bool copyRotation) => new TileLayerOrigin
        {
            Position = copyPosition ? new PointLength(Position.X, Position.Y) : new PointLength(0, 0, LinearUnit.Meters),
            Rotation = copyRotation ? Rotation : 0
        };
    }

    public class TileData
    {
        private readonly TileLayer layer;
        private readonly Dictionary<(int channel, int plane, int time), string> imageFilenames = new Dictionary<(int, int, int), string>();
        private bool acquired;

        public TileData(TileLayer layer, int row, int column)
        {
            this.layer = layer;
            Row = row;
            Column = column;
        }

        public int Row { get; }
        public int Column { get; }
        public bool Queued { get; set; }
        public bool InProgress { get; set; }

        public bool Acquired
        {
            get => acquired;
            set
            {
                if (acquired != value)
                {
                    acquired = value;
                    layer.OnTileAcquiredChanged();
                }
            }
        }

        public string GetImageFilename(int channel, int plane, int time) =>
            imageFilenames.TryGetValue((channel, plane, time), out var name) ? name : null;

        public void SetImageFilename(int channel, int plane, int time, string filename) => imageFilenames[(channel, plane, time)] = filename;
    }

    public class TileLayer : Layer
    {
        private bool allTilesAreAcquired;

        public TileLayer(string displayName, int rows, int columns, int planes = 1, int channels = 1, int timeFrames = 1)
        {
            DisplayName = displayName;
            Rows = rows;
            Columns = columns;
            Planes = planes;
            TimeFrames = timeFrames;
            for (int channel = 0; channel < channels; channel++)
            {
                ChannelDefinitions.Add(new ChannelDefinition { Name = "Channel " + channel });
            }
            Tiles = new TileData[columns, rows];
            for (int col = 0; col < columns; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    Tiles[col, row] = new TileData(this, row, col);
                }
            }
        }

        public int Rows { get; }
        public int Columns { get; }
        public int Planes { get; set; }
        public int TimeFrames { get; set; }
        public int DisplayPlane { get; set; }
        public int ReferencePlane { get; set; }
        public int ReferenceChannelIndex { get; set; } = -1;
        public List<ChannelDefinition> ChannelDefinitions { get; } = new List<ChannelDefinition>();

        /// <summary>The tiles, indexed [column, row].</summary>
        public TileData[,] Tiles { get; }

        public Length TileHfw { get; set; } = new Length(100e-6, LinearUnit.Meters);
        public Length TileVfw { get; set; } = new Length(100e-6, LinearUnit.Meters);
        public Percentage OverlapHorizontal { get; set; } = new Percentage(0);
        public Percentage OverlapVertical { get; set; } = new Percentage(0);
        public bool IsGeneratedLayer { get; set; }
        public TimeSpan? ElapsedAcquisitionTime { get; set; }
        public TileLayerOrigin Origin { get; set; } = new TileLayerOrigin();

        public bool AllTilesAreAcquired => allTilesAreAcquired;

        internal void OnTileAcquiredChanged()
        {
            bool all = Tiles.Cast<TileData>().All(tile => tile.Acquired);
            if (all != allTilesAreAcquired)
            {
                allTilesAreAcquired = all;
                OnPropertyChanged(nameof(AllTilesAreAcquired));
            }
        }

        /// <summary>The folder of this layer's tile images, made when asked for.</summary>
        public string GetTilesLocation(string projectLocation)
        {
            string location = Path.Combine(projectLocation, "TileSets", Guid.ToString("N"));
            Directory.CreateDirectory(location);
            return location;
        }

        public string GetFullTileName(string projectLocation, string fileName) => Path.Combine(GetTilesLocation(projectLocation), fileName);

        public void AddAcquisitionLock() { }

        public void RemoveAcquisitionLock() { }

        /// <summary>A new layer with the same grid, field widths and overlaps, and no tiles acquired.</summary>
        public TileLayer Copy(bool copyChannels, bool copyOrigin, bool copyFieldWidths)
        {
            var copy = new TileLayer(DisplayName, Rows, Columns, Planes, copyChannels ? 0 : ChannelDefinitions.Count, TimeFrames)
            {
                PluginGuid = PluginGuid,
                DisplayPlane = DisplayPlane,
                ReferencePlane = ReferencePlane,
                ReferenceChannelIndex = ReferenceChannelIndex,
                OverlapHorizontal = OverlapHorizontal,
                OverlapVertical = OverlapVertical,
                StagePosition = StagePosition,
                LayerRotation = LayerRotation,
                Origin = copyOrigin ? Origin : new TileLayerOrigin()
            };
            if (copyChannels)
            {
                foreach (var channel in ChannelDefinitions)
                {
                    var newChannel = new ChannelDefinition();
                    newChannel.CopyFrom(channel);
                    copy.ChannelDefinitions.Add(newChannel);
                }
            }
            if (copyFieldWidths)
            {
                copy.TileHfw = TileHfw;
                copy.TileVfw = TileVfw;
                copy.HorizontalFieldWidth = HorizontalFieldWidth;
                copy.VerticalFieldWidth = VerticalFieldWidth;
            }
            return copy;
        }
    }

    public class ImageLayer : Layer
    {
        public ImageLayer(string location, string file)
        {
            Location = location;
            File = file;
            DisplayName = Path.GetFileNameWithoutExtension(file);
        }

        public string Location { get; }
        public string File { get; }
        public string FullPath => Path.Combine(Location, File);
    }

    public class ImagePyramidLayer : Layer
    {
        public ImagePyramidLayer(string displayName, bool isImported)
        {
            DisplayName = displayName;
        }

        public int NumPlanes { get; set; } = 1;
        public int CurrentPlane { get; set; }
        public int NumTimeFrames { get; set; } = 1;
        public int CurrentTimeFrame { get; set; }
        public List<ChannelGroup> ChannelGroups { get; } = new List<ChannelGroup>();
        public List<ChannelDefinition> ChannelDefinitions { get; } = new List<ChannelDefinition>();
    }

    public class HolderLayer : Layer, IHolderInfo
    {
        public HolderLayer(string displayName)
        {
            DisplayName = displayName;
            HolderDataDirectory = Path.Combine("Holders", Guid.ToString("N"));
        }

        public object PluginHolderDefinition { get; set; }
        public object LocalCalibration { get; private set; }
        public double HolderAngle { get; set; }

        /// <summary>The holder's data folder, relative to the project folder.</summary>
        public string HolderDataDirectory { get; }

        public void SetLocalCalibration(object calibration) => LocalCalibration = calibration;

        public Quantity GetHolderAngle() => new Quantity(HolderAngle);
    }

    public class LayerGroup
    {
        public LayerGroup(string displayName) { }

        public ObservableCollection<Layer> Layers { get; } = new ObservableCollection<Layer>();
    }

    /// <summary>A project: a folder on disk, its layer groups and its job queues.</summary>
    public class PerseusProject : IProject
    {
        public PerseusProject(string fileSystemLocation)
        {
            FileSystemLocation = fileSystemLocation;
            Directory.CreateDirectory(fileSystemLocation);
            LayerGroups.Add(new LayerGroup("Layers"));
        }

        public string FileSystemLocation { get; }
        public ObservableCollection<LayerGroup> LayerGroups { get; } = new ObservableCollection<LayerGroup>();
        public LayerGroup CurrentLayerGroup { get; set; }
        public IList<IJob> QueuedJobs { get; set; } = new List<IJob>();
        public IList<IJob> ProcessingQueuedJobs { get; set; } = new List<IJob>();

        public LayerGroup GetCurrentLayerGroup() => CurrentLayerGroup ?? LayerGroups.First();

        public IEnumerable<T> AllLayers<T>(bool includeGenerated = true) where T : Layer =>
            LayerGroups.SelectMany(group => group.Layers).OfType<T>()
                .Where(layer => includeGenerated || !(layer is TileLayer tileLayer && tileLayer.IsGeneratedLayer));

        public Layer FindLayer(Guid layerGuid) => AllLayers<Layer>().FirstOrDefault(layer => layer.Guid == layerGuid);

        /// <summary>Appends a number to the layer's name while the name is taken in the group (or the whole project).</summary>
        public void AssignUniqueLayerName(LayerGroup group, Layer layer, bool acrossAllGroups)
        {
            var taken = new HashSet<string>((acrossAllGroups ? AllLayers<Layer>() : group.Layers).Where(l => l != layer).Select(l => l.DisplayName));
            string baseName = layer.DisplayName;
            for (int number = 2; taken.Contains(layer.DisplayName); number++)
            {
                layer.DisplayName = $"{baseName} ({number})";
            }
        }
    }
}
