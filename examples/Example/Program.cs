/*
 * Runs a detector session from the command line. It opens the given port at 38400 baud and prints
 * the version, the serial number and each band's name. It then sets the threshold and reads it
 * back, and turns reporting on for one second so REPORT packets reach the handler before the port
 * is closed. A failed command is printed and the run carries on.
 */
using System;
using System.Threading;
using EVRAFEN;

namespace Example
{
    /// <summary>
    /// Shows how the detector is driven through Product:
    ///   Example.exe PORT [THRESHOLD]
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Example.exe PORT [THRESHOLD]");
                // Exit code 2 means a usage error, 1 a port that would not open, and 0 a finished
                // run, whatever the commands returned.
                return 2;
            }
            // The threshold is 1000 when no second argument is given. A non-numeric value, or one
            // outside 0 to 65535, makes ushort.Parse throw before any port is opened.
            var threshold = args.Length > 1 ? ushort.Parse(args[1]) : (ushort) 1000;

            // Every packet the detector sends, replies and REPORTs alike, reaches this handler.
            var product = new Product((sender, e) => Console.WriteLine("packet: " + BitConverter.ToString(e.Data)));
            if (!product.Open(args[0], 38400, 0))
            {
                Console.Error.WriteLine("cannot open " + args[0]);
                return 1;
            }

            string version;
            Console.WriteLine(product.GetVersion(out version) ? "version: " + version : "GetVersion failed");

            string serial;
            var valid = product.GetSerialNumber(out serial);
            // An empty serial, not the return value, marks a failed read. The return value only
            // labels a serial that was read as valid or not.
            Console.WriteLine(serial.Length == 0
                ? "GetSerialNumber failed"
                : "serial number: " + serial.Replace("\0", "\\0") + (valid ? " (valid)" : " (not valid)"));

            byte bands;
            if (product.GetNBands(out bands))
            {
                Console.WriteLine("bands: " + bands);
                for (byte i = 0; i < bands; i++)
                {
                    BandDescription description;
                    Console.WriteLine(product.GetBandDescription(i, out description)
                        ? "band " + description.Index + ": " + description.Name
                        : "GetBandDescription failed");
                }
            }
            else Console.WriteLine("GetNBands failed");

            short readBack;
            if (!product.SetThreshold(threshold)) Console.WriteLine("SetThreshold failed");
            Console.WriteLine(product.GetThreshold(out readBack) ? "threshold: " + readBack : "GetThreshold failed");

            if (!product.SetReporting(true)) Console.WriteLine("SetReporting(true) failed");
            Thread.Sleep(1000);
            if (!product.SetReporting(false)) Console.WriteLine("SetReporting(false) failed");

            product.Close();
            return 0;
        }
    }
}
