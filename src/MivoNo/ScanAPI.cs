namespace MivoNo
{
    /*!
    @brief Reference to the object block of scan ADF driver
    @version 1.0 initial version
    @version 1.0.0.1 support ultrasonic detect, advanced image preprocess.
    */
    public class ScanAPI
    {
        private CSpiScan m_ScanSpi;									/*!< Proxy to the scan SDK driver */
        private int m_ScanMode;									    /*!< ADF scan mode. (SANE_MODE_COLOR,SANE_MODE_GRAY,SANE_MODE_LINEART) */
        private int m_Threshold;			   						/*!< The threshold value of lineart scan mode(Currently not been used) */
        /*!< indicate that whether the scan job is done. */
        private bool m_bIsFinishScan;

        public delegate void PFSCANNINGCALLBACK(int nStatus, string strFile);
        /*!< The callback function that you need to provide to tell the UI the progress and result of scan */
        private PFSCANNINGCALLBACK m_fScanningCallback;

        /*!
        \brief  Create the proxy object and load the scan SDK driver.
        \return  TRUE if succeed. Otherwise fail to load the driver.
        */
        public bool LoadDriver()
        {
            m_ScanSpi = new CSpiScan();
            // On failure the proxy object stays assigned, so FreeDriver still closes it.
            if (!m_ScanSpi.Open())
            {
                return false;
            }
            return true;
        }


        /*!
        \brief  Release the proxy object of scan SDK driver.   
        \return  TRUE if succeed. Otherwise fail to free the driver.
        */
        public bool FreeDriver()
        {
            if (m_ScanSpi != null)
            {
                m_ScanSpi.Close();
            }
            // Clearing the reference makes a second FreeDriver call a no-op, and any scan call
            // after this throws until LoadDriver runs again.
            m_ScanSpi = null;
            return true;
        }

        // 1. Application frame use this callback function to recieve scanning image.
        // 2. Scan SDK use this function to output scanned image.
        public bool CallbackFunc(int nStatus, string strFileName)
        {
            // This forwards whatever the driver reports, so it must only run after ScanImage or
            // FlatbedPreview has set the callback; before that the field is null and the call
            // throws.
            m_fScanningCallback(nStatus, strFileName);
            return true;
        }
        /*!
        \brief  The entry function to start a scan task of ADF scanner to scan JPEG file format.    
        \param  nScanSource ADF scan mode. The value range is SANE_MODE_COLOR, SANE_MODE_GRAY, SANE_MODE_LINEART
        \return  TRUE if succeed to start a scan task. Otherwise fail to start the driver. Further use scan function will fail also.
        */
        public bool ScanImage(uint nScanSource, uint nScanMode, 
            uint nRes, float fLeft , float fTop , float fRight , float fBottom, 
            string strFileFolder, bool bUltrasonicDetect, bool bAutoCrop, 
            bool bDeskew, bool bBlankPageRemoval, int nBrightness, PFSCANNINGCALLBACK pCallback)
        {
            // The callback is stored before the scan starts because the driver reports results
            // through CallbackFunc, which forwards to this field; a scan started with a stale or
            // null field would report to the wrong receiver.
            m_fScanningCallback = pCallback;

            m_ScanSpi.SetParameter(nScanSource, nScanMode, nRes, fLeft , fTop , fRight , fBottom,
                strFileFolder, bUltrasonicDetect, bAutoCrop, bDeskew, bBlankPageRemoval,
                nBrightness);
            // The method passed here forwards to the stored callback rather than to pCallback
            // directly, so a later scan or preview swaps the receiver for every report that
            // follows.
            m_ScanSpi.StartScan(CallbackFunc);

            m_bIsFinishScan = false;

            // This always returns TRUE; the results of SetParameter and StartScan are not checked
            // here.
            return true;
        }

        /*!
        \brief  The entry function to start a flatbed preview in JPEG file format.    
        \param  strFileFolder The folder in which the previwe image will be save into.
        \return  TRUE if succeed to start a scan task. Otherwise fail to start the driver. Further use scan function will fail also.
        */
        public bool FlatbedPreview( string strFileFolder, PFSCANNINGCALLBACK pCallback)
        {
            m_fScanningCallback = pCallback;

            m_ScanSpi.PreviewScan( strFileFolder, CallbackFunc);

            m_bIsFinishScan = false;

            return true;
        }

        /*!
         \brief  Get key pressed info of current scanner.          
         \return  Pressed key type: SANE_SCANKEY_COPY,SANE_SCANKEY_EMAIL,SANE_SCANKEY_OCR,SANE_SCANKEY_FILE,SANE_SCANKEY_FORMS,
                  SANE_SCANKEY_WEB,SANE_SCANKEY_FAX,SANE_SCANKEY_SOURCE,SANE_SCANKEY_MENU,SANE_SCANKEY_SCAN,
                 SANE_SCANKEY_STOP,SANE_SCANKEY_PowerSave.
        */
        public byte GetKeyInfo()
        {
            // This assumes LoadDriver has succeeded; after FreeDriver the proxy is null, as it is
            // for the other status reads.
            return m_ScanSpi.GetKeyStatus();
        }

        /*!
        \brief  Get if ADF paper is available or not. Only for ADF scanner.     
        \return  TRUE if paper is in the ADF. Otherwise no paper in the ADF or it's a flatbed scanner.
        */
        public  bool GetPaperStatus()
        {		                                 
            return m_ScanSpi.GetPaperStatus();
        }


         /*!
         \brief  Calibrate the position of image to accuratly locate the hole punch position.        
         \return  TRUE if succeed to calibrate the image.
        */
        public bool Calibration( ref int nError)
        {
            m_ScanSpi.Calibration(ref nError);
            // The outcome is reported only through nError; the return value is always TRUE.
            return true;
        }
    }
}
