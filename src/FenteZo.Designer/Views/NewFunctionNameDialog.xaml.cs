using System.Windows;
using System.Windows.Input;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Simple modal dialog that asks for the name of a new scripting function.
    /// </summary>
    public partial class NewFunctionNameDialog : Window
    {
        public string FunctionName => TxtName.Text;

        /// <summary>True if the user chose "Procedure", false if "Function".</summary>
        public bool IsProcedure => RbProcedure.IsChecked == true;

        public NewFunctionNameDialog()
        {
            InitializeComponent();
            Loaded += (_, _) => TxtName.Focus();
        }

        private void Create_Click(object sender, RoutedEventArgs e)
        {
            // A blank name leaves the dialog open; the name is returned untrimmed.
            if (string.IsNullOrWhiteSpace(TxtName.Text)) return;
            DialogResult = true;
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void TxtName_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the name box acts as Create, since the Create button is not the default
            // button.
            if (e.Key == Key.Enter) Create_Click(sender, e);
        }
    }
}
