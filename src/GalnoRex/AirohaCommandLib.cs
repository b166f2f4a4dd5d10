/*
 * Wraps a native command library that opens a device by vendor and product ID and sends reset,
 * pairing-clear, key read/write and connection-status commands to the open handle. Open and Close
 * are exposed directly. Every other command goes through a public wrapper that calls its private
 * native entry point up to three times. The handle from OpenDevice passes through unchanged, so
 * callers open first, give that handle to each command and close it themselves. The class keeps no
 * state beyond its two retry constants.
 */
using System;
using System.Runtime.InteropServices;

namespace GalnoRex
{
    public static class AirohaCommandLib
    {
        /// <summary>
        /// Total number of native calls per command, including the first one.
        /// </summary>
        private const int MaxRetryAttempts = 3;
        /// <summary>
        /// Pause between failed attempts. A command that fails every time blocks the caller for two
        /// pauses, about 100 ms, plus the time of its three native calls.
        /// </summary>
        private const int RetryDelayMs = 50;
		
		/// <summary>
		/// The pointer is returned as the native side gives it; no wrapper here checks it for zero.
		/// </summary>
		[DllImport("AirohaCommandLib.dll", EntryPoint = "Open", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenDevice(ushort vid, ushort pid);
		
        [DllImport("AirohaCommandLib.dll", EntryPoint = "Close", CallingConvention = CallingConvention.Cdecl)]
        public static extern bool CloseDevice(IntPtr handle);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "ResetDevice", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ResetDeviceNative(IntPtr handle);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "ClearPairingInfo", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ClearPairingInfoNative(IntPtr handle);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "ClearPairingInfoEx", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ClearPairingInfoExNative(IntPtr handle);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "WriteDeviceSirkKey", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WriteDeviceSirkKeyNative(IntPtr handle, byte[] key, byte len);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "WriteDeviceSirkKeyEx", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool WriteDeviceSirkKeyExNative(IntPtr handle, byte[] key, byte len, bool bHeadset);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "ReadDeviceSirkKey", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReadDeviceSirkKeyNative(IntPtr handle, byte[] key, byte len);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "ReadDeviceSirkKey", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool ReadDeviceSirkKeyExNative(IntPtr handle, byte[] key, byte len);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "GetConnectionStatus", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool GetConnectionStatusNative(IntPtr handle, ref byte status);

        [DllImport("AirohaCommandLib.dll", EntryPoint = "GetConnectionStatusEx", CallingConvention = CallingConvention.Cdecl)]
        private static extern bool GetConnectionStatusExNative(IntPtr handle, ref bool isconnect);

        /// <summary>
        /// Calls action until it returns true or the attempts run out, sleeping on the calling
        /// thread between tries but not after the last one. Example: false, false, true gives three
        /// calls, two 50 ms sleeps and a result of true. An exception from action, such as a
        /// failure to load the native library, is not caught and ends the loop at once.
        /// </summary>
        private static bool ExecuteWithRetry(Func<bool> action)
        {
            for (int attempt = 0; attempt < MaxRetryAttempts; attempt++)
            {
                if (action())
                {
                    return true;
                }

                if (attempt < MaxRetryAttempts - 1)
                {
                    System.Threading.Thread.Sleep(RetryDelayMs);
                }
            }

            return false;
        }

        public static bool ResetDevice(IntPtr handle)
        {
            return ExecuteWithRetry(() => ResetDeviceNative(handle));
        }

        public static bool ClearPairingInfo(IntPtr handle)
        {
            return ExecuteWithRetry(() => ClearPairingInfoNative(handle));
        }

        public static bool ClearPairingInfoEx(IntPtr handle)
        {
            return ExecuteWithRetry(() => ClearPairingInfoExNative(handle));
        }

        /// <summary>
        /// The lambda captures the same key array and length, so every attempt sends identical
        /// arguments.
        /// </summary>
        public static bool WriteDeviceSirkKey(IntPtr handle, byte[] key, byte len)
        {
            return ExecuteWithRetry(() => WriteDeviceSirkKeyNative(handle, key, len));
        }

        public static bool WriteDeviceSirkKeyEx(IntPtr handle, byte[] key, byte len, bool bHeadset)
        {
            return ExecuteWithRetry(() => WriteDeviceSirkKeyExNative(handle, key, len, bHeadset));
        }

        /// <summary>
        /// Each attempt hands the caller's array to the native call, so whatever it writes lands in
        /// that same array.
        /// </summary>
        public static bool ReadDeviceSirkKey(IntPtr handle, byte[] key, byte len)
        {
            return ExecuteWithRetry(() => ReadDeviceSirkKeyNative(handle, key, len));
        }

        public static bool ReadDeviceSirkKeyEx(IntPtr handle, byte[] key, byte len)
        {
            return ExecuteWithRetry(() => ReadDeviceSirkKeyExNative(handle, key, len));
        }

        /// <summary>
        /// A lambda cannot capture a ref parameter, so ExecuteWithRetry's loop is written out here
        /// with the same count and delay, and the native call writes straight into the caller's
        /// status.
        /// </summary>
        public static bool GetConnectionStatus(IntPtr handle, ref byte status)
        {
            for (int attempt = 0; attempt < MaxRetryAttempts; attempt++)
            {
                if (GetConnectionStatusNative(handle, ref status))
                {
                    return true;
                }

                if (attempt < MaxRetryAttempts - 1)
                {
                    System.Threading.Thread.Sleep(RetryDelayMs);
                }
            }

            return false;
        }

        /// <summary>
        /// Same written-out loop as GetConnectionStatus, for the same ref-parameter reason, writing
        /// into the caller's isconnect.
        /// </summary>
        public static bool GetConnectionStatusEx(IntPtr handle, ref bool isconnect)
        {
            for (int attempt = 0; attempt < MaxRetryAttempts; attempt++)
            {
                if (GetConnectionStatusExNative(handle, ref isconnect))
                {
                    return true;
                }

                if (attempt < MaxRetryAttempts - 1)
                {
                    System.Threading.Thread.Sleep(RetryDelayMs);
                }
            }

            return false;
        }
    }
}
