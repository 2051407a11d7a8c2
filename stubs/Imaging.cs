// Stand-in for the Rendario imaging library (Rendario.Imaging, Rendario.Imaging.IO, Rendario.SharedObjects)
// and the image utilities of Maps.Common.Utils (MIP creation, TIFF tags): 8- and 16-bit grayscale images,
// read and written as TIFF through LibTiff.NET.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BitMiracle.LibTiff.Classic;
using Rendario.Imaging;
using Rendario.Imaging.IO;

namespace Rendario.Imaging
{
    /// <summary>A grayscale image of 8 or 16 bits per pixel; pixels row by row.</summary>
    public class RawImage : IDisposable
    {
        public RawImage(int width, int height, int bitsPerPixel)
        {
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
            Data = new ushort[width * height];
        }

        public int Width { get; }
        public int Height { get; }
        public int BitsPerPixel { get; }
        public ushort[] Data { get; private set; }
        public int MaxValue => (1 << BitsPerPixel) - 1;

        public ushort this[int x, int y]
        {
            get => Data[y * Width + x];
            set => Data[y * Width + x] = value;
        }

        public void Dispose() => Data = null;
    }

    public static class ImageUtilities
    {
        /// <summary>Stretches the image's range of values onto 0..255.</summary>
        public static RawImage To8BitGrayscale(RawImage image)
        {
            var result = new RawImage(image.Width, image.Height, 8);
            int min = image.Data.Min(), range = Math.Max(1, image.Data.Max() - min);
            for (int i = 0; i < image.Data.Length; i++)
            {
                result.Data[i] = (ushort)((image.Data[i] - min) * 255 / range);
            }
            return result;
        }
    }
}

namespace Rendario.Imaging.IO
{
    public class TiffFileReader : IDisposable
    {
        private readonly Tiff tiff;

        public TiffFileReader(string path)
        {
            tiff = Tiff.Open(path, "r") ?? throw new System.IO.IOException("Cannot read TIFF file " + path);
        }

        public RawImage Read()
        {
            int width = tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
            int height = tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt();
            int bits = tiff.GetField(TiffTag.BITSPERSAMPLE)?[0].ToInt() ?? 8;
            var image = new RawImage(width, height, bits);
            var line = new byte[tiff.ScanlineSize()];
            for (int y = 0; y < height; y++)
            {
                tiff.ReadScanline(line, y);
                for (int x = 0; x < width; x++)
                {
                    image[x, y] = bits == 16 ? BitConverter.ToUInt16(line, 2 * x) : line[x];
                }
            }
            return image;
        }

        public void Dispose() => tiff.Dispose();
    }

    public static class TiffFileWriter
    {
        public static void Write(string path, RawImage image, string description = null)
        {
            using (var tiff = Tiff.Open(path, "w") ?? throw new System.IO.IOException("Cannot write TIFF file " + path))
            {
                tiff.SetField(TiffTag.IMAGEWIDTH, image.Width);
                tiff.SetField(TiffTag.IMAGELENGTH, image.Height);
                tiff.SetField(TiffTag.BITSPERSAMPLE, image.BitsPerPixel);
                tiff.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tiff.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tiff.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
                tiff.SetField(TiffTag.ROWSPERSTRIP, image.Height);
                if (!string.IsNullOrEmpty(description))
                {
                    tiff.SetField(TiffTag.IMAGEDESCRIPTION, description);
                }
                int bytes = image.BitsPerPixel / 8;
                var line = new byte[image.Width * bytes];
                for (int y = 0; y < image.Height; y++)
                {
                    for (int x = 0; x < image.Width; x++)
                    {
                        if (bytes == 2)
                        {
                            BitConverter.GetBytes(image[x, y]).CopyTo(line, 2 * x);
                        }
                        else
                        {
                            line[x] = (byte)image[x, y];
                        }
                    }
                    tiff.WriteScanline(line, y);
                }
                tiff.WriteDirectory();
            }
        }
    }
}

namespace Rendario.SharedObjects
{
    public class MicroscopeImage
    {
        public MicroscopeImage(RawImage image) { Image = image; }
        public RawImage Image { get; }
    }
}

namespace Maps.Common.Utils
{
    public enum ProjectionTechnique { MAXIMUM, SUM, MinIntensity, MaxIntensity }

    /// <summary>Projects, pixel by pixel, the images added since the last Reset.</summary>
    public class MipCreator : IDisposable
    {
        private readonly bool inverseProjection;
        private readonly ProjectionTechnique technique;
        private long[] projection;
        private int width, height, bitsPerPixel;

        public MipCreator(bool inverseProjection, ProjectionTechnique technique)
        {
            this.inverseProjection = inverseProjection;
            this.technique = technique;
        }

        public void Reset() => projection = null;

        public void Close() => projection = null;

        public void Dispose() => Close();

        public void AddImages(IEnumerable<string> files)
        {
            foreach (var file in files)
            {
                using (var reader = new TiffFileReader(file))
                using (var image = reader.Read())
                {
                    Add(image);
                }
            }
        }

        public void SaveToFile(string metaData, string file)
        {
            using (var result = Result())
            {
                TiffFileWriter.Write(file, result, metaData);
            }
        }

        public void AddBitmapSource(BitmapSource bitmap)
        {
            bool wide = bitmap.Format == PixelFormats.Gray16;
            var image = new RawImage(bitmap.PixelWidth, bitmap.PixelHeight, wide ? 16 : 8);
            var pixels = new ushort[image.Data.Length];
            if (wide)
            {
                bitmap.CopyPixels(pixels, image.Width * 2, 0);
            }
            else
            {
                var bytes = new byte[image.Data.Length];
                bitmap.CopyPixels(bytes, image.Width, 0);
                pixels = bytes.Select(b => (ushort)b).ToArray();
            }
            pixels.CopyTo(image.Data, 0);
            Add(image);
        }

        public BitmapSource GetResult()
        {
            using (var result = Result())
            {
                if (result.BitsPerPixel == 16)
                {
                    return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray16, null, result.Data, width * 2);
                }
                return BitmapSource.Create(width, height, 96, 96, PixelFormats.Gray8, null, result.Data.Select(v => (byte)v).ToArray(), width);
            }
        }

        private void Add(RawImage image)
        {
            if (projection == null)
            {
                width = image.Width;
                height = image.Height;
                bitsPerPixel = image.BitsPerPixel;
                projection = Enumerable.Repeat(technique == ProjectionTechnique.MinIntensity ? long.MaxValue : technique == ProjectionTechnique.SUM ? 0 : long.MinValue, image.Data.Length).ToArray();
            }
            for (int i = 0; i < projection.Length; i++)
            {
                long value = inverseProjection ? image.MaxValue - image.Data[i] : image.Data[i];
                switch (technique)
                {
                    case ProjectionTechnique.SUM: projection[i] += value; break;
                    case ProjectionTechnique.MinIntensity: projection[i] = Math.Min(projection[i], value); break;
                    default: projection[i] = Math.Max(projection[i], value); break;
                }
            }
        }

        /// <summary>The projection, clipped to the range of the images' bit depth.</summary>
        private RawImage Result()
        {
            var result = new RawImage(width, height, bitsPerPixel);
            for (int i = 0; i < projection.Length; i++)
            {
                result.Data[i] = (ushort)Math.Min(projection[i], result.MaxValue);
            }
            return result;
        }
    }

    public class ImageFileHelper : IDisposable
    {
        private readonly Tiff tiff;

        public ImageFileHelper(string path)
        {
            tiff = Tiff.Open(path, "r") ?? throw new System.IO.IOException("Cannot read TIFF file " + path);
        }

        /// <summary>The tag's text in the given image directory of the file, or null.</summary>
        public string GetTiffTag(int tag, int directory)
        {
            if (directory >= tiff.NumberOfDirectories() || !tiff.SetDirectory((short)directory))
            {
                return null;
            }
            var value = tiff.GetField((TiffTag)tag);
            return value == null ? null : value[0].ToString();
        }

        public void Dispose() => tiff.Dispose();
    }
}
