/*
 * Checks the arguments and picks a firmware reader by file kind. It then prints the firmware's
 * identity and sizes, optionally tests one platform id, and runs the load through ConsoleLoader.
 */
using System;

namespace Obtanix.Firmware.Examples
{
    /// <summary>
    /// Plays the calling program's part: opens a firmware file, prints what it holds and loads it
    /// into a ConsoleLoader. Usage: LoadFirmware FILE [PLATFORM_ID]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit codes: 2 for a wrong argument count, 1 for any exception, 0 otherwise.
            if (args.Length < 1 || args.Length > 2)
            {
                Console.Error.WriteLine("Usage: dotnet run --project examples/LoadFirmware -- FILE [PLATFORM_ID]");
                return 2;
            }
            try
            {
                // A file that IsValidWAppDocument accepts is opened as a WApp document; any other
                // file goes to ScpFirmware, which the tests show throws FormatException on an
                // invalid script.
                IFirmware firmware = WAppDocument.IsValidWAppDocument(args[0])
                    ? WAppDocument.Open(args[0]).Firmware
                    : new ScpFirmware(args[0]);
                // Disposes the firmware even when the load throws.
                using (firmware)
                {
                    Console.WriteLine("SidId: " + firmware.SidId);
                    Console.WriteLine("TotalApplicationBytes: " + firmware.TotalApplicationBytes);
                    Console.WriteLine("TotalSoftBootBytes: " + firmware.TotalSoftBootBytes);
                    if (args.Length > 1)
                    {
                        // Only prints the result; a false answer does not stop the load.
                        Console.WriteLine("IsCompatible(" + args[1] + "): " + firmware.IsCompatible(args[1]));
                    }
                    new ConsoleLoader(firmware).Load();
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
            return 0;
        }
    }
}
