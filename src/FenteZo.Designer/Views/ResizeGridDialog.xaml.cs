/*
 * Edits a map's grid size by acting directly on the MapViewModel. The constructor records the
 * original columns, rows and location positions before anything changes. Auto-fit can compact the
 * map while the dialog is open, and Cancel puts back the recorded size and positions. OK checks
 * the typed sizes against a minimum computed from current positions and a cap of 50. Only when
 * both sizes pass does it resize the grid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Grid resize dialog. Auto-fit changes the map while open; Cancel restores the
    /// original grid size and all location positions.
    /// </summary>
    public partial class ResizeGridDialog : Window
    {
        private readonly MapViewModel _map;
        private readonly int _originalCols;
        private readonly int _originalRows;
        private readonly List<(int locationId, double x, double y)> _snapshot;

        public ResizeGridDialog(MapViewModel map)
        {
            InitializeComponent();
            _map = map;
            _originalCols = map.Columns;
            _originalRows = map.Rows;
            // The snapshot must be taken before Auto-fit can move locations, or Cancel would
            // restore the moved positions.
            _snapshot = map.SnapshotPositions();

            RefreshLabels();
            TxtColumns.Text = map.Columns.ToString();
            TxtRows.Text    = map.Rows.ToString();
            TxtColumns.Focus();
            TxtColumns.SelectAll();
        }

        /// <summary>
        /// Recompute the minimum grid size from the current location positions and
        /// update every readout that shows it.
        /// </summary>
        private void RefreshLabels()
        {
            // The minimum is recomputed on every call because Auto-fit moves locations and changes
            // it.
            var (minCols, minRows) = _map.ComputeMinGridSize();

            LblCurrentSize.Text = $"{_map.Columns} × {_map.Rows}  (columns × rows)";
            LblMinSize.Text     = $"{minCols} × {minRows}  (based on location positions)";
            LblMinCols.Text     = $"min {minCols}";
            LblMinRows.Text     = $"min {minRows}";
        }

        private void AutoFit_Click(object sender, RoutedEventArgs e)
        {
            // This changes the map at once. The boxes are reloaded from the map's new size so that
            // OK does not apply stale numbers.
            _map.CompactAndAutoFit();
            TxtColumns.Text = _map.Columns.ToString();
            TxtRows.Text    = _map.Rows.ToString();
            RefreshLabels();
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // The minimum is recomputed here rather than cached. If it is 6, then an entry of 5,
            // 51 or non-numeric text warns, reselects the box and keeps the dialog open.
            var (minCols, minRows) = _map.ComputeMinGridSize();

            if (!int.TryParse(TxtColumns.Text, out int cols) || cols < minCols || cols > 50)
            {
                MessageBox.Show($"Columns must be between {minCols} and 50.", "Invalid",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtColumns.Focus();
                TxtColumns.SelectAll();
                return;
            }

            if (!int.TryParse(TxtRows.Text, out int rows) || rows < minRows || rows > 50)
            {
                MessageBox.Show($"Rows must be between {minRows} and 50.", "Invalid",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtRows.Focus();
                TxtRows.SelectAll();
                return;
            }

            _map.ResizeGrid(cols, rows);
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The restore runs on every Cancel, whether or not Auto-fit changed anything.
            _map.RestoreGrid(_originalCols, _originalRows, _snapshot);
            DialogResult = false;
        }
    }
}
