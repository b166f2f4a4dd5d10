using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace VelleNia.Utility
{
    /// <summary>
    /// Turns the window's USB device notifications into RaiseDeviceEvent calls for the devices
    /// that were added with AddDevice.
    /// </summary>
    public class DeviceListener
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVTYP_DEVICEINTERFACE = 5;
        private const int DEVICE_NOTIFY_WINDOW_HANDLE = 0;
        private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");

        [StructLayout(LayoutKind.Sequential)]
        private struct DEV_BROADCAST_DEVICEINTERFACE
        {
            public int dbcc_size;
            public int dbcc_devicetype;
            public int dbcc_reserved;
            public Guid dbcc_classguid;
            public short dbcc_name;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr RegisterDeviceNotification(IntPtr hRecipient, IntPtr notificationFilter, int flags);

        // Added from a worker thread and read on the UI thread, so every access is locked.
        private List<VidPid> _devices = new List<VidPid>();

        public event EventHandler<DeviceListenerEvent> RaiseDeviceEvent;

        public void AddDevice(VidPid vidPid)
        {
            lock (_devices)
                _devices.Add(vidPid);
        }

        public void RemoveAll()
        {
            lock (_devices)
                _devices.Clear();
        }

        /// <summary>
        /// Asks Windows to send the window a WM_DEVICECHANGE for each USB device that arrives or
        /// is removed. The filter is copied by the call, so it is freed at once.
        /// </summary>
        public void Start(IntPtr hwnd)
        {
            DEV_BROADCAST_DEVICEINTERFACE filter = new DEV_BROADCAST_DEVICEINTERFACE();
            filter.dbcc_size = Marshal.SizeOf(filter);
            filter.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
            filter.dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE;
            IntPtr buffer = Marshal.AllocHGlobal(filter.dbcc_size);
            Marshal.StructureToPtr(filter, buffer, false);
            RegisterDeviceNotification(hwnd, buffer, DEVICE_NOTIFY_WINDOW_HANDLE);
            Marshal.FreeHGlobal(buffer);
        }

        /// <summary>
        /// Reads the VID and PID from the device path of an arrival or removal, such as
        /// \\?\USB#VID_1532&amp;PID_0592#..., and raises the event when that pair is watched.
        /// </summary>
        public void Process(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg != WM_DEVICECHANGE || lParam == IntPtr.Zero)
                return;
            int eventType = (int)wParam.ToInt64();
            if (eventType != DBT_DEVICEARRIVAL && eventType != DBT_DEVICEREMOVECOMPLETE)
                return;
            if (Marshal.ReadInt32(lParam, 4) != DBT_DEVTYP_DEVICEINTERFACE)
                return;

            // dbcc_name follows the size, type, reserved and class GUID fields, 28 bytes in.
            string path = Marshal.PtrToStringUni(lParam + 28).ToUpperInvariant();
            VidPid device = new VidPid(HexAfter(path, "VID_"), HexAfter(path, "PID_"));
            bool watched;
            lock (_devices)
                watched = _devices.Contains(device);
            if (watched)
                RaiseDeviceEvent?.Invoke(this, new DeviceListenerEvent(device, eventType == DBT_DEVICEARRIVAL));
        }

        private static string HexAfter(string path, string tag)
        {
            int index = path.IndexOf(tag, StringComparison.Ordinal);
            return (index < 0 || index + tag.Length + 4 > path.Length) ? null : path.Substring(index + tag.Length, 4);
        }
    }
}
