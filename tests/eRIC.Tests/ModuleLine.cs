using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;

/// <summary>
/// A pty pair that socat makes: eRICmodule on a real SerialPort at the host end, and at the
/// module end the module stand-in on a thread, or nothing (a silent end). The test process runs
/// with stubs/ptyshim.so preloaded, so that the SerialPort opens the pty.
/// </summary>
public class ModuleLine : IDisposable
{
    internal readonly eRICmodule Module;
    public readonly ModuleStandIn StandIn;
    public readonly StringWriter Log = new StringWriter();
    private readonly Process Socat;
    private readonly SerialPort Port;
    private readonly FileStream Line, Reply;

    public ModuleLine() : this(true)
    {
    }

    internal ModuleLine(bool withStandIn)
    {
        string name = Path.Combine(Path.GetTempPath(), "eric-test-" + Guid.NewGuid().ToString("N"));
        Socat = Process.Start("socat", "pty,raw,echo=0,link=" + name + "-host pty,raw,echo=0,link=" + name + "-module");
        for (int n = 0; n < 100 && !(File.Exists(name + "-host") && File.Exists(name + "-module")); n++)
        {
            Thread.Sleep(50);
        }
        Port = new SerialPort(name + "-host");
        Port.Open();
        Module = new eRICmodule(Port, 0);
        if (withStandIn)
        {
            Line = new FileStream(name + "-module", FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Reply = new FileStream(name + "-module", FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            StandIn = new ModuleStandIn(Line, Reply, TextWriter.Synchronized(Log));
            new Thread(StandIn.Run) { IsBackground = true }.Start();
        }
    }

    public void Dispose()
    {
        Port.Close();
        Socat.Kill();
        Socat.WaitForExit();
        Line?.Dispose();
        Reply?.Dispose();
    }
}
