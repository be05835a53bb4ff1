/*
 * Looks for particular PCI devices that Plug and Play has flagged with a problem, tries to bring
 * them back without showing a window, and then asks Windows to rescan the device tree. Main runs
 * FixNH50Ax_HDA, then FixNH50Ax_USB31, then ScanForHardwareChanges. Each repair routine builds a
 * SetupAPI device information set for all classes and walks it by index. For each device of the
 * wanted setup class it reads the hardware ID through GetStringPropertyForDevice and checks the
 * devnode status with CM_Get_DevNode_Status. A device with DN_HAS_PROBLEM set is either disabled
 * and re-enabled or uninstalled, and the action is written to the shared eventLog1. Failures
 * surface as exceptions from CheckError and are caught inside each routine, so a failing step ends
 * only that routine.
 */
using System;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO.Ports;
using Microsoft.Win32.SafeHandles;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Timers;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Win7Finger
{
    static class Program
    {
        // Structures
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        struct SP_DEVINFO_DATA
        {
            /// <summary>
            /// Must hold the size of the whole structure before it is passed to SetupDi calls,
            /// which reject a mismatched cbSize; the routines set it from Marshal.SizeOf before
            /// enumerating.
            /// </summary>
            public uint cbSize;
            public Guid classGuid;
            /// <summary>
            /// Devnode handle of the element; this is the value passed to CM_Get_DevNode_Status.
            /// </summary>
            public UInt32 devInst;
            public IntPtr reserved;
        }
        /// <summary>
        /// Placed at the start of SP_PROPCHANGE_PARAMS; cbSize is the size of this header alone,
        /// and InstallFunction names the kind of parameters that follow.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        struct SP_CLASSINSTALL_HEADER
        {
            public uint cbSize;
            public uint InstallFunction;
        }

        /// <summary>
        /// Sequential layout with the header first matches the native structure, so
        /// SetupDiSetClassInstallParams can read it through a header pointer; StateChange takes a
        /// StateChangeAction value, Scope a Scopes value, and HwProfile 0 means the current
        /// profile.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct SP_PROPCHANGE_PARAMS
        {
            public SP_CLASSINSTALL_HEADER ClassInstallHeader;
            public uint StateChange;
            public uint Scope;
            public uint HwProfile;
        }
        
        [StructLayout(LayoutKind.Sequential)]
        public struct COPYDATASTRUCT
        {
            public int dwData;
            public int cbData;
            public uint lpData;
        }

        /// <summary>
        /// Property codes for SetupDiGetDeviceRegistryPropertyW; the routines here request only
        /// SPDRP_HARDWAREID.
        /// </summary>
        public enum SPDRP : int
        {
            SPDRP_DEVICEDESC = 0x00000000,
            SPDRP_HARDWAREID = 0x00000001,
            SPDRP_COMPATIBLEIDS = 0x00000002,
            SPDRP_UNUSED0 = 0x00000003,
            SPDRP_SERVICE = 0x00000004,
            SPDRP_UNUSED1 = 0x00000005,
            SPDRP_UNUSED2 = 0x00000006,
            SPDRP_CLASS = 0x00000007,
            SPDRP_CLASSGUID = 0x00000008,
            SPDRP_DRIVER = 0x00000009,
            SPDRP_CONFIGFLAGS = 0x0000000A,
            SPDRP_MFG = 0x0000000B,
            SPDRP_FRIENDLYNAME = 0x0000000C,
            SPDRP_LOCATION_INFORMATION = 0x0000000D,
            SPDRP_PHYSICAL_DEVICE_OBJECT_NAME = 0x0000000E,
            SPDRP_CAPABILITIES = 0x0000000F,
            SPDRP_UI_NUMBER = 0x00000010,
            SPDRP_UPPERFILTERS = 0x00000011,
            SPDRP_LOWERFILTERS = 0x00000012,
            SPDRP_BUSTYPEGUID = 0x00000013,
            SPDRP_LEGACYBUSTYPE = 0x00000014,
            SPDRP_BUSNUMBER = 0x00000015,
            SPDRP_ENUMERATOR_NAME = 0x00000016,
            SPDRP_SECURITY = 0x00000017,
            SPDRP_SECURITY_SDS = 0x00000018,
            SPDRP_DEVTYPE = 0x00000019,
            SPDRP_EXCLUSIVE = 0x0000001A,
            SPDRP_CHARACTERISTICS = 0x0000001B,
            SPDRP_ADDRESS = 0x0000001C,
            SPDRP_UI_NUMBER_DESC_FORMAT = 0X0000001D,
            SPDRP_DEVICE_POWER_DATA = 0x0000001E,
            SPDRP_REMOVAL_POLICY = 0x0000001F,
            SPDRP_REMOVAL_POLICY_HW_DEFAULT = 0x00000020,
            SPDRP_REMOVAL_POLICY_OVERRIDE = 0x00000021,
            SPDRP_INSTALL_STATE = 0x00000022,
            SPDRP_LOCATION_PATHS = 0x00000023
        }
        /// <summary>
        /// Scope values for SP_PROPCHANGE_PARAMS; the routines use ConfigSpecific.
        /// </summary>
        internal enum Scopes : int
        {
            Global = 0x00000001,
            ConfigSpecific = 0x00000002,
            ConfigGeneral = 0x00000004,
        }
        /// <summary>
        /// StateChange values; the repair cycle sends Disable and then Enable.
        /// </summary>
        internal enum StateChangeAction : int
        {
            Enable = 0x00000001,
            Disable = 0x00000002,
            PropChange = 0x00000003,
            Start = 0x00000004,
            Stop = 0x00000005,
        }

        //  Device information function declarations

        //Exposes a set of device information from devices of a specific device setup class or device interface class. Devices of the specified class that are present in a machine and can be enumerated are identified and a device information set is built for them.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW([In] ref Guid ClassGuid, [In, MarshalAs(UnmanagedType.LPWStr)] string Enumerator, IntPtr parent, uint flags);

        //Returns information about the device. Parameter returns a DeviceInfoData structure that specifies the device information element.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        //Retrieves a specified Plug and Play device property.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDeviceRegistryPropertyW(IntPtr DeviceInfoSet, //Handle to the device information set that contains the interface and its underlying device. The handle is created by a call to SetupDiGetClassDevs.
            [In] ref SP_DEVINFO_DATA DeviceInfoData, // Pointer to an SP_DEVINFO_DATA structure that defines the device instance. This is the device information element in DeviceInfoSet for which to retrieve a specified device property.
            SPDRP Property,//Specifies the registry property to be retrieved. It can be one of the following predefined SPDRP_XXX flags.
            out UInt32 PropertyRegDataType,//Optionally supplies information about the property. *PropertyRegDataType is set to the REG_XXX type associated with a specified device property. This parameter can be set to null.
            IntPtr PropertyBuffer,  //Pointer to a caller-supplied buffer that receives the requested device property.If an error occurs and GetLastError returns ERROR_INSUFFICIENT_BUFFER, the *RequiredSize variable contains a value that indicates how large the buffer should be.
            UInt32 PropertyBufferSize,//Specifies the size, in bytes, of the buffer pointed to by PropertyBuffer.
            [In, Out] ref UInt32 RequiredSize);// Pointer to a variable that receives the required size, in bytes, of the buffer.

        //Uninstalls a device.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        static extern bool SetupDiRemoveDevice(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData);

        //Sets the parameters for a device installation or installation prepare operation.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        static extern bool SetupDiSetClassInstallParams(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData, [In] ref SP_PROPCHANGE_PARAMS classInstallParams, UInt32 ClassInstallParamsSize);

        //Changes the state of an installed device.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        static extern bool SetupDiChangeState(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA deviceInfoData);

        //Deletes a device information set and frees its memory.
        [DllImport(@"setupapi.dll", SetLastError = true)]
        static extern bool SetupDiDestroyDeviceInfoList(IntPtr handle);

        //Returns the status and the device problem number for a specified device instance.
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern int CM_Get_DevNode_Status(
            ref int pulStatus,
            ref int pulProblemNumber,
            uint dnDevInst,
            int ulFlags
            );

        //  The code that returns information about the hardware device.
        const UInt32 DIGCF_DEFAULT = 0x00000001;          //returns the default device.
        const UInt32 DIGCF_PRESENT = 0x00000002;          //returns only devices that are currently present.
        const UInt32 DIGCF_ALLCLASSES = 0x00000004;       //Return a list of installed devices for all device setup classes or all device interface classes.
        const UInt32 DIGCF_PROFILE = 0x00000008;          //returns only devices that are a part of the current hardware profile.
        const UInt32 DIGCF_DEVICEINTERFACE = 0x00000010;  //returns devices that support device interfaces for the specified device interface classes.
        /// <summary>
        /// GetStringPropertyForDevice treats this code as "property not available" and returns
        /// null.
        /// </summary>
        const UInt32 ERROR_INVALID_DATA = 13;            //invalid argument, 無效的參數
        /// <summary>
        /// Every enumeration loop in this class ends when SetupDiEnumDeviceInfo leaves this code.
        /// </summary>
        const UInt32 ERROR_NO_MORE_ITEMS = 259;          //no more items to enumerate
        const UInt32 ERROR_ELEMENT_NOT_FOUND = 1168;     //error code
        const UInt32 DIF_PROPERTYCHANGE = 0x00000012;    //A device's state is changing
        /// <summary>
        /// CM_* functions return this CONFIGRET value; any other value is treated as failure here.
        /// </summary>
        const Int32 CR_SUCCESS = 0x00000000;             //Operation succeeded.
        const int DeviceFailed = 0;                      
        const int DeviceDisabled = 1;
        const int DeviceStopping = 2;
        const int DeviceRunning = 3;
        const int DeviceProblem = 4;
        const int DN_HAS_PROBLEM = 1024;                 //Devnode has a problem.
        const int CM_PROB_DISABLED = 22;                 //Device disabled
        const int DN_PRIVATE_PROBLEM = 32768;            // Devnode has a problem that can only be fixed by the private ClassInstall.
        const int DN_STARTED = 8;                        // Is currently configured. 機器已啟動、設置、正在配置by PNP manager
        const int CM_LOCATE_DEVNODE_NORMAL = 0;            //Locate the devnode by comparing the tree to the passed-in ID. Return failure if match is not found
        /// <summary>
        /// Setup-class GUIDs for comparison with SP_DEVINFO_DATA.classGuid; of these, the routines
        /// here read only SystemGuid and USB.
        /// </summary>
        static Guid ComPort = new Guid("4d36e978-e325-11ce-bfc1-08002be10318");
        static Guid USB = new Guid("36fc9e60-c465-11cf-8056-444553540000");
        static Guid Sensor = new Guid("5175d334-c371-4806-b3ba-71fd53c9258d");
        static Guid Net = new Guid("4D36E972-E325-11CE-BFC1-08002BE10318");
        static Guid CDROM = new Guid("4D36E965-E325-11CE-BFC1-08002BE10318");
        static Guid DiskDrive = new Guid("4D36E967-E325-11CE-BFC1-08002BE10318");
        static Guid Display = new Guid("4D36E968-E325-11CE-BFC1-08002BE10318");
        static Guid FDC = new Guid("4D36E969-E325-11CE-BFC1-08002BE10318");
        static Guid FloppyDisk = new Guid("4D36E980-E325-11CE-BFC1-08002BE10318");
        static Guid HDC = new Guid("4D36E96A-E325-11CE-BFC1-08002BE10318");
        static Guid HIDClass = new Guid("745A17A0-74D3-11D0-B6FE-00A0C90F57DA");
        static Guid IEEE1394 = new Guid("6BDD1FC1-810F-11D0-BEC7-08002BE2092F");
        static Guid Image = new Guid("6BDD1FC6-810F-11D0-BEC7-08002BE2092F");
        static Guid Keyboard = new Guid("4D36E96B-E325-11CE-BFC1-08002BE10318");
        static Guid Modem = new Guid("4D36E96D-E325-11CE-BFC1-08002BE10318");
        static Guid Mouse = new Guid("4D36E96F-E325-11CE-BFC1-08002BE10318");
        static Guid Media = new Guid("4D36E96C-E325-11CE-BFC1-08002BE10318");
        static Guid Ports = new Guid("4D36E978-E325-11CE-BFC1-08002BE10318");
        static Guid SCSIAdapter = new Guid("4D36E97B-E325-11CE-BFC1-08002BE10318");
        static Guid SystemGuid = new Guid("4D36E97D-E325-11CE-BFC1-08002BE10318");
        static string VID = null;
        static string PID = null;
        static string Device = null;
        /// <summary>
        /// Shared by all repair routines; Main sets Source and Log before any routine calls
        /// WriteEntry.
        /// </summary>
        private static System.Diagnostics.EventLog eventLog1 = new System.Diagnostics.EventLog();


        [DllImport("User32.dll")]
        private static extern Int32 SendMessage(
            int hWnd,               // handle to destination window 
            int Msg,                // message 
            int wParam,             // first message parameter 
            ref COPYDATASTRUCT lParam   // second message parameter 
            );
        [DllImport("user32.dll")]
        private static extern int FindWindow(string lpClassName, string lpWindowName);



        [DllImport("kernel32", CharSet = CharSet.Unicode)]
        public static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retStr, int bufferSize, string filePath);

        [DllImport(@"DataAddress.dll", EntryPoint = "DataAddress")]
        private static extern uint DataAddress(IntPtr data1);

        /// <summary>
        /// ScanForHardwareChanges calls this with a null ID to get the root devnode handle that it
        /// then passes to CM_Reenumerate_DevNode.
        /// </summary>
        [DllImport(@"cfgmgr32.dll")]
        public static extern UInt32 CM_Locate_DevNode(ref UInt32 DevInst, string pDeviceID, UInt32 Flags);
        [DllImport(@"cfgmgr32.dll", SetLastError = true)]
        public static extern UInt32 CM_Reenumerate_DevNode(UInt32 DevInst, UInt32 Flags);

        /// <summary>
        /// Main shows no window: it sets Windows Forms rendering defaults but never creates Form1
        /// or calls Application.Run, and the process ends after the three steps below.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // These must be set before the first WriteEntry, which happens inside the repair
            // routines.
            eventLog1.Source = "PowerBIOSServer_Out";
            eventLog1.Log = "OutLog";
            
                // Each routine catches its own exceptions, so a failure in the first does not
                // prevent the second or the rescan.
                FixNH50Ax_HDA();
                FixNH50Ax_USB31();
                // Runs last so it follows any disable, enable or uninstall done above;
                // re-enumerating from the root lets a device that was uninstalled but is still
                // attached be detected again. Its return code is ignored.
                ScanForHardwareChanges();

        }

        /// <summary>
        /// Throws ApplicationException for any nonzero Win32 error code. With the default -1 it
        /// reads Marshal.GetLastWin32Error, which reflects only calls declared with SetLastError =
        /// true; a caller that has already captured a code passes it in. For example,
        /// CheckError("x", 5) throws with "Code 5", while CheckError("x", 0) returns.
        /// </summary>
        static void CheckError(String message , int lasterror = -1)
        {
            int e = lasterror == -1 ? Marshal.GetLastWin32Error() : lasterror;
            if (e != 0)
            {
                throw new System.ApplicationException(String.Format("Error disabling hardware device (Code {0}): {1}", e, message ));
            }
        }

        /// <summary>
        /// Reads one device property into a fixed 512-byte buffer and decodes it as UTF-16. For
        /// SPDRP_HARDWAREID the value is a REG_MULTI_SZ list, so the returned string keeps the NUL
        /// separators between IDs; callers use Contains, which finds a fragment inside any of the
        /// listed IDs. Returns null when the error is ERROR_INVALID_DATA, and any other nonzero
        /// error is thrown by CheckError. The buffer is freed on every path.
        /// </summary>
        static string GetStringPropertyForDevice(IntPtr info, SP_DEVINFO_DATA devdata, uint propId)
        {
            UInt32 propType;
            IntPtr buffer = IntPtr.Zero;
            try
            {
                // 512 bytes holds 256 UTF-16 characters, including the list terminators.
                UInt32 bufferSize = 512;
                buffer = Marshal.AllocHGlobal((int)bufferSize);
                UInt32 numBytesCopied = 0;
                // RequiredSize (numBytesCopied) receives the byte size of the whole property,
                // which can be larger than the buffer.
                SetupDiGetDeviceRegistryPropertyW(info, ref devdata, (SPDRP)propId, out propType, buffer, bufferSize, ref numBytesCopied);
                // The reported size is clamped so that Marshal.Copy stays inside the allocation; a
                // 600-byte requirement copies only the first 512 bytes.
                if (numBytesCopied > bufferSize) numBytesCopied = bufferSize;
                byte[] bytes = new byte[numBytesCopied];
                Marshal.Copy(buffer, bytes, 0, (int)numBytesCopied);
                // The error is read once and passed on, so the ERROR_INVALID_DATA test and
                // CheckError both see the same code.
                int e = Marshal.GetLastWin32Error();
                if (e == ERROR_INVALID_DATA) return null;
                CheckError("SetupDiGetDeviceProperty",e);
                return Encoding.Unicode.GetString(bytes);
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(buffer);
                }
            }
        }


        /// <summary>
        /// Asks Plug and Play to re-enumerate the device tree. Returns 0 on success, -1 when the
        /// root devnode cannot be located and -2 when re-enumeration fails.
        /// </summary>
        static int ScanForHardwareChanges()
        {
            UInt32 pdnDevInst = 0;

            // A null device ID with CM_LOCATE_DEVNODE_NORMAL locates the root of the device tree.
            if (CM_Locate_DevNode(ref pdnDevInst, null, CM_LOCATE_DEVNODE_NORMAL) != CR_SUCCESS)
            {
                return -1;
            }

            // Flags 0 requests a normal re-enumeration of the root and everything below it.
            if (CM_Reenumerate_DevNode(pdnDevInst, 0) != CR_SUCCESS)
            {
                return -2;
            }
            
            return 0;
        }



        /// <summary>
        /// General form of the repair: finds the first device of class_guid whose hardware-ID list
        /// contains HW_ID and, if its devnode has DN_HAS_PROBLEM set, disables it, waits 2 s and
        /// enables it again. Nothing is reported to the caller, and every exception is swallowed.
        /// </summary>
        static void FixDevice(String HW_ID, Guid class_guid )
        {
            Guid anyClass = new Guid();
            IntPtr info = IntPtr.Zero;
            try
            {
                // An empty GUID together with DIGCF_ALLCLASSES asks for devices of every setup
                // class; without DIGCF_PRESENT the set also includes installed devices that are
                // not attached, so the class and ID tests below do all of the narrowing.
                info = SetupDiGetClassDevsW(ref anyClass, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string name;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    // The call's bool result is not read; the loop relies on the last error, and
                    // an index one past the last element is the normal way out.
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS) break;

                    name = ""; 

                    // Testing the class GUID first means the property read happens only for
                    // devices of the requested class.
                    if(devdata.classGuid == class_guid)      //指定類型
                    {
                        // A null result, meaning the property is missing, skips the device and
                        // moves on to the next index.
                        name = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (name != null)
                        {
                            if (name.Contains(HW_ID)) //裝置ID包含
                            {
                                int pulStatus = 0;
                                int pulProblemNumber = 0;
                                // If the status query fails, the device is skipped and the search
                                // continues at the next index.
                                if (CM_Get_DevNode_Status(ref pulStatus, ref pulProblemNumber, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    // Only the DN_HAS_PROBLEM bit (0x400) decides: a status of
                                    // 0x040A has it set and triggers the reset, while 0x180A does
                                    // not, so the device is left alone.
                                    if ((pulStatus & DN_HAS_PROBLEM) != 0)  //有問題
                                    {
                                        eventLog1.WriteEntry("Fix " + HW_ID);

                                        // DIF_PROPERTYCHANGE in the header tells SetupAPI that the
                                        // parameters are SP_PROPCHANGE_PARAMS; the header cbSize
                                        // is the header's own size, while the size argument below
                                        // covers the full structure.
                                        SP_CLASSINSTALL_HEADER ClassInstallHeader = new SP_CLASSINSTALL_HEADER();
                                        ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(ClassInstallHeader);
                                        ClassInstallHeader.InstallFunction = DIF_PROPERTYCHANGE;

                                        SP_PROPCHANGE_PARAMS PropChangeParams = new SP_PROPCHANGE_PARAMS();
                                        PropChangeParams.ClassInstallHeader = ClassInstallHeader;
                                        PropChangeParams.StateChange = (uint)StateChangeAction.Disable;
                                        // ConfigSpecific with HwProfile 0 limits the state change
                                        // to the current hardware profile.
                                        PropChangeParams.Scope = (uint)Scopes.ConfigSpecific;
                                        PropChangeParams.HwProfile = 0;
                                        // The parameters are stored on the device element and
                                        // carried out by SetupDiChangeState, so the two calls must
                                        // stay in this order.
                                        SetupDiSetClassInstallParams(info, ref devdata, ref PropChangeParams, (uint)Marshal.SizeOf(PropChangeParams));
                                        CheckError("SetupDiSetClassInstallParams");
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState");
                                            // Waits 2000 ms between the disable and the enable
                                            // requests.
                                            Thread.Sleep(2000);

                                        // Reusing PropChangeParams keeps the header already filled
                                        // in; only StateChange changes, and Scope and HwProfile
                                        // are reassigned to the same values.
                                        PropChangeParams.StateChange = (uint)StateChangeAction.Enable;
                                        PropChangeParams.Scope = (uint)Scopes.ConfigSpecific;
                                        PropChangeParams.HwProfile = 0;
                                        SetupDiSetClassInstallParams(info, ref devdata, ref PropChangeParams, (uint)Marshal.SizeOf(PropChangeParams));
                                        CheckError("SetupDiSetClassInstallParams");
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState");
                                    }
                                    // Returns after the first ID match whose status could be read,
                                    // whether or not it had a problem, so later devices with the
                                    // same ID are not examined.
                                    return;
                                }
                            }
                        }
                    }
                    i++;
                }
                return;
            }
            catch
            {
                // Any exception, including those thrown by CheckError between the disable and
                // enable steps, ends the method without reporting; the finally block still runs.
                return;
            }
            finally
            {
                // Releases the device information set on every exit path, including the early
                // return and the catch.
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }
        }

        #region FIX
        /// <summary>
        /// Same scan and disable/enable cycle as FixDevice, but with the class fixed to SystemGuid
        /// and two hardware-ID fragments written into the code; a device matches if either fragment
        /// appears anywhere in its hardware-ID list.
        /// </summary>
        static void FixNH50Ax_HDA()
        {
            Guid anyClass = new Guid();
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref anyClass, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string name;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS) break;

                    name = "";
                    if (devdata.classGuid == SystemGuid)
                    {
                        name = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (name != null)
                        {
                            // Because Contains is used, longer IDs that start with either fragment
                            // also match.
                            if (name.Contains("PCI\\VEN_10DE&DEV_1AEB") || name.Contains("PCI\\VEN_10DE&DEV_10F9") )
                            {
                                int pulStatus = 0;
                                int pulProblemNumber = 0;
                                if (CM_Get_DevNode_Status(ref pulStatus, ref pulProblemNumber, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    if ((pulStatus & DN_HAS_PROBLEM) != 0)
                                    {
                                        // name holds the whole multi-string, so the log entry
                                        // contains every listed ID with its NUL separators, not
                                        // just the fragment that matched.
                                        eventLog1.WriteEntry("Fix " + name);

                                        SP_CLASSINSTALL_HEADER ClassInstallHeader = new SP_CLASSINSTALL_HEADER();
                                        ClassInstallHeader.cbSize = (uint)Marshal.SizeOf(ClassInstallHeader);
                                        ClassInstallHeader.InstallFunction = DIF_PROPERTYCHANGE;

                                        SP_PROPCHANGE_PARAMS PropChangeParams = new SP_PROPCHANGE_PARAMS();
                                        PropChangeParams.ClassInstallHeader = ClassInstallHeader;
                                        PropChangeParams.StateChange = (uint)StateChangeAction.Disable;
                                        PropChangeParams.Scope = (uint)Scopes.ConfigSpecific;
                                        PropChangeParams.HwProfile = 0;
                                        SetupDiSetClassInstallParams(info, ref devdata, ref PropChangeParams, (uint)Marshal.SizeOf(PropChangeParams));
                                        CheckError("SetupDiSetClassInstallParams");
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState");
                                        // Same 2000 ms pause between disable and enable as in
                                        // FixDevice.
                                        Thread.Sleep(2000);

                                        PropChangeParams.StateChange = (uint)StateChangeAction.Enable;
                                        PropChangeParams.Scope = (uint)Scopes.ConfigSpecific;
                                        PropChangeParams.HwProfile = 0;
                                        SetupDiSetClassInstallParams(info, ref devdata, ref PropChangeParams, (uint)Marshal.SizeOf(PropChangeParams));
                                        CheckError("SetupDiSetClassInstallParams");
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState");
                                    }
                                    // Only the first matching device whose status can be read is
                                    // handled; the method returns here either way.
                                    return;
                                }
                            }
                        }
                    }
                    i++;
                }
                return;
            }
            catch
            {
                return;
            }
            finally
            {
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }
        }
        /// <summary>
        /// Scans USB-class devices for two other fragments written into the code; when the first
        /// matching device whose status can be read has DN_HAS_PROBLEM set, it uninstalls that
        /// device with SetupDiRemoveDevice instead of running the disable/enable cycle.
        /// </summary>
        static void FixNH50Ax_USB31()
        {
            Guid anyClass = new Guid();
            IntPtr info = IntPtr.Zero;
            try
            {
                info = SetupDiGetClassDevsW(ref anyClass, null, IntPtr.Zero, DIGCF_ALLCLASSES);
                CheckError("SetupDiGetClassDevs");
                string name;
                SP_DEVINFO_DATA devdata = new SP_DEVINFO_DATA();
                devdata.cbSize = (uint)Marshal.SizeOf(devdata);
                uint i = 0;
                while (true)
                {
                    SetupDiEnumDeviceInfo(info, i, out devdata);
                    if (Marshal.GetLastWin32Error() == ERROR_NO_MORE_ITEMS) break;

                    name = "";
                    // Only devices whose setup class equals the USB GUID field are read.
                    if (devdata.classGuid == USB)
                    {
                        name = GetStringPropertyForDevice(info, devdata, (uint)SPDRP.SPDRP_HARDWAREID);
                        if (name != null)
                        {
                            if (name.Contains("PCI\\VEN_10DE&DEV_1AEC") || name.Contains("PCI\\VEN_10DE&DEV_1ADA"))
                            {
                                int pulStatus = 0;
                                int pulProblemNumber = 0;
                                if (CM_Get_DevNode_Status(ref pulStatus, ref pulProblemNumber, devdata.devInst, 0) == CR_SUCCESS)
                                {
                                    if ((pulStatus & DN_HAS_PROBLEM) != 0)
                                    {
                                        eventLog1.WriteEntry("Fix " + name);
                                        // The result of this call is not checked, so the wait and
                                        // SetupDiChangeState below run whether or not the removal
                                        // succeeded.
                                        SetupDiRemoveDevice(info, ref devdata);
                                        Thread.Sleep(2000);
                                        // CheckError reads the last error left by this call; a
                                        // nonzero value throws, and the catch turns that into a
                                        // quiet return.
                                        SetupDiChangeState(info, ref devdata);
                                        CheckError("SetupDiChangeState");
                                    }
                                    // As in the other routines, the method returns after the first
                                    // ID match whose status could be read.
                                    return;
                                }
                            }
                        }
                    }
                    i++;
                }
                return;
            }
            catch
            {
                // Swallows every exception, so Main always goes on to ScanForHardwareChanges.
                return;
            }
            finally
            {
                // The device information set is destroyed even after the early return or a caught
                // exception.
                if (info != IntPtr.Zero)
                {
                    SetupDiDestroyDeviceInfoList(info);
                }
            }
        }
        #endregion
    }
}
