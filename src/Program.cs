/*
 * Parses the command line, opens the named serial port, hands it to a new eRICmodule and runs one
 * call on it for the command word, printing any non-null result. hextype is the only command that
 * needs no port. Exit codes are 0 on success and 2 for a usage error, which includes too few
 * arguments caught as IndexOutOfRangeException. Any other exception gives 1, and its message goes
 * to standard error.
 */
using System;
using System.IO.Ports;


/// <summary>
/// The start: takes the module's serial port and one command, runs the one call on eRICmodule
/// and prints what it returns.
/// </summary>
internal static class Program
{
    /// <summary>
    /// Each name is padded by spaces so the test in Main matches whole words only: "era" or an
    /// empty word never matches.
    /// </summary>
    private const string Commands = " enter exit run eeprom initrf erase read write carrier power transmit uncal powerresult results ";

    private const string UsageText = @"usage:
  eRIC.exe hextype FILE
  eRIC.exe PORT enter | exit | run | eeprom | initrf
  eRIC.exe PORT erase PARTITION
  eRIC.exe PORT read ADDRESS COUNT            (address in hex)
  eRIC.exe PORT write ADDRESS HEXBYTES
  eRIC.exe PORT carrier FREQUENCY POWER       (frequency in Hz)
  eRIC.exe PORT power VALUE
  eRIC.exe PORT transmit TEXT
  eRIC.exe PORT uncal SERIAL FREQUENCY
  eRIC.exe PORT powerresult SERIAL POWER
  eRIC.exe PORT results SERIAL LICENSE P1 P2 P3";

    public static int Main(string[] args)
    {
        try
        {
            // Checked before the Commands test, because here args[0] is the command rather than a
            // port.
            if (args.Length == 2 && args[0] == "hextype")
            {
                Console.WriteLine(eRICmodule.HexType(args[1]));
                return 0;
            }
            if (args.Length < 2 || !Commands.Contains(" " + args[1] + " "))
            {
                Console.Error.WriteLine(UsageText);
                return 2;
            }
            SerialPort Port = new SerialPort(args[0]);
            Port.Open();
            object Result = Run(new eRICmodule(Port, 0), args);
            if (Result != null)
            {
                Console.WriteLine(Result);
            }
            Port.Close();
            return 0;
        }
        catch (IndexOutOfRangeException)
        {
            // Reached when a command has fewer arguments than it indexes, e.g. "COM3 read 1000"
            // with no COUNT.
            Console.Error.WriteLine(UsageText);
            return 2;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine(e.Message);
            return 1;
        }
    }

    private static unsafe object Run(eRICmodule Module, string[] args)
    {
        switch (args[1])
        {
            case "enter": return Module.EnterFlashMode();
            case "exit": Module.ExitFlashMode(); return null;
            case "run": Module.RunAppCode(); return null;
            case "eeprom": return Module.EraseEEPROM();
            case "initrf": Module.eRIC_InitialiseRF(); return null;
            case "erase": return Module.EraseFlash(sbyte.Parse(args[2]));
            case "read":
                // Count is 0 to 255. The buffer keeps one byte past it, and only the first Count
                // are printed, so four erased bytes print as FFFFFFFF.
                byte Count = byte.Parse(args[3]);
                byte[] Buffer = new byte[Count + 1];
                fixed (byte* p = Buffer)
                {
                    // A result of 0 means no data arrived, and 0 is printed instead of hex.
                    if (Module.ReadFlash(Convert.ToUInt32(args[2], 16), Count, p) == 0)
                    {
                        return 0;
                    }
                }
                return BitConverter.ToString(Buffer, 0, Count).Replace("-", "");
            case "write":
                // Two hex digits make each byte, and an odd trailing digit is dropped, so "A1B2C"
                // gives A1 B2.
                byte[] Data = new byte[args[3].Length / 2];
                for (int n = 0; n < Data.Length; n++)
                {
                    Data[n] = Convert.ToByte(args[3].Substring(2 * n, 2), 16);
                }
                fixed (byte* p = Data)
                {
                    return Module.WriteFlash(Convert.ToUInt32(args[2], 16), (byte)Data.Length, p);
                }
            case "carrier": Module.SetCarrier(int.Parse(args[2]), int.Parse(args[3])); return null;
            case "power": Module.SetPower(int.Parse(args[2])); return null;
            case "transmit": Module.Transmit(args[2]); return null;
            case "uncal":
                // SerialNumber is set first because the setters that follow write to the database
                // row with that SN.
                Module.SerialNumber = uint.Parse(args[2]);
                Module.UncalibratedFrequency = uint.Parse(args[3]);
                return null;
            case "powerresult":
                Module.SerialNumber = uint.Parse(args[2]);
                Module.PowerResult = double.Parse(args[3]);
                return null;
            case "results":
                // LicenseKey must be set before StorePowerResults, which stores it together with
                // the three figures.
                Module.SerialNumber = uint.Parse(args[2]);
                Module.LicenseKey = uint.Parse(args[3]);
                Module.StorePowerResults(double.Parse(args[4]), double.Parse(args[5]), double.Parse(args[6]));
                return null;
        }
        return null;
    }
}
