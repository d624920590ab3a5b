/*
 * One row of an import selection: its kind, name, description and status for display, whether it
 * is selected (true by default), whether it already exists, and the function or script it holds.
 */
using System.Windows;
using System.Windows.Controls;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using FenteZo.Designer.Services;

namespace FenteZo.Designer.Views
{
    public class ImportItem
    {
        public string ItemType { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Status { get; set; } = "";
        public bool IsChecked { get; set; } = true;
        public bool AlreadyExists { get; set; }
        public GnfFunction Function { get; set; }
        public GnfScript Script { get; set; }
    }
}
