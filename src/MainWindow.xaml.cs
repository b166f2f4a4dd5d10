/*
 * Start window of the pairing flow. Clicking Next disables the button and runs a background worker
 * that stops a fixed list of services through the device interface, then calls
 * Utility.Common.CloseAnne. When the worker finishes, its completion handler opens a PairingWindow
 * for the resource product name and closes this window. The click handler and the worker handlers
 * share the worker, the device interface and the product name fields. Pressing the left mouse
 * button on the window drags it, and the close button, an image click or Return on the image close
 * it.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using VelleNia.Resx;

namespace VelleNia
{
    public partial class MainWindow : Window
    {
        private string _productName = StrResource.barracudav2pro;
        /// <summary>
        /// Its handlers are attached once in the constructor, so every Next click reuses this same
        /// worker.
        /// </summary>
        private BackgroundWorker _closeIxtelinAppWorker = new BackgroundWorker();
        private Utility.DeviceInterface _device = new Utility.DeviceInterface();
        public MainWindow()
        {
            InitializeComponent();
            title.Content = (StrResource.productname ?? string.Empty).ToUpper();
            _closeIxtelinAppWorker.DoWork += CloseIxtelinAppWorker_DoWork;
            _closeIxtelinAppWorker.RunWorkerCompleted += CloseIxtelinAppWorker_RunWorkerCompleted;
        }

        private void Btn_Next_Click(object sender, RoutedEventArgs e)
        {
            // Disabling the button first stops repeated clicks from starting more work. It is not
            // re-enabled in this class because completion closes the window.
            btn_Next.IsEnabled = false;
            if (!_closeIxtelinAppWorker.IsBusy)
                _closeIxtelinAppWorker.RunWorkerAsync();
        }


        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CloseIxtelinAppWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // This runs on a worker thread, so it touches no UI elements; showing the next window
            // is left to RunWorkerCompleted.
            _device.StopSvc("RzActionSvc");
            _device.StopSvc("Ixtelin Chroma SDK Server");
            _device.StopSvc("Ixtelin Chroma SDK Service");
            _device.StopSvc("Ixtelin Game Manager Service");
            _device.StopSvc("Ixtelin Synapse Service");
            Utility.Common.CloseAnne();
        }
        private void CloseIxtelinAppWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            var pair = new Views.PairingWindow(_productName);
            pair.Show();
            Close();
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, and the empty catch
            // ignores that.
            try
            {
                DragMove();
            }
            catch (Exception)
            {

            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        private void Image_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Close();
            }
        }
    }
}
