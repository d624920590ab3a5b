/*
 * Edits a furniture item's name, aliases and description in a modal dialog. The fields are copied
 * from the view model on open and written back trimmed only when OK passes the required-field
 * check; if that check fails, the dialog stays open. Cancel leaves the view model unchanged.
 */
using System.Windows;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views
{
    public partial class FurnitureEditorDialog : Window
    {
        private readonly FurnitureItemViewModel _vm;

        public FurnitureEditorDialog(FurnitureItemViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            NameBox.Text = vm.Name;
            AliasBox.Text = vm.Aliases;
            DescriptionBox.Text = vm.Description;
            Controls.FieldNeedBehavior.Apply(NameBox, "Furniture", "Name");
            Controls.FieldNeedBehavior.Apply(DescriptionBox, "Furniture", "Description");
            Controls.FieldNeedBehavior.AddLegend(this);
            OkButton.Click += OkButton_Click;
            CancelButton.Click += CancelButton_Click;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (!Controls.FieldNeedBehavior.CheckRequired(this, this))
            {
                return;
            }
            _vm.Name = NameBox.Text.Trim();
            _vm.Aliases = AliasBox.Text.Trim();
            _vm.Description = DescriptionBox.Text.Trim();
            // Setting DialogResult closes the dialog, and ShowDialog returns true.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
