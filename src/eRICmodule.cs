/*
 * Drives a radio module over one serial port with short binary command frames, and also classifies
 * a hex file and stores test results in a database table. The frames end in a checksum byte that
 * brings the sum of all frame bytes to zero modulo 256; for EnterFlashMode, 2+6+255+1+2+3+243 =
 * 512. Most commands are resent until one reply byte arrives, 'A' (65) or 'E' (69). Each method
 * sets the port's ReadTimeout itself before reading. On an error other than a timeout, several
 * methods close the shared port and rethrow only the message as an ApplicationException, so later
 * calls find it closed.
 */
using System;
using System.Threading;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;


internal partial class eRICmodule
{
    private int eROSIntteruptAddress;
    private int ModuleType;
    private System.ComponentModel.BackgroundWorker thisBackgroundworker;
    /// <summary>
    /// True only when the constructor that takes a BackgroundWorker is used.
    /// </summary>
    private bool CanFlash;
    public FlashChip flasher;
    /// <summary>
    /// Written to the License column by StorePowerResults.
    /// </summary>
    public uint LicenseKey;
    private bool IsInitialised;
    private System.IO.Ports.SerialPort Port;

    /// <summary>
    /// Keeps the worker and port and sets CanFlash; the port is stored as given and not opened
    /// here.
    /// </summary>
    public eRICmodule(System.IO.Ports.SerialPort newPort, int type, System.ComponentModel.BackgroundWorker bgw)
    {
        thisBackgroundworker = bgw;
        CanFlash = true;
        ModuleType = type;
        Port = newPort;
        IsInitialised = false;
    }

    /// <summary>
    /// The form eRIC_Module uses, with type 0; thisBackgroundworker stays null and CanFlash is
    /// false.
    /// </summary>
    public eRICmodule(System.IO.Ports.SerialPort newPort, int type)
    {
        ModuleType = type;
        Port = newPort;
        IsInitialised = false;
        CanFlash = false;
    }

    /// <summary>
    /// Result starts at 3 and only loses bits, so it ends in 0..3. Bit 0 is cleared by any record
    /// whose third character after the colon lies in '2'..'A'. Bit 1 is cleared by '1' there, or by
    /// '0' followed by a character of '4' or above.
    /// </summary>
    public unsafe static byte HexType(string Filename)
    {
        int Num;
        int End = 0;
        sbyte* TempCharArray;

        byte Result;

        Stream W_File = new System.IO.FileStream(Filename, System.IO.FileMode.Open, System.IO.FileAccess.Read);
        End = (int)(W_File.Length);
        Num = 0;
        // The four spare bytes cover a colon near the end of the file, whose branch stores up to
        // four more characters past it.
        TempCharArray = (sbyte*)Marshal.AllocHGlobal((IntPtr)(W_File.Length + 4)).ToPointer();
        Result = 0x3;

        // An empty file skips the scan and returns 3.
        if (0 < End)
        {
            do
            {
                sbyte TChar;

                TChar = (sbyte)W_File.ReadByte();
                *(TempCharArray + Num) = TChar;
                Num = Num + 1;
                switch (TChar)
                {
                    case 0x3a:
                        *(TempCharArray + Num) = (sbyte)W_File.ReadByte();
                        Num = Num + 1;
                        *(TempCharArray + Num) = (sbyte)W_File.ReadByte();
                        Num = Num + 1;
                        // For ":10400000" this is '4'.
                        TChar = (sbyte)W_File.ReadByte();
                        *(TempCharArray + Num) = TChar;

                        // '0' checks one more character: ":10050000" gives '5' and clears bit 1,
                        // while ":10000000" changes nothing.
                        if (TChar == 0x30)
                        {
                            Num = Num + 1;
                            sbyte Char02;

                            Char02 = (sbyte)W_File.ReadByte();
                            *(TempCharArray + Num) = Char02;
                            if (Char02 >= 0x34)
                            {
                                Result = (byte)(Result & 0x1);
                            }

                        }
                        else if ((byte)(TChar + 0xce) <= 0xf)
                        {
                            // (byte)(TChar + 0xce) is TChar - 0x32 wrapped to a byte, so this
                            // takes 0x32..0x41. '4' gives 2 and clears bit 0; 'C' gives 0x11 and
                            // falls through.
                            Result = (byte)(Result & 0x2);
                        }
                        else if (TChar == 0x31)
                        {
                            Result = (byte)(Result & 0x1);
                        }
                        // Moves past the last character stored for this record.
                        Num = Num + 1;

                        break;
                }

            } while (Num < End);

        }
        Marshal.FreeHGlobal((IntPtr)TempCharArray);
        W_File.Close();
        return Result;
    }

    /// <summary>
    /// Returns true once 'A' arrives and false on the fifth timeout in total. Errors other than
    /// timeouts close the port and are rethrown.
    /// </summary>
    public bool EraseFlash(sbyte partition)
    {
        sbyte eResp = 0;
        int eEraseTimeout = 0;
        byte[] EraseCommand = new byte[10];
        do
        {
            short TimeOut;
            TimeOut = 0;
            try
            {
                EraseCommand[0] = 5;
                EraseCommand[1] = 6;
                EraseCommand[2] = 0;
                // Partition 1 sums 5+6+2+1+2+3 = 19, and 19+237 = 256; partition 2 sums
                // 5+6+16+1+2+3 = 33, and 33+223 = 256. Any other value leaves bytes 3, 4 and 8 at
                // zero.
                if (partition == 1)
                {
                    EraseCommand[3] = 2;
                    EraseCommand[4] = 0;
                    EraseCommand[8] = 237;
                }
                else if (partition == 2)
                {
                    EraseCommand[3] = 16;
                    EraseCommand[4] = 0;
                    EraseCommand[8] = 223;
                }
                EraseCommand[5] = 1;
                EraseCommand[6] = 2;
                EraseCommand[7] = 3;
                // The command is resent until 'A' arrives. A timeout counts as 'N', so it also
                // causes a resend; after five timeouts the method gives up and returns false.
                do
                {
                    try
                    {
                        Port.Write(EraseCommand, 0, 9);
                        Port.ReadTimeout = 1000;
                        // A reply other than 'A' resends the command without adding to the timeout
                        // count.
                        eResp = (sbyte)Port.ReadByte();

                    }
                    catch (System.TimeoutException)
                    {
                        eResp = (sbyte)'N';
                        eEraseTimeout = eEraseTimeout + 1;
                        if (eEraseTimeout > 4)
                        {
                            return false;
                        }
                    }
                } while (eResp != (sbyte)'A');
                // TimeOut is never changed from 0, so the outer loop always ends after one pass.
                if (TimeOut == 0)
                {
                    break; // exit DO
                }

            }
            catch (System.Exception exc)
            {
                // The inner catch takes only timeouts, so every other error arrives here.
                Port.Close();
                throw new System.ApplicationException(exc.Message);

            }
        } while (true);
        return true;
    }

    /// <summary>
    /// One attempt with a 100 ms wait. Bytes sum to 5+6+25+2 = 38, and 38+218 = 256. Any exception,
    /// a timeout included, returns false and leaves the port open.
    /// </summary>
    public bool EraseEEPROM()
    {
        sbyte eResp;
        byte[] EraseCommand;
        try
        {
            EraseCommand = new byte[10];
            EraseCommand[0] = 5;
            EraseCommand[1] = 6;
            EraseCommand[2] = 0;
            EraseCommand[3] = 25;
            EraseCommand[4] = 0;
            EraseCommand[5] = 2;
            EraseCommand[6] = 0;
            EraseCommand[7] = 0;
            EraseCommand[8] = 218;

            Port.Write(EraseCommand, 0, 9);
            Port.ReadTimeout = 100;
            eResp = (sbyte)Port.ReadByte();
            if ((sbyte)'A' == eResp)
            {
                return true;
            }

        }
        catch (System.Exception)
        {
            return false;
        }
        return false;
    }




    /// <summary>
    /// freq is stored as uint, so a negative value wraps. The power register is written before
    /// radio command 53 is sent.
    /// </summary>
    public void SetCarrier(int freq, int power)
    {
        frequency = (uint)freq;
        SetPower(power);
        RadioSendCommand(53);

    }

    /// <summary>
    /// Writes a fixed list of values into radio registers in this order, ending with registers 1
    /// and 0. The value read back from register 11 is not used.
    /// </summary>
    public void eRIC_InitialiseRF()
    {
        RadioRegWrite(11, 6);
        RadioRegRead(11);
        RadioRegWrite(12, 0);
        RadioRegWrite(16, 202);
        RadioRegWrite(17, 131);
        RadioRegWrite(18, 19);
        RadioRegWrite(19, 33);
        RadioRegWrite(20, 248);
        RadioRegWrite(10, 0);
        RadioRegWrite(21, 52);
        RadioRegWrite(33, 86);
        RadioRegWrite(24, 24);
        RadioRegWrite(25, 22);
        RadioRegWrite(26, 108);
        RadioRegWrite(27, 67);
        RadioRegWrite(28, 64);
        RadioRegWrite(29, 145);
        RadioRegWrite(35, 233);
        RadioRegWrite(36, 42);
        RadioRegWrite(37, 0);
        RadioRegWrite(38, 31);
        RadioRegWrite(41, 89);
        RadioRegWrite(44, 129);
        RadioRegWrite(45, 53);
        RadioRegWrite(46, 9);
        RadioRegWrite(3, 79);
        RadioRegWrite(23, 48);
        RadioRegWrite(7, 68);
        RadioRegWrite(8, 69);
        RadioRegWrite(1, 28);
        RadioRegWrite(0, 14);


    }

    /// <summary>
    /// Writes val into radio register 62, the transmitter's power entry.
    /// </summary>
    public void SetPower(int val)
    {
        // The cast keeps the low 8 bits, so 300 is written as 44.
        RadioRegWrite(62, (byte)val);
    }

    /// <summary>
    /// Sent as text in the port's encoding, with no frame or checksum.
    /// </summary>
    public void Transmit(string Message)
    {
        Port.Write(Message);
    }

    /// <summary>
    /// length must lie in 0..256. A larger length throws IndexOutOfRangeException while copying,
    /// before anything is sent.
    /// </summary>
    public unsafe void Transmit(sbyte* Message, int length)
    {
        int i;
        byte[] Data = new byte[256];

        i = 0;

        if (0 < length)
        {
            do
            {
                Data[i] = (byte)(*(Message + i));
                i = i + 1;
            } while (i < length);
        }
        Port.Write(Data, 0, length);
    }

    public void Transmit(byte Message)
    {
        byte[] Data = new byte[3];

        Data[0] = Message;

        // Only the first of the three array bytes is sent.
        Port.Write(Data, 0, 1);
    }

    public void RunAppCode()
    {
        byte[] TX = new byte[15];
        int RESP = 0;
        int eRunTimeout = 0;

        // 6+1+15+234 = 256, so the frame sums to zero modulo 256.
        TX[0] = (byte)6;
        TX[1] = (byte)1;
        TX[2] = (byte)15;
        TX[3] = (byte)234;
        // The command is resent until the module answers 65 ('A'). Only timeouts are retried; the
        // fifth timeout, like any other error, closes the port and is rethrown.
        do
        {
            try
            {
                Port.Write(TX, 0, 4);
                Port.ReadTimeout = 100;
                // A byte other than 65 resends the command without counting as a timeout.
                RESP = Port.ReadByte();
            }
            catch (System.Exception e)
            {
                //      'Should timeout here so suppress this timeout message
                if (e is System.TimeoutException && eRunTimeout < 4)
                {
                    eRunTimeout = eRunTimeout + 1;
                    Thread.Sleep(10);
                    // In a do-while, continue jumps to the while test. RESP keeps its old value (0
                    // at first), so the command is sent again.
                    continue;
                }
                else
                {
                    Port.Close();
                    throw new System.ApplicationException(e.Message);
                }
            }
        }
        while (RESP != 65);
    }

    /// <summary>
    /// 0+1+15+240 = 256. Any reply byte is accepted and discarded. A timeout only pauses 50 ms and
    /// the method returns normally.
    /// </summary>
    public void ExitFlashMode()
    {
        byte[] TX = new byte[15];

        TX[0] = (byte)0;
        TX[1] = (byte)1;
        TX[2] = (byte)15;
        TX[3] = (byte)240;
        try
        {
            Port.Write(TX, 0, 4);
            Port.ReadTimeout = 100;
            Port.ReadByte();

        }
        catch (System.Exception e)
        {

            // A timeout is told apart from other errors by its exception type.
            if (e is System.TimeoutException)
            {
                Thread.Sleep(50);
            }
            else
            {
                Port.Close();
                throw new System.ApplicationException(e.Message);
            }
        }
    }

    /// <summary>
    /// Returns 1 when 69 arrives and -1 on the fifth timeout. Other reply bytes resend the frame
    /// without counting as timeouts.
    /// </summary>
    public int EnterFlashMode()
    {
        byte[] TX;
        int eFlashTimeout = 0;
        int RESP = 0;

        TX = new byte[15];

        TX[0] = (byte)2;
        TX[1] = (byte)6;
        TX[2] = (byte)255;
        TX[3] = (byte)0;
        TX[4] = (byte)0;
        TX[5] = (byte)1;
        TX[6] = (byte)2;
        TX[7] = (byte)3;
        TX[8] = (byte)243;     //'Check Sum
        do
        {
            try
            {
                Port.ReadTimeout = 1000;
                Port.Write(TX, 0, 9);
                RESP = Port.ReadByte();
            }
            catch (System.Exception e)
            {
                //    'Should timeout here so suppress this timeout message
                if (e is System.TimeoutException)
                {
                    Thread.Sleep(50);
                    eFlashTimeout = eFlashTimeout + 1;
                    if (eFlashTimeout > 4)
                    {
                        return -1;
                    }
                    continue;
                }
                else
                {
                    Port.Close();
                    throw new System.ApplicationException(e.Message);
                }
            }
        } while (RESP != 69);

        return 1;
    }



    /// <summary>
    /// Write-only. Each set opens a new my_SQL with credentials from app settings and updates
    /// F_UNCAL and Date_Last_Test for the row whose SN equals SerialNumber. The values are
    /// comma-joined in column order.
    /// </summary>
    public uint UncalibratedFrequency
    {
        set
        {
            my_SQL.my_SQL Logger = new my_SQL.my_SQL("db.example", "3307", ConfigurationManager.AppSettings["DatabaseUser"], ConfigurationManager.AppSettings["DatabasePassword"], "er_programmer");
            Logger.Update("eric4_module", "F_UNCAL, Date_Last_Test", value.ToString() + "," + Logger.DateTime(), "SN = '" + SerialNumber + "'");
        }
    }

    public double PowerResult
    {
        set
        {
            my_SQL.my_SQL Logger = new my_SQL.my_SQL("db.example", "3307", ConfigurationManager.AppSettings["DatabaseUser"], ConfigurationManager.AppSettings["DatabasePassword"], "er_programmer");
            // InvariantCulture writes 12.5 as "12.5" in any locale, so the decimal separator never
            // adds a comma to the value string.
            Logger.Update("eric4_module", "Power", value.ToString(CultureInfo.InvariantCulture), "SN = '" + SerialNumber + "'");
        }
    }

    public void StorePowerResults(double P1, double P2, double P3)
    {
        my_SQL.my_SQL Logger = new my_SQL.my_SQL("db.example", "3307", ConfigurationManager.AppSettings["DatabaseUser"], ConfigurationManager.AppSettings["DatabasePassword"], "er_programmer");
        // Four columns take four comma-joined values in the same order, with LicenseKey last.
        Logger.Update("eric4_module", "Power,Harmonic2,Harmonic3,License", P1.ToString(CultureInfo.InvariantCulture) + "," + P2.ToString(CultureInfo.InvariantCulture) + "," + P3.ToString(CultureInfo.InvariantCulture) + "," + LicenseKey.ToString(), "SN = '" + SerialNumber + "'");
    }

    /// <summary>
    /// Returns Count when exactly Count+1 reply bytes arrive and sum to zero modulo 256, otherwise
    /// 0. Buffer must hold Count+1 bytes. With Count 0 the result is 0 either way.
    /// </summary>
    public unsafe int ReadFlash(uint Address, byte Count, byte* Buffer)
    {
        byte[] TX;
        int i = 0;
        byte CheckSum = 0;
        byte RespChar;

        try
        {
            TX = new byte[7];

            TX[0] = (byte)4;
            TX[1] = (byte)4;
            TX[2] = (byte)0;
            // Only bits 0..15 of Address are sent, so 0x12345 goes out as 0x23, 0x45.
            TX[3] = (byte)(Address >> 8);            // 'Address or 0
            TX[4] = (byte)(Address & 0xff);                //     'Address or 0
            TX[5] = Count;
            TX[6] = (byte)0;

            for (int n = 0;
             n <= 6 - 1;
             n++)
            {
                TX[6] = (byte)(TX[n] + TX[6]);
            }
            // For Address 0x1234 and Count 16, the sum is 4+4+0x12+0x34+16 = 94, so this byte is
            // 162. A sum of 0 gives (byte)256 = 0.
            TX[6] = (byte)(256 - TX[6]);

            CheckSum = 0;
            Port.Write(TX, 0, 7);
            // Spins until the driver's output buffer is empty, so the 50 ms read timeout starts
            // after the frame has left.
            while ((Port.BytesToWrite != 0))
            {

            }
            Port.ReadTimeout = 50;

            // This loop ends only by an exception, normally the timeout after the last reply byte.
            do
            {
                RespChar = (byte)Port.ReadByte();
                // Stores indices 0..Count. Any extra byte still counts, which makes i exceed
                // Count+1 and the result 0.
                if (i <= Count)
                {
                    *(Buffer + i) = RespChar;
                }
                CheckSum = (byte)(RespChar + CheckSum);
                i = i + 1;
            } while (true);
        }
        catch (System.Exception)
        {
            if (Count + 1 == i)
            {
                if ((CheckSum == 0))
                {
                    return Count;
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }
    }

    public unsafe int WriteFlash(uint Address, byte Count, byte* Buffer)
    {
        byte[] TX;
        int i, j, k;
        int FrameLength;
        int eResp;
        int CheckSumIndex;

        // An empty write reports success without sending anything.
        if (Count == 0)
        {
            return 1;
        }


        // Five header bytes, Count data bytes and one checksum byte.
        FrameLength = Count + 6;
        TX = new byte[FrameLength];

        TX[0] = (byte)1;
        TX[1] = (byte)(Count + 3);
        TX[2] = (byte)0;
        TX[3] = (byte)(Address >> 8);            // 'Address or 0
        TX[4] = (byte)(Address & 0xff);                //     'Address or 0
        i = 0;
        if (0 < Count)
        {
            j = 5;
            k = Count;
            // Each pair of data bytes is swapped and an odd last byte stays in place: {A,B,C,D,E}
            // becomes TX[5..9] = B,A,D,C,E. Both branches leave i equal to Count.
            do
            {
                if (k > 1)
                {
                    TX[i + 6] = *(Buffer + i);
                    TX[j] = *(Buffer + i + 1);
                    i = i + 1;
                    k = k - 1;
                    j = j + 1;
                }
                else
                {
                    TX[j] = *(Buffer + i);
                }
                i = i + 1;
                k = k - 1;
                j = j + 1;
            } while (i < Count);
        }

        int n = 0;
        // Since i equals Count, the checksum lands in the last element, Count+5.
        CheckSumIndex = i + 5;
        while ((n < CheckSumIndex))
        {
            // TX[CheckSumIndex] starts at 0 from the array creation. For Count 2, Address 0x0100
            // and data {0x11,0x22}: 1+5+0+1+0+0x22+0x11 = 58, so the checksum is 198.
            TX[CheckSumIndex] = (byte)(TX[CheckSumIndex] + TX[n]);
            n = n + 1;
        }
        TX[CheckSumIndex] = (byte)(256 - TX[CheckSumIndex]);
        try
        {
            do
            {
                // A reply other than 65 resends the frame with no limit; a timeout returns 0.
                WriteToSerialPort(TX, 0, FrameLength);
                Port.ReadTimeout = 100;
                eResp = Port.ReadByte();
            } while (eResp != 65);
            return 1;
        }
        catch (System.Exception ex)
        {
            //      'Should timeout here so suppress this timeout message
            if (ex is System.TimeoutException)
            {
                return 0;
            }
            else
            {
                // An ApplicationException from WriteToSerialPort also lands here, so the port is
                // closed again and the message wrapped again.
                Port.Close();
                throw new System.ApplicationException(ex.Message);
            }
        }
    }

    /// <summary>
    /// Blocks until the output buffer drains, then returns 1. Any error closes the port and is
    /// rethrown as an ApplicationException with the same message.
    /// </summary>
    public sbyte WriteToSerialPort(byte[] Data, int Pos, int Count)
    {
        sbyte result;

        try
        {
            Port.Write(Data, Pos, Count);
            while ((Port.BytesToWrite != 0))
            {
            }
            result = 1;


        }
        catch (System.Exception e)
        {
            Port.Close();
            throw new System.ApplicationException(e.Message);
        }
        return result;
    }
}
