/*
 * Lets the user manage the sound and image files registered on an adventure. Each MediaFile is
 * wrapped in a MediaItem and kept in one master collection, and the list shows either that
 * collection or a filtered snapshot of it. Files imported through the file dialog or by drag and
 * drop are copied into the media folder and added both to the adventure and to the collection, and
 * then the list and count label are refreshed. Selecting an item fills the description box and
 * either the image preview or the sound file name. Only one MediaPlayer is held at a time, and
 * playing, removing, changing the selection and closing all call StopPlayback first.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using FenteZo.Core.Models;

namespace FenteZo.Designer.Views
{
    /// <summary>
    /// Wrapper that pairs a MediaFile model with extra UI state (Alias, Description)
    /// and computed display properties for WPF bindings.
    /// </summary>
    public class MediaItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Alias and Description write through to this model, so edits land on the adventure's own
        /// MediaFile.
        /// </summary>
        public MediaFile Model { get; }

        // передаём свойства на модель с OnPropertyChanged
        private string _alias = string.Empty;
        /// <summary>
        /// These fields start as copies of the model's values and are what the getters return, so a
        /// change made straight on the model does not show up through this wrapper.
        /// </summary>
        private string _description = string.Empty;

        /// <summary>
        /// These pass-throughs raise no change notification, so a binding sees only the value it
        /// reads.
        /// </summary>
        public string FileName    => Model.FileName;
        public bool   IsSound     => Model.IsSound;
        public bool   IsImage     => Model.IsImage;

        public string Alias
        {
            get => _alias;
            // CallerMemberName supplies "Alias" as the property name, and the event fires even
            // when the value is unchanged.
            set { _alias = value; Model.Alias = value; OnPropertyChanged(); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; Model.Description = value; OnPropertyChanged(); }
        }

        // Visual helpers for the list item template
        public string TypeIcon    => Model.IsSound ? "♪" : "◻";
        /// <summary>
        /// Upper-cases the enum name, so MediaType.Sound shows as "SOUND".
        /// </summary>
        public string TypeLabel   => Model.MediaType.ToString().ToUpper();

        // Theme-aware badge background — resolved at call time so the correct
        // ThemeBrushes dictionary (dark or light) is already active.
        public System.Windows.Media.Brush TypeBadgeBrush =>
            (Application.Current.Resources[Model.IsSound ? "BrushAccent"
                                                          : "BrushAccentSuccess"]
             as System.Windows.Media.Brush) ?? System.Windows.Media.Brushes.Gray;

        /// <summary>
        /// Seeds the backing fields directly instead of using the setters, so building a wrapper
        /// raises no events and does not write back to the model.
        /// </summary>
        public MediaItem(MediaFile model)
        {
            Model        = model;
            _alias       = model.Alias;
            _description = model.Description;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? n = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }

    /// <summary>
    /// Modeless resource manager window.
    /// Lets the user browse, preview, rename and remove sound/image files
    /// stored in the adventure project.
    /// </summary>
    public partial class MediaManagerWindow : Window
    {
        /// <summary>
        /// This is the same Adventure instance the caller holds, and its MediaFiles list is changed
        /// in place.
        /// </summary>
        private readonly Adventure _adventure;
        private readonly string    _mediaFolder;
        /// <summary>
        /// The master list. ApplyFilter binds it directly or builds a filtered copy from it, and
        /// the count label is computed from it.
        /// </summary>
        private readonly ObservableCollection<MediaItem> _allItems = new();

        // Playback state
        private System.Windows.Media.MediaPlayer? _player;

        public MediaManagerWindow(Adventure adventure, string mediaFolder)
        {
            InitializeComponent();
            _adventure   = adventure;
            _mediaFolder = mediaFolder;

            foreach (var mf in adventure.MediaFiles)
                _allItems.Add(new MediaItem(mf));

            // The items must be loaded before filtering and counting, because both read _allItems.
            ApplyFilter();
            UpdateCountLabel();
        }

        // -------------------------------------------------------------------------
        // Filter
        // -------------------------------------------------------------------------

        private void ApplyFilter()
        {
            // MediaList can still be null if a filter control raises its event while
            // InitializeComponent is building the window.
            if (MediaList == null) return;
            // Sounds take precedence over images. A filtered view is a ToList snapshot that will
            // not pick up later additions or removals, so every path that adds or removes items
            // calls ApplyFilter again.
            if (FilterSounds?.IsChecked == true)
                MediaList.ItemsSource = _allItems.Where(i => i.IsSound).ToList();
            else if (FilterImages?.IsChecked == true)
                MediaList.ItemsSource = _allItems.Where(i => i.IsImage).ToList();
            else
                MediaList.ItemsSource = _allItems;
        }

        private void Filter_Changed(object sender, RoutedEventArgs e) => ApplyFilter();

        // -------------------------------------------------------------------------
        // Add files
        // -------------------------------------------------------------------------

        private void AddSound_Click(object sender, RoutedEventArgs e)
        {
            AddFiles("Sound Files|*.wav;*.mp3;*.ogg;*.m4a|All Files|*.*", MediaType.Sound);
        }

        private void AddImage_Click(object sender, RoutedEventArgs e)
        {
            AddFiles("Image Files|*.jpg;*.jpeg;*.png;*.gif;*.bmp;*.webp|All Files|*.*", MediaType.Image);
        }

        /// <summary>
        /// If the dialog is cancelled, the method returns before any import. After all selected
        /// files are imported, the list and label are refreshed once.
        /// </summary>
        private void AddFiles(string filter, MediaType type)
        {
            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter      = filter,
                Multiselect = true
            };
            if (dlg.ShowDialog() != true) return;

            foreach (var src in dlg.FileNames)
                ImportFile(src, type);

            ApplyFilter();
            UpdateCountLabel();
        }

        private void ImportFile(string sourcePath, MediaType type)
        {
            // Only the bare file name is kept. Two sources named "door.wav" in different folders
            // therefore collide, and the second one is skipped.
            var fileName = Path.GetFileName(sourcePath);

            // Skip if already imported
            if (_adventure.MediaFiles.Any(m => m.FileName.Equals(fileName, StringComparison.OrdinalIgnoreCase)))
                return;

            Directory.CreateDirectory(_mediaFolder);
            var dest = Path.Combine(_mediaFolder, fileName);
            // A file already sitting in the media folder is not overwritten, but it is still
            // registered.
            if (!File.Exists(dest))
                File.Copy(sourcePath, dest);

            // DisplayName and Alias both default to the name without its extension, so "door.wav"
            // gives "door".
            var mf = new MediaFile
            {
                FileName    = fileName,
                MediaType   = type,
                DisplayName = Path.GetFileNameWithoutExtension(fileName),
                Alias       = Path.GetFileNameWithoutExtension(fileName)
            };
            _adventure.MediaFiles.Add(mf);
            _allItems.Add(new MediaItem(mf));
        }

        // -------------------------------------------------------------------------
        // Drag & Drop
        // -------------------------------------------------------------------------

        private void Window_DragOver(object sender, DragEventArgs e)
        {
            // Copy is offered only for file drops. Setting Handled keeps this result from being
            // overridden further along the route.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop)
                ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            var files = (string[])e.Data.GetData(DataFormats.FileDrop)!;

            foreach (var f in files)
            {
                // Path.GetExtension keeps the leading dot, and lower-casing makes ".MP3" match
                // like ".mp3". Files with any other extension are skipped without a message.
                var ext = Path.GetExtension(f).ToLowerInvariant();
                if (MediaFile.SoundExtensions.Contains(ext))
                    ImportFile(f, MediaType.Sound);
                else if (MediaFile.ImageExtensions.Contains(ext))
                    ImportFile(f, MediaType.Image);
            }

            ApplyFilter();
            UpdateCountLabel();
        }

        // -------------------------------------------------------------------------
        // Selection & editing
        // -------------------------------------------------------------------------

        private void MediaList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns early while the named controls are still null during window construction.
            if (DescriptionBox == null || SoundFileName == null) return;

            StopPlayback();

            ImagePreview.Source = null;
            SoundFileName.Text  = string.Empty;

            if (MediaList.SelectedItem is not MediaItem item)
            {
                DescriptionBox.Text = string.Empty;
                return;
            }

            // Setting Text raises DescriptionBox_Changed, which writes this same text back to the
            // newly selected item.
            DescriptionBox.Text = item.Description;

            if (item.IsImage)
            {
                LoadImagePreview(item.FileName);
            }
            else
            {
                SoundFileName.Text = item.FileName;
            }
        }

        private void LoadImagePreview(string fileName)
        {
            ImagePreview.Source = null;
            var path = Path.Combine(_mediaFolder, fileName);
            if (!File.Exists(path)) return;

            try
            {
                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource          = new Uri(path);
                // OnLoad reads the whole image during EndInit, so the file is not kept open
                // afterwards.
                bmp.CacheOption        = BitmapCacheOption.OnLoad;
                // Decodes at 220 pixels wide, and the height scales to keep the aspect ratio.
                bmp.DecodePixelWidth   = 220;
                bmp.EndInit();
                ImagePreview.Source = bmp;
            }
            catch { /* ignore corrupt image files */ }
        }

        // -------------------------------------------------------------------------
        // Sound playback
        // -------------------------------------------------------------------------

        private void PlaySound_Click(object sender, RoutedEventArgs e)
        {
            if (MediaList.SelectedItem is not MediaItem item || !item.IsSound) return;

            var path = Path.Combine(_mediaFolder, item.FileName);
            if (!File.Exists(path))
            {
                MessageBox.Show($"File not found:\n{path}", "Cannot Play",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Any previous player is stopped and closed before the new one replaces it.
            StopPlayback();
            _player = new();
            // Open is asynchronous, so Play is called only once the media has opened.
            _player.MediaOpened += (_, _) => _player!.Play();
            _player.Open(new Uri(path, UriKind.Absolute));
        }

        private void StopSound_Click(object sender, RoutedEventArgs e) => StopPlayback();

        private void StopPlayback()
        {
            _player?.Stop();
            _player?.Close();
            // Clearing the field makes later calls a no-op, which is why it can be called
            // repeatedly, for example from both Close_Click and OnClosed.
            _player = null;
        }

        // -------------------------------------------------------------------------
        // Description edits
        // -------------------------------------------------------------------------

        private void DescriptionBox_Changed(object sender, TextChangedEventArgs e)
        {
            // The null-conditional covers events raised before MediaList exists. With no
            // selection, edits to the box go nowhere.
            if (MediaList?.SelectedItem is MediaItem item)
                item.Description = DescriptionBox.Text;
        }

        // -------------------------------------------------------------------------
        // Remove
        // -------------------------------------------------------------------------

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (MediaList.SelectedItem is not MediaItem item) return;

            var result = MessageBox.Show(
                $"Remove '{item.FileName}' from the adventure?\n\n" +
                "The file will be removed from the package on next save.",
                "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes) return;

            StopPlayback();
            // The file is removed from both the adventure and the window's collection, but the
            // copy in the media folder is not deleted here.
            _adventure.MediaFiles.Remove(item.Model);
            _allItems.Remove(item);
            ApplyFilter();
            UpdateCountLabel();
        }

        // -------------------------------------------------------------------------

        private void UpdateCountLabel()
        {
            var sounds = _allItems.Count(i => i.IsSound);
            var images = _allItems.Count(i => i.IsImage);
            // Each noun is pluralised unless its count is exactly 1. For example, 1 sound and 0
            // images gives "1 sound, 0 images".
            CountLabel.Text = $"{sounds} sound{(sounds != 1 ? "s" : "")}, {images} image{(images != 1 ? "s" : "")}";
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            StopPlayback();
            // Close also triggers OnClosed, whose second StopPlayback finds no player.
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            StopPlayback();
            base.OnClosed(e);
        }
    }
}
