/*
 * Result window shown after pairing. The constructor sets the title and device image, then
 * UpdateUI picks texts, colours and button roles from the success flag. After a success, the back
 * button starts over at a new MainWindow and the other button just closes. After a failure, the
 * back button closes and the other button retries through a PairingWindow for the same device
 * name. SizeChanged handlers keep the image, the labels and the button row centred across a width
 * of 1193.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VelleNia.Resx;

namespace VelleNia.Views
{
    public partial class Congratulation : Window
    {
        private string _productName;
        private bool _hadSuccess = false;
        public Congratulation(string devName, bool hadSuccess)
        {
            InitializeComponent();
            _productName = devName;
            // The resource product name wins, and devName is used only when that resource is null.
            var title = (StrResource.productname ?? devName).ToUpper();
            lb_CurrentTitle.Content = title;
            if (Utility.Common.is_dummy)
                lb_CurrentTitle.Content = title + Utility.Common.Dummy;

            image_dev.Source = new BitmapImage(new Uri("/Images/BarracudaV2Pro_Render.png", UriKind.Relative));
            _hadSuccess = hadSuccess;
            UpdateUI();
        }

        private void UpdateUI()
        {
            // Success shows the start-again button at width 120 in green; failure turns the back
            // button into a 90-wide close button and the other button into retry, in orange.
            if (_hadSuccess)
            {
                btn_Back.Content = StrResource.startagain;
                btn_Back.Width = 120;
                lb_success.Content = StrResource.success;
                lb_message.Content = StrResource.congratulationmessage;
                btn_Close.Content = StrResource.close;
                lb_success.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 214, 44));
            }
            else
            {
                btn_Back.Content = StrResource.close;
                btn_Back.Width = 90;
                lb_success.Content = StrResource.pairfail;
                lb_success.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(239, 106, 56));
                lb_message.Content = StrResource.strretry;
                btn_Close.Content = StrResource.retry;
            }
            // UpdateUI runs only from the constructor, so each of these handlers is attached once.
            image_dev.SizeChanged += (s, e) =>
            {
                // The left margin centres the element: an image 593 wide gets (1193 - 593) / 2 =
                // 300.
                image_dev.Margin = new Thickness((1193 - image_dev.ActualWidth) / 2, 0, 0, 0);
            };
            lb_success.SizeChanged += (s, e) =>
            {
                lb_success.Margin = new Thickness((1193 - lb_success.ActualWidth) / 2, 0, 0, 0);
            };
            lb_message.SizeChanged += (s, e) =>
            {
                lb_message.Margin = new Thickness((1193 - lb_message.ActualWidth) / 2, 0, 0, 0);
            };
            btn_Back.SizeChanged += (s, e) =>
            {
                // Both buttons and the 30-wide gap between them are centred as one row. For widths
                // 120 and 90 the margin is (1193 - 120 - 30 - 90) / 2 = 476.5, and both buttons
                // set it so that either resize updates it.
                grid_row5.Margin = new Thickness((1193 - btn_Back.ActualWidth - 30 - btn_Close.ActualWidth) / 2, 0, 0, 0);
            };
            btn_Close.SizeChanged += (s, e) =>
            {
                grid_row5.Margin = new Thickness((1193 - btn_Back.ActualWidth - 30 - btn_Close.ActualWidth) / 2, 0, 0, 0);
            };
        }

        private void Label_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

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

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }

        private void Btn_Back_Click(object sender, RoutedEventArgs e)
        {
            // The role is read back from the button text: it equals the close string in the
            // failure layout, where this closes the window, and otherwise a new MainWindow starts
            // over.
            if (btn_Back.Content.ToString() == StrResource.close)
                Close();
            else
            {
                MainWindow main = new MainWindow();
                main.Show();
                Close();
            }
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            // On failure, pairing is retried with the stored device name before this window
            // closes.
            if (_hadSuccess)
                Close();
            else
            {
                PairingWindow pair = new PairingWindow(_productName);
                pair.Show();
                Close();
            }
        }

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
    }
}
