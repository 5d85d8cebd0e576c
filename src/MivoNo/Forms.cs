namespace MivoNo
{
    /// <summary>
    /// The values a caller passes to <see cref="ScanAPI"/> and the driver reports back.
    /// </summary>
    public static class Forms
    {
        public enum nScanSourceTypes
        {
            SOURCE_ADF,
            SOURCE_FLATBED
        }

        public enum nScanModeTypes
        {
            nMODE_COLOR,
            nMODE_GRAY,
            nMODE_LOW_GRAY,
            nMODE_TEXT,
            nMODE_BLACK
        }

        public enum nErrorTypes
        {
            LOAD_SPI_FAIL = 1
        }
    }
}
