/*
 * Drives ScanAPI end to end. The driver takes its pages from the folder named in ADFSPI_PAGES, and
 * each test feeds JPEG pages into its own temporary folder. The constructor makes fresh page and
 * output folders and loads the driver; Dispose frees the driver and deletes both folders. Scan
 * resets the shared report list and end event, starts a job, and blocks until Report sees a status
 * other than 1, so tests read the reports only after the job has ended. Environment variables are
 * process-wide, so parallel test runs are turned off.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using MivoNo;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MivoNo.Tests
{
    /// <summary>
    /// The jobs of the library, through ScanAPI and the scanner's stand-in, whose feeder is a folder of pages.
    /// </summary>
    public class ScanJobTests : IDisposable
    {
        /// <summary>
        /// Feed names pages page0.jpg, page1.jpg and so on, by the number of files already in this
        /// folder.
        /// </summary>
        private readonly string m_strPages = NewFolder();
        private readonly string m_strOut = NewFolder();
        private readonly ScanAPI m_Scanner = new ScanAPI();
        /// <summary>
        /// Report adds to this list under a lock. Tests read it only after the end event is set.
        /// </summary>
        private readonly List<KeyValuePair<int, string>> m_Reports = new List<KeyValuePair<int, string>>();
        /// <summary>
        /// This is a manual reset event, so Scan must reset it before each job. Otherwise an end
        /// left over from the previous job would release the wait at once.
        /// </summary>
        private readonly ManualResetEvent m_JobEnded = new ManualResetEvent(false);

        public ScanJobTests()
        {
            // The driver's pages come from this folder. Clearing ADFSPI_KEY stops a key set by an
            // earlier test from reaching this one.
            Environment.SetEnvironmentVariable("ADFSPI_PAGES", m_strPages);
            Environment.SetEnvironmentVariable("ADFSPI_KEY", null);
            Assert.True(m_Scanner.LoadDriver());
        }

        public void Dispose()
        {
            m_Scanner.FreeDriver();
            Directory.Delete(m_strPages, true);
            Directory.Delete(m_strOut, true);
        }

        [Fact]
        public void LoadDriverAndFreeDriver()
        {
            // A second free must still succeed, and loading must work again afterwards; Dispose
            // frees once more.
            Assert.True(m_Scanner.FreeDriver());
            Assert.True(m_Scanner.FreeDriver());
            Assert.True(m_Scanner.LoadDriver());
        }

        [Fact]
        public void FeederScanSavesOneJpegAPage()
        {
            for (int i = 0; i < 3; i++)
            {
                Feed(Page(800, 1000, 800, 1000, 0, true), 200);
            }
            // Four inches at 250 DPI is asked for, yet each saved page must keep its 800 x 1000
            // size.
            List<KeyValuePair<int, string>> reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_GRAY, 250, 4);

            // Each page but the last reports 1 with its file; the last reports 0 with its file,
            // which ends the job.
            Assert.Equal(new[] { 1, 1, 0 }, reports.ConvertAll(r => r.Key));
            Assert.Equal(3, Directory.GetFiles(m_strOut, "*.jpg").Length);
            foreach (KeyValuePair<int, string> report in reports)
            {
                using (Bitmap saved = new Bitmap(report.Value))
                {
                    Assert.Equal(ImageFormat.Jpeg.Guid, saved.RawFormat.Guid);
                    Assert.Equal(new Size(800, 1000), saved.Size);
                }
            }

            // A page the driver leaves empty is dropped, and the job still ends.
            File.WriteAllBytes(Path.Combine(m_strPages, "page3.jpg"), new byte[0]);
            // The three good pages report 1. The empty page3.jpg ends the job with 0 and no file.
            reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_GRAY, 250, 4);

            Assert.Equal(new[] { 1, 1, 1, 0 }, reports.ConvertAll(r => r.Key));
            Assert.Equal("", reports[3].Value);
        }

        [Fact]
        public void LineartScanSavesOneBitBmpAtThreshold128()
        {
            // Two gray squares, at levels 100 and 160, sit on either side of the threshold 128.
            // The first must turn black and the second white.
            Bitmap page = Page(800, 1000, 800, 1000, 0, false);
            using (Graphics g = Graphics.FromImage(page))
            {
                g.FillRectangle(new SolidBrush(Color.FromArgb(100, 100, 100)), 100, 100, 200, 200);
                g.FillRectangle(new SolidBrush(Color.FromArgb(160, 160, 160)), 400, 100, 200, 200);
            }
            Feed(page, 200);
            List<KeyValuePair<int, string>> reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_BLACK, 200, 4);

            Assert.Equal(0, reports[0].Key);
            Assert.Equal(".bmp", Path.GetExtension(reports[0].Value));
            using (Bitmap saved = new Bitmap(reports[0].Value))
            {
                Assert.Equal(PixelFormat.Format1bppIndexed, saved.PixelFormat);
                // (200, 200) lies in the first square and (500, 200) in the second.
                Assert.Equal(Color.Black.ToArgb(), saved.GetPixel(200, 200).ToArgb());
                Assert.Equal(Color.White.ToArgb(), saved.GetPixel(500, 200).ToArgb());
            }
        }

        [Fact]
        public void AutoCropStraightensAndCutsThePageOrKeepsAPageWithoutEdges()
        {
            // An 800 x 1000 paper turned 4 degrees on an 1100 x 1400 black backing, followed by a
            // page that is all paper and has no edge.
            Feed(Page(1100, 1400, 800, 1000, 4, true), 200);
            Feed(Page(1100, 1400, 1100, 1400, 0, false), 200);
            // 5.5 inches at 200 DPI gives the 1100-pixel width of the fed pages.
            List<KeyValuePair<int, string>> reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 200, 5.5f, true, true);

            Assert.Equal(2, reports.Count);
            // The cut page may be up to 25 pixels off the paper's size. The edgeless page must
            // keep its full size exactly.
            AssertSize(new Size(800, 1000), reports[0].Value, 25);
            AssertSize(new Size(1100, 1400), reports[1].Value, 0);

            // Both fed pages are deleted, so only the next page is scanned.
            File.Delete(Directory.GetFiles(m_strPages)[0]);
            File.Delete(Directory.GetFiles(m_strPages)[0]);
            // The folder is empty again, so this page is named page0.jpg.
            Feed(Page(1100, 1400, 800, 1000, 0, true), 200);
            // Auto crop alone, on an unturned paper, must still cut away the black backing.
            reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 200, 5.5f, true, false);

            AssertSize(new Size(800, 1000), reports[0].Value, 25);
        }

        [Fact]
        public void BlankPageRemovalDropsBlankPages()
        {
            Feed(Page(800, 1000, 800, 1000, 0, true), 200);
            Feed(Page(800, 1000, 800, 1000, 0, false), 200);
            // Blank page removal is on, with a printed page followed by a blank one.
            List<KeyValuePair<int, string>> reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 200, 4, false, false, true);

            Assert.Equal(2, reports.Count);
            Assert.Equal(1, reports[0].Key);
            Assert.True(File.Exists(reports[0].Value));
            // The blank page's place is taken by the end report: status 0 and no file. Only the
            // printed page is written.
            Assert.Equal(new KeyValuePair<int, string>(0, ""), reports[1]);
            Assert.Single(Directory.GetFiles(m_strOut));
        }

        [Fact]
        public void HundredDpiScanCutsThePageBackToTheWidth()
        {
            // 848 pixels at 100 DPI is 8.48 inches, so the 8-inch area cuts the page to 800.
            Feed(Page(848, 1100, 848, 1100, 0, true), 100);
            // 150 DPI snaps down to 100, below 100 gives 200, which is not cut back.
            List<KeyValuePair<int, string>> reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 150, 8);
            AssertSize(new Size(800, 1100), reports[0].Value, 0);

            reports = Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 50, 4);
            AssertSize(new Size(848, 1100), reports[0].Value, 0);
        }

        [Fact]
        public void FlatbedScanTakesTheOnePageOnTheGlassAndKeepsItBlank()
        {
            Feed(Page(800, 1000, 800, 1000, 0, false), 200);
            Feed(Page(800, 1000, 800, 1000, 0, true), 200);
            // Two pages are fed with blank page removal on, yet one report is expected and its
            // file must exist.
            List<KeyValuePair<int, string>> reports = Scan(Forms.nScanSourceTypes.SOURCE_FLATBED, Forms.nScanModeTypes.nMODE_COLOR, 200, 4, false, false, true);

            Assert.Single(reports);
            Assert.Equal(0, reports[0].Key);
            Assert.True(File.Exists(reports[0].Value));
        }

        [Fact]
        public void FlatbedPreviewLeavesThePreviewOnlyInAFolderThatExists()
        {
            // 848 x 1184 at 100 DPI. The preview is expected as preview.bmp in the given folder.
            Feed(Page(848, 1184, 848, 1184, 0, true), 100);
            string missing = Path.Combine(m_strOut, "missing");

            m_Scanner.FlatbedPreview(missing, Report);
            // The preview does not create a folder that is missing.
            Assert.False(Directory.Exists(missing));
            m_Scanner.FlatbedPreview(m_strOut, Report);

            Assert.True(File.Exists(Path.Combine(m_strOut, "preview.bmp")));
            // Neither preview call reports through the callback, so a caller has no end status to
            // wait for.
            Assert.Empty(m_Reports);
        }

        [Fact]
        public void GetKeyInfoGivesTheKeyOr0xF0()
        {
            // The key is set after LoadDriver and is still seen, so it is read when GetKeyInfo is
            // called.
            Environment.SetEnvironmentVariable("ADFSPI_KEY", "0x21");
            Assert.Equal(0x21, m_Scanner.GetKeyInfo());

            // A pages folder that does not exist makes GetKeyInfo give 0xF0.
            Environment.SetEnvironmentVariable("ADFSPI_PAGES", m_strPages + "-unplugged");
            Assert.Equal(0xF0, m_Scanner.GetKeyInfo());
        }

        [Fact]
        public void GetPaperStatusTellsWhetherTheFeederHoldsPaper()
        {
            // The page folder starts empty, so the feeder reports no paper.
            Assert.False(m_Scanner.GetPaperStatus());
            Feed(Page(800, 1000, 800, 1000, 0, false), 200);
            Assert.True(m_Scanner.GetPaperStatus());
        }

        [Fact]
        public void CalibrationReportsDoneOrLoadSpiFail()
        {
            // nError starts at -1 so the test shows that Calibration writes 0.
            int nError = -1;
            m_Scanner.Calibration(ref nError);
            Assert.Equal(0, nError);

            Environment.SetEnvironmentVariable("ADFSPI_PAGES", m_strPages + "-unplugged");
            m_Scanner.Calibration(ref nError);
            // The same missing pages folder turns calibration into LOAD_SPI_FAIL, which is 1.
            Assert.Equal((int)Forms.nErrorTypes.LOAD_SPI_FAIL, nError);
        }

        [Fact]
        public void DriverErrorsGoStraightToTheCallback()
        {
            Feed(Page(800, 1000, 800, 1000, 0, true), 200);
            // 9 inches is wider than the glass: SCAN_STATUS_OUT_OF_LIMIT.
            Assert.Equal(new[] { new KeyValuePair<int, string>(3, "") }, Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 200, 9));

            // Deleting the only page leaves the feeder empty.
            File.Delete(Directory.GetFiles(m_strPages)[0]);
            // No paper: SCAN_STATUS_VSCAN_FAIL.
            Assert.Equal(new[] { new KeyValuePair<int, string>(7, "") }, Scan(Forms.nScanSourceTypes.SOURCE_ADF, Forms.nScanModeTypes.nMODE_COLOR, 200, 4));
            // Neither failed job writes an output file.
            Assert.Empty(Directory.GetFiles(m_strOut));
        }

        /// <summary>
        /// White paper of paperWidth x paperHeight, turned by angle degrees about the centre of a black backing
        /// of width x height, with three printed lines when printed.
        /// </summary>
        internal static Bitmap Page(int width, int height, int paperWidth, int paperHeight, float angle, bool printed)
        {
            Bitmap page = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (Graphics g = Graphics.FromImage(page))
            {
                g.Clear(Color.Black);
                // The origin moves to the centre so that RotateTransform turns the paper about the
                // middle. In y-down coordinates a positive angle turns clockwise.
                g.TranslateTransform(width / 2f, height / 2f);
                g.RotateTransform(angle);
                g.FillRectangle(new SolidBrush(Color.FromArgb(240, 240, 240)), -paperWidth / 2, -paperHeight / 2, paperWidth, paperHeight);
                for (int i = 0; printed && i < 3; i++)
                {
                    g.FillRectangle(Brushes.Black, -paperWidth / 3, -paperHeight / 3 + i * 40, paperWidth * 2 / 3, 4);
                }
            }
            return page;
        }

        /// <summary>
        /// A JPEG as the scanner writes it, carrying its DPI (the JFIF density), which System.Drawing leaves out under Mono.
        /// </summary>
        internal static byte[] Jpeg(Bitmap page, int dpi)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                page.Save(ms, ImageFormat.Jpeg);
                byte[] data = ms.ToArray();
                // These bytes rewrite the JFIF density: a unit byte of 1 means dots per inch,
                // followed by X and Y density high byte first. For example, 200 DPI writes 0 and
                // 200 into each density field.
                data[13] = 1;
                data[14] = data[16] = (byte)(dpi >> 8);
                data[15] = data[17] = (byte)dpi;
                return data;
            }
        }

        private static string NewFolder()
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
        }

        private void Feed(Bitmap page, int dpi)
        {
            // The name comes from the count of files already present, so the third page fed is
            // page2.jpg.
            File.WriteAllBytes(Path.Combine(m_strPages, "page" + Directory.GetFiles(m_strPages).Length + ".jpg"), Jpeg(page, dpi));
        }

        private List<KeyValuePair<int, string>> Scan(Forms.nScanSourceTypes source, Forms.nScanModeTypes mode, uint dpi, float right,
            bool autoCrop = false, bool deskew = false, bool blankPageRemoval = false)
        {
            m_Reports.Clear();
            m_JobEnded.Reset();
            // The area runs from 0, 0 to right, 11, and every output goes to m_strOut.
            m_Scanner.ScanImage((uint)source, (uint)mode, dpi, 0, 0, right, 11, m_strOut, false, autoCrop, deskew, blankPageRemoval, 0, Report);
            // The wait lasts thirty seconds, after which the test fails rather than hangs.
            Assert.True(m_JobEnded.WaitOne(30000), "the job did not end");
            return m_Reports;
        }

        private void Report(int nStatus, string strFile)
        {
            lock (m_Reports)
            {
                m_Reports.Add(new KeyValuePair<int, string>(nStatus, strFile));
            }
            // Any status other than 1 ends the job, including the driver errors 3 and 7.
            if (nStatus != 1)
            {
                m_JobEnded.Set();
            }
        }

        private static void AssertSize(Size expected, string file, int tolerance)
        {
            using (Bitmap saved = new Bitmap(file))
            {
                // The tolerance applies the same way to width and height; 0 demands the exact
                // size.
                Assert.InRange(saved.Width, expected.Width - tolerance, expected.Width + tolerance);
                Assert.InRange(saved.Height, expected.Height - tolerance, expected.Height + tolerance);
            }
        }
    }
}
