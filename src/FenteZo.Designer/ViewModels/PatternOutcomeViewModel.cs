using System;

namespace FenteZo.Designer.ViewModels
{
    /// <summary>
    /// ViewModel of a pattern outcome
    /// </summary>
    public class PatternOutcomeViewModel : ViewModelBase
    {
        /// <summary>
        /// Name of the outcome
        /// </summary>
        public string Name { get; init; } = String.Empty;

        /// <summary>
        /// Response text
        /// </summary>
        public string ResponseText { get; init; } = String.Empty;

        /// <summary>
        /// True when this is the special default response text
        /// </summary>
        public bool IsDefaultResponse { get; init; } = false;

        /// <summary>
        /// Script of the outcome
        /// </summary>
        public string Script
        {
            get => _script;
            set
            {
                // Null is stored as given; HasScript treats null and whitespace-only as no script.
                _script = value;
                OnPropertyChanged(nameof(Script));
                // HasScript is computed from the backing field, so it must be raised here for
                // bindings to refresh.
                OnPropertyChanged(nameof(HasScript));
            }
        }

        /// <summary>
        /// True when a script is set
        /// </summary>
        public bool HasScript => !String.IsNullOrWhiteSpace(_script);

        /// <summary>
        /// Display name of the response text
        /// </summary>
        public string ResponseLabel => IsDefaultResponse ? ResponseText + "  (default)" : ResponseText;

        /// <summary>
        /// Starts empty so HasScript is false until a script is assigned.
        /// </summary>
        private string _script = String.Empty;
    }
}
