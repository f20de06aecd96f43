using System;
using System.IO.Ports;


/// <summary>
/// It has the same ReadFlash and WriteFlash signatures as eRICmodule, but each returns a fixed
/// value.
/// </summary>
class eRIC_Module
{
    private SerialPort Port;

    public eRIC_Module(SerialPort thisPort)
    {
        Port = thisPort;
    }

    public unsafe int ReadFlash(uint Address, byte Count, byte* Buffer)
    {
        return 0;
    }

    public unsafe int WriteFlash(uint Address, byte Count, byte* Buffer)
    {
        return 1;
    }
}
