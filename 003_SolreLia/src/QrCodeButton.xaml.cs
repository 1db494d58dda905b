/*
 * A user control that shows a titled button with an icon, a hover popup with a QR image, and a URL
 * that is opened when the button is clicked. Hovering the button opens the popup. A shared flag,
 * set while the pointer is over the popup, keeps it open when the pointer moves from the button
 * onto the popup. A second flag makes a left-button release open the URL only if the press also
 * started on the button.
 */
using SolreLia.Scripts.Utils;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SolreLia
{
    public partial class QrCodeButton : UserControl
    {
        /// <summary>
        /// Registered dependency properties, so each value can be bound or styled. Title and Url
        /// default to an empty string, and the two image properties default to null.
        /// </summary>
        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register(nameof(Title), typeof(string), typeof(QrCodeButton), new PropertyMetadata(string.Empty));

        public static readonly DependencyProperty IconSourceProperty =
            DependencyProperty.Register(nameof(IconSource), typeof(ImageSource), typeof(QrCodeButton), new PropertyMetadata(null));

        public static readonly DependencyProperty QrCodePathProperty =
            DependencyProperty.Register(nameof(QrCodePath), typeof(ImageSource), typeof(QrCodeButton), new PropertyMetadata(null));

        public static readonly DependencyProperty UrlProperty =
            DependencyProperty.Register(nameof(Url), typeof(string), typeof(QrCodeButton), new PropertyMetadata(string.Empty));

        public string Title
        {
            get => (string)GetValue(TitleProperty);
            set => SetValue(TitleProperty, value);
        }

        public ImageSource IconSource
        {
            get => (ImageSource)GetValue(IconSourceProperty);
            set => SetValue(IconSourceProperty, value);
        }

        public ImageSource QrCodePath
        {
            get => (ImageSource)GetValue(QrCodePathProperty);
            set => SetValue(QrCodePathProperty, value);
        }

        public string Url
        {
            get => (string)GetValue(UrlProperty);
            set => SetValue(UrlProperty, value);
        }

        /// <summary>
        /// Set and cleared by the popup's own enter and leave handlers, and read when the pointer
        /// leaves the button.
        /// </summary>
        private bool _isPopupHovered = false;

        public QrCodeButton()
        {
            InitializeComponent();

            QrCodePopup.MouseEnter += (s, e) => _isPopupHovered = true;
            // When the pointer leaves the popup, it closes only if the pointer has not gone back
            // over the button. This lets the user move between the two without the popup
            // flickering shut.
            QrCodePopup.MouseLeave += (s, e) =>
            {
                _isPopupHovered = false;
                if (!MainButton.IsMouseOver)
                    QrCodePopup.IsOpen = false;
            };
        }

        private void Button_MouseEnter(object sender, MouseEventArgs e)
        {
            QrCodePopup.IsOpen = true;
        }

        private void Button_MouseLeave(object sender, MouseEventArgs e)
        {
            // Keeps the popup open while the pointer is over it.
            if (_isPopupHovered)
                return;
            QrCodePopup.IsOpen = false;
        }

        /// <summary>
        /// Makes sure a release only counts as a click when the press started on this button; a
        /// press begun elsewhere and released here is ignored.
        /// </summary>
        private bool _mouseDownOnButton = false;

        private void MainButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _mouseDownOnButton = true;
        }

        private void MainButton_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_mouseDownOnButton)
            {
                _mouseDownOnButton = false;
                // A null or whitespace Url does nothing. The flag is still cleared so the next
                // release starts fresh.
                if (!string.IsNullOrWhiteSpace(Url))
                {
                    try
                    {
                        SystemUtils.OpenUrl(Url);
                        e.Handled = true; // 标记事件已处理，阻止事件继续传播
                    }
                    catch { }
                }
            }
        }

        private void MainButton_Click(object sender, RoutedEventArgs e)
        {
            // Covers activations that do not end in a handled left-button release, such as
            // keyboard activation of the button.
            if (string.IsNullOrWhiteSpace(Url)) return;
            SystemUtils.OpenUrl(Url);
        }
    }
}
