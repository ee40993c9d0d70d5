using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;

namespace RawInput
{
    /// <summary>
    /// Mirrors DEV_BROADCAST_DEVICEINTERFACE. Only the first character of the name is in the
    /// struct; the rest follows it in the same buffer, and DbccSize covers the whole length.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BroadcastDeviceInterface
    {
        public int DbccSize;
        public BroadcastDeviceType BroadcastDeviceType;
        public int DbccReserved;
        public Guid DbccClassguid;
        public char DbccName; // TCHAR dbcc_name[1];
    }
        
    internal enum BroadcastDeviceType : int
    {
        DBT_DEVTYP_OEM = 0,
        DBT_DEVTYP_DEVNODE = 0x00000001,
        DBT_DEVTYP_VOLUME = 0x00000002,
        DBT_DEVTYP_PORT = 0x00000003,
        DBT_DEVTYP_NET = 0x00000004,
        DBT_DEVTYP_DEVICEINTERFACE = 0x00000005,
        DBT_DEVTYP_HANDLE = 0x00000006
    }

    public static class Const
    {
        public const int WM_INPUT = 0x00FF;
    }

    /// <summary>
    /// Passed as the command to GetRawInputData: header only, or header plus data.
    /// </summary>
    public enum DataCommand : uint
    {
        /// <summary>
        /// Get the header information from the WM_INPUT message.
        /// </summary>
        RID_HEADER = 0x10000005,
        /// <summary>
        /// Get the raw data from the WM_INPUT message.
        /// </summary>
        RID_INPUT = 0x10000003
    }

    internal enum DeviceNotification : int
    {
        DEVICE_NOTIFY_WINDOW_HANDLE = 0,
        DEVICE_NOTIFY_SERVICE_HANDLE = 1,
        DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 4
    }

    /// <summary>
    /// Values of dwType in Rawinputdevicelist and in the raw input header.
    /// </summary>
    public static class DeviceType
    {
        public const int RimTypemouse = 0;
        public const int RimTypekeyboard = 1;
        public const int RimTypeHid = 2;
    }
    public enum HidUsage : ushort
    {
        Undefined = 0x00,
        Pointer = 0x01,
        Mouse = 0x02,
        Joystick = 0x04,
        Gamepad = 0x05,
        Keyboard = 0x06,
        Keypad = 0x07,
        SystemControl = 0x80,
        /// <summary>
        /// Shares 0x80 with SystemControl, so ToString on that value may give either name.
        /// </summary>
        Tablet = 0x80,
        Consumer = 0x0C
    }
    public enum HidUsagePage : ushort
    {
        UNDEFINED = 0x00,
        GENERIC = 0x01,
        SIMULATION = 0x02,
        VR = 0x03,
        SPORT = 0x04,
        GAME = 0x05,
        KEYBOARD = 0x07,
    }
    public struct InputData
    {
        public Rawinputheader header;
        public RawData data;
    }

    /// <summary>
    /// A union. All three views start at offset 0, and only the one matching the header's device
    /// type holds meaningful data.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct RawData
    {
        [FieldOffset(0)]
        internal Rawmouse mouse;
        [FieldOffset(0)]
        internal Rawkeyboard keyboard;
        [FieldOffset(0)]
        internal Rawhid hid;
    }
    /// <summary>
    /// Mirrors RAWHID. Only the first data byte is in the struct; the rest follows it in the
    /// same buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rawhid
    {
        public uint dwSizeHid;
        public uint dwCount;
        public byte bRawData;
    }

    /// <summary>
    /// Mirrors RAWINPUTDEVICE, one usage to register with RegisterRawInputDevices.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RawInputDevice
    {
        public HidUsagePage UsagePage;
        public HidUsage Usage;
        public RawInputDeviceFlags Flags;
        public IntPtr Target;
    }

    /// <summary>
    /// Values match the RIDEV_ flags of RAWINPUTDEVICE.dwFlags.
    /// </summary>
    [Flags]
    internal enum RawInputDeviceFlags
    {
        NONE = 0,
        /// <summary>
        ///  If set, this removes the top level collection from the inclusion list. This tells the operating system to stop reading from a device which matches the top level collection.
        /// </summary>
        REMOVE = 0x00000001,
        /// <summary>
        ///  If set, this specifies the top level collections to exclude when reading a complete usage page. This flag only affects a prior input request.
        ///  </summary>
        EXCLUDE = 0x00000010,
        /// <summary>
        ///  If set, this specifies all devices whose top level collection is from the specified usUsagePage. Note that Usage must be zero. To exclude a particular top level collection, use RIDEV_EXCLUDE.
        /// </summary>
        PAGEONLY = 0x00000020,
        /// <summary>
        ///  If set, this prevents any devices specified by usUsagePage or usUsage from generating legacy messages. This is only for the mouse and keyboard. See Remarks.
        /// </summary>
        NOLEGACY = 0x00000030,
        /// <summary>
        ///  If set, this enables the caller to receive the input even when the caller is not in the foreground. Note that hwndTarget must be specified.
        /// </summary>
        INPUTSINK = 0x00000100,
        /// <summary>
        /// If set, the mouse button click does not activate the other window.
        /// </summary>
        CAPTUREMOUSE = 0x00000200, // effective when mouse nolegacy is specified, otherwise it would be an error
        /// <summary>
        /// If set, the application-defined keyboard device hotkeys are not handled. However, the system hotkeys; for example, ALT+TAB and CTRL+ALT+DEL, are still handled. By default, all keyboard hotkeys are handled. RIDEV_NOHOTKEYS can be specified even if RIDEV_NOLEGACY is not specified and hwndTarget is NULL.
        /// </summary>
        NOHOTKEYS = 0x00000200, // effective for keyboard.
        /// <summary>
        /// Shares 0x200 with CAPTUREMOUSE above; which meaning applies depends on whether a mouse
        /// or a keyboard is registered.
        /// </summary>
        APPKEYS = 0x00000400,
        /// <summary>
        /// If set, this enables the caller to receive input in the background only if the foreground application does not process it. In other words, if the foreground application is not registered for raw input, then the background application that is registered will receive the input.
        /// windows Vista and above.
        /// </summary>
        EXINPUTSINK = 0x00001000,
        /// <summary>
        /// If set, this enables the caller to receive WM_INPUT_DEVICE_CHANGE notifications for device arrival and device removal.
        /// windows vista and above
        /// </summary>
        DEVNOTIFY = 0x00002000
    }

    /// <summary>
    /// Commands for GetRawInputDeviceInfo: device path string, device info struct, or preparsed HID
    /// data.
    /// </summary>
    internal enum RawInputDeviceInfo : uint
    {
        RIDI_DEVICENAME = 0x20000007,
        RIDI_DEVICEINFO = 0x2000000b,
        PREPARSEDDATA = 0x20000005,
    }

    /// <summary>
    /// Mirrors RAWINPUTHEADER. hDevice is the handle of the device that sent the packet.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Rawinputheader
    {
        public uint dwType;
        public uint dwSize;
        public IntPtr hDevice;
        public IntPtr wParam;
    }

    /// <summary>
    /// One entry per device from GetRawInputDeviceList.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Rawinputdevicelist
    {
        public IntPtr hDevice;
        public uint dwType;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct Rawkeyboard
    {
        public ushort MakeCode;
        public ushort Flags;
        public ushort Reserved;
        public ushort VKey;
        public uint Message;
        public uint ExtraInformation;
    }

    /// <summary>
    /// Offsets reproduce RAWMOUSE with its union. usFlags is padded to 4 bytes, and ulButtons
    /// overlaps usButtonFlags (low half) and usButtonData (high half).
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct Rawmouse
    {
        /// <summary>
        /// Mouse state. This member can be any reasonable combination of the following.
        /// MOUSE_ATTRIBUTES_CHANGED
        ///Mouse attributes changed; application needs to query the mouse attributes.
        ///examples: there is a change in mouse acceleration
        ///MOUSE_MOVE_RELATIVE
        ///MOUSE_MOVE_ABSOLUTE
        ///MOUSE_VIRTUAL_DESKTOP
        ///MOUSE_VIRTUAL_DESKTOP
        /// </summary>
        [FieldOffset(0)]
        public ushort usFlags;
        [FieldOffset(4)]
        public uint ulButtons;
        [FieldOffset(4)]
        public ushort usButtonFlags;
        [FieldOffset(6)]
        public ushort usButtonData;
        [FieldOffset(8)]
        public uint ulRawButtons;
        /// <summary>
        /// Relative motion in device units unless usFlags marks the move as absolute.
        /// </summary>
        [FieldOffset(12)]
        public int lLastX;  // this is for relative or absolute data
        [FieldOffset(16)]
        public int lLastY;
        [FieldOffset(20)]
        public uint ulExtraInformation;
    }

    internal static class Win32
    {
        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool RegisterRawInputDevices(RawInputDevice[] pRawInputDevices, uint uiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetRawInputDeviceList(IntPtr pRawInputDeviceList, ref uint puiNumDevices, uint cbSize);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        public static extern uint GetRawInputDeviceInfo(IntPtr hDevice, RawInputDeviceInfo uiCommand, IntPtr pData, ref uint pcbSize);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern uint GetRawInputData(IntPtr hRawInput, DataCommand uiCommand, out InputData pData, ref uint pcbSize, uint cbSizeHeader);
    }
}
