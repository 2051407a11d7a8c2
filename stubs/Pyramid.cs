// Stand-in for the host's image-pyramid pieces (Maps.Common.Pyramid, Maps.Common.ImageAnalysis,
// Rendario.Applications.Perseus.ImagePyramidManager), used only by MipJobEnginePyramid. Plain and minimal:
// tiles are WPF bitmaps kept as TIFF files, which needs PresentationCore (WPF) and so does not run under Mono.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Maps.Common.ImageAnalysis;
using Maps.Common.Pyramid;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.ImageAnalysis
{
    public class Histogram
    {
        private Histogram(int bins) { Counts = new long[bins]; }

        public long[] Counts { get; }

        public static Histogram Create16Bit(ushort maxValue) => new Histogram(maxValue + 1);

        public static Histogram Create8Bit(byte maxValue) => new Histogram(maxValue + 1);
    }

    public class ImageHistogramCalculator
    {
        private Histogram histogram;

        public void Initialize(Histogram histogram) => this.histogram = histogram;

        public void AddBitmapBuffer(ImageBuffer buffer)
        {
            var bytes = new byte[buffer.Size];
            Marshal.Copy(buffer.Buffer, bytes, 0, buffer.Size);
            bool wide = buffer.Format == PixelFormats.Gray16;
            for (int y = 0; y < buffer.Height; y++)
            {
                for (int x = 0; x < buffer.Width; x++)
                {
                    int at = y * buffer.Stride + (wide ? 2 * x : x);
                    histogram.Counts[wide ? BitConverter.ToUInt16(bytes, at) : bytes[at]]++;
                }
            }
        }
    }

    /// <summary>A bitmap's pixels in unmanaged memory.</summary>
    public class ImageBuffer
    {
        public System.Windows.Media.PixelFormat Format { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public IntPtr Buffer { get; private set; }
        public int Size { get; private set; }
        public int Stride { get; private set; }

        public static ImageBuffer FromBitmapSource(BitmapSource bitmap)
        {
            int stride = (bitmap.PixelWidth * bitmap.Format.BitsPerPixel + 7) / 8;
            var buffer = new ImageBuffer
            {
                Format = bitmap.Format,
                Width = bitmap.PixelWidth,
                Height = bitmap.PixelHeight,
                Stride = stride,
                Size = stride * bitmap.PixelHeight
            };
            buffer.Buffer = Marshal.AllocHGlobal(buffer.Size);
            bitmap.CopyPixels(Int32Rect.Empty, buffer.Buffer, buffer.Size, stride);
            return buffer;
        }
    }
}

namespace Maps.Common.Pyramid
{
    public interface ITileImageProvider
    {
        BitmapSource GetTile(int column, int row);
        void SetTile(int column, int row, BitmapSource tile);
    }

    /// <summary>The full-resolution level of an image pyramid, tile by tile.</summary>
    public class ImagePyramid
    {
        public static readonly string DefaultTilePathTemplate = "tile_c{0:D4}_r{1:D4}.tif";

        private readonly ITileImageProvider provider;

        public ImagePyramid(System.Drawing.Size tileSize, System.Drawing.Point imagePos, System.Drawing.Size imageSize, ITileImageProvider provider)
        {
            TileSize = tileSize;
            ImagePos = imagePos;
            ImageSize = imageSize;
            this.provider = provider;
        }

        public System.Drawing.Size TileSize { get; }
        public System.Drawing.Point ImagePos { get; }
        public System.Drawing.Size ImageSize { get; }

        /// <summary>Copies the tile at the (tile-aligned) rectangle into the bitmap.</summary>
        public void CopyRect(System.Drawing.Rectangle rect, WriteableBitmap target)
        {
            var tile = provider.GetTile(rect.X / TileSize.Width, rect.Y / TileSize.Height);
            if (tile != null)
            {
                int stride = (tile.PixelWidth * tile.Format.BitsPerPixel + 7) / 8;
                var pixels = new byte[stride * tile.PixelHeight];
                tile.CopyPixels(pixels, stride, 0);
                target.WritePixels(new Int32Rect(0, 0, tile.PixelWidth, tile.PixelHeight), pixels, stride, 0);
            }
        }

        public void DrawImage(BitmapSource image, System.Drawing.Rectangle rect) =>
            provider.SetTile(rect.X / TileSize.Width, rect.Y / TileSize.Height, image);
    }

    public class PreprocessParameters
    {
        private readonly IList<ChannelDefinition> channels;

        public PreprocessParameters(IList<ChannelDefinition> channels) { this.channels = channels; }

        public void WriteToFile(string folder)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, "preprocess.txt"), channels.Select(channel => channel.Guid.ToString()));
        }
    }
}

namespace Rendario.Applications.Perseus.ImagePyramidManager
{
    /// <summary>Decoded tiles, kept while the cache is in use.</summary>
    public class PerseusBitmapCache : IDisposable
    {
        private readonly Dictionary<string, BitmapSource> tiles = new Dictionary<string, BitmapSource>();

        public PerseusBitmapCache(long maxBytes) { }

        public BitmapSource Get(string path, Func<BitmapSource> load)
        {
            if (!tiles.TryGetValue(path, out var tile))
            {
                tile = tiles[path] = load();
            }
            return tile;
        }

        public void Remove(string path) => tiles.Remove(path);

        public void Dispose() => tiles.Clear();
    }

    /// <summary>Tiles as TIFF files in a folder, named by a template of column and row.</summary>
    public class PerseusTileImageProvider : ITileImageProvider
    {
        private readonly string folder;
        private readonly string template;
        private readonly PerseusBitmapCache cache;

        public PerseusTileImageProvider(string folder, System.Drawing.Size tileSize, string template, PerseusBitmapCache cache, bool readOnly)
        {
            this.folder = folder;
            this.template = template;
            this.cache = cache;
        }

        public System.Windows.Media.PixelFormat Format { get; set; }

        protected virtual string Folder => folder;

        public BitmapSource GetTile(int column, int row)
        {
            string path = Path.Combine(Folder, string.Format(template, column, row));
            return !File.Exists(path) ? null : cache.Get(path, () => new TiffBitmapDecoder(new Uri(path), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0]);
        }

        public void SetTile(int column, int row, BitmapSource tile)
        {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, string.Format(template, column, row));
            var encoder = new TiffBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(tile));
            using (var stream = File.Create(path))
            {
                encoder.Save(stream);
            }
            cache.Remove(path);
        }
    }

    /// <summary>The tiles of a multi-plane layer: one folder per z-plane.</summary>
    public class MultiChannelTileImageProvider : PerseusTileImageProvider
    {
        public MultiChannelTileImageProvider(string folder, System.Drawing.Size tileSize, System.Windows.Media.PixelFormat diskPixelFormat)
            : base(folder, tileSize, Maps.Common.Pyramid.ImagePyramid.DefaultTilePathTemplate, new PerseusBitmapCache(0), true)
        {
            DiskPixelFormat = diskPixelFormat;
        }

        public System.Windows.Media.PixelFormat DiskPixelFormat { get; }
        public int CurrentZPlane { get; set; }

        protected override string Folder => Path.Combine(base.Folder, $"Z{CurrentZPlane:D3}");
    }

    public static class PerseusImagePyramidManager
    {
        public static string GetPyramidLocation(PerseusProject project, Layer layer) =>
            Path.Combine(project.FileSystemLocation, "Pyramids", layer.Guid.ToString("N"));

        public static void WritePyramidParameters(string location, ImagePyramid pyramid)
        {
            Directory.CreateDirectory(location);
            File.WriteAllLines(Path.Combine(location, "pyramid.txt"), new[]
            {
                $"TileSize={pyramid.TileSize.Width}x{pyramid.TileSize.Height}",
                $"ImagePos={pyramid.ImagePos.X},{pyramid.ImagePos.Y}",
                $"ImageSize={pyramid.ImageSize.Width}x{pyramid.ImageSize.Height}"
            });
        }
    }
}
