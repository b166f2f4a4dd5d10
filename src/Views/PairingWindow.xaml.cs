/*
 * Drives a three-page wizard that writes a new 16-byte pair key into a dongle and then a headset,
 * and finally waits for the two to connect. Each page has two steps whose flags (bStep1 to bStep6)
 * are set from a background worker, separate threads and device listener callbacks. UpdateUI
 * marshals those flags to the dispatcher to tick the step controls and enable the main button. The
 * page is picked by _needPage2, _onPage2 and _onPage3, tested in that order. All device calls
 * share one handle, mAirohaHandle, which each open replaces, so a write or status read acts on
 * whichever device was opened last.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Linq;
using GalnoRex;
using VelleNia.Utility;

namespace VelleNia.Views
{
    /// <summary>
    /// Interaction logic for PairingWindow.xaml
    /// </summary>
    public partial class PairingWindow : Window
    {
        #region Private objects
        private String _productName;
        /// <summary>
        /// Reports connect and disconnect events for the VID/PIDs added to it; it gets window
        /// messages through WindowProc once OnSourceInitialized starts it with this window's
        /// handle.
        /// </summary>
        private DeviceListener _devlistener = new DeviceListener();
        /// <summary>
        /// Runs CheckDevWorker_DoWork off the UI thread, so the open retries and sleeps of the
        /// first dongle write don't block the window.
        /// </summary>
        private BackgroundWorker _checkDevWorker = new BackgroundWorker();
        private DispatcherTimer _timer = new DispatcherTimer();
        /// <summary>
        /// Set by CheckDevWorker_DoWork and compared against each listener event to tell the dongle
        /// from the headset.
        /// </summary>
        private Utility.VidPid _currentDongle;
        private Utility.VidPid _currentHeadset;
        /// <summary>
        /// Page selectors: _needPage2 marks page 1 (steps 1 and 2), _onPage2 page 2 (steps 3 and
        /// 4), _onPage3 page 3 (steps 5 and 6); each page change clears the flag of the page it
        /// leaves.
        /// </summary>
        private bool _needPage2 = false;
        private bool _onPage2 = false;
        private bool _onPage3 = false;
        #endregion

        #region
        /// <summary>
        /// 16 bytes from a new GUID each time page 1 is set up; written to both devices and
        /// compared with what each reads back.
        /// </summary>
        private byte[] UUID;        // The pair key   

        #region
        /// <summary>
        /// Zero means no device is open; OpenAirohaHandleWithRetry leaves it zero when every
        /// attempt fails.
        /// </summary>
        private IntPtr mAirohaHandle = IntPtr.Zero;
        /// <summary>
        /// Read-back buffers filled by WriteSirkKeyToDevice; AirohaPage3 requires both to equal
        /// UUID.
        /// </summary>
        private byte[] dongle_key = new byte[16];
        private byte[] headset_key = new byte[16];
        /// <summary>
        /// Step flags: 1 dongle key written and verified, 2 dongle unplugged after that, 3 headset
        /// key written and verified, 4 headset unplugged after that, 5 dongle opened on page 3 and
        /// the poll loop's run condition, 6 connection reported.
        /// </summary>
        private bool bStep1 = false;
        private bool bStep2 = false;
        private bool bStep3 = false;
        private bool bStep4 = false;
        private bool bStep5 = false;
        private bool bStep6 = false;
        /// <summary>
        /// Start of the 120-second connection poll; reset whenever a poll thread starts.
        /// </summary>
        private DateTime dt_start = DateTime.Now;
        /// <summary>
        /// Set by CheckDeviceConnection when the poll runs out; UpdateUI on page 3 then opens the
        /// failure window and closes this one.
        /// </summary>
        private bool isPairingTimeOut = false;
        #endregion
        #endregion
        #region

        /// <summary>
        /// Uses the resource product name, falling back to devName, upper-cased as the title,
        /// appends the dummy marker in dummy mode, wires the worker and opens page 1.
        /// </summary>
        public PairingWindow(String devName)
        {
            InitializeComponent();
            _productName = devName;
            string s_upper = VelleNia.Resx.StrResource.productname ?? devName;
            s_upper = s_upper.ToUpper();
            lb_CurrentTitle.Content = s_upper;
            btn_Back.Content = VelleNia.Resx.StrResource.back;
            if (Utility.Common.is_dummy == true)
            {
                lb_CurrentTitle.Content = s_upper + Utility.Common.Dummy;
            }

            _timer.Interval = new TimeSpan(0, 0, 2);
            _timer.Tick += Timer_Tick;
            _checkDevWorker.DoWork += new DoWorkEventHandler(CheckDevWorker_DoWork);
            ConfigureSTEP1Page();
        }
        private void ConfigureSTEP1Page()
        {
            panelStep.Visibility = Visibility.Visible;
            step1.Content = VelleNia.Resx.StrResource.step1;
            step2.Content = VelleNia.Resx.StrResource.step2;
            // The worker adds the dongle and headset back afterwards, so their notifications
            // resume once it has run.
            _devlistener.RemoveAll();
            _needPage2 = true;
            uc_step1.ImageSource = new BitmapImage(new Uri("/Images/BV2Pro_Step1.png", UriKind.Relative));
            uc_step1.ImageScale = 0.8;
            uc_step2.ImageSource = new BitmapImage(new Uri("/Images/BV2Pro_Step2.png", UriKind.Relative));
            uc_step2.ImageScale = 0.8;

            tblock_step1Message.Text = VelleNia.Resx.StrResource.pluginhsdongle;
            tblock_step2Message.Text = VelleNia.Resx.StrResource.unplughsdongle;
            // A fresh key per attempt means a device written in an earlier pass no longer matches
            // until it is written again.
            UUID = Guid.NewGuid().ToByteArray();
            // Steps 5 and 6 are left as they are; they are only shown on page 3.
            bStep1 = bStep2 = bStep3 = bStep4 = false;
            UpdateUI();
            // BackgroundWorker throws InvalidOperationException if started while busy, so a run
            // still in progress is left to finish instead.
            if (!_checkDevWorker.IsBusy)
            {
                _checkDevWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Writes the key to a dongle that is already plugged in, so step 1 can complete without
        /// waiting for a connect event.
        /// </summary>
        private void CheckDevWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            _currentDongle = Utility.Common.BarracudaV2Pro_Airoha_Dongle_VidPid;
            _currentHeadset = Utility.Common.BarracudaV2Pro_Airoha_Headset_VidPid;

            _devlistener.AddDevice(_currentDongle);
            _devlistener.AddDevice(_currentHeadset);

            if (OpenAirohaDevice(true))
            {
                bStep1 = WriteSirkKeyToDevice(true);
            }
            UpdateUI();
        }

        /// <summary>
        /// Safe to call from any thread: the delegate is queued on the application dispatcher, so
        /// the flags are read when it runs, not when UpdateUI is called. Example: on page 2 with
        /// bStep3 true and bStep4 false, step 3 is ticked and Pair stays disabled.
        /// </summary>
        private void UpdateUI()
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (_needPage2)
                {
                    btn_Pair.Content = VelleNia.Resx.StrResource.next;

                    uc_step1.StepComplete = bStep1;
                    uc_step2.StepComplete = bStep2;
                    btn_Pair.IsEnabled = bStep1 && bStep2;
                }
                else if (_onPage2)
                {
                    btn_Pair.Content = VelleNia.Resx.StrResource.pair;

                    uc_step1.StepComplete = bStep3;
                    uc_step2.StepComplete = bStep4;
                    btn_Pair.IsEnabled = bStep3 && bStep4;
                }
                else if (_onPage3)
                {
                    // A timeout is handled only here: page 3 closes into the failure window
                    // instead of enabling Next.
                    if (isPairingTimeOut == true)
                    {
                        Congratulation c = new Congratulation(_productName, false);
                        c.Show();
                        Close();
                    }
                    else
                    {
                        btn_Pair.Content = VelleNia.Resx.StrResource.next;
                        uc_step1.StepComplete = bStep5;
                        uc_step2.StepComplete = bStep6;
                        btn_Pair.IsEnabled = bStep5 && bStep6;
                    }
                }

            });

        }

        /// <summary>
        /// The event handler is removed after the window closes so that later device notifications
        /// no longer reach it, and the page 3 polling stops.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            bStep5 = false;
            _devlistener.RemoveAll();
            _devlistener.RaiseDeviceEvent -= this.HandleDeviceListenerEvent;
        }

        /// <summary>
        /// Runs once the native window exists, the first point where a handle is available for the
        /// hook and the listener.
        /// </summary>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // Add the hook for window procedure
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;
            if (source != null)
            {
                source.AddHook(new HwndSourceHook(WindowProc));
            }

            // Subscribing before Start means any event raised as the listener starts already has a
            // handler.
            _devlistener.RaiseDeviceEvent += this.HandleDeviceListenerEvent;
            _devlistener.Start(new WindowInteropHelper(this).Handle);
        }
        /// <summary>
        /// Window Procedure is called whenever the system request to execute window procedure
        /// </summary>
        protected virtual IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Returns zero and leaves handled to Process, so messages go on to default processing
            // unless the listener marks them handled.
            _devlistener.Process(hwnd, msg, wParam, lParam, ref handled);

            return IntPtr.Zero;
        }

        /// <summary>
        /// Maps connect and disconnect events to step flags for the current page, then refreshes
        /// the UI once.
        /// </summary>
        private void HandleDeviceListenerEvent(object sender, DeviceListenerEvent e)
        {
            // Check if this is the HID device that we are looking for
            if (e.IsConnected() == true)
            {
                // Waits a second after a connect before opening; OpenAirohaHandleWithRetry then
                // adds up to five attempts 300 ms apart.
                System.Threading.Thread.Sleep(1000);
                if (_currentDongle == e.GetVidPid())
                {
                    // On page 1 a reconnected dongle is written again with the current key, so
                    // step 1 can be retried by replugging.
                    if (_needPage2 == true)
                    {
                        if (OpenAirohaDevice(true))
                        {
                            bStep1 = WriteSirkKeyToDevice(true);
                        }
                    }
                    // On page 3 a reconnected dongle starts a new poll with a fresh 120-second
                    // window.
                    if (_onPage3)
                    {
                        if (OpenAirohaDevice(true))
                        {
                            bStep5 = true;
                            dt_start = DateTime.Now;
                            System.Threading.Thread t = new System.Threading.Thread(() =>
                            {
                                CheckDeviceConnection();
                            });
                            t.Start();
                        }
                    }
                }
                else if (_currentHeadset == e.GetVidPid())
                {
                    // No page check here: a headset connect writes the key on any page.
                    if (OpenAirohaDevice(false))
                    {
                        bStep3 = WriteSirkKeyToDevice(false);
                    }
                }
            }
            else
            {
                // An unplug counts only if the write before it succeeded, so unplugging a dongle
                // that failed step 1 leaves step 2 open.
                if (_currentDongle == e.GetVidPid())
                {
                    if (_needPage2)
                    {
                        if (bStep1)
                        {
                            bStep2 = true;
                        }
                    }
                }
                else if (_currentHeadset == e.GetVidPid())
                {
                    // Same rule for the headset: step 4 needs step 3 first.
                    if (bStep3)
                    {
                        bStep4 = true;
                    }
                }
            }
            UpdateUI();
        }

        #endregion

        #region
        /// <summary>
        /// Parses the hex VID/PID strings from Utility.Common, e.g. a strVID of "1A2B" gives
        /// 0x1A2B; a non-hex string makes Convert.ToUInt16 throw FormatException.
        /// </summary>
        private bool OpenAirohaDevice(bool isDongle)
        {
            UInt16 airohaVid, airohaPid;
            if (isDongle == true)
            {
                airohaVid = System.Convert.ToUInt16(Utility.Common.BarracudaV2Pro_Airoha_Dongle_VidPid.strVID, 16);
                airohaPid = System.Convert.ToUInt16(Utility.Common.BarracudaV2Pro_Airoha_Dongle_VidPid.strPID, 16);
            }
            else
            {
                airohaVid = System.Convert.ToUInt16(Utility.Common.BarracudaV2Pro_Airoha_Headset_VidPid.strVID, 16);
                airohaPid = System.Convert.ToUInt16(Utility.Common.BarracudaV2Pro_Airoha_Headset_VidPid.strPID, 16);
            }
            return OpenAirohaHandleWithRetry(airohaVid, airohaPid);
        }

        /// <summary>
        /// Tries up to five opens: count goes 5, 4, 3, 2, 1 through the test and stops at 0. Each
        /// failure sleeps 300 ms, including the last, so a device that never opens costs 1.5 s. The
        /// last result is kept in mAirohaHandle either way.
        /// </summary>
        private bool OpenAirohaHandleWithRetry(UInt16 vid, UInt16 pid)
        {
            int count = 5;
            while (count-- > 0)
            {
                mAirohaHandle = AirohaCommandLib.OpenDevice(vid, pid);
                if (mAirohaHandle != IntPtr.Zero)
                    return true;
                System.Threading.Thread.Sleep(300);
            }
            return false;
        }


        /// <summary>
        /// On the handle opened last: clear pairing info, write the 16-byte UUID, read it back into
        /// the dongle or headset buffer and compare. Any failed call returns false at that point,
        /// leaving later steps undone. The flag passed to the write is true for the headset and
        /// false for the dongle.
        /// </summary>
        private bool WriteSirkKeyToDevice(bool isDongle)
        {
            System.Threading.Thread.Sleep(30);
            if (false == AirohaCommandLib.ClearPairingInfoEx(mAirohaHandle))
                return false;
            System.Threading.Thread.Sleep(30);
            if (false == AirohaCommandLib.WriteDeviceSirkKeyEx(mAirohaHandle, UUID, 16, !isDongle))
                return false;
            System.Threading.Thread.Sleep(60);
            if (isDongle == true)
            {
                if (false == AirohaCommandLib.ReadDeviceSirkKeyEx(mAirohaHandle, dongle_key, 16))
                    return false;
                if (!OnComparePairingCode(UUID, dongle_key))
                    return false;
            }
            else
            {
                if (false == AirohaCommandLib.ReadDeviceSirkKeyEx(mAirohaHandle, headset_key, 16))
                    return false;
                if (!OnComparePairingCode(UUID, headset_key))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Compares only the shorter length, so an array that is a prefix of the other matches, and
        /// an empty array matches anything; for two 16-byte arrays it is full equality.
        /// </summary>
        private bool OnComparePairingCode(byte[] code1, byte[] code2)
        {
            int len = (code1.Length <= code2.Length) ? code1.Length : code2.Length;
            for (int i = 0; i < len; i++)
            {
                if (code1[i] != code2[i])
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True only if a handle is open, the status call succeeds and it reports connected; a
        /// failed call counts as not connected.
        /// </summary>
        private bool GetAirohaDeviceConnectionStatus()
        {
            bool connStatus = false;
            if (mAirohaHandle == IntPtr.Zero)
                return connStatus;
            return AirohaCommandLib.GetConnectionStatusEx(mAirohaHandle, ref connStatus) && connStatus;
        }


        /// <summary>
        /// Page 2 returns to page 1 with a new key; page 3 stops the poll and returns to page 2,
        /// which writes the headset again; page 1 goes back to a new main window.
        /// </summary>
        private void Btn_Back_Click(object sender, RoutedEventArgs e)
        {
            if (_onPage2 == true)
            {
                _onPage2 = false;
                ConfigureSTEP1Page();
            }
            else if (_onPage3)
            {
                _onPage3 = false;
                bStep5 = false;
                DoPage2();
            }
            else
            {
                // default choice
                MainWindow window = new MainWindow();
                window.Show();
                Close();
            }
        }

        /// <summary>
        /// One button for every page: page 1 advances to page 2, page 2 starts page 3 with both
        /// buttons disabled until AirohaPage3 re-enables Back, and page 3 opens the success window.
        /// Its enabled state is set by UpdateUI.
        /// </summary>
        private void Btn_Pair_Click(object sender, RoutedEventArgs e)
        {
            if (_onPage3 == true)
            {
                Congratulation c = new Congratulation(_productName, true);
                c.Show();
                Close();
            }
            else if (_needPage2)
            {
                DoPage2();
            }
            else
            {
                btn_Back.IsEnabled = false;
                btn_Pair.IsEnabled = false;
                AirohaPage3();
            }
        }

        // page 2
        // if we get the expected step 1 to step 3
        // let's show the STEP 3 to STEP 4 to complete the pairing procedure
        private void DoPage2()
        {
            // Clearing _needPage2 makes later dongle events leave steps 1 and 2 alone and switches
            // UpdateUI to steps 3 and 4.
            _onPage2 = true;
            _needPage2 = false;
            btn_Pair.IsEnabled = false;
            btn_Pair.Content = VelleNia.Resx.StrResource.pair;

            panelStep.Visibility = Visibility.Visible;
            step1.Content = VelleNia.Resx.StrResource.step3;
            step2.Content = VelleNia.Resx.StrResource.step4;


            tblock_step1Message.Text = VelleNia.Resx.StrResource.poweroffheadset + VelleNia.Resx.StrResource.plugintoheadset;
            uc_step1.StepComplete = false;
            uc_step1.ImageSource = new BitmapImage(new Uri("/Images/BV2Pro_Step3.png", UriKind.Relative));
            uc_step1.ImageScale = 1;
            
            tblock_step2Message.Text = VelleNia.Resx.StrResource.unplugheadset;
            uc_step2.StepComplete = false;
            uc_step2.ImageSource = new BitmapImage(new Uri("/Images/BV2Pro_Step4.png", UriKind.Relative));
            uc_step2.ImageScale = 0.8;
            
            // The headset write runs on its own thread because of the open retries and sleeps; it
            // covers a headset already plugged in, as a later connect event does the same.
            System.Threading.Thread t = new System.Threading.Thread(() =>
            {
                Page2CheckDev();
            });
            
            t.Start();
        }

        private void Page2CheckDev()
        {
            if (OpenAirohaDevice(false))
            {
                bStep3 = WriteSirkKeyToDevice(false);
            }
            // Called even when the open fails, so the button reflects the current flags.
            UpdateUI();
        }

        /// <summary>
        /// OK, go page 3, step 5 and step 6 is to wait user to complete.
        /// </summary>
        private void AirohaPage3()
        {
            // The buffers hold what each device last returned, so page 3 opens only when both
            // read-backs equal the current UUID in length and content; otherwise the failure
            // window opens at once.
            if (UUID.SequenceEqual(dongle_key) == false || UUID.SequenceEqual(headset_key) == false)
            {
                Congratulation c = new Congratulation(_productName, false);
                c.Show();
                Close();
                return;
            }
            else
            {   
                btn_Pair.Content = VelleNia.Resx.StrResource.next;
                _onPage2 = false;
                _onPage3 = true;
                panelStep.Visibility = Visibility.Visible;
                step1.Content = VelleNia.Resx.StrResource.step5;
                step2.Content = VelleNia.Resx.StrResource.step6;
                tblock_step1Message.Text = VelleNia.Resx.StrResource.pluginhsdongle;
                uc_step1.StepComplete = false;
                uc_step1.ImageSource = new BitmapImage(new Uri("/Images/BV2Pro_Step5.png", UriKind.Relative));
                uc_step1.ImageScale = 0.8;

                tblock_step2Message.Text = VelleNia.Resx.StrResource.poweronheadset1;
                uc_step2.StepComplete = false;
                uc_step2.ImageSource = new BitmapImage(new Uri("/Images/BV2Pro_Step6.png", UriKind.Relative));
                uc_step2.ImageScale = 0.8;
                btn_Back.IsEnabled = true;
                bStep6 = false;
                isPairingTimeOut = false;
                if (OpenAirohaDevice(true)) // open dongle for check device connected event
                {
                    // If the dongle can't be opened, no poll starts here; step 5 then waits for a
                    // dongle connect event in HandleDeviceListenerEvent.
                    bStep5 = true;
                    dt_start = DateTime.Now;
                    System.Threading.Thread t = new System.Threading.Thread(() =>
                    {
                        CheckDeviceConnection();
                    });
                    t.Start();
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms while bStep5 holds. The loop stops on a reported connection (bStep6
        /// true), after more than 120 s since dt_start, or when Back or closing clears bStep5.
        /// Example: a poll started at 0 s that sees a connection at 3.2 s ends with bStep6 true;
        /// with no connection, isPairingTimeOut is set just after 120 s. UpdateUI runs once on
        /// exit.
        /// </summary>
        private void CheckDeviceConnection()
        {
            while (bStep5)
            {
                System.Threading.Thread.Sleep(100);
                if ((DateTime.Now - dt_start).TotalSeconds > 120)
                {
                    isPairingTimeOut = true;
                    break;
                }

                bStep6 = GetAirohaDeviceConnectionStatus();
                if (bStep6)
                {
                    break;
                }
            }
            UpdateUI();
        }
        #endregion

        #region
        private void Timer_Tick(object sender, EventArgs e)
        {
            _timer.Stop();
        }
        #endregion

        #region

        /// <summary>
        /// DragMove throws InvalidOperationException if the left button is not pressed, so the
        /// exception is caught and ignored.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region Image handling

        /// <summary>
        /// Return on the image closes the window, the same as a click on it.
        /// </summary>
        private void Image_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Close();
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
