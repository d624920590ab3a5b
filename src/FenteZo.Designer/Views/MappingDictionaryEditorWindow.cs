using System.ComponentModel;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// A row in the mapping-code browser: its group, English meaning, category,
    /// dictionary key and a one-line display.
    /// </summary>
    internal class MappingRow : INotifyPropertyChanged
    {
        /// <summary>
        /// The init-only values are fixed when the row is built. Only Display changes later and
        /// raises notifications.
        /// </summary>
        public string Group { get; init; } = "";

        public string English { get; init; } = "";
        public string Category { get; init; } = "";
        public string DictKey { get; init; } = "";

        private string _display = "";
        public string Display
        {
            get => _display;
            set
            {
                // Skipping equal values avoids raising PropertyChanged, and so avoids refreshing
                // bound views, when nothing changed.
                if (_display == value) return;
                _display = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// One row of the dictionary format-code overview: the code, its description and
    /// a one-line display.
    /// </summary>
    internal class FormatCodeRow : INotifyPropertyChanged
    {
        /// <summary>
        /// Code and Description are set once. Display is the only value that notifies bindings.
        /// </summary>
        public string Code { get; init; } = "";
        public string Description { get; init; } = "";

        private string _display = "";
        public string Display
        {
            get => _display;
            set
            {
                // The equality guard stops a redundant PropertyChanged when the same text is
                // assigned again.
                if (_display == value) return;
                _display = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
