/*
 * Wraps a Topic for two-way editing. The constructor copies the model's values straight into the
 * backing fields without raising events. Each setter raises PropertyChanged for its own property
 * and for any display property derived from it. ToModel builds a new Topic from the current
 * values.
 */
using System.Linq;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using FenteZo.Core.Models;

namespace FenteZo.Designer.ViewModels
{
    public class TopicViewModel : ViewModelBase
    {
        private string _keyword = string.Empty;
        public string Keyword
        {
            get => _keyword;
            set { _keyword = value; OnPropertyChanged(nameof(Keyword)); }
        }

        private string _aliases = string.Empty;
        public string Aliases
        {
            get => _aliases;
            set { _aliases = value; OnPropertyChanged(nameof(Aliases)); OnPropertyChanged(nameof(AliasDisplay)); }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get => _isVisible;
            set { _isVisible = value; OnPropertyChanged(nameof(IsVisible)); OnPropertyChanged(nameof(VisibleDisplay)); }
        }

        private bool _isDiscussed;
        public bool IsDiscussed
        {
            get => _isDiscussed;
            set { _isDiscussed = value; OnPropertyChanged(nameof(IsDiscussed)); }
        }

        private string _response = string.Empty;
        public string Response
        {
            get => _response;
            set { _response = value; OnPropertyChanged(nameof(Response)); OnPropertyChanged(nameof(ResponsePreview)); }
        }

        private string _script = string.Empty;
        public string Script
        {
            get => _script;
            set { _script = value; OnPropertyChanged(nameof(Script)); }
        }

        /// <summary>
        /// Cuts the text at 35 characters and adds an ellipsis, e.g. a 40-character alias string
        /// shows its first 35 characters and "…". This is why the Aliases setter also raises
        /// AliasDisplay.
        /// </summary>
        public string AliasDisplay => Aliases.Length <= 35 ? Aliases : Aliases.Substring(0, 35) + "…";
        public string ResponsePreview => Response.Length <= 45 ? Response : Response.Substring(0, 45) + "…";
        public string VisibleDisplay => IsVisible ? "visible" : "hidden";

        public TopicViewModel() {}

        public TopicViewModel(Topic model)
        {
            _keyword = model.Keyword;
            // Aliases are edited as one comma-separated string. ToModel reverses this join by
            // splitting on commas, trimming entries and dropping empty ones, e.g. "cave, , grotto"
            // becomes ["cave", "grotto"].
            _aliases = string.Join(", ", model.Aliases);
            _isVisible = model.IsVisible;
            _isDiscussed = model.IsDiscussed;
            _response = model.Response;
            _script = model.Script;
        }

        /// <summary>
        /// Keyword and Response are trimmed, but Script is stored exactly as typed.
        /// </summary>
        public Topic ToModel() => new Topic
        {
            Keyword = Keyword.Trim(),
            Aliases = Aliases.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).ToList(),
            IsVisible = IsVisible,
            IsDiscussed = IsDiscussed,
            Response = Response.Trim(),
            Script = Script
        };
    }
}
