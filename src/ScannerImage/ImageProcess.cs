using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ScannerImage
{
    /// <summary>
    /// Page processing for the scan worker: the analysis copy and the filters that auto crop and deskew
    /// rest on, and blank page detection. The filters return new 24bpp images and keep the resolution.
    /// </summary>
    public class ImageProcess
    {
        /// <summary>
        /// Edge level above which a pixel of the edge image counts as an edge.
        /// </summary>
        private const int nEdgeThreshold = 100;

        private static readonly int[] Mean = { 1, 1, 1, 1, 1, 1, 1, 1, 1 };
        private static readonly int[] SobelX = { -1, 0, 1, -2, 0, 2, -1, 0, 1 };
        private static readonly int[] SobelY = { -1, -2, -1, 0, 0, 0, 1, 2, 1 };

        /// <summary>
        /// Skew in degrees measured by the last GetSkewAngle7; DoSkew turns images back by it.
        /// </summary>
        private double m_dSkewAngle;

        /// <summary>
        /// The reduced analysis copy: the page shrunk by a whole factor to about 400 pixels wide.
        /// </summary>
        public Bitmap CreateSmallImageForDeskew6(Bitmap page)
        {
            int nScale = Math.Max(1, page.Width / 400);
            return Draw24bpp(page, Math.Max(1, page.Width / nScale), Math.Max(1, page.Height / nScale), 0);
        }

        /// <summary>
        /// Per channel ((v + brightness) / 255 - 0.5) * ((127 + contrast) / 127)^2 + 0.5, as in the
        /// gamma table, back to 0..255.
        /// </summary>
        public Bitmap Contrast(Bitmap img, int brightness, int contrast)
        {
            double gain = Math.Pow((127 + contrast) / 127.0, 2.0);
            int stride;
            byte[] src = GetPixels(img, out stride);
            return Map(img, stride, (x, y, c) => (((src[y * stride + x * 3 + c] + brightness) / 255.0 - 0.5) * gain + 0.5) * 255.0);
        }

        /// <summary>
        /// The 3x3 sum of each channel times factor plus offset; 1/9 and 0 make a mean blur.
        /// </summary>
        public Bitmap ConvolutionFilterForMean3x3Blur(Bitmap img, double factor, int offset)
        {
            int stride;
            byte[] src = GetPixels(img, out stride);
            return Map(img, stride, (x, y, c) => Sum3x3(src, stride, img.Width, img.Height, x, y, c, Mean) * factor + offset);
        }

        /// <summary>
        /// Sobel edge filter, |gx| + |gy| of each channel: bright where the level changes, dark elsewhere.
        /// With bGrayscale the gray level of each pixel is filtered instead, into all three channels.
        /// </summary>
        public Bitmap ConvolutionFilter(Bitmap img, bool bGrayscale)
        {
            int stride;
            byte[] src = GetPixels(img, out stride);
            if (bGrayscale)
            {
                for (int y = 0; y < img.Height; y++)
                {
                    for (int x = 0; x < img.Width; x++)
                    {
                        int i = y * stride + x * 3;
                        src[i] = src[i + 1] = src[i + 2] = (byte)Level(src, i);
                    }
                }
            }
            return Map(img, stride, (x, y, c) => Math.Abs(Sum3x3(src, stride, img.Width, img.Height, x, y, c, SobelX))
                                               + Math.Abs(Sum3x3(src, stride, img.Width, img.Height, x, y, c, SobelY)));
        }

        /// <summary>
        /// Measures the skew on an edge image from the first edge pixel from the top of each column: a
        /// line is fitted over the middle half of those columns, away from the page's corners and sides.
        /// </summary>
        /// <returns>The angle in degrees, positive when the edge falls to the right; 0 without edges.</returns>
        public double GetSkewAngle7(Bitmap edges)
        {
            int stride;
            byte[] pixels = GetPixels(edges, out stride);
            List<CoordinateXY> points = new List<CoordinateXY>();
            for (int x = 0; x < edges.Width; x++)
            {
                for (int y = 0; y < edges.Height; y++)
                {
                    if (Level(pixels, y * stride + x * 3) > nEdgeThreshold)
                    {
                        points.Add(new CoordinateXY { nX = x, nY = y });
                        break;
                    }
                }
            }
            double n = 0, sumX = 0, sumY = 0, sumXX = 0, sumXY = 0;
            foreach (CoordinateXY point in points.GetRange(points.Count / 4, points.Count / 2))
            {
                n++;
                sumX += point.nX;
                sumY += point.nY;
                sumXX += (double)point.nX * point.nX;
                sumXY += (double)point.nX * point.nY;
            }
            double denominator = n * sumXX - sumX * sumX;
            m_dSkewAngle = denominator > 0 ? Math.Atan((n * sumXY - sumX * sumY) / denominator) * 180.0 / Math.PI : 0;
            return m_dSkewAngle;
        }

        /// <summary>
        /// Turns the image back by the last measured skew about its centre; uncovered corners are black.
        /// </summary>
        public Bitmap DoSkew(Bitmap img)
        {
            return Draw24bpp(img, img.Width, img.Height, -m_dSkewAngle);
        }

        /// <summary>
        /// Finds the bounding box of the pixels brighter than threshold. When there is none, the box is
        /// left 0, top Height, right 0, bottom Width.
        /// </summary>
        /// <returns>The image that was searched.</returns>
        public Bitmap CaculateCropPosColorWithFilter(Bitmap edges, int threshold, ref int left, ref int top, ref int right, ref int bottom)
        {
            int stride;
            byte[] pixels = GetPixels(edges, out stride);
            left = edges.Width;
            top = edges.Height;
            right = -1;
            bottom = -1;
            for (int y = 0; y < edges.Height; y++)
            {
                for (int x = 0; x < edges.Width; x++)
                {
                    if (Level(pixels, y * stride + x * 3) > threshold)
                    {
                        left = Math.Min(left, x);
                        top = Math.Min(top, y);
                        right = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }
                }
            }
            if (right < 0)
            {
                left = 0;
                top = edges.Height;
                right = 0;
                bottom = edges.Width;
            }
            return edges;
        }

        /// <summary>
        /// Cuts the page to a box found on the analysis copy, scaled to the page's pixels.
        /// </summary>
        public Bitmap CropWhiteSpace(Bitmap analysis, Bitmap page, int left, int top, int right, int bottom)
        {
            double scaleX = (double)page.Width / analysis.Width;
            double scaleY = (double)page.Height / analysis.Height;
            int x1 = (int)(left * scaleX);
            int y1 = (int)(top * scaleY);
            int x2 = Math.Min(page.Width, (int)Math.Ceiling((right + 1) * scaleX));
            int y2 = Math.Min(page.Height, (int)Math.Ceiling((bottom + 1) * scaleY));
            return KeepResolution(page, page.Clone(new Rectangle(x1, y1, x2 - x1, y2 - y1), page.PixelFormat));
        }

        /// <summary>
        /// A page is blank when fewer than one in 2000 of its pixels, a margin of a twentieth aside, are
        /// darker than 128: scanner noise and JPEG artefacts on white paper stay far above that.
        /// </summary>
        public bool IsBlankPage(Bitmap page)
        {
            int stride;
            byte[] pixels = GetPixels(page, out stride);
            int marginX = page.Width / 20;
            int marginY = page.Height / 20;
            long dark = 0;
            for (int y = marginY; y < page.Height - marginY; y++)
            {
                for (int x = marginX; x < page.Width - marginX; x++)
                {
                    if (Level(pixels, y * stride + x * 3) < 128)
                    {
                        dark++;
                    }
                }
            }
            return dark * 2000 < (long)(page.Width - 2 * marginX) * (page.Height - 2 * marginY);
        }

        /// <summary>
        /// Finds the document on the flatbed glass by its edges, straightens it and cuts it out; the page
        /// comes back unchanged when no edge is found.
        /// </summary>
        public Bitmap AutoDeskewCropOnFlatbedScan(Bitmap page)
        {
            Bitmap edges = ConvolutionFilter(ConvolutionFilterForMean3x3Blur(CreateSmallImageForDeskew6(page), 1.0 / 9.0, 0), false);
            GetSkewAngle7(edges);
            edges = DoSkew(edges);
            int left = 0, top = 0, right = 0, bottom = 0;
            CaculateCropPosColorWithFilter(edges, nEdgeThreshold, ref left, ref top, ref right, ref bottom);
            if (top == edges.Height)
            {
                return page;
            }
            return CropWhiteSpace(edges, DoSkew(page), left, top, right, bottom);
        }

        /// <summary>
        /// Draws any image into a new 24bpp one of the given size on black, turned by angle degrees
        /// about its centre.
        /// </summary>
        private static Bitmap Draw24bpp(Bitmap src, int width, int height, double angle)
        {
            Bitmap result = KeepResolution(src, new Bitmap(width, height, PixelFormat.Format24bppRgb));
            using (Graphics g = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                g.Clear(Color.Black);
                g.InterpolationMode = InterpolationMode.HighQualityBilinear;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform((float)angle);
                g.TranslateTransform(-width / 2f, -height / 2f);
                g.DrawImage(src, new Rectangle(0, 0, width, height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
            }
            return result;
        }

        /// <summary>
        /// The image's pixels as 24bpp rows (blue, green, red), read with LockBits.
        /// </summary>
        private static byte[] GetPixels(Bitmap img, out int stride)
        {
            if (img.PixelFormat != PixelFormat.Format24bppRgb)
            {
                using (Bitmap copy = Draw24bpp(img, img.Width, img.Height, 0))
                {
                    return GetPixels(copy, out stride);
                }
            }
            BitmapData data = img.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
            try
            {
                stride = data.Stride;
                byte[] pixels = new byte[stride * img.Height];
                Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
                return pixels;
            }
            finally
            {
                img.UnlockBits(data);
            }
        }

        /// <summary>
        /// A new 24bpp image of img's size and resolution whose channels are value(x, y, channel), clamped.
        /// </summary>
        private static Bitmap Map(Bitmap img, int stride, Func<int, int, int, double> value)
        {
            byte[] pixels = new byte[stride * img.Height];
            for (int y = 0; y < img.Height; y++)
            {
                for (int x = 0; x < img.Width; x++)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        double v = value(x, y, c);
                        pixels[y * stride + x * 3 + c] = (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
                    }
                }
            }
            Bitmap result = KeepResolution(img, new Bitmap(img.Width, img.Height, PixelFormat.Format24bppRgb));
            BitmapData data = result.LockBits(new Rectangle(0, 0, img.Width, img.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
            result.UnlockBits(data);
            return result;
        }

        /// <summary>
        /// The kernel-weighted 3x3 sum of one channel around (x, y); pixels past the border repeat the edge.
        /// </summary>
        private static int Sum3x3(byte[] pixels, int stride, int width, int height, int x, int y, int channel, int[] kernel)
        {
            int sum = 0;
            for (int k = 0; k < 9; k++)
            {
                int xx = Math.Min(width - 1, Math.Max(0, x + k % 3 - 1));
                int yy = Math.Min(height - 1, Math.Max(0, y + k / 3 - 1));
                sum += kernel[k] * pixels[yy * stride + xx * 3 + channel];
            }
            return sum;
        }

        /// <summary>
        /// Gives result the resolution of src, where src has one (a JPEG may load with none under Mono).
        /// </summary>
        private static Bitmap KeepResolution(Bitmap src, Bitmap result)
        {
            if (src.HorizontalResolution > 0 && src.VerticalResolution > 0)
            {
                result.SetResolution(src.HorizontalResolution, src.VerticalResolution);
            }
            return result;
        }

        /// <summary>
        /// The mean of a 24bpp pixel's three channels.
        /// </summary>
        private static int Level(byte[] pixels, int index)
        {
            return (pixels[index] + pixels[index + 1] + pixels[index + 2]) / 3;
        }
    }
}
