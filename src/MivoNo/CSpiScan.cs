/*
 * Drives a scanner through the native ADF_ functions and turns the raw page files it writes into
 * finished images. SetParameter stores settings; StartScan or PreviewScan prepares a temporary
 * folder, opens the device with retries, loads a gamma table and parameters, and starts the driver
 * with ScanImgCallback. The driver reports each page file through that callback, which appends the
 * name to the shared list in CScanGlobal and starts one worker thread running DoImageProcess. The
 * worker polls that list and may crop, deskew or drop blank pages. It then converts and saves each
 * page and reports status 1 per page and 0 at the end to the caller's callback. The complete flag
 * in CScanGlobal tells the worker when no more pages will arrive.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Runtime.InteropServices;

namespace MivoNo
{
    /// <summary>
    /// Mitalix ADF Scanner SDK CS Wrapper Class ver.1.0.0.2
    /// </summary>
    public class CScanGlobal
    {
        /// <summary>
        /// Names of raw page files reported by the driver, in arrival order. ScanImgCallback
        /// appends them, DoImageProcess reads them by index and joins each to its source folder by
        /// plain string concatenation, and StartScan and the normal end of the worker loop clear
        /// it; PreviewScan does not clear it.
        /// </summary>
        internal static List<string> m_strSpiScanFile = new List<string>();
        /// <summary>
        /// Folder for raw page files, set by the constructor to an ADFTemp folder under the local
        /// application data folder. It ends with a separator so file names can be appended
        /// directly; StartScan creates or empties it.
        /// </summary>
        internal static string m_strTempSavePath;
        /// <summary>
        /// Set to true by ScanImgCallback once the driver reports the end of the job or an error,
        /// and reset by StartScan and PreviewScan. It is volatile so the worker's polling sees the
        /// write; the worker stops only when this is true and every listed file has been handled.
        /// </summary>
        internal static volatile bool m_bSpiScanFileComplete = false;
    }

    /// <summary>
    /// Holds the scan settings, the caller's callback and the worker thread for one scanner
    /// session. The native calls are static, and the file list and the crop, deskew, blank-page and
    /// threshold settings are static too, so they are shared by every instance.
    /// </summary>
    internal class CSpiScan
    {
        /// <summary>
        /// Settings passed by value to ADF_SetParameters. Field order and types set the layout the
        /// native side receives, so fields must not be reordered or retyped; the bool fields
        /// marshal as 4-byte values by default.
        /// </summary>
        public struct ADF_SETPARAMETERS
        {
            /// <summary>
            /// Compared against Forms.nScanModeTypes values; StartScan sends nMODE_TEXT to the
            /// device in place of nMODE_BLACK.
            /// </summary>
            public int nScanMode;
            /// <summary>
            /// One of 600, 300, 200 or 100 when set by SetParameter, and the scale used to turn
            /// inches into the scan area.
            /// </summary>
            public int nScanDPI;
            public int nScanSource;
            /// <summary>
            /// Scan area in device pixels at nScanDPI, not inches: SetParameter multiplies inch
            /// values by the DPI and rounds the right and bottom edges down to a multiple of 8.
            /// </summary>
            public int nScanArea_x1;
            public int nScanArea_y1;
            public int nScanArea_x2;
            public int nScanArea_y2;
            public int nBrightness;
            public int nContrast;
            public bool bAutoBrightnessContrast;
            public bool bUltrasonicDetect;
            public bool bStopScanOverlap;
            public bool bBlankPageRemoval;
            public bool bPreviewScan;
            /// <summary>
            /// Set to 2 by SetParameter and to 0 by PreviewScan, whose own comment marks 0 as BMP.
            /// </summary>
            public int nFileFormat;
        }

        /// <summary>
        /// Signature shared by the driver's page callback and the caller's callback. The driver
        /// passes a status and a file name; the caller receives 1 with a saved file path per page,
        /// 0 at the end, or the driver's error status unchanged.
        /// </summary>
        public delegate bool PFSCANNINGCALLBACK(int nStatus, string strFile);

        // Open device
        [DllImport("ADFSpi_tw.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_Open();

        // Close device
        [DllImport("ADFSpi_tw.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_Close();

        // SetParameters function
        [DllImport("ADFSpi_tw.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_SetParameters(string strSaveParh, string strSaveFilename, ADF_SETPARAMETERS param);

        // To start scanning, it will call function that you defined
        [DllImport("ADFSpi_tw.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_StartScan(PFSCANNINGCALLBACK pfScanningCallback);

        // Stop scanning
        [DllImport("ADFSpi_tw.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_StopScan();

        // SetGamma function
        [DllImport("ADFSpi_tw.dll",CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_SetGamma(IntPtr nGamma);

        // Get device paper status
        [DllImport("ADFSpi_tw.dll", EntryPoint = "ADF_GetStatus", CallingConvention = CallingConvention.StdCall)]
        public static extern int ADF_GetPaperStatus();

        // Get device button status
        [DllImport("ADFSpi_tw.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int GetKeyStatus(ref byte bKey);

        // Calibration
        [DllImport("ADFSpi_tw.dll", CallingConvention = CallingConvention.StdCall)]
        public static extern int MnShadingScan();

        private int m_nADFScanCount;
        private int m_nScanSource;
        private int m_nScanMode;
        private static int m_nThreshold; // for black and white mode threshold
        private string m_strSavePath;
        private string m_strTempPath;
        /// <summary>
        /// Caller's callback. Error statuses reach it from ScanImgCallback, while page and
        /// completion results reach it from the worker thread, so it must be ready to run off the
        /// thread that started the scan.
        /// </summary>
        PFSCANNINGCALLBACK m_fScanningCallback;
        // Keeps the delegate handed to ADF_StartScan alive while the driver may still call it.
        PFSCANNINGCALLBACK m_fSpiScanCallback;
        /// <summary>
        /// Set true by the constructor; DoImageProcess deletes an undersized page file on its fifth
        /// check only while this is true.
        /// </summary>
        private bool m_bIsFinishScan;
        /// <summary>
        /// While true, a status 0 from the driver ends the job without queueing its file for
        /// processing.
        /// </summary>
        private bool m_bIsPreview;
        /// <summary>
        /// At most one worker per job: ScanImgCallback creates it on the first queued page, and
        /// StartScan and PreviewScan abort and drop any previous one before a new job.
        /// </summary>
        private Thread imgProcessThread;
        /// <summary>
        /// It is read only by Open.
        /// </summary>
        private bool m_bSpiLoaded;

        /// <summary>
        /// Page-processing switches written by SetParameter and read by DoImageProcess; being
        /// static, they are shared by every instance.
        /// </summary>
        private static bool m_bIsAutoCrop = false;
        private static bool m_bIsAutoDeskew = false;
        private static bool m_bIsBlankPageRemoval = false;
        private static bool m_bIsAutoCropOnFlatbed = false;

        /// <summary>
        /// Set by StartScan when the DPI is 100; DoImageProcess then narrows each page with
        /// A4ScaleDown before saving.
        /// </summary>
        private bool bSizeScaleDown;

        /// <summary>
        /// Settings kept from SetParameter. StartScan copies this struct and edits only the copy,
        /// so the caller's values persist for the next scan; A4ScaleDown reads its scan area.
        /// </summary>
        private ADF_SETPARAMETERS g_SetPara;

        public CSpiScan()
        {
            // Default cutoff for black-and-white conversion; StartScan sets it again for each
            // scan.
            m_nThreshold = 128;
            m_bIsFinishScan = true;
            // Being static, this path is set again by every instance that is constructed.
            CScanGlobal.m_strTempSavePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + Path.DirectorySeparatorChar + "ADFTemp" + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// To open selected device, you can use <see cref="Close()"/> function to release resouce.
        /// </summary>
        /// <returns>Return TRUE if open device successfully, other-wise return FALSE.</returns>
        public bool Open()
        {
            // Open and Close only track a flag: a second Open without Close returns false, and
            // neither touches the device; StartScan, PreviewScan and Calibration open and close
            // the device themselves.
            if (true == m_bSpiLoaded)
                return false; // duplicated loading
            m_bSpiLoaded = true; // set loaded flag
            return true;
        }

        /// <summary>
        /// To release allocted resource that used by scanner API.
        /// </summary>
        /// <returns></returns>
        public bool Close()
        {
            m_bSpiLoaded = false; // reset loaded flag
            return true;
        }

        /// <summary>
        /// Called by the driver after ADF_StartScan for each event. Status 1 queues a page file
        /// mid-job; status 0 queues the last one (except in preview) and ends the job; both start
        /// the worker if none runs. Statuses 2 to 8 go straight to the caller. The return value is
        /// always true.
        /// </summary>
        private bool ScanImgCallback(int nStatus,string strFile)
        {
            switch (nStatus)
            {
                case 0: //SCAN_STATUS_FINISH
                    if (!m_bIsPreview)
                    {
                        CScanGlobal.m_strSpiScanFile.Add(strFile);
                        if (imgProcessThread == null)
                        {
                            imgProcessThread = new Thread(() => DoImageProcess(m_strTempPath, m_strSavePath));
                            imgProcessThread.Start();
                        }
                    }
                    CScanGlobal.m_bSpiScanFileComplete = true;
                    // After a finish the device is stopped and closed here, while the worker may
                    // still be processing queued files.
                    ADF_StopScan();
                    ADF_Close();
                    break;
                // Page delivered while the scan continues; unlike status 0 it is queued in preview
                // mode too, and the device stays open.
                case 1:
                    CScanGlobal.m_strSpiScanFile.Add(strFile);
                    if (imgProcessThread == null)
                    {
                        imgProcessThread = new Thread(() => DoImageProcess(m_strTempPath,m_strSavePath));
                        imgProcessThread.Start();
                    }
                    break;
                // Errors bypass the worker: the caller gets the driver's status at once, and
                // setting the complete flag lets the worker finish pages already queued, sending
                // status 0 for the last one, and then exit.
                case 2: //SCAN_STATUS_MEM_NOT_ENOUGH
                case 3: //SCAN_STATUS_OUT_OF_LIMIT
                case 6: //SCAN_STATUS_SPI_BUSY
                case 7: //SCAN_STATUS_VSCAN_FAIL
                case 4: //SCAN_STATUS_RETURN_RESULT_FAIL
                case 5: //SCAN_STATUS_INDICATE_PROGRESS_FAIL
                case 8: //SCAN_STATUS_OPEN_SPI_FAIL
                    m_fScanningCallback(nStatus, strFile); // Notify user error message
                    CScanGlobal.m_bSpiScanFileComplete = true;
                    ADF_StopScan();
                    ADF_Close();
                    break;

            }
            return true;
        }

        /// <summary>
        /// To set parameters before scan function.
        /// </summary>
        /// <param name="nScanSource"><see cref="Forms.nScanSourceTypes"/></param>
        /// <param name="nScanMode"><see cref="Forms.nScanModeTypes"/></param>
        /// <param name="nRes"></param>
        /// <param name="fLeft">The left coordinate of the scan region in inches</param>
        /// <param name="fTop">The top coordinate of the scan region in inches</param>
        /// <param name="fRight">The right coordinate of the scan region in inches</param>
        /// <param name="fBottom">The bottom coordinate of the scan region in inches</param>
        /// <param name="strFileFolder">The location to save scanned data to</param>
        /// <param name="bUltrasonicDetect">Enable the ultrasonic detect function or not</param>
        /// <param name="nBrightness">Image brightness value</param>
        public void SetParameter(UInt32 nScanSource, UInt32 nScanMode, UInt32 nRes, float fLeft,
                                 float fTop, float fRight, float fBottom, string strFileFolder,
                                 bool bUltrasonicDetect, bool bAutoCrop, 
                                 bool bDeskew, bool bBlankPageRemoval, int nBrightness)
        {
            // Stores settings for the next StartScan without touching the device. Inch coordinates
            // become pixels at the chosen DPI, and several device settings are fixed here whatever
            // the arguments.
            m_nScanSource = (int)nScanSource;
            g_SetPara.nScanSource = (int)nScanSource;
            g_SetPara.nScanMode = (int)nScanMode;
            // Picks the highest supported DPI not above nRes: nRes 250 gives 200 and nRes 1200
            // gives 600. Below 100, such as 75, nothing matches and the preset 200 stays.
            ushort[] nSupportedDPIs = { 600, 300, 200, 100 };
            g_SetPara.nScanDPI = 200;
            for (int i = 0; i < nSupportedDPIs.Length; i++)
            {
                if (nSupportedDPIs[i] <= nRes)
                {
                    g_SetPara.nScanDPI = nSupportedDPIs[i];
                    break;
                }
            }
            // Inches times DPI, truncated: fLeft 0.5 at 300 DPI gives 150.
            g_SetPara.nScanArea_x1 = (int)(fLeft * g_SetPara.nScanDPI);
            g_SetPara.nScanArea_x2 = (int)(fRight * g_SetPara.nScanDPI);
            g_SetPara.nScanArea_y1 = (int)(fTop * g_SetPara.nScanDPI);
            g_SetPara.nScanArea_y2 = (int)(fBottom * g_SetPara.nScanDPI);
            // Right and bottom edges are rounded down to a multiple of 8: 8.5 inches at 300 DPI is
            // 2550, and (2550 >> 3) << 3 gives 2544. Left and top are not rounded.
            g_SetPara.nScanArea_x2 = (g_SetPara.nScanArea_x2 >> 3) << 3;
            g_SetPara.nScanArea_y2 = (g_SetPara.nScanArea_y2 >> 3) << 3;
            // DoImageProcess appends file names to this path, so the separator is added here.
            m_strSavePath = strFileFolder + Path.DirectorySeparatorChar;

            g_SetPara.bUltrasonicDetect = bUltrasonicDetect;
            // Fixed regardless of the arguments: automatic brightness and contrast on, device-side
            // blank page removal off, file format 2. Blank pages are instead dropped by
            // DoImageProcess when m_bIsBlankPageRemoval is set.
            g_SetPara.bAutoBrightnessContrast = true;
            g_SetPara.bBlankPageRemoval = false;
            g_SetPara.bPreviewScan      = false;
            g_SetPara.bStopScanOverlap  = false;
            g_SetPara.nContrast         = 0;
            g_SetPara.nFileFormat       = 2;
            g_SetPara.nBrightness       = nBrightness;

            m_bIsAutoCrop = bAutoCrop;
            m_bIsAutoDeskew = bDeskew;
            // Blank page removal applies only to sources other than the flatbed.
            if (nScanSource == (int)Forms.nScanSourceTypes.SOURCE_FLATBED)
            {
                m_bIsBlankPageRemoval = false;
            }
            else
            {
                m_bIsBlankPageRemoval = bBlankPageRemoval;
            }
            // Flatbed auto crop is set only when the source is the flatbed and bAutoCrop is true.
            if (nScanSource == (int)Forms.nScanSourceTypes.SOURCE_FLATBED)
            {
                if (bAutoCrop)
                {
                    m_bIsAutoCropOnFlatbed = true;
                }
                else
                {
                    m_bIsAutoCropOnFlatbed = false;
                }
            }
            else
            {
                m_bIsAutoCropOnFlatbed = false;
            }

        }

        /// <summary>
        /// Runs a 100 DPI low-gray flatbed scan into strFileFolder with fixed settings, ignoring
        /// g_SetPara. The folder must already exist, and its path must end with a separator because
        /// page names are appended to it. If the folder is missing, the method returns without any
        /// callback.
        /// </summary>
        public void PreviewScan(string strFileFolder, PFSCANNINGCALLBACK pCallback)
        {
            int nError = 0;
            ADF_SETPARAMETERS setPara = default(ADF_SETPARAMETERS);

            m_bIsPreview = true;
            m_fScanningCallback = pCallback;
            m_bIsAutoCropOnFlatbed = false;
            // Scale-down is chosen only by StartScan at 100 DPI, so it is cleared here.
            bSizeScaleDown = false;

            CScanGlobal.m_bSpiScanFileComplete = false;
            // Any worker from an earlier job is aborted before the shared list is reused.
            if (imgProcessThread != null)
            {
                imgProcessThread.Abort();
                imgProcessThread = null;
            }

            m_strTempPath = strFileFolder;
            if (Directory.Exists(m_strTempPath) == false)
            {
                return;
            }

            // Tries ADF_Open up to 5 times, 300 ms apart, treating any nonzero result as success
            // and calling ADF_Close after each failure. After the fifth failure, about 1.5 s in, a
            // message box blocks the calling thread and no scan starts.
            int nRetry = 0;
            int i = 0;
            for (i = 0; i < 5; i++)
            {
                if (ADF_Open() != 0)
                {
                    break;
                }
                else
                {
                    ADF_Close();
                }
                nRetry++;
                Thread.Sleep(300);
                if (nRetry == 5)
                {
                    System.Windows.Forms.MessageBox.Show("Scanner is busy.");
                    return;
                }
            }

            // Fixed preview settings: flatbed, low gray, 100 DPI, an area of 848 by 1184 pixels,
            // and the driver's preview mode.
            setPara.nScanSource     = (int)Forms.nScanSourceTypes.SOURCE_FLATBED;
            m_nScanSource = setPara.nScanSource;
            setPara.nScanMode       = (int)Forms.nScanModeTypes.nMODE_LOW_GRAY;
            m_nScanMode = setPara.nScanMode;
            setPara.nScanDPI        = 100;
            setPara.nScanArea_x1    = 0;
            setPara.nScanArea_x2    = 848;
            setPara.nScanArea_y1    = 0;
            setPara.nScanArea_y2    = 1184;
            setPara.nFileFormat     = 0; //*.bmp
            setPara.nBrightness     = 0;
            setPara.nContrast       = 0;
            setPara.bAutoBrightnessContrast     = true;
            setPara.bBlankPageRemoval           = false;
            setPara.bPreviewScan                = true;
            setPara.bStopScanOverlap            = false;
            setPara.bUltrasonicDetect           = false;
            // Gamma 1.8 with contrast and brightness 0; GetGammaTable fills the 768-entry table.
            double dbGamma = 1.8;
            uint[] nGammaTable = new uint[768];
            GetGammaTable(ref nGammaTable, setPara.nContrast, setPara.nBrightness, dbGamma);

            // The 768 uints become 3072 bytes in native memory (Marshal.SizeOf of a byte is 1),
            // copied as raw bytes in the machine's byte order.
            byte[] array = new byte[nGammaTable.Length * 4];
            Buffer.BlockCopy(nGammaTable, 0, array, 0, array.Length);
            int size = Marshal.SizeOf(array[0]) * array.Length;
            IntPtr pnt = Marshal.AllocHGlobal(size);
            Marshal.Copy(array, 0, pnt, array.Length);
            ADF_SetGamma(pnt);
            // The native buffer is freed as soon as ADF_SetGamma returns, so the table is valid
            // only during that call.
            Marshal.FreeHGlobal(pnt);
            // Preview passes null as the file name, where StartScan passes a timestamp.
            nError = ADF_SetParameters(m_strTempPath, null, setPara);

            m_fSpiScanCallback = new PFSCANNINGCALLBACK(ScanImgCallback);
            // Results of the job arrive only through ScanImgCallback.
            nError = ADF_StartScan(m_fSpiScanCallback);
        }

        /// <summary>
        /// To trigger start scan function
        /// </summary>
        /// <param name="pCallback">Callback that is notified of scanned images and errors</param>
        public void StartScan(PFSCANNINGCALLBACK pCallback)
        {
            // Starts a scan with the settings stored by SetParameter. It resets the shared list
            // and flags, stops any old worker and prepares an empty temp folder. It then opens the
            // device with retries, loads the gamma table and parameters, and starts the driver
            // with ScanImgCallback. Pages are handled asynchronously after this returns.
            int nError = 0;
            string strTime;
            ADF_SETPARAMETERS setPara = default(ADF_SETPARAMETERS);
            
            m_bIsPreview = false;
            m_fScanningCallback = pCallback;

            // Cleared before the complete flag is reset so the new worker starts from index 0 with
            // no leftover names.
            CScanGlobal.m_strSpiScanFile.Clear();
            CScanGlobal.m_bSpiScanFileComplete = false;

            m_bIsAutoCropOnFlatbed = false;
            bSizeScaleDown = false;

            if (imgProcessThread != null)
            {
                imgProcessThread.Abort();
                imgProcessThread = null;
            }
            //Create Dir
            m_strTempPath = CScanGlobal.m_strTempSavePath;
            // A missing folder is created; an existing one has all its files deleted so leftover
            // page files from an earlier run are removed.
            if (Directory.Exists(m_strTempPath) == false)
            {
                Directory.CreateDirectory(m_strTempPath);
                Thread.Sleep(500); //Sleep(500)后创建临时文件夹,然后退出程序,创建的文件夹不能删除.
            }
            else
            {
                //Delete Dir All File, maybe previous open not colse
                DirectoryInfo dir = new DirectoryInfo(m_strTempPath);
                FileInfo[] fis = dir.GetFiles();
                
                foreach(FileInfo fi in fis)
                {
                    fi.Delete();
                }                
            }
            // If the folder still does not exist, the scan is abandoned without any callback.
            if (Directory.Exists(m_strTempPath) == false)
            {
                return;
            }

            //copy to local parameter
            setPara = g_SetPara;

            m_nADFScanCount = 0;
            m_nThreshold = 128;
            int nRetry = 0;
            int i = 0;
            // Same open-with-retry sequence as PreviewScan.
            for (i = 0; i < 5; i++)
            {
                if (ADF_Open() != 0)
                {
                    break;
                }
                else
                {
                    ADF_Close();
                }

                nRetry++;
                Thread.Sleep(300);
                if (nRetry == 5)
                {
                    System.Windows.Forms.MessageBox.Show("Scanner is busy.");
                    return;
                }
            }

            // Timestamp, from month and day down to the second, passed to ADF_SetParameters as the
            // file name.
            strTime = DateTime.Now.ToString("MMddyy-HHmmss");
 
            // setPara is a copy of g_SetPara, so the edits below apply only to this scan.
            // m_nScanMode keeps the caller's mode from before the black-and-white substitution,
            // and DoImageProcess uses it to convert pages to 1-bit BMP.
            m_nScanSource = setPara.nScanSource;
            m_nScanMode = setPara.nScanMode;
            //<for A3 size scan, but scan at A4 size paper, change file width for debug>
            if (setPara.nScanMode == (int)Forms.nScanModeTypes.nMODE_BLACK)
            {//b&w mode needs band alignment
                // The device scans black-and-white jobs in text mode; the 1-bit conversion happens
                // later in DoImageProcess using m_nThreshold.
                setPara.nScanMode = (int)Forms.nScanModeTypes.nMODE_TEXT;
            }
            // At 100 DPI the device is given a horizontal span of 0 to 848. Each page is later
            // cropped by A4ScaleDown, which reads g_SetPara's area, not this copy's.
            if (setPara.nScanDPI == 100)
            {
                bSizeScaleDown = true;
                setPara.nScanArea_x1 = 0;
                setPara.nScanArea_x2 = 848;
            }
            else
                bSizeScaleDown = false;
            ///</for A3 size scan, but scan at A4 size paper, change file width for debug>
            setPara.nBrightness = 0;
            // The brightness passed to SetParameter is replaced by 0 in the copy above, so both
            // the gamma table and the device settings use brightness 0 and contrast 0.
            double dbGamma = 1.8; 
            uint[] nGammaTable = new uint[768];
            GetGammaTable(ref nGammaTable, 0, setPara.nBrightness, dbGamma);

            byte[] array = new byte[nGammaTable.Length * 4];
            Buffer.BlockCopy(nGammaTable, 0, array, 0, array.Length);
            int size = Marshal.SizeOf(array[0]) * array.Length;
            IntPtr pnt = Marshal.AllocHGlobal(size);
            Marshal.Copy(array, 0, pnt, array.Length);
            ADF_SetGamma(pnt);
            Marshal.FreeHGlobal(pnt);
            //<Call SetParameters function>
            nError = ADF_SetParameters(m_strTempPath, strTime, setPara); //"MMddyy-HHmmss"

            m_fSpiScanCallback = new PFSCANNINGCALLBACK(ScanImgCallback);
            nError = ADF_StartScan(m_fSpiScanCallback);
        }

        /// <summary>
        /// To stop scanner device scanning.
        /// </summary>
        public void StopScan()
        {
            // Asks the driver to stop; the device is not closed here, and files already queued are
            // still processed by the worker.
            ADF_StopScan();
        }

        /// <summary>
        /// Worker loop that consumes CScanGlobal.m_strSpiScanFile in order. For each file it waits
        /// until the file is over 64 bytes and not locked, then loads it and may crop, deskew or
        /// drop it as blank. It scales and converts the page, saves it into strDesFilePath, deletes
        /// the raw file and reports through m_fScanningCallback. It polls every 500 ms for more
        /// names and returns once the complete flag is set and every name is handled.
        /// </summary>
        private void DoImageProcess(string strSrcFilePath, string strDesFilePath)
        {
            ScannerImage.ImageProcess objImgProc = new ScannerImage.ImageProcess();

            MemoryStream ms = null;
            Bitmap b;
            Bitmap imageRes;
            // Index of the next file to handle, equal to the count handled so far.
            int nScannedCount = 0;
            int nEmptyFileTries = 0;

            float resolutionX;

            string strDesFileName = string.Empty;
            FileInfo fi;
            // Overwritten with 100 before its only use in the crop step.
            int nThreshold = 40;
            try
            {
                do
                {
                    // When no new name is queued, nothing is processed and the check at the end of
                    // the loop sleeps.
                    if (CScanGlobal.m_strSpiScanFile.Count > nScannedCount)
                    {
                        fi = new FileInfo(strSrcFilePath + CScanGlobal.m_strSpiScanFile[nScannedCount]);
                        //<Set BMP file name>
                        if (m_nScanMode == (int)Forms.nScanModeTypes.nMODE_BLACK)
                        {//save as bitmap in keeping with original image
                            // Black-and-white pages keep the raw name with a .bmp extension; other
                            // modes keep the raw name unchanged, though the image is saved as
                            // JPEG.
                            strDesFileName = strDesFilePath + System.IO.Path.ChangeExtension(fi.Name, ".bmp");
                        }
                        else
                        {//save as jpg
                            strDesFileName = strDesFilePath + fi.Name;
                        }
                        // A file of 64 bytes or fewer is treated as still being written. It is
                        // retried every 500 ms and deleted on the fifth try.
                        if (fi.Length <= 64)
                        {
                            nEmptyFileTries++;
                            // Only on the fifth undersized check is the file deleted and skipped;
                            // earlier checks sleep 500 ms and retry the same index. If it was the
                            // last file of a finished job, the caller gets status 0 with an empty
                            // path.
                            if (m_bIsFinishScan && nEmptyFileTries == 5)
                            {
                                File.Delete(fi.FullName);
                                nEmptyFileTries = 0; //reset counter
                                nScannedCount++;
                                if (nScannedCount == CScanGlobal.m_strSpiScanFile.Count && CScanGlobal.m_bSpiScanFileComplete)
                                {
                                    m_fScanningCallback(0, ""); //the last page was empty
                                }
                                continue;
                            }
                            else
                            {
                                System.Threading.Thread.Sleep(500);
                                continue;
                            }
                        }
                        // A file another process holds open is retried after 1 s; this wait does
                        // not reset the empty-file counter.
                        if (CheckFileBeingUsed(fi))
                        {
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }

                        nEmptyFileTries = 0; //reset counter
                        // The bytes are read into memory so the Bitmap does not hold the raw file
                        // open and the file can be deleted after saving; the stream must outlive
                        // the Bitmap built from it.
                        ms = new MemoryStream(File.ReadAllBytes(fi.FullName));
                        b = new Bitmap(ms);
                        resolutionX = b.HorizontalResolution;
                        imageRes = b;

                        ///<Auto Crop on Flatbed>
                        if (m_bIsAutoCropOnFlatbed)
                        {
                            // Flatbed crop keeps the source's horizontal DPI on both axes.
                            imageRes = objImgProc.AutoDeskewCropOnFlatbedScan(b);
                            imageRes.SetResolution(resolutionX, resolutionX);
                        }
                        // The auto-crop branch starts again from b, so it replaces any flatbed
                        // result above. It builds a working image with CreateSmallImageForDeskew6,
                        // adjusts contrast by resolution, blurs and filters it, and optionally
                        // deskews. It then finds crop edges on the working image and applies them
                        // to b.
                        if (m_bIsAutoCrop)
                        {
                            imageRes = objImgProc.CreateSmallImageForDeskew6(b);
                            // Contrast by source DPI: 200 gives -25, 300 gives -10 and 600 gives
                            // -20; other resolutions, such as 100, skip it.
                            if (b.HorizontalResolution == 200f)
                            {//i.e. high speed ADF
                                imageRes = objImgProc.Contrast(imageRes, 0, -25);
                            }
                            else if (b.HorizontalResolution == 300f)
                            {
                                imageRes = objImgProc.Contrast(imageRes, 0, -10);
                            }
                            else if (b.HorizontalResolution == 600f)
                            {
                                imageRes = objImgProc.Contrast(imageRes, 0, -20);
                            }
                            imageRes = objImgProc.ConvolutionFilterForMean3x3Blur(imageRes, 1.0 / 9.0, 0);
                            imageRes = objImgProc.ConvolutionFilter(imageRes, false);
                            if (m_bIsAutoDeskew)
                            {
                                // DoSkew is applied to both the working image and b, keeping them
                                // in step for the crop below.
                                objImgProc.GetSkewAngle7(imageRes);
                                imageRes = objImgProc.DoSkew(imageRes);
                                b = objImgProc.DoSkew(b);
                            }

                            ///<crop image>
                            int cropLeftColorA3 = 0;
                            int cropTopColorA3 = 0;
                            int cropRightColorA3 = 0;
                            int cropButtomColorA3 = 0;
                            nThreshold = 100;
                            imageRes = objImgProc.CaculateCropPosColorWithFilter(imageRes, nThreshold,
                                                                                    ref cropLeftColorA3, ref cropTopColorA3,
                                                                                    ref cropRightColorA3, ref cropButtomColorA3);
                            // When the four edges come back as 0, the image height, 0 and the
                            // image width, the uncropped b is used; otherwise CropWhiteSpace cuts
                            // b to those edges.
                            if (cropLeftColorA3 == 0 && cropTopColorA3 == imageRes.Height && cropRightColorA3 == 0 && 
                                cropButtomColorA3 == imageRes.Width)
                            {
                                imageRes = b;
                            }
                            else
                            {
                                imageRes = objImgProc.CropWhiteSpace(imageRes, b,
                                                                        cropLeftColorA3, cropTopColorA3,
                                                                        cropRightColorA3, cropButtomColorA3);
                            }
                        }
                        if (m_bIsBlankPageRemoval)
                        {
                            // A page judged blank is disposed and set to null, which the next step
                            // treats as a skipped page.
                            if (objImgProc.IsBlankPage(imageRes) == true)
                            {//blank page, will discard
                                imageRes.Dispose();
                                imageRes = null;
                            }
                        }
                        //<IP for different cases
                        if (imageRes == null)
                        {                            
                            // Skipped pages advance the index without a status 1; if it was the
                            // last page of a finished job, status 0 with an empty path is sent.
                            nScannedCount++;
                            if (nScannedCount == CScanGlobal.m_strSpiScanFile.Count && CScanGlobal.m_bSpiScanFileComplete)
                            {
                                m_fScanningCallback(0, ""); //all pages are considered blank
                            }
                            continue;
                        }

                        b = imageRes;
                        ///<for A3 size scan, but scan at A4 size paper>
                        if (bSizeScaleDown)
                        {
                            // A4ScaleDown disposes the image it receives and returns a cropped
                            // clone.
                            b = A4ScaleDown(b, b.HorizontalResolution); //save as A4 size
                        }
                        ///</for A3 size scan, but scan at A4 size paper>
                        if (m_nScanMode == (int)Forms.nScanModeTypes.nMODE_BLACK)
                        {
                            // Writes a 1-bit BMP using m_nThreshold; this call also disposes b.
                            JPGGrayConvertToBnWBMP(b, strDesFileName, m_nThreshold);
                        }
                        else if (m_nScanMode == (int)Forms.nScanModeTypes.nMODE_TEXT)
                        { 
                            // Text mode pages are saved as JPEG whatever their pixel format.
                            if (b.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                            {
                                b.Save(strDesFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                            else
                            {
                                b.Save(strDesFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                        ///<color image file>
                        else
                        {
                            b.Save(strDesFileName, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                        if (b != null)
                        {
                            b.Dispose();
                        }
                        if (imageRes != null)
                        {
                            imageRes.Dispose();
                        }
                        // The stream is released only after the Bitmap built from it is disposed.
                        ms.Close();
                        ms.Dispose();
                        // The raw page file is deleted once its output is saved.
                        File.Delete(fi.FullName);
                        nScannedCount++;
                        // With three pages and the complete flag already set, pages one and two
                        // give status 1 and page three gives status 0 with its path.
                        if (nScannedCount < CScanGlobal.m_strSpiScanFile.Count || !CScanGlobal.m_bSpiScanFileComplete)
                        {
                            m_fScanningCallback(1,strDesFileName); // Notify user has finish one image
                        }
                        //for last image
                        if (nScannedCount == CScanGlobal.m_strSpiScanFile.Count && CScanGlobal.m_bSpiScanFileComplete)
                        {
                            m_fScanningCallback(0, strDesFileName); // Notify user has finish scan job
                        }
                    }
                    // Caught up with the driver but the job is not complete: wait 500 ms before
                    // checking the list again.
                    if (nScannedCount == CScanGlobal.m_strSpiScanFile.Count && !CScanGlobal.m_bSpiScanFileComplete)
                    {
                        System.Threading.Thread.Sleep(500);
                    }
                    
                }while (nScannedCount < CScanGlobal.m_strSpiScanFile.Count || !CScanGlobal.m_bSpiScanFileComplete);
                // Cleared after a normal end, leaving the list empty for the next job.
                CScanGlobal.m_strSpiScanFile.Clear();
            }
            catch (Exception)
            {
                // Any exception ends the worker: the current stream is closed and no further
                // callback is sent.
                if (ms != null)
                {
                    ms.Close();
                    ms.Dispose();
                }
            }
        }

        /// <summary>
        /// Reads the device's button byte; when the native call does not return 1, the method
        /// returns 0xF0 instead.
        /// </summary>
        public byte GetKeyStatus()
        {
            byte bKey = 0;
            if (GetKeyStatus(ref bKey) != 1)
                return 0xF0;
            return bKey;
        }

        /// <summary>
        /// True only when the native status is exactly 1.
        /// </summary>
        public bool GetPaperStatus()
        {
            if ( 1 == ADF_GetPaperStatus())
                return true;
            return false;
        }

        /// <summary>  
        /// To save the JPEG grayscale image to bit-wise bitmap image.
        /// </summary>
        /// <param name="srcBmp">Bitmap object where save the grayscale image</param>
        /// <param name="strBMPImagePath">Image save path</param>
        public void JPGGrayConvertToBnWBMP(Bitmap srcBmp, string strBMPImagePath, int nThreshold)
        {
            try
            {
                Bitmap imageBmp = null;
                // 24-bit pages take the green-channel path; any other format is read as 8-bit
                // indexed. The output is written as BMP, then both bitmaps are disposed, including
                // the caller's srcBmp.
                if (srcBmp.PixelFormat == System.Drawing.Imaging.PixelFormat.Format24bppRgb)
                {
                    imageBmp = ColorConvertTo1Bit(srcBmp, nThreshold);
                }
                else
                {
                    imageBmp = GrayConvertTo1Bit(srcBmp, nThreshold);
                }
                imageBmp.Save(strBMPImagePath, System.Drawing.Imaging.ImageFormat.Bmp);
                System.Threading.Thread.Sleep(100);

                srcBmp.Dispose();
                imageBmp.Dispose();
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Thresholds the green channel of each pixel into a new 1-bit image with the same size and
        /// DPI. Levels above nThreshold set the bit, which the default 1-bit palette shows as
        /// white: with threshold 128, green 129 becomes white and 128 black.
        /// </summary>
        private static unsafe Bitmap ColorConvertTo1Bit(Bitmap input, int nThreshold)
        {
            Byte[] bitMasks = { 128, 64, 32, 16, 8, 4, 2, 1 };
            Bitmap output = new Bitmap(input.Width, input.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            output.SetResolution(input.HorizontalResolution, input.VerticalResolution);

            // Levels are copied out first so the input is unlocked before the output is locked.
            Byte[,] levels = new Byte[input.Width, input.Height];
            System.Drawing.Imaging.BitmapData inputData = input.LockBits(new Rectangle(0, 0, input.Width, input.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
            try
            {
                byte* inputRow = (byte*)inputData.Scan0;
                Byte[] inputLine = new Byte[inputData.Stride];
                for (int j = 0; j < inputData.Height; j++)
                {
                    Marshal.Copy((IntPtr)inputRow, inputLine, 0, inputLine.Length);
                    for (int i = 0; i < input.Width; i++)
                    {
                        // In 24-bit data the bytes of a pixel run blue, green, red, so i * 3 + 1
                        // is the green byte of pixel i; padding past Width * 3 in each stride is
                        // ignored.
                        levels[i, j] = inputLine[i * 3 + 1];//G
                    }
                    inputRow = inputRow + inputData.Stride;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                input.UnlockBits(inputData);
            }
            System.Drawing.Imaging.BitmapData outputData = output.LockBits(new Rectangle(0, 0, output.Width, output.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            try
            {
                Byte* outputRow = (Byte*)outputData.Scan0;
                for (int j = 0; j < outputData.Height; j++)
                {
                    Byte[] outputLine = new Byte[outputData.Stride];
                    for (int i = 0; i < input.Width; i++)
                    {
                        // Pixel i goes to byte i / 8, most significant bit first: pixel 10 sets
                        // mask 32 in byte 1. A fresh zeroed line per row leaves unset pixels
                        // black.
                        if (levels[i, j] > nThreshold)
                            outputLine[i / 8] |= bitMasks[i % 8];
                    }
                    Marshal.Copy(outputLine, 0, (IntPtr)outputRow, outputData.Stride);
                    outputRow = outputRow + outputData.Stride;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                output.UnlockBits(outputData);
            }
            return output;
        }

        /// <summary>
        /// Same thresholding as ColorConvertTo1Bit, but it reads the image as 8-bit indexed and
        /// uses each palette index as the level, which equals brightness only when the palette is a
        /// gray ramp.
        /// </summary>
        private static unsafe Bitmap GrayConvertTo1Bit(Bitmap input, int nThreshold)
        {
            Byte[] bitMasks = { 128, 64, 32, 16, 8, 4, 2, 1 };
            Bitmap output = new Bitmap(input.Width, input.Height, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            output.SetResolution(input.HorizontalResolution, input.VerticalResolution);

            Byte[,] levels = new Byte[input.Width, input.Height];
            System.Drawing.Imaging.BitmapData inputData = input.LockBits(new Rectangle(0, 0, input.Width, input.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);
            try
            {
                byte* inputRow = (byte*)inputData.Scan0;
                Byte[] inputLine = new Byte[inputData.Stride];
                for (int j = 0; j < inputData.Height; j++)
                {
                    Marshal.Copy((IntPtr)inputRow, inputLine, 0, inputLine.Length);
                    for (int i = 0; i < input.Width; i++)
                    {
                        levels[i, j] = inputLine[i];
                    }
                    inputRow = inputRow + inputData.Stride;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                input.UnlockBits(inputData);
            }
            System.Drawing.Imaging.BitmapData outputData = output.LockBits(new Rectangle(0, 0, output.Width, output.Height), System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format1bppIndexed);
            try
            {
                Byte* outputRow = (Byte*)outputData.Scan0;
                for (int j = 0; j < outputData.Height; j++)
                {
                    Byte[] outputLine = new Byte[outputData.Stride];
                    for (int i = 0; i < input.Width; i++)
                    {
                        if (levels[i, j] > nThreshold)
                            outputLine[i / 8] |= bitMasks[i % 8];
                    }
                    Marshal.Copy(outputLine, 0, (IntPtr)outputRow, outputData.Stride);
                    outputRow = outputRow + outputData.Stride;
                }
            }
            catch (Exception e)
            {
                throw e;
            }
            finally
            {
                output.UnlockBits(outputData);
            }
            return output;
        }

        /// <summary>
        /// Runs the device calibration scan, opening and closing the device around it. Unlike
        /// StartScan, the open counts as successful only when ADF_Open returns exactly 1; otherwise
        /// nError becomes LOAD_SPI_FAIL and nothing else runs.
        /// </summary>
        public void Calibration(ref int nError)
        {
            if (ADF_Open() != 1)
            {
                nError = (int)Forms.nErrorTypes.LOAD_SPI_FAIL;
                return;
            }

           nError = 0;
           // nError receives MnShadingScan's result.
           nError = MnShadingScan();

           ADF_Close();
        }

        //<CheckFileInUsed>
        public bool CheckFileBeingUsed(FileInfo file)
        {
            // Reports a file as in use when opening it for reading with no sharing throws an
            // IOException. Other exceptions, such as denied access, are not caught and propagate
            // to the caller.
            FileStream fs = null;
            bool IsFileLocked = false;
            try
            {
                fs = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                IsFileLocked = false;
            }
            catch (IOException)
            {
                IsFileLocked = true;
                return IsFileLocked;
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                }
            }
            return IsFileLocked;
        }

        private void CleanFolderFiles(string strTempPath)
        {
            if (!System.IO.Directory.Exists(strTempPath))
            {
                return;
            }
            System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(strTempPath);
            FileInfo[] files = dirInfo.GetFiles("*.*");
            foreach (FileInfo file in files)
            {
                file.Delete();
            }
        }

        ///<for A3 size scan, but scan at A4 size paper>
        Bitmap A4ScaleDown(Bitmap srcBmp, float nResolution)
        {
            // Cuts the page to the scan-area width stored in g_SetPara, at full height. On the
            // flatbed the cut starts at the area's left edge; otherwise it is centred, so a
            // 1000-pixel page with width 848 starts at (1000 - 848) >> 1 = 76. The source is
            // disposed and the clone returned.
            int srcWidth = g_SetPara.nScanArea_x2 - g_SetPara.nScanArea_x1;
            int srcHeight = srcBmp.Height;
            int xShift;
            if (m_nScanSource == (int)Forms.nScanSourceTypes.SOURCE_FLATBED)
            {
                xShift = g_SetPara.nScanArea_x1;
            }
            else
            {
                xShift = (srcBmp.Width - srcWidth)>>1;
            }
            int yShift = 0;
            if (srcBmp.Height < srcHeight)
            {
                srcHeight = srcBmp.Height;
            }
            Bitmap bitmap = srcBmp.Clone(new Rectangle(xShift, yShift, srcWidth, srcHeight), srcBmp.PixelFormat);
            srcBmp.Dispose();

            return bitmap;
        }
        //<GammaTable>
        public void GetGammaTable(ref uint[] nGammaTable ,int contrast, int brightness, double gamma)
        {

            // Builds a 768-entry table of three identical 256-entry channels. Each entry packs a
            // 16-bit level in the low half and the next level in the high half; the last entry
            // repeats its own level.
            byte[] gammaCurve = CreateGammaArray(gamma);

            ushort[] levels = new ushort[256];

            // Contrast gain is ((127 + contrast) / 127) squared: 0 gives 1.0, 20 gives about 1.34,
            // and -127 gives 0, which flattens every level to the midpoint.
            double contrastGain = Math.Pow((127 + contrast) / 127.0, 2.0);
            double level = 0;

            for (int i = 0; i < 256; i++)
            {
                // Scales the gamma output to 16 bits around the midpoint, clamped to 0..65535.
                // With contrast and brightness 0, a gamma value of 190 gives about 190 * 257 =
                // 48830.
                level = (((gammaCurve[i] + brightness) / 255.0 - 0.5) * contrastGain + 0.5) * 65535.0;
                if (level > 65535.0)
                {
                    level = 65535.0;
                }
                else if (level < 0.0)
                {
                    level = 0.0;
                }
                levels[i] = (ushort)level;
            }
            for (int j = 0; j < 256; j++)
            {
                if (j != 255)
                {
                    // Levels 100 and 200 pack to 100 + (200 << 16) = 13107300.
                    nGammaTable[j] = (uint)levels[j] + ((uint)levels[j + 1] << 16);
                    nGammaTable[j + 256] = (uint)levels[j] + ((uint)levels[j + 1] << 16);
                    nGammaTable[j + 512] = (uint)levels[j] + ((uint)levels[j + 1] << 16);
                }
                else
                {
                    nGammaTable[j] = (uint)levels[j] + ((uint)levels[j] << 16);
                    nGammaTable[j + 256] = (uint)levels[j] + ((uint)levels[j] << 16);
                    nGammaTable[j + 512] = (uint)levels[j] + ((uint)levels[j] << 16);
                }
            }
        }

        /// <summary>
        /// Stretches input 0..235 to 0..255, with inputs over 235 set to 255. Then it applies the
        /// power 1/gamma, rounded. For example, with gamma 1.8, input 128 gives about 139, and then
        /// about 190.
        /// </summary>
        private byte[] CreateGammaArray(double gamma)
        {
            byte nStart = 0;
            byte nEnd = 235;
            byte[] stretched = new byte[256];
            int i;
            for (i = 0; i < 256; i++)
            {
                if (i < nStart)
                {
                    stretched[i] = 0;
                }
                else if (i > nEnd)
                {
                    stretched[i] = 255;
                }
                else
                {
                    // Linear stretch, truncated: i = 100 gives 100 / 235 * 255 = 108.5, stored as
                    // 108.
                    stretched[i] = (byte)((double)(i - nStart) / (double)(nEnd - nStart) * 255.0);
                }
            }
            byte[] gammaArray = new byte[256];
            for (int j = 0; j < 256; j++)
            {
                // Adding 0.5 before the byte cast rounds to nearest, and Math.Min keeps the result
                // at 255 or below; inputs 0 and 255 map to themselves.
                gammaArray[j] = (byte)Math.Min(255.0, 255.0 * Math.Pow(stretched[j] / 255.0, 1.0 / gamma) + 0.5);
            }
            return gammaArray;
        }
    }
}
