/*
 * Runs one scanner job from the command line. It loads the driver, prints the paper status and the
 * key code, then picks a job by the first argument: a scan, a flatbed preview or a calibration. It
 * frees the driver last. Scan progress comes in through a callback, which sets an event at the
 * first status other than 1, and the main thread waits on that event for at most a minute.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using MivoNo;

namespace Example
{
    /// <summary>
    /// A caller of ScanAPI: loads the driver, prints the paper status and the key, runs one job, frees the driver.
    ///   scan FOLDER SOURCE MODE DPI LEFT TOP RIGHT BOTTOM [autocrop] [deskew] [blank]
    ///   preview FOLDER
    ///   calibrate
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            ScanAPI scanner = new ScanAPI();
            ManualResetEvent jobEnded = new ManualResetEvent(false);
            // Status 1 keeps the wait going. Any other status, with or without a file, sets the
            // event that ends the wait.
            ScanAPI.PFSCANNINGCALLBACK callback = (nStatus, strFile) =>
            {
                Console.WriteLine("status " + nStatus + " " + strFile);
                if (nStatus != 1)
                {
                    jobEnded.Set();
                }
            };
            if (!scanner.LoadDriver())
            {
                Console.WriteLine("The driver cannot be loaded.");
                return 1;
            }
            Console.WriteLine("paper: " + scanner.GetPaperStatus());
            // X2 prints at least two hex digits, so a key of 0xF0 shows as 0xF0.
            Console.WriteLine("key: 0x" + scanner.GetKeyInfo().ToString("X2"));
            string job = args.Length > 0 ? args[0] : "";
            if (job == "scan" && args.Length >= 9)
            {
                // Arguments 5 to 8 are the area as left, top, right, bottom. The invariant culture
                // makes "8.5" parse the same way on every locale.
                float[] area = args.Skip(5).Take(4).Select(a => float.Parse(a, CultureInfo.InvariantCulture)).ToArray();
                // Source and mode are given by enum name, so SOURCE_FLATBED becomes 1 and
                // nMODE_BLACK becomes 4. The three flags are matched anywhere in the argument
                // list.
                scanner.ScanImage((uint)(Forms.nScanSourceTypes)Enum.Parse(typeof(Forms.nScanSourceTypes), args[2]),
                    (uint)(Forms.nScanModeTypes)Enum.Parse(typeof(Forms.nScanModeTypes), args[3]), uint.Parse(args[4]),
                    area[0], area[1], area[2], area[3], args[1], false,
                    args.Contains("autocrop"), args.Contains("deskew"), args.Contains("blank"), 0, callback);
                if (!jobEnded.WaitOne(TimeSpan.FromMinutes(1)))
                {
                    Console.WriteLine("The scan reported no end.");
                }
            }
            else if (job == "preview" && args.Length == 2)
            {
                scanner.FlatbedPreview(args[1], callback);
            }
            else if (job == "calibrate")
            {
                int nError = 0;
                scanner.Calibration(ref nError);
                Console.WriteLine("nError: " + nError);
            }
            else
            {
                Console.WriteLine("usage: scan FOLDER SOURCE MODE DPI LEFT TOP RIGHT BOTTOM [autocrop] [deskew] [blank] | preview FOLDER | calibrate");
            }
            // Every job path reaches this line, including a scan that timed out. Only a failed
            // driver load returns 1.
            scanner.FreeDriver();
            return 0;
        }
    }
}
