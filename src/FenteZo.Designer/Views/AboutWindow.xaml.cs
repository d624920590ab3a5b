/*
 * Shows the About dialog, filling its version label from the executing assembly's informational
 * version attribute, and closes when the button is clicked.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
namespace FenteZo.Designer.Views
{
    public partial class AboutWindow : Window
    {
        public AboutWindow()
        {
            InitializeComponent();
            var versionAttr = Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false)
                .OfType<AssemblyInformationalVersionAttribute>()
                .FirstOrDefault();
            // Keeps only the text before any '+' suffix, so "2.3.1+abc" shows as "2.3.1"; with no
            // attribute the label falls back to "1.0.0".
            var version = versionAttr?.InformationalVersion.Split('+')[0] ?? "1.0.0";
            TxtVersion.Text = $"Version {version}";
        }
        private void Close_Click(object s, RoutedEventArgs e) => Close();
    }
}
