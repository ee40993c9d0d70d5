/*
 * Registers a window for raw mouse or keyboard input, lists the matching raw input devices, and
 * stamps each packet from one chosen device with a performance-counter value so its report timing
 * can be measured. EnumerateDevices fills _deviceList with device paths and raw input handles.
 * Callers then use those paths to open a HID interface by vendor and product substrings, or to
 * read a product name. ProcessRawInput runs for each input message and, while testing, queues the
 * arrival stamps in Pktlist and can log per-packet deltas. Common.devtype chooses mouse or
 * keyboard, and it must agree between registration and enumeration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using pollingrateapplication;

namespace RawInput
{
    public sealed class RawMouse
    {
        #region // Public Members

        /// <summary>
        /// Gives the high-resolution tick count that ProcessRawInput stores as each packet's stamp;
        /// Common.freq turns tick differences into time.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        //System Functions
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern int CloseHandle(IntPtr hFile);

        /// <summary>
        /// Callers pass zero access and share both read and write, so the handle serves only the
        /// HidD_ attribute, capability and product-string queries below.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr CreateFile(
           [MarshalAs(UnmanagedType.LPStr)] string strName,
           uint nAccess,
           uint nShareMode,
           IntPtr lpSecurity,
           uint nCreationFlags,
           uint nAttributes,
           IntPtr lpTemplate);

        [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall)]
        public static extern bool ReadFile(
           IntPtr hFile,
           byte[] lpBuffer,
           uint nNumberOfBytesToRead,
           out uint lpNumberOfBytesRead,
           IntPtr lpOverlapped
           );

        [DllImport("hid.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        public static extern bool HidD_GetProductString(IntPtr HidDeviceObject, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder Buffer, int BufferLength);


        //HID
        [DllImport("HID.dll", CharSet = CharSet.Auto)]
        public static extern bool HidD_SetFeature(IntPtr hndRef,
           byte[] ReportBuffer,
           int nNumberOfBytesToWrite);

        /// <summary>
        /// Flag values passed to CreateFile and the setup enumeration calls; OPEN_EXISTING opens
        /// only a device that is already present.
        /// </summary>
        protected const int DIGCF_PRESENT = 0x02;
        protected const int DIGCF_DEVICEINTERFACE = 0x10;
        public const UInt32 GENERIC_READ = 0x80000000;
        public const UInt32 GENERIC_WRITE = 0x40000000;
        public const UInt32 FILE_SHARE_WRITE = 0x00000002;
        public const UInt32 FILE_SHARE_READ = 0x00000001;
        public const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        public const UInt32 OPEN_EXISTING = 3;

        // Declare the HidD_GetPreparsedData function.
        [DllImport("hid.dll", SetLastError = true)]
        private static extern Int32 HidD_GetPreparsedData(Int32 hObject, ref Int32 pPHIDP_PREPARSED_DATA);

        [DllImport("HID.dll", CharSet = CharSet.Auto)]
        public static extern void HidD_GetPreparsedData(IntPtr HidDeviceObject, ref IntPtr PreparsedData);

        [DllImport("HID.dll", CharSet = CharSet.Auto)]
        public static extern bool HidD_GetAttributes(IntPtr HidDeviceObject, out HIDD_ATTRIBUTES Attributes);

        [DllImport("HID.dll", CharSet = CharSet.Auto)]
        private static extern Int32 HidP_GetCaps(IntPtr PreparsedData, out HidCaps Capabilities);

        [DllImport("HID.dll", CharSet = CharSet.Auto)]
        private static extern bool HidD_FreePreparsedData(ref IntPtr PreparsedData);
        #endregion

        #region //Structures

        /// <summary>
        /// Filled by HidD_GetAttributes in OpenRZProtocolInterface, where only the call's success
        /// is checked and the IDs are not read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HIDD_ATTRIBUTES
        {
            public Int32 Size;
            public UInt16 VendorID;
            public UInt16 ProductID;
            public UInt16 VersionNumber;
        }

        //HID Report Types
        public enum HIDP_REPORT_TYPE
        {
            HidP_Input,
            HidP_Output,
            HidP_Feature
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HIDP_VALUE_CAPS
        {
            public Int16 UsagePage;
            public byte ReportID;
            public byte IsAlias;
            public UInt16 BitField;
            public UInt16 LinkCollection;
            public Int16 LinkUsage;
            public Int16 LinkUsagePage;
            public byte IsRange;
            public byte IsStringRange;
            public byte IsDesignatorRange;
            public byte IsAbsolute;
            public byte HasNull;
            public byte Reserved;
            public Int16 BitSize;
            public Int16 ReportCount;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
            public Int16[] Reserved2;
            public Int32 UnitsExp;
            public Int32 Units;
            public Int32 LogicalMin;
            public Int32 LogicalMax;
            public Int32 PhysicalMin;
            public Int32 PhysicalMax;
            public Int16 UsageMin;
            public Int16 UsageMax;
            public Int16 StringMin;
            public Int16 StringMax;
            public Int16 DesignatorMin;
            public Int16 DesignatorMax;
            public Int16 DataIndexMin;
            public Int16 DataIndexMax;
        }

        /// <summary>
        /// Filled by HidP_GetCaps; only FeatureReportByteLength is read, to pick the HID interface.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HidCaps
        {
            public Int16 Usage;
            public Int16 UsagePage;
            public Int16 InputReportByteLength;
            public Int16 OutputReportByteLength;
            public Int16 FeatureReportByteLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)]
            public Int16[] Reserved;

            public Int16 NumberLinkCollectionNodes;
            public Int16 NumberInputButtonCaps;
            public Int16 NumberInputValueCaps;
            public Int16 NumberInputDataIndices;
            public Int16 NumberOutputButtonCaps;
            public Int16 NumberOutputValueCaps;
            public Int16 NumberOutputDataIndices;
            public Int16 NumberFeatureButtonCaps;
            public Int16 NumberFeatureValueCaps;
            public Int16 NumberFeatureDataIndices;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct HidP_Button_Caps
        {
            public Int16 UsagePage;
            public byte ReportID;
            public byte IsAlias;
            public UInt16 BitField;
            public UInt16 LinkCollection;
            public UInt16 LinkUsage;
            public UInt16 LinkUsagePage;
            public byte IsRange;
            public byte IsStringRange;
            public byte IsDesignatorRange;
            public byte IsAbsolute;

            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 10)]
            public Int32[] Reserved;

            public Int16 UsageMin;
            public Int16 UsageMax;
            public UInt16 StringMin;
            public UInt16 StringMax;
            public UInt16 DesignatorMin;
            public UInt16 DesignatorMax;
            public UInt16 DataIndexMin;
            public UInt16 DataIndexMax;
        }

        /// <summary>
        /// Fetches the preparsed data, reads the caps from it, then frees it, so the caps must be
        /// read before the free.
        /// </summary>
        private static void GetDeviceCapabilities(IntPtr DeviceHandle, ref HidCaps Capabilities)
        {
            IntPtr lpData = IntPtr.Zero;

            HidD_GetPreparsedData(DeviceHandle, ref lpData);

            HidP_GetCaps(lpData, out Capabilities);

            HidD_FreePreparsedData(ref lpData);
        }

        #endregion

        /// <summary>
        /// Maps each device interface path to its raw input handle. EnumerateDevices clears and
        /// refills it, and Dictionary.Add throws if the same path is added twice.
        /// </summary>
        public readonly Dictionary<string, IntPtr> _deviceList = new Dictionary<string, IntPtr>();
        /// <summary>
        /// Only EnumerateDevices takes this lock, so rebuilds of _deviceList never overlap.
        /// </summary>
        private readonly object _padLock = new object();
        /// <summary>
        /// QueryPerformanceCounter stamps of the tested device's packets, in arrival order.
        /// </summary>
        public readonly Queue<long> Pktlist = new Queue<long>();
        /// <summary>
        /// Stamp of the last stamped packet; 0 means no packet has been stamped yet.
        /// </summary>
        private long _lastclock = 0;

        /// <summary>
        /// Static, so every instance shares this buffer, and each ProcessRawInput call overwrites
        /// it.
        /// </summary>
        private static InputData _rawBuffer;

        /// <summary>
        /// Registration runs in the constructor, so a failed registration throws here and no object
        /// is made.
        /// </summary>
        public RawMouse(IntPtr hwnd, bool captureOnlyInForeground)
        {
            RegisterHidDev(hwnd, captureOnlyInForeground);
        }

        // RawInput api
        public void RegisterHidDev(IntPtr hwnd, bool captureOnlyInForeground)
        {
            // A single registration entry covers either mice or keyboards: Common.devtype 0 means
            // mouse, and any other value means keyboard.
            RawInputDevice[] rid = new RawInputDevice[1];
            rid[0].UsagePage = HidUsagePage.GENERIC;
            if (Common.devtype == 0)
            {
                rid[0].Usage = HidUsage.Mouse;
            }
            else
            {
                rid[0].Usage = HidUsage.Keyboard;
            }
            
            // INPUTSINK lets the window get input while another window has focus. DEVNOTIFY also
            // asks for device arrival and removal notices.
            rid[0].Flags = (captureOnlyInForeground ? RawInputDeviceFlags.NONE : RawInputDeviceFlags.INPUTSINK) | RawInputDeviceFlags.DEVNOTIFY;
            rid[0].Target = hwnd;
            //
            if ((Win32.RegisterRawInputDevices(rid, (uint)rid.Length, (uint)Marshal.SizeOf(rid[0]))) == false)
            {
                throw new ApplicationException("Failed to register raw input device(s).");
            }
        }

        /// <summary>
        /// A first call reads the device count and a second fills a buffer. Each device's name then
        /// goes into _deviceList when its type matches Common.devtype.
        /// </summary>
        public void EnumerateDevices()
        {
            lock (_padLock)
            {
            // clear device list
            _deviceList.Clear();

            // Starts at 0 so the first GetRawInputDeviceList call, with a null buffer, only writes
            // the device count here.
            uint dwSize = 0;

            int iStructSize = Marshal.SizeOf(typeof(Rawinputdevicelist));

            //get device count
            if (Win32.GetRawInputDeviceList(IntPtr.Zero, ref dwSize, (uint)iStructSize) == 0)
            {
            //allocate buffer for GetRawInputDeviceList() function call
            IntPtr pRawInputDeviceList = Marshal.AllocHGlobal((int)(iStructSize * dwSize));

            //get device list
            Win32.GetRawInputDeviceList(pRawInputDeviceList, ref dwSize, (uint)Marshal.SizeOf(typeof(Rawinputdevicelist)));

            for (int i = 0; i < dwSize; i++)
            {
                uint pcchSize = 0;

                // Entry i starts iStructSize*i bytes past the buffer start; with a 16-byte struct,
                // entry 2 starts 32 bytes in.
                Rawinputdevicelist rid = (Rawinputdevicelist)Marshal.PtrToStructure(
                   new IntPtr(pRawInputDeviceList.ToInt64() + iStructSize * i), typeof(Rawinputdevicelist));

                // With a null buffer this call only reports the size the name needs in pcchSize; a
                // device that reports 0 is skipped.
                Win32.GetRawInputDeviceInfo(rid.hDevice, RawInputDeviceInfo.RIDI_DEVICENAME, IntPtr.Zero, ref pcchSize);

                if (pcchSize > 0)
                {
                    //allocate buffer for GetRawInputDeviceInfo() function call
                    IntPtr pData = Marshal.AllocHGlobal((int)pcchSize);

                    // get HID device name
                    Win32.GetRawInputDeviceInfo(rid.hDevice, RawInputDeviceInfo.RIDI_DEVICENAME, pData, ref pcchSize);

                    // cast to C# string
                    string deviceName = Marshal.PtrToStringAnsi(pData);
                    // Devices whose type does not match the registered kind are read but never
                    // added to the list.
                    if (Common.devtype == 0)
                    {
                        if (rid.dwType == DeviceType.RimTypemouse)
                        {
                            _deviceList.Add(deviceName, rid.hDevice);
                        }
                    }
                    else
                    {
                        if (rid.dwType == DeviceType.RimTypekeyboard)
                        {
                            _deviceList.Add(deviceName, rid.hDevice);
                        }
                    }

                    // free buffer
                    Marshal.FreeHGlobal(pData);
                }
            }

            //free buffer
            Marshal.FreeHGlobal(pRawInputDeviceList);
            // The normal exit. The throw below runs only when the count query does not return 0,
            // and it reports the last Win32 error.
            return;
            }
            }
            throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Tries each listed path that contains both strvid and strpid. It keeps the first one that
        /// opens, returns attributes, and reports a feature report length of 91. That path is
        /// stored in Common.rzprotocolpath, and the open handle goes to the caller, who must close
        /// it. Returns IntPtr.Zero when no path qualifies.
        /// </summary>
        public static IntPtr OpenRZProtocolInterface(Dictionary<string, IntPtr> devlist, string strvid, string strpid)
        {
            IntPtr dhandle = IntPtr.Zero;

            //open device interface
            HIDD_ATTRIBUTES deviceAttributes = new HIDD_ATTRIBUTES();
            HidCaps Capabilities = new HidCaps();
            foreach (var ele in devlist)
            {
                if (ele.Key.Contains(strvid) && ele.Key.Contains(strpid))
                {
                    dhandle = CreateFile(ele.Key, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
                    // -1 is the invalid-handle value CreateFile returns when the open fails; such
                    // a path is skipped without any close.
                    if (dhandle.ToInt32() != -1)
                    {
                        if (HidD_GetAttributes(dhandle, out deviceAttributes))
                        {
                            // The capability check runs only after HidD_GetAttributes succeeds on
                            // the handle.
                            GetDeviceCapabilities(dhandle, ref Capabilities); //get feature report length
                            if (Capabilities.FeatureReportByteLength == 91)
                            {
                                Common.rzprotocolpath = ele.Key;
                                return dhandle;
                            }
                            else
                            {
                                // Handles of interfaces that fail the length test are closed, so
                                // only the returned handle stays open.
                                CloseHandle(dhandle);
                            }

                        }
                        else
                        {
                            CloseHandle(dhandle);
                        }
                    }
                }
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// lparam is the raw input handle from the input message, and hdevice is the raw input
        /// handle of the device under test. Every message is read into _rawBuffer, but only the
        /// tested device's packets are stamped and queued while Testing is true.
        /// </summary>
        public void ProcessRawInput(IntPtr lparam, IntPtr hdevice, bool Testing)
        {
            uint dwSize = (uint)Marshal.SizeOf(typeof(InputData));
            // dwSize holds the buffer capacity going in; the header size tells the API which
            // struct layout the caller expects.
            Win32.GetRawInputData(lparam, DataCommand.RID_INPUT, out _rawBuffer, ref dwSize, (uint)Marshal.SizeOf(typeof(Rawinputheader)));
            // Only packets of the device under test are stamped.
            if (Testing && _rawBuffer.header.hDevice == hdevice)
            {
                long curclock;
                QueryPerformanceCounter(out curclock);
                // Delta is ticks divided by Common.freq, times 1000, giving milliseconds; with
                // freq 10,000,000, a gap of 10,000 ticks logs 1.
                if (Common.logfile && Common.logstream != null)
                {
                    // The first stamped packet has no previous one and logs a delta of 0.
                    double delta = (_lastclock == 0) ? 0 : (double)(curclock - _lastclock) / Common.freq * 1000.0;
                    // Writes one CSV row of X motion, Y motion and delta. The invariant culture
                    // keeps '.' as the decimal mark whatever the system locale.
                    Common.logstream.WriteLine(_rawBuffer.data.mouse.lLastX + "," + _rawBuffer.data.mouse.lLastY + "," + delta.ToString(CultureInfo.InvariantCulture));
                }
                // The stamp is updated even when logging is off, so the first row logged later
                // measures from the last stamped packet, not from 0.
                _lastclock = curclock;
                Pktlist.Enqueue(curclock);
            }
        }

        // Get device product name
        public string GetDevProductName(string devpath)
        {
            // An empty string is returned when the device cannot be opened.
            string strval="";
            IntPtr handleptr = CreateFile(devpath, 0, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
            // Both -1 and zero are treated as a failed open.
            if(handleptr.ToInt32() != -1 && handleptr != IntPtr.Zero)
            {
                // The product string is read into a buffer of 256 characters.
                StringBuilder stringBuilder = new StringBuilder(256);
                HidD_GetProductString(handleptr, stringBuilder, stringBuilder.Capacity);
                strval = stringBuilder.ToString();
                // The handle is closed right after the read, so no handle outlives this call.
                CloseHandle(handleptr);
            }
            return strval;
        }


    }

}
