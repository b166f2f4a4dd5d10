/*
 * Drives DeviceListener.Process with hand-built device broadcasts instead of real window messages,
 * and collects each raised event in a list so the tests can check which inputs reach the handler.
 * Each test gets a fresh listener watching the dongle and headset pairs, and the third test checks
 * only that the resource strings the windows show are not blank.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using VelleNia.Resx;
using VelleNia.Utility;
using Xunit;

namespace VelleNia.Tests
{
    public class DeviceListenerTests
    {
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private const int DBT_DEVNODES_CHANGED = 0x0007;

        private readonly DeviceListener _listener = new DeviceListener();
        private readonly List<DeviceListenerEvent> _raised = new List<DeviceListenerEvent>();

        public DeviceListenerTests()
        {
            // Joined as PairingWindow joins it: the handler, then the dongle and the headset.
            _listener.RaiseDeviceEvent += (s, e) => _raised.Add(e);
            _listener.AddDevice(Common.BarracudaV2Pro_Airoha_Dongle_VidPid);
            _listener.AddDevice(Common.BarracudaV2Pro_Airoha_Headset_VidPid);
        }

        /// <summary>
        /// Hands Process a DEV_BROADCAST_DEVICEINTERFACE laid out as Windows sends it: size, device
        /// type, reserved, class GUID, then the device path from byte 28.
        /// </summary>
        private void Send(int msg, int eventType, string path, int deviceType = 5)
        {
            // The trailing null ends the UTF-16 string that Process reads with PtrToStringUni from
            // byte 28; without it the read would run past the buffer.
            byte[] name = System.Text.Encoding.Unicode.GetBytes(path + "\0");
            IntPtr broadcast = Marshal.AllocHGlobal(28 + name.Length);
            try
            {
                // The size field counts the 28-byte header plus the name bytes, as a real
                // broadcast does, though Process does not read it.
                Marshal.WriteInt32(broadcast, 0, 28 + name.Length);
                // Process reads this int at offset 4 and drops anything but 5, so passing another
                // type exercises that check.
                Marshal.WriteInt32(broadcast, 4, deviceType);
                Marshal.WriteInt32(broadcast, 8, 0);
                Marshal.Copy(new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED").ToByteArray(), 0, broadcast + 12, 16);
                Marshal.Copy(name, 0, broadcast + 28, name.Length);
                bool handled = false;
                // A zero window handle is enough because Process uses neither hwnd nor handled.
                _listener.Process(IntPtr.Zero, msg, new IntPtr(eventType), broadcast, ref handled);
            }
            finally
            {
                Marshal.FreeHGlobal(broadcast);
            }
        }

        [Fact]
        public void WatchedDevicesRaiseArrivalAndRemoval()
        {
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, @"\\?\USB#VID_1532&PID_0592#5&1a2b3c&0&2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
            // The lower case here checks that Process upper-cases the path before it searches for
            // VID_ and PID_, and a removal must give a disconnected event.
            Send(WM_DEVICECHANGE, DBT_DEVICEREMOVECOMPLETE, @"\\?\usb#vid_1532&pid_0593#5&1a2b3c&0&3#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");

            Assert.Equal(2, _raised.Count);
            Assert.True(_raised[0].GetVidPid() == Common.BarracudaV2Pro_Airoha_Dongle_VidPid);
            Assert.True(_raised[0].IsConnected());
            Assert.True(_raised[1].GetVidPid() == Common.BarracudaV2Pro_Airoha_Headset_VidPid);
            Assert.False(_raised[1].IsConnected());
        }

        [Fact]
        public void OtherDevicesMessagesAndClearedListRaiseNothing()
        {
            string dongle = @"\\?\USB#VID_1532&PID_0592#5&1a2b3c&0&2#{a5dcbf10-6530-11d2-901f-00c04fb951ed}";
            // Each send fails a different check: an unwatched pair, a path with no VID_ or PID_, a
            // message other than WM_DEVICECHANGE, an event type other than arrival or removal, a
            // device type other than 5, and finally a watched path after RemoveAll has emptied the
            // list.
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, @"\\?\USB#VID_046D&PID_C52B#5&1a2b3c&0&4#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, @"\\?\USB#ROOT_HUB30#4&2b3c4d&0&0#{a5dcbf10-6530-11d2-901f-00c04fb951ed}");
            Send(0x0010, DBT_DEVICEARRIVAL, dongle);
            Send(WM_DEVICECHANGE, DBT_DEVNODES_CHANGED, dongle);
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, dongle, deviceType: 2);
            _listener.RemoveAll();
            Send(WM_DEVICECHANGE, DBT_DEVICEARRIVAL, dongle);

            Assert.Empty(_raised);
        }

        [Fact]
        public void EveryStringTheWindowsShowIsThere()
        {
            string[] shown =
            {
                StrResource.productname, StrResource.barracudav2pro, StrResource.introdescription,
                StrResource.back, StrResource.close, StrResource.next, StrResource.pair,
                StrResource.step1, StrResource.step2, StrResource.step3,
                StrResource.step4, StrResource.step5, StrResource.step6,
                StrResource.pluginhsdongle, StrResource.unplughsdongle, StrResource.poweroffheadset,
                StrResource.plugintoheadset, StrResource.unplugheadset, StrResource.poweronheadset1,
                StrResource.success, StrResource.congratulationmessage, StrResource.pairfail,
                StrResource.strretry, StrResource.retry, StrResource.startagain,
            };

            // Null, empty and whitespace-only strings all fail.
            Assert.All(shown, s => Assert.False(string.IsNullOrWhiteSpace(s)));
        }
    }
}
