using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using FenteZo.Core.Services;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// The live state of the world while you play, shown as a tree that can be filtered.
    /// Names come first, the values they resolve to follow as sub-items.
    /// </summary>
    public partial class GameStateWindow : Window
    {
        // Longest a single value gets to be inline in the row - the rest is in the tooltip.
        private const int MaxValueLength = 200;

        private PlayPanelViewModel _vm;
        /// <summary>
        /// Holds the paths of open nodes, such as "/Section/Sub", built from labels. These survive
        /// every rebuild of the tree, and siblings with the same label share one path.
        /// </summary>
        private readonly HashSet<string> _expanded = new HashSet<string>();
        private StateNode _root;
        /// <summary>
        /// Defaults are applied once only, so later refreshes don't reopen sections the user has
        /// collapsed.
        /// </summary>
        private bool _defaultsApplied;

        public GameStateWindow(PlayPanelViewModel vm)
        {
            InitializeComponent();
            _vm = vm;
            _vm.StateChanged += OnStateChanged;
            FilterBox.TextChanged += (_, _) => ShowTree();
            Refresh();
        }

        /// <summary>
        /// Stays open while you play a different adventure, so it follows that one instead of showing the old one's state.
        /// </summary>
        public void SetViewModel(PlayPanelViewModel vm)
        {
            if (ReferenceEquals(vm, _vm))
            {
                return;
            }
            // Unhooking the old view model stops it from refreshing this window with its own
            // state.
            _vm.StateChanged -= OnStateChanged;
            _vm = vm;
            _vm.StateChanged += OnStateChanged;
            Refresh();
        }

        protected override void OnClosed(EventArgs e)
        {
            // Unhooking lets the view model stop referencing, and refreshing, a closed window.
            _vm.StateChanged -= OnStateChanged;
            base.OnClosed(e);
        }

        private void OnStateChanged()
        {
            // Queued on the window's dispatcher, so Refresh runs on the UI thread whichever thread
            // raises the event.
            Dispatcher.InvokeAsync(Refresh);
        }

        private void Refresh()
        {
            _root = StateInspector.Build(_vm.State);
            if (!_defaultsApplied)
            {
                _defaultsApplied = true;
                ApplyDefaults(_root.Children, string.Empty);
            }
            ShowTree();
        }

        /// <summary>
        /// The sections marked to be open at start are open when the window first appears, nested ones too.
        /// </summary>
        private void ApplyDefaults(IEnumerable<StateNode> nodes, string parentPath)
        {
            foreach (var node in nodes.Where(n => n.ExpandedByDefault))
            {
                string path = parentPath + "/" + node.Label;
                _expanded.Add(path);
                ApplyDefaults(node.Children, path);
            }
        }

        // ---------------------------------------------------------------- tree

        private void ShowTree()
        {
            if (_root == null)
            {
                return;
            }

            // A live snapshot rebuilds the row objects, so without this every changed value would pull the scroller back to the top.
            var scroller = FindScrollViewer(StateTree);
            double offset = scroller?.VerticalOffset ?? 0;

            // A filter of only spaces counts as no filter.
            string filter = FilterBox.Text.Trim();
            if (filter.Length == 0)
            {
                filter = null;
            }

            StateTree.Items.Clear();
            foreach (var node in _root.Children.Where(n => filter == null || Matches(n, filter)))
            {
                StateTree.Items.Add(CreateItem(node, "/" + node.Label, filter));
            }

            if (scroller != null)
            {
                // The new items aren't laid out yet, so the scroll position is restored at Loaded
                // priority, after layout.
                Dispatcher.InvokeAsync(() => scroller.ScrollToVerticalOffset(offset), System.Windows.Threading.DispatcherPriority.Loaded);
            }
        }

        private TreeViewItem CreateItem(StateNode node, string path, string filter)
        {
            var item = new TreeViewItem { Header = CreateHeader(node) };

            // Only the matching children are shown; a node whose children don't match keeps all of them.
            string childFilter = filter != null && node.Children.Any(c => Matches(c, filter)) ? filter : null;
            var children = childFilter == null ? node.Children : node.Children.Where(c => Matches(c, childFilter)).ToList();

            if (children.Count > 0)
            {
                // While filtering, matching children are always opened so that the matches can be
                // seen.
                if (childFilter != null || _expanded.Contains(path))
                {
                    AddChildren(item, children, path, childFilter);
                    item.IsExpanded = true;
                }
                else
                {
                    // A dummy child allows lazy loading on expanding
                    item.Items.Add(new TreeViewItem());
                }

                item.Expanded += (_, e) =>
                {
                    // Expanded and Collapsed bubble up from nested items, so only this item's own
                    // events are handled here.
                    if (!ReferenceEquals(e.OriginalSource, item))
                    {
                        return;
                    }
                    // Remembered so that the next rebuild keeps this node open.
                    _expanded.Add(path);
                    // The placeholder is the only item whose header is null, because real items
                    // always get a TextBlock header.
                    if (item.Items.Count == 1 && item.Items[0] is TreeViewItem placeholder && placeholder.Header == null)
                    {
                        item.Items.Clear();
                        AddChildren(item, children, path, childFilter);
                    }
                };
                item.Collapsed += (_, e) =>
                {
                    if (ReferenceEquals(e.OriginalSource, item))
                    {
                        _expanded.Remove(path);
                    }
                };
            }

            return item;
        }

        private void AddChildren(TreeViewItem item, IEnumerable<StateNode> children, string path, string filter)
        {
            foreach (var child in children)
            {
                item.Items.Add(CreateItem(child, path + "/" + child.Label, filter));
            }
        }

        /// <summary>
        /// A node matches when any descendant matches, which keeps the ancestors of a match
        /// visible.
        /// </summary>
        private static bool Matches(StateNode node, string filter)
            => node.Label.Contains(filter, StringComparison.OrdinalIgnoreCase)
               || (node.Value?.Contains(filter, StringComparison.OrdinalIgnoreCase) ?? false)
               || node.Children.Any(c => Matches(c, filter));

        /// <summary>
        /// Name bright, value dim - colours from the app's own palette.
        /// </summary>
        private static TextBlock CreateHeader(StateNode node)
        {
            var text = new TextBlock();
            var label = new Run(node.Label);
            label.SetResourceReference(TextElement.ForegroundProperty, "BrushTextPrimary");
            text.Inlines.Add(label);

            if (node.Value != null)
            {
                string value = node.Value.ReplaceLineEndings(" ");
                string shown = value.Length > MaxValueLength ? value.Substring(0, MaxValueLength) + "…" : value;
                var valueRun = new Run("   " + shown);
                valueRun.SetResourceReference(TextElement.ForegroundProperty, "BrushTextMuted");
                text.Inlines.Add(valueRun);

                // A tooltip is added when the value was cut or had line breaks flattened. For
                // example, 250 characters show as 200 plus "…", which is 201.
                if (shown.Length != node.Value.Length || value != node.Value)
                {
                    text.ToolTip = node.Value;
                }
            }
            return text;
        }

        private static ScrollViewer FindScrollViewer(DependencyObject parent)
        {
            // Searches depth first and returns the first ScrollViewer in the TreeView's template.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is ScrollViewer scroller)
                {
                    return scroller;
                }
                var nested = FindScrollViewer(child);
                if (nested != null)
                {
                    return nested;
                }
            }
            return null;
        }
    }
}
