using System.Drawing.Imaging;

namespace ScannerImage
{
    /// <summary>
    /// Holds a pixel position, with nX as the column and nY as the row.
    /// </summary>
    class CoordinateXY
    {
        /// <summary>
        /// horizontical position
        /// </summary>
        public int nX;
        /// <summary>
        /// vertical position
        /// </summary>
        public int nY;

        public CoordinateXY() { }
    }
}
