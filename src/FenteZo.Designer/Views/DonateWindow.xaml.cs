/*
 * Builds a fixed-size donation dialog entirely in code, with no XAML: a heading, a short message,
 * a button that opens a PayPal donation page in the default browser, and a Close button. All the
 * controls are stacked in one panel that becomes the window's content, and their spacing comes
 * from each control's top margin.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace FenteZo.Designer.Views
{
    /// <summary>Simple donation prompt — opens the project's donation page in the browser.</summary>
    public class DonateWindow : Window
    {
        public DonateWindow()
        {
            Title = "Support FenteZo";
            Width = 420; Height = 260;
            // CenterOwner only centres the window when the caller sets Owner before showing it.
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ResizeMode = ResizeMode.NoResize;
            Background = new SolidColorBrush(Color.FromRgb(30, 30, 46));

            // Children are laid out top to bottom in the order they are added, so the order of the
            // Add calls sets the visual order.
            var panel = new StackPanel { Margin = new Thickness(32) };
            panel.Children.Add(new TextBlock
            {
                Text = "❤  Support FenteZo",
                FontSize = 22, FontWeight = FontWeights.Bold,
                Foreground = Brushes.LightCoral,
                HorizontalAlignment = HorizontalAlignment.Center
            });
            panel.Children.Add(new TextBlock
            {
                Text = "FenteZo is free to use.\nIf you enjoy it, please consider a small donation\nto support continued development.",
                FontSize = 12, Foreground = Brushes.LightGray,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 16, 0, 0)
            });

            var donateBtn = new Button
            {
                Content = "Donate via PayPal",
                Width = 160, Height = 36,
                Margin = new Thickness(0, 20, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(0, 112, 186)),
                Foreground = Brushes.White,
                FontWeight = FontWeights.Bold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            donateBtn.Click += (_, _) =>
            {
                // UseShellExecute must be true so the operating system opens the link in the
                // default browser; without it, current .NET tries to run the address as an
                // executable and throws.
                Process.Start(new ProcessStartInfo("https://paypal.me/exampledonations") { UseShellExecute = true });
            };
            panel.Children.Add(donateBtn);

            var closeBtn = new Button
            {
                Content = "Close",
                Width = 80, Height = 30,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromRgb(69, 71, 90)),
                Foreground = Brushes.LightGray
            };
            // Just closes the window; no result is set for the caller.
            closeBtn.Click += (_, _) => Close();
            panel.Children.Add(closeBtn);

            // The panel is the window's only content, so everything shown comes from the children
            // added above.
            Content = panel;
        }
    }
}
