/*
 * User control for one connection step, showing an image with an adjustable scale and a completion
 * mark.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelleNia.Views
{
    public partial class DevConn : UserControl
    {
        private ImageSource _imageSource;
        private bool _stepComplete;

        public DevConn()
        {
            InitializeComponent();
        }

        public ImageSource ImageSource
        {
            get { return _imageSource; }
            set
            {
                _imageSource = value;
                image_conn.Source = _imageSource;
            }
        }

        /// <summary>
        /// Both axes are set to one value and only ScaleX is reported, so the image keeps its
        /// aspect ratio.
        /// </summary>
        public double ImageScale
        {
            get { return image_scale.ScaleX; }
            set
            {
                image_scale.ScaleX = value;
                image_scale.ScaleY = value;
            }
        }

        public bool StepComplete
        {
            get => _stepComplete;
            set
            {
                _stepComplete = value;
                // A finished step shows the check mark and fades the whole control to 35% opacity.
                // Hidden rather than Collapsed keeps the mark's layout space while the step is not
                // finished.
                if (_stepComplete)
                {
                    svg_checkCircle.Visibility = Visibility.Visible;
                    this.Opacity = 0.35;
                }
                else
                {
                    svg_checkCircle.Visibility = Visibility.Hidden;
                    this.Opacity = 1;
                }
            }
        }

    }
}
