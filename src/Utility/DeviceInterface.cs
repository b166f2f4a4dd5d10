/*
 * Declares functions from two native libraries and wraps them in instance methods for opening,
 * querying, resetting, pairing, powering, recovering and updating headsets and dongles. Most
 * wrappers pass their arguments straight through. Only a few add logic. The firmware-version
 * readers turn raw native results into a string or a number. The two open methods fix the report
 * parameters and store the resulting handle in a public field. Every other wrapper takes the
 * handle as a parameter, so the caller decides which device each command reaches.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace VelleNia.Utility
{
    public class DeviceInterface
    {
        #region HELPER LIBRARY DLL CALL


        [DllImport("HeadsetDll.dll", EntryPoint = "OpenDevice", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr OpenDev(UInt32 vid, UInt32 pid, int rpttyp, int featurerptlen, int inputrptlen, int outputrptlen);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetFWVER(IntPtr handle, int retry, byte[] fwver);
        [DllImport("HeadsetDll.dll", EntryPoint = "GetCXVer", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern UInt16 GetCXFWVER(UInt16 vid, UInt16 pid, int rpttypr, int featurerptlen, int inputrptlen, int outputrptlen);

        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool DevExist(UInt32 vid, UInt32 pid);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ResetDev(IntPtr handle);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ShutDownDLL(int handle);
        [DllImportAttribute("HeadsetDll.dll", EntryPoint = "GETProgress", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern byte GetProgress();
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SendPairCmd(IntPtr handle);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SendCancelPairCmd(IntPtr handle);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool POWERNCMD(IntPtr handle, bool on);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool EnterBL(IntPtr handle);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetLinkStatus(IntPtr handle, bool headset, ref byte linkstatus);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool CloseDevHandle(IntPtr handle);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool ReconnROM(IntPtr handle, bool headset);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool EnterFlashMode(IntPtr handle);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool EraseWrongFW(IntPtr handle, bool headset);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool WRSerialMEM(IntPtr handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, int delay, byte[] data);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool RDSerialMEM(IntPtr handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, int delay, byte[] data);
        [DllImport("HeadsetDll.dll", EntryPoint = "GetFWLine", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern String GetFirmwareLine(bool headset, uint linenum);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetSystemDeviceId(IntPtr handle, ref UInt64 deviceid);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool GetsystemPairedArbDeviceID(IntPtr handle, ref UInt64 deviceid);
        /// <summary>
        /// Unlike the other imports, this one marshals the path as an ANSI string in the current
        /// code page, so characters outside that code page may not reach the native side intact.
        /// </summary>
        [DllImport("HeadsetDll.dll", EntryPoint = "UpgradeFirmware", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool UpgradeCXFirmware(String fwfilepath);
        [DllImport("HeadsetDll.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetCXFWProgress();

        /// <summary>
        /// Comes from a second native library; StopSvc below forwards the service name unchanged.
        /// </summary>
        [DllImport("FWUpdaterDLL.dll", CharSet = CharSet.Auto, CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool DoStopSvc(String servicename);
        public bool StopSvc(String servicename) => DoStopSvc(servicename);
        #endregion

        #region Instance members
        /// <summary>
        /// Both handles start as zero and change only through the two open methods. CloseHandle
        /// does not reset them.
        /// </summary>
        public IntPtr _AV_Headset_Handle = IntPtr.Zero;
        public IntPtr _AV_Dongle_Handle = IntPtr.Zero;

        public bool GetSystemDevID(IntPtr handle, ref UInt64 devid) => GetSystemDeviceId(handle, ref devid);
        public bool GetSystemPaireArbDevID(IntPtr handle, ref UInt64 devid) => GetsystemPairedArbDeviceID(handle, ref devid);
        public String GetFirmwareVer(IntPtr handle)
        {
            // The buffer starts as 20 zero bytes. If the native call writes nothing, the decoded
            // text is 20 '\0' characters, which the trim below turns into an empty string.
            byte[] fwver = new byte[20];
            // The 5 is passed as the native retry count. The bool result is not checked, so the
            // string is built from whatever the buffer holds.
            GetFWVER(handle, 5, fwver);
            // Decodes with the process default encoding.
            string fwString = Encoding.Default.GetString(fwver);
            // Keeps only the text before the first comma. If the buffer has no comma, the whole
            // text is returned without its unused zero bytes.
            int comma = fwString.IndexOf(',');
            return comma < 0 ? fwString.TrimEnd('\0') : fwString.Substring(0, comma);
        }

        public UInt16 GetCXFirmwareVer(string strvid, string strpid, int rpttype, int featurerptlen, int inputrptlen, int outputrptlen)
        {

            // Both strings are parsed as hexadecimal: "1532" becomes 0x1532. Non-hex text throws
            // FormatException, and a value above FFFF throws OverflowException.
            ushort tempver = GetCXFWVER(Convert.ToUInt16(strvid, 16), Convert.ToUInt16(strpid, 16), rpttype, featurerptlen, inputrptlen, outputrptlen);

            //mask out the pairing state
            if (strpid == "0520") //WBP
            {
                // Keeps only the low byte: 0x1234 becomes 0x34.
                tempver &= 255;
            }

            // Formats as hex and parses it back as hex, which returns the same number: 0x34 gives
            // "34", then 0x34 (52).
            var strversion = string.Format("{0:X}", tempver);
            return Convert.ToUInt16(strversion, 16);
        }

        public bool IsExist(uint vid, uint pid) => DevExist(vid, pid);
        public IntPtr OpenAVDongleDev(UInt32 vid, UInt32 pid)
        {
            // Per the parameter names, report type 0x04, feature report length 64 and zero input
            // and output lengths. The headset open uses the same values. A handle already stored
            // in the field is replaced without being closed.
            _AV_Dongle_Handle = OpenDev(vid, pid, 0x04, 64, 0, 0);
            return _AV_Dongle_Handle;
        }
        public IntPtr OpenAVHeadsetDev(UInt32 vid, UInt32 pid)
        {
            _AV_Headset_Handle = OpenDev(vid, pid, 0x04, 64, 0, 0);
            return _AV_Headset_Handle;
        }
        public bool ResetDevice(IntPtr handle) => ResetDev(handle);
        /// <summary>
        /// This and GetCXFWupdateProgress take no handle, so they read progress kept by the native
        /// library rather than any one device.
        /// </summary>
        public byte GetUpdateProgress() => GetProgress();
        public bool CloseDLL(int avhandle) => ShutDownDLL(avhandle);
        public bool SendDevPairCmd(IntPtr handle) => SendPairCmd(handle);
        public bool CancelPair(IntPtr handle) => SendCancelPairCmd(handle);
        public bool SendPowerCMD(IntPtr handle, bool on) => POWERNCMD(handle, on);
        public bool EnterBootloader(IntPtr handle) => EnterBL(handle);
        /// <summary>
        /// The native call writes the result into the caller's linkstatus.
        /// </summary>
        public bool GetDevMacState(IntPtr handle, bool headset, ref byte linkstatus) => GetLinkStatus(handle, headset, ref linkstatus);
        /// <summary>
        /// A zero handle returns false without a native call.
        /// </summary>
        public bool CloseHandle(IntPtr handle) => (handle != IntPtr.Zero ? CloseDevHandle(handle) : false);
        /// <summary>
        /// The data array and size go to the native side as given; nothing here checks data.Length
        /// against size.
        /// </summary>
        public bool WriteSerialMEM(IntPtr handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, int delay, byte[] data) => WRSerialMEM(handle, ramaddr, internalmem, eeprmaddr, size, delay, data);
        public bool ReadSerialMEM(IntPtr handle, UInt16 ramaddr, UInt16 internalmem, UInt32 eeprmaddr, UInt16 size, int delay, byte[] data) => RDSerialMEM(handle, ramaddr, internalmem, eeprmaddr, size, delay, data);
        public bool Recover(IntPtr handle, bool headset) => ReconnROM(handle, headset);
        public bool UpdateCXFW(String fwfilepath) => UpgradeCXFirmware(fwfilepath);
        public int GetCXFWupdateProgress() => GetCXFWProgress();
        #endregion

    }
}
