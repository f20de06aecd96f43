using System;
using System.IO.Ports;


/// <summary>
/// It has the same ReadFlash and WriteFlash signatures as eRICmodule, and hands both on to
/// eRICmodule's over the same port.
/// </summary>
class eRIC_Module
{
    private SerialPort Port;
    private eRICmodule Module;

    public eRIC_Module(SerialPort thisPort)
    {
        Port = thisPort;
        Module = new eRICmodule(thisPort, 0);
    }

    public unsafe int ReadFlash(uint Address, byte Count, byte* Buffer)
    {
        return Module.ReadFlash(Address, Count, Buffer);
    }

    public unsafe int WriteFlash(uint Address, byte Count, byte* Buffer)
    {
        return Module.WriteFlash(Address, Count, Buffer);
    }
}
