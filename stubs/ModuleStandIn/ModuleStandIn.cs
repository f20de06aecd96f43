// A stand-in for the radio module, not part of the program: the module is a device and is not
// rebuilt here. It plays the module at the far end of a serial line (the module's end of a pty
// pair that socat makes) and answers the frames of shared/module-protocol.md: a frame whose
// checksum is wrong is answered 'N'. It holds a 64 KiB flash, an EEPROM and the radio's
// registers, prints one line per frame, and prints bytes that start no frame as transmitted data.
using System;
using System.IO;
using System.Linq;
using System.Text;

public class ModuleStandIn
{
    public readonly byte[] Flash = Enumerable.Repeat((byte)0xFF, 0x10000).ToArray();
    public readonly byte[] Eeprom = new byte[1024];
    public readonly byte[] Registers = new byte[64];
    public readonly StringBuilder Transmitted = new StringBuilder();

    private readonly Stream Line, Reply;
    private readonly TextWriter Log;
    private readonly byte[] Input = new byte[256];
    private int InputPos, InputEnd, Printed;

    /// <summary>Reads frames from line and answers on reply, two streams on the same device.</summary>
    public ModuleStandIn(Stream line, Stream reply, TextWriter log)
    {
        Line = line;
        Reply = reply;
        Log = log;
    }

    public static void Main(string[] args)
    {
        using (FileStream line = new FileStream(args[0], FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        using (FileStream reply = new FileStream(args[0], FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
        {
            Console.WriteLine("module stand-in on " + args[0]);
            new ModuleStandIn(line, reply, Console.Out).Run();
        }
    }

    /// <summary>Answers frames until the line ends.</summary>
    public void Run()
    {
        int command;
        while ((command = Next()) >= 0)
        {
            if (command > 9 || command == 3)
            {
                Transmitted.Append((char)command);
                continue;
            }
            byte[] frame = new byte[Next() + 3];
            frame[0] = (byte)command;
            frame[1] = (byte)(frame.Length - 3);
            for (int n = 2; n < frame.Length; n++)
            {
                frame[n] = (byte)Next();
            }
            if (frame.Sum(b => (int)b) % 256 != 0)
            {
                Log.WriteLine("frame " + command + ": wrong checksum, answered N");
                Answer((byte)'N');
                continue;
            }
            Answer(frame, frame.Skip(2).Take(frame.Length - 3).ToArray());
        }
        FlushTransmitted();
    }

    private void Answer(byte[] frame, byte[] p)
    {
        switch (frame[0])
        {
            case 0:
                Log.WriteLine("exit flash mode");
                Answer((byte)'A');
                break;
            case 1:
                int address = (p[1] << 8) | p[2];
                byte[] stored = new byte[p.Length - 3];
                for (int n = 0; n < stored.Length; n++)
                {
                    // Each pair comes swapped on the wire and is stored back in its own order.
                    int swap = n % 2 == 1 ? -1 : (n + 1 < stored.Length ? 1 : 0);
                    stored[n] = p[n + 3 + swap];
                    Flash[(address + n) & 0xFFFF] = stored[n];
                }
                Log.WriteLine("write flash at " + address.ToString("X4") + ": " + Hex(stored, 0, stored.Length));
                Answer((byte)'A');
                break;
            case 2:
                Log.WriteLine("enter flash mode");
                Answer((byte)'E');
                break;
            case 4:
                address = (p[1] << 8) | p[2];
                byte[] data = new byte[p[3] + 1];
                for (int n = 0; n < p[3]; n++)
                {
                    data[n] = Flash[(address + n) & 0xFFFF];
                }
                data[p[3]] = (byte)(256 - data.Sum(b => (int)b) % 256);
                Log.WriteLine("read flash at " + address.ToString("X4") + ": " + Hex(data, 0, p[3]));
                Answer(data);
                break;
            case 5:
                if (p[1] == 25)
                {
                    Log.WriteLine("erase EEPROM");
                    Fill(Eeprom, 0, Eeprom.Length);
                }
                else
                {
                    Log.WriteLine("erase partition " + (p[1] == 16 ? 2 : 1));
                    Fill(Flash, p[1] == 16 ? 0x8000 : 0, 0x8000);
                }
                Answer((byte)'A');
                break;
            case 6:
                Log.WriteLine("run application");
                Answer((byte)'A');
                break;
            case 7:
                Registers[p[0] % 64] = p[1];
                Log.WriteLine("radio register " + p[0] + " = " + p[1]);
                Answer((byte)'A');
                break;
            case 8:
                Log.WriteLine("radio register " + p[0] + " read: " + Registers[p[0] % 64]);
                Answer(Registers[p[0] % 64]);
                break;
            case 9:
                if (p[0] == 53)
                {
                    long word = (Registers[13] << 16) | (Registers[14] << 8) | Registers[15];
                    Log.WriteLine("strobe 53: carrier " + word * 26000000 / 65536 + " Hz, power " + Registers[62]);
                }
                else
                {
                    Log.WriteLine("strobe " + p[0]);
                }
                Answer((byte)'A');
                break;
        }
    }

    private static void Fill(byte[] memory, int start, int count)
    {
        for (int n = start; n < start + count; n++)
        {
            memory[n] = 0xFF;
        }
    }

    private static string Hex(byte[] data, int start, int count)
    {
        return BitConverter.ToString(data, start, count).Replace("-", " ");
    }

    private void Answer(params byte[] data)
    {
        Reply.Write(data, 0, data.Length);
        Reply.Flush();
    }

    /// <summary>The next byte from the line, or -1 when it ends.</summary>
    private int Next()
    {
        if (InputPos == InputEnd)
        {
            FlushTransmitted();
            InputPos = 0;
            try
            {
                InputEnd = Line.Read(Input, 0, Input.Length);
            }
            catch (IOException)
            {
                InputEnd = 0;
            }
            if (InputEnd <= 0)
            {
                InputEnd = 0;
                return -1;
            }
        }
        return Input[InputPos++];
    }

    private void FlushTransmitted()
    {
        if (Transmitted.Length > Printed)
        {
            Log.WriteLine("transmitted: " + Transmitted.ToString(Printed, Transmitted.Length - Printed));
            Log.Flush();
            Printed = Transmitted.Length;
        }
    }
}
