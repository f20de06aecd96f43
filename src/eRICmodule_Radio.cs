using System;


internal partial class eRICmodule
{
    /// <summary>
    /// The module's serial number: the SN of its database row. The caller sets it.
    /// </summary>
    public uint SerialNumber;

    /// <summary>
    /// Writes the carrier frequency word for this many Hz into radio registers 13, 14 and 15, high
    /// byte first. The word is the frequency times 65536 over the 26 MHz crystal.
    /// </summary>
    public uint frequency
    {
        set
        {
            uint Word = (uint)((ulong)value * 65536 / 26000000);

            RadioRegWrite(13, (byte)(Word >> 16));
            RadioRegWrite(14, (byte)(Word >> 8));
            RadioRegWrite(15, (byte)(Word & 0xff));
        }
    }

    public int RadioRegWrite(byte register, byte value)
    {
        return RadioFrame(new byte[] { 7, 2, register, value, 0 }, true);
    }

    /// <summary>
    /// Returns the register's value as the module answers it, or 0 after a timeout.
    /// </summary>
    public int RadioRegRead(byte register)
    {
        return RadioFrame(new byte[] { 8, 1, register, 0 }, false);
    }

    public int RadioSendCommand(byte command)
    {
        return RadioFrame(new byte[] { 9, 1, command, 0 }, true);
    }

    /// <summary>
    /// Sends one radio frame, whose last byte becomes the checksum. A write or strobe is resent
    /// until 'A' (65) comes back and returns 1; a read returns the byte answered. A timeout
    /// returns 0, and other errors close the port and rethrow.
    /// </summary>
    private int RadioFrame(byte[] TX, bool WaitForAck)
    {
        int Last = TX.Length - 1;
        int eResp;

        for (int n = 0; n <= Last - 1; n++)
        {
            TX[Last] = (byte)(TX[n] + TX[Last]);
        }
        TX[Last] = (byte)(256 - TX[Last]);
        try
        {
            do
            {
                WriteToSerialPort(TX, 0, TX.Length);
                Port.ReadTimeout = 100;
                eResp = Port.ReadByte();
            } while (WaitForAck && eResp != 65);
            return WaitForAck ? 1 : eResp;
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
                Port.Close();
                throw new System.ApplicationException(ex.Message);
            }
        }
    }
}
