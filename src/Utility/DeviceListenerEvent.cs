/*
 * Carries one device notification: the VID/PID that changed and whether it was connected or
 * disconnected, read back through two getter methods.
 */
using System;

namespace VelleNia.Utility
{
    public class DeviceListenerEvent : EventArgs
    {
        private VidPid vidPid;
        private bool fConnected;
        public DeviceListenerEvent(VidPid vidPid, bool fConnected)
        {
            this.vidPid = vidPid;
            this.fConnected = fConnected;
        }
        public VidPid GetVidPid()
        {
            return vidPid;
        }

        public bool IsConnected()
        {
            return fConnected;
        }

    }
}
