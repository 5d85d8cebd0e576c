/*
 * Checks ImageProcess on synthetic pages from ScanJobTests.Page. The skew is measured on an edge
 * image built by the same chain used when scanning: shrink, reduce contrast, mean blur, then
 * Sobel. Further checks cover the nothing-found crop box and blank detection on noisy pages that
 * have gone through a JPEG round trip.
 */
using System.Drawing;
using System.IO;
using ScannerImage;
using Xunit;

namespace MivoNo.Tests
{
    /// <summary>
    /// The rules of the page processing that auto crop, deskew and blank page removal rest on.
    /// </summary>
    public class ImageProcessTests
    {
        [Fact]
        public void SkewOfATurnedPageIsMeasuredOnItsEdges()
        {
            ImageProcess process = new ImageProcess();
            // Both signs are tried, so the sign of the fitted slope is checked as well as its
            // size, within half a degree.
            foreach (float angle in new[] { 3f, -2f })
            {
                Bitmap edges = Edges(process, ScanJobTests.Page(1700, 2200, 1400, 1800, angle, true));
                Assert.InRange(process.GetSkewAngle7(edges), angle - 0.5, angle + 0.5);
            }
        }

        [Fact]
        public void CropBoxOfAnImageWithoutEdgesIsNothingFound()
        {
            ImageProcess process = new ImageProcess();
            // The paper covers the whole backing, so there is no border. After the filters no
            // pixel passes 100, and the nothing-found box comes back.
            Bitmap edges = Edges(process, ScanJobTests.Page(1700, 2200, 1700, 2200, 0, false));
            int left = -1, top = -1, right = -1, bottom = -1;

            process.CaculateCropPosColorWithFilter(edges, 100, ref left, ref top, ref right, ref bottom);

            // Nothing found shows as top equal to the height. AutoDeskewCropOnFlatbedScan tests
            // for exactly that.
            Assert.Equal(new[] { 0, edges.Height, 0, edges.Width }, new[] { left, top, right, bottom });
        }

        [Fact]
        public void BlankPageIsToldFromAPrintedOne()
        {
            ImageProcess process = new ImageProcess();
            Assert.True(process.IsBlankPage(Scanned(Noisy(ScanJobTests.Page(1700, 2200, 1700, 2200, 0, false)))));
            Assert.False(process.IsBlankPage(Scanned(Noisy(ScanJobTests.Page(1700, 2200, 1700, 2200, 0, true)))));
        }

        /// <summary>
        /// The worker's analysis steps for a 200 DPI page.
        /// </summary>
        private static Bitmap Edges(ImageProcess process, Bitmap page)
        {
            // A width of 1700 shrinks by 1700 / 400 = 4 to 425 x 550. Contrast -25 scales each
            // level's distance from mid-gray by (102 / 127)^2, about 0.65.
            Bitmap small = process.Contrast(process.CreateSmallImageForDeskew6(page), 0, -25);
            return process.ConvolutionFilter(process.ConvolutionFilterForMean3x3Blur(small, 1.0 / 9.0, 0), false);
        }

        /// <summary>
        /// Scanner noise: gray specks scattered over the page.
        /// </summary>
        private static Bitmap Noisy(Bitmap page)
        {
            System.Random random = new System.Random(1);
            // Specks of level 180 to 254 stay above the dark limit of 128, so noise alone must not
            // make a blank page count as printed.
            for (int i = 0; i < 2000; i++)
            {
                int level = random.Next(180, 255);
                page.SetPixel(random.Next(page.Width), random.Next(page.Height), Color.FromArgb(level, level, level));
            }
            return page;
        }

        private static Bitmap Scanned(Bitmap page)
        {
            // The page goes through JPEG at 200 DPI so that compression artefacts are part of the
            // tested image.
            return new Bitmap(new MemoryStream(ScanJobTests.Jpeg(page, 200)));
        }
    }
}
