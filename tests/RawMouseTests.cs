/*
 * xUnit tests that run RawMouse against a device table filled through StubAddDevice: a mouse with
 * handle 11, a keyboard with handle 12 and an HID interface with handle 13 that shares the mouse's
 * VID and PID. The constructor rebuilds that table before every test, and Dispose resets the
 * Common fields the tests change and frees the packet buffer. Packet builds WM_INPUT data in one
 * shared unmanaged buffer, which each ProcessRawInput call reads before the next packet overwrites
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using pollingrateapplication;
using RawInput;
using Xunit;

// One class, so the tests run one at a time over the stand-in's one device table and Common.
public class RawMouseTests : IDisposable
{
    [DllImport("user32.dll")]
    static extern void StubAddDevice(IntPtr hDevice, int type, string path, string product, ushort vid, ushort pid, short featureLength);
    [DllImport("user32.dll")]
    static extern void StubClearDevices();

    const string MousePath = @"\\?\HID#VID_1532&PID_0084&MI_00#7&1a2b&0&0000#{378de44c-56ef-11d1-bc8c-00a0c91e6ed1}";
    const string KeyboardPath = @"\\?\HID#VID_046D&PID_C31C&MI_00#7&3c4d&0&0000#{884b96c3-56ef-11d1-bc8c-00a0c91e6ed1}";
    const string ProtocolPath = @"\\?\HID#VID_1532&PID_0084&MI_02#7&5e6f&0&0000#{4d1e55b2-f16f-11cf-88cb-001111000030}";
    /// <summary>
    /// Sized for a single InputData and reused by every Packet call.
    /// </summary>
    readonly IntPtr packet = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(InputData)));

    public RawMouseTests()
    {
        StubClearDevices();
        StubAddDevice((IntPtr)11, DeviceType.RimTypemouse, MousePath, "Test Mouse", 0x1532, 0x0084, 20);
        StubAddDevice((IntPtr)12, DeviceType.RimTypekeyboard, KeyboardPath, "Test Keyboard", 0x046D, 0xC31C, 0);
        // Feature lengths 20, 0 and 91 let the protocol test check that only the 91-byte interface
        // is taken.
        StubAddDevice((IntPtr)13, DeviceType.RimTypeHid, ProtocolPath, "Test Protocol", 0x1532, 0x0084, 91);
    }

    public void Dispose()
    {
        Common.devtype = 0;
        Common.logfile = false;
        Common.logstream = null;
        Marshal.FreeHGlobal(packet);
    }

    // A WM_INPUT lParam: a mouse packet of the given device, moved by x, y.
    IntPtr Packet(int device, int x, int y)
    {
        InputData input = new InputData();
        input.header.dwType = DeviceType.RimTypemouse;
        input.header.dwSize = (uint)Marshal.SizeOf(typeof(InputData));
        input.header.hDevice = (IntPtr)device;
        input.data.mouse.lLastX = x;
        input.data.mouse.lLastY = y;
        Marshal.StructureToPtr(input, packet, false);
        return packet;
    }

    [Fact]
    public void EnumerateDevices_ListsOnlyTheChosenType()
    {
        RawMouse mouse = new RawMouse((IntPtr)1, false);
        mouse.EnumerateDevices();
        // With Common.devtype at 0 only the mouse entry is listed, keyed by path with its handle
        // as value.
        Assert.Equal(new[] { MousePath }, mouse._deviceList.Keys);
        Assert.Equal((IntPtr)11, mouse._deviceList[MousePath]);

        Common.devtype = 1;
        mouse.EnumerateDevices();
        Assert.Equal(new[] { KeyboardPath }, mouse._deviceList.Keys);
    }

    [Fact]
    public void ProcessRawInput_StampsAndLogsOnlyTheTestedDevice()
    {
        RawMouse mouse = new RawMouse((IntPtr)1, false);
        MemoryStream log = new MemoryStream();
        // With freq at 1e9 ticks per second, a tick difference divided by freq and multiplied by
        // 1000 gives milliseconds: 5,000,000 ticks give 5 ms.
        Common.freq = 1000000000; // the stand-in's counter counts nanoseconds
        Common.logfile = true;
        Common.logstream = new StreamWriter(log);

        // The second argument is the tested handle 11. The assertions show that the packet from
        // handle 12 and the call passing false add no stamp and no log line, so only the first and
        // last packets count.
        mouse.ProcessRawInput(Packet(11, 3, -4), (IntPtr)11, true);
        mouse.ProcessRawInput(Packet(12, 7, 7), (IntPtr)11, true);
        mouse.ProcessRawInput(Packet(11, 8, 8), (IntPtr)11, false);
        mouse.ProcessRawInput(Packet(11, -1, 2), (IntPtr)11, true);
        Common.logstream.Flush();

        long[] stamps = mouse.Pktlist.ToArray();
        Assert.Equal(2, stamps.Length);
        Assert.True(stamps[0] <= stamps[1]);
        // Each log line is "x,y,delta"; the first packet has no earlier stamp, so its delta is 0.
        string delta = ((double)(stamps[1] - stamps[0]) / Common.freq * 1000.0).ToString(CultureInfo.InvariantCulture);
        Assert.Equal(new[] { "3,-4,0", "-1,2," + delta }, Encoding.UTF8.GetString(log.ToArray()).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    [Fact]
    public void GetDevProductName_ReadsTheListedPathOrGivesEmpty()
    {
        RawMouse mouse = new RawMouse((IntPtr)1, false);
        mouse.EnumerateDevices();
        Assert.Equal("Test Mouse", mouse.GetDevProductName(mouse._deviceList.ElementAt(0).Key));
        // A path that is not among the listed devices gives an empty name.
        Assert.Equal("", mouse.GetDevProductName(@"\\?\HID#VID_0000&PID_0000#none"));
    }

    [Fact]
    public void OpenRZProtocolInterface_TakesThe91ByteFeatureInterface()
    {
        Dictionary<string, IntPtr> devlist = new Dictionary<string, IntPtr> { { MousePath, (IntPtr)11 }, { ProtocolPath, (IntPtr)13 } };
        // Both entries share VID_1532 and PID_0084; the call must pick the protocol path, record
        // it in Common.rzprotocolpath and return an open handle.
        IntPtr handle = RawMouse.OpenRZProtocolInterface(devlist, "VID_1532", "PID_0084");
        Assert.NotEqual(IntPtr.Zero, handle);
        Assert.Equal(ProtocolPath, Common.rzprotocolpath);
        // CloseHandle returns 1 for the valid handle.
        Assert.Equal(1, RawMouse.CloseHandle(handle));

        devlist.Remove(ProtocolPath);
        // Without the 91-byte interface, no handle is returned.
        Assert.Equal(IntPtr.Zero, RawMouse.OpenRZProtocolInterface(devlist, "VID_1532", "PID_0084"));
    }

    [Fact]
    public void RawMouse_BackgroundCaptureWithoutWindow_Throws()
    {
        // A zero window handle passed with false makes the constructor throw.
        Assert.Throws<ApplicationException>(() => new RawMouse(IntPtr.Zero, false));
    }
}
