/*
 * Shows one image from an absolute file path and closes itself after five seconds or through its
 * close handler. If loading fails, the window still appears with no image.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FenteZo.Designer.Views
{
    public partial class ImageFullScreenWindow : Window
    {
        private readonly DispatcherTimer _timer;

        public ImageFullScreenWindow(string imagePath)
        {
            InitializeComponent();

            try
            {
                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.UriSource = new Uri(imagePath, UriKind.Absolute);
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                FullImage.Source = bitmapImage;
            }
            catch
            {
                /* Ignored */
            }

            _timer = new DispatcherTimer();
            _timer.Interval = TimeSpan.FromSeconds(5);
            _timer.Tick += (_, _) => Close();
            _timer.Start();
            // Stopping on Closed also stops the timer when the window is closed by any other
            // route.
            Closed += (_, _) => _timer.Stop();
        }

        private void Window_Close(object sender, RoutedEventArgs e)
        {
            _timer.Stop();
            Close();
        }
    }
}
