/*
 * Drives eRICmodule's flash, EEPROM and radio calls over a pty to ModuleStandIn. It checks return
 * values, that end's flash and registers, and its log. IClassFixture gives all tests one shared
 * ModuleLine, so memory, registers and log carry over between tests. Each test therefore reads
 * back only what it wrote and checks the log with Contains.
 */
using System;
using System.IO.Ports;
using System.Linq;
using Xunit;

public class SerialJobTests : IClassFixture<ModuleLine>
{
    private readonly ModuleLine Line;
    private readonly eRICmodule Module;

    public SerialJobTests(ModuleLine line)
    {
        Line = line;
        Module = line.Module;
    }

    private unsafe byte[] Read(uint address, byte count)
    {
        // Leaves room for one byte past count. ReadFlash returns count when the data arrives, and
        // only the data is returned.
        byte[] buffer = new byte[count + 1];
        fixed (byte* p = buffer)
        {
            Assert.Equal(count, Module.ReadFlash(address, count, p));
        }
        return buffer.Take(count).ToArray();
    }

    private unsafe int Write(uint address, byte[] data)
    {
        fixed (byte* p = data)
        {
            return Module.WriteFlash(address, (byte)data.Length, p);
        }
    }

    [Fact]
    public void EnterFlashModeGetsTheModulesE()
    {
        Assert.Equal(1, Module.EnterFlashMode());
    }

    [Fact]
    public void EraseFlashLeavesThePartitionErased()
    {
        // 0x9000 lies in the upper 32 KiB, which ModuleStandIn fills with 0xFF when partition 2 is
        // erased.
        Assert.Equal(1, Write(0x9000, new byte[] { 1, 2, 3, 4 }));
        Assert.True(Module.EraseFlash(2));
        Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Read(0x9000, 4));
    }

    [Fact]
    public void EraseEEPROMGetsTheModulesA()
    {
        Assert.True(Module.EraseEEPROM());
    }

    // WriteFlash swaps each pair on the wire and sends an odd last byte as it is.
    [Theory]
    [InlineData(new byte[] { 0x10, 0x20, 0x30, 0x40 })]
    [InlineData(new byte[] { 0x11, 0x22, 0x33, 0x44, 0x55 })]
    public void WrittenBytesReadBackInTheirOrder(byte[] data)
    {
        // For five bytes the wire carries 22 11 44 33 55, and ModuleStandIn stores 11 22 33 44 55.
        Assert.Equal(1, Write(0x0200, data));
        Assert.Equal(data, Read(0x0200, (byte)data.Length));
    }

    [Fact]
    public void RunAppCodeAndExitFlashModeReachTheModule()
    {
        Module.RunAppCode();
        Module.ExitFlashMode();
        Assert.Contains("run application", Line.Log.ToString());
        Assert.Contains("exit flash mode", Line.Log.ToString());
    }

    [Fact]
    public void InitialiseRFWritesTheRadioRegisters()
    {
        Module.eRIC_InitialiseRF();
        Assert.Equal(52, Module.RadioRegRead(21));
        Assert.Equal(14, Module.RadioRegRead(0));
    }

    [Fact]
    public void SetCarrierWritesTheFrequencyWordAndPowerThenStrobes()
    {
        // 868000000 * 65536 / 26000000 rounds down to 2187894 = 0x216276, giving registers 33, 98
        // and 118. Converted back, that is 867999938 Hz.
        Module.SetCarrier(868000000, 192);
        Assert.Equal(new byte[] { 33, 98, 118 }, Line.StandIn.Registers.Skip(13).Take(3).ToArray());
        Assert.Equal(192, Line.StandIn.Registers[62]);
        Assert.Contains("strobe 53: carrier 867999938 Hz, power 192", Line.Log.ToString());
    }

    [Fact]
    public void TransmitSendsTheText()
    {
        Module.Transmit("hello module");
        // The module end handles bytes in order, and this call returns only after its frame is
        // answered, so the text is recorded before the assert.
        Module.EnterFlashMode();
        Assert.Contains("hello module", Line.StandIn.Transmitted.ToString());
    }

    [Fact]
    public unsafe void ASilentModuleEndsEachCallAsTheCodeChecks()
    {
        // With nothing at the module end, every call meets a timeout, and each method reports it
        // in its own way.
        using (ModuleLine silent = new ModuleLine(false))
        {
            byte[] buffer = new byte[5];
            fixed (byte* p = buffer)
            {
                // An empty write sends nothing, so it returns 1 without waiting for an answer.
                Assert.Equal(1, silent.Module.WriteFlash(0, 0, p));
                Assert.Equal(0, silent.Module.WriteFlash(0, 4, p));
                Assert.Equal(0, silent.Module.ReadFlash(0, 4, p));
            }
            Assert.False(silent.Module.EraseEEPROM());
            Assert.Equal(-1, silent.Module.EnterFlashMode());
            Assert.False(silent.Module.EraseFlash(2));
            // RunAppCode turns the timeout into an exception rather than a return value.
            Assert.Throws<ApplicationException>(() => silent.Module.RunAppCode());
        }
        // A port that was never opened also fails with ApplicationException.
        Assert.Throws<ApplicationException>(() => new eRICmodule(new SerialPort(), 0).EraseFlash(2));
    }
}
