/*
 * Shows a running adventure transcript and takes the player's typed or spoken commands. When the
 * DataContext becomes a PlayPanelViewModel, the panel subscribes to its OutputLines and replays
 * the lines already there. AddLine and ClearOutput queue their work on the dispatcher at the same
 * Background priority, so each clear and append reaches the FlowDocument in the order it was
 * requested. ParseMarkup turns each line's simple tags into WPF inlines. Settings come from the
 * host window's MainViewModel. They are only found once the panel is in a window, so font size and
 * speech setup also run on Loaded.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using FenteZo.Core.Services;
using FenteZo.Designer.Models;
using FenteZo.Designer.Services;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views;

public partial class PlayPanel : UserControl
{
    public PlayPanel()
    {
        InitializeComponent();
        // A DataContext change both rebuilds the transcript and recreates speech input in the new
        // view model's language.
        DataContextChanged += OnDataContextChanged;

        // Re-sync the document page width whenever the output box width changes (window resize).
        OutputBox.SizeChanged += (s, e) =>
        {
            // Widths of zero come up while the box is collapsed or not yet laid out, and are
            // skipped.
            if (e.WidthChanged && OutputBox.ActualWidth > 0)
                SyncPageWidth();
        };

        // Apply the saved font size once the loaded panel can find its shell settings.
        Loaded += (_, _) =>
        {
            // GetSettings returns null until the panel has a host window, which is why this runs
            // on Loaded and not in the constructor.
            var settings = GetSettings();
            if (settings != null)
                ApplyFontSize(settings.PlayFontSize);
            InitialiseSpeechInput();
        };

        Unloaded += (_, _) =>
        {
            // Loaded calls InitialiseSpeechInput again, which builds a fresh service if the panel
            // is shown again.
            _speech?.Dispose();
        };
    }

    // ── Output-box width sync ─────────────────────────────────────────────

    // Keeps the FlowDocument's page width equal to the RichTextBox's visible content
    // area, so text always fills the box width exactly (no horizontal scrollbar).
    private void SyncPageWidth()
    {
        double hPad = OutputBox.Padding.Left + OutputBox.Padding.Right;
        // Width is the box width minus left and right padding, never below 100. For example, 600
        // wide with 8+8 padding gives 584, and 90 wide gives 100.
        OutputBox.Document.PageWidth = Math.Max(100, OutputBox.ActualWidth - hPad);
    }

    // ── Settings lookup ───────────────────────────────────────────────────

    private AppSettings? GetSettings()
    {
        // Works for both the embedded panel and the floating window host.
        return (Window.GetWindow(this)?.DataContext as MainViewModel)?.Settings;
    }

    // ── Speech input ──────────────────────────────────────────────────────

    private SpeechInputService? _speech;
    /// <summary>
    /// Mirrors the last state the service reported and decides whether a mic click stops or starts
    /// listening.
    /// </summary>
    private bool _micListening;

    /// <summary>
    /// For example "stop, cancel ,, " yields "stop" and "cancel"; empty and whitespace-only entries
    /// are dropped.
    /// </summary>
    private static IEnumerable<string> SplitPhrases(string csv) =>
        csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    private void InitialiseSpeechInput()
    {
        // This runs on both Loaded and DataContext changes. Unhooking the old handlers and the mic
        // Click before disposing stops subscriptions piling up when they are added again below.
        if (_speech != null)
        {
            _speech.ResultReceived -= OnSpeechResult;
            _speech.StateChanged -= OnSpeechStateChanged;
            _speech.ControlCommandReceived -= OnSpeechControlCommand;
            MicButton.Click -= MicButton_Click;
            _speech.Dispose();
            _speech = null;
        }
        // The mic stays hidden unless settings exist, speech is enabled and the service reports
        // support.
        MicButton.Visibility = Visibility.Collapsed;

        var settings = GetSettings();
        if (settings == null || !settings.SpeechInputEnabled) return;

        _speech = new SpeechInputService(
            settings.SpeechAutoSubmitThreshold,
            settings.SpeechPersistentListening,
            SplitPhrases(settings.SpeechStopPhrases),
            SplitPhrases(settings.SpeechAcceptPhrases),
            SplitPhrases(settings.SpeechRejectPhrases));
        var vm = DataContext as PlayPanelViewModel;
        // Recognition uses the view model's AdventureLanguage, with en-GB when there is no view
        // model or the language is null or empty.
        _speech.Initialise(!string.IsNullOrEmpty(vm?.AdventureLanguage) ? vm!.AdventureLanguage : "en-GB");

        // An unsupported service is dropped, so the null-conditional calls in MicButton_Click then
        // do nothing.
        if (!_speech.IsSupported)
        {
            _speech.Dispose();
            _speech = null;
            return;
        }

        MicButton.Visibility = Visibility.Visible;
        _speech.ResultReceived += OnSpeechResult;
        _speech.StateChanged += OnSpeechStateChanged;
        _speech.ControlCommandReceived += OnSpeechControlCommand;
        MicButton.Click += MicButton_Click;
    }

    private void OnSpeechResult(string text, bool autoSubmit)
    {
        // Invoke runs the update on the UI thread and waits for it before returning to the
        // service.
        Dispatcher.Invoke(() =>
        {
            // Recognised text replaces the input rather than adding to it, leaving the caret at
            // the end for editing.
            InputBox.Text = text;
            InputBox.CaretIndex = text.Length;
            InputBox.Focus();
            // When the service flags the result for auto-submit, the command is sent at once
            // without waiting for Enter.
            if (autoSubmit && DataContext is PlayPanelViewModel vm)
                vm.SendCommand.Execute(null);
        });
    }

    private void OnSpeechControlCommand(SpeechControlCommand cmd)
    {
        Dispatcher.Invoke(() =>
        {
            // Accept sends only if SendCommand can run, Reject clears the input box, and any other
            // command is ignored.
            if (cmd == SpeechControlCommand.Accept && DataContext is PlayPanelViewModel vm && vm.SendCommand.CanExecute(null))
                vm.SendCommand.Execute(null);
            else if (cmd == SpeechControlCommand.Reject)
            {
                InputBox.Text = string.Empty;
                InputBox.Focus();
            }
        });
    }

    private void OnSpeechStateChanged(SpeechInputState state)
    {
        Dispatcher.Invoke(() =>
        {
            // Every state other than Listening, Error included, counts as not listening, so the
            // next click starts again.
            _micListening = state == SpeechInputState.Listening;
            MicButton.ToolTip = _micListening ? "Listening… click to cancel" : "Speak your command";
            MicIndicator.Visibility = _micListening ? Visibility.Visible : Visibility.Collapsed;
            if (state == SpeechInputState.Error)
                AppendErrorLine("[Voice input error — please try again]");
        });
    }

    private void MicButton_Click(object sender, RoutedEventArgs e)
    {
        if (_micListening)
            _speech?.StopListening();
        else
            _speech?.StartListening();
    }

    // Appends a coloured error/status line to the output box.
    private void AppendErrorLine(string text)
    {
        // The system highlight colour marks these lines apart from adventure output.
        var para = new Paragraph { Foreground = SystemColors.HighlightBrush };
        para.Inlines.Add(new Run(text));
        OutputBox.Document.Blocks.Add(para);
        OutputBox.ScrollToEnd();
    }

    // ── Font size ─────────────────────────────────────────────────────────

    private void ApplyFontSize(double size)
    {
        OutputBox.FontSize = size;
        InputBox.FontSize  = size;
        // Larger or smaller text doesn't change the box width, but the page width is re-applied
        // here as well.
        SyncPageWidth();
    }

    private void FontInc_Click(object sender, RoutedEventArgs e)
    {
        // Size stays between 8 and 24 in steps of 1 and is saved at once. For example, at 24 a
        // click does nothing.
        if (OutputBox.FontSize >= 24) return;
        ApplyFontSize(OutputBox.FontSize + 1);
        var settings = GetSettings();
        if (settings != null) { settings.PlayFontSize = OutputBox.FontSize; settings.Save(); }
    }

    private void FontDec_Click(object sender, RoutedEventArgs e)
    {
        if (OutputBox.FontSize <= 8) return;
        ApplyFontSize(OutputBox.FontSize - 1);
        var settings = GetSettings();
        if (settings != null) { settings.PlayFontSize = OutputBox.FontSize; settings.Save(); }
    }

    // ── Output accumulation ───────────────────────────────────────────────

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaching the old collection stops its later lines from landing in this panel.
        if (e.OldValue is PlayPanelViewModel oldVm)
            oldVm.OutputLines.CollectionChanged -= OnOutputChanged;

        // Clear the document synchronously when the DataContext is no longer a play view model.
        if (e.NewValue is not PlayPanelViewModel)
            OutputBox.Document.Blocks.Clear();

        if (e.NewValue is PlayPanelViewModel newVm)
        {
            // The clear is queued at Background before the replayed lines, which share that
            // priority, so it runs first and removes nothing new.
            ClearOutput();
            newVm.OutputLines.CollectionChanged += OnOutputChanged;
            foreach (var line in newVm.OutputLines)
                AddLine(line);
            InitialiseSpeechInput();
        }
    }

    private void OnOutputChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // A Reset clears the document. Other actions only append their NewItems, so Remove and
        // Move leave existing paragraphs in place.
        if (e.Action == NotifyCollectionChangedAction.Reset)
        {
            ClearOutput();
            return;
        }

        // A null item becomes an empty line with the larger blank-line margin.
        if (e.NewItems is not null)
            foreach (var item in e.NewItems)
                AddLine(item?.ToString() ?? string.Empty);
    }

    private void AddLine(string text)
    {
        // Queued rather than run inline, so lines added from any thread land in order after any
        // pending clear.
        Dispatcher.InvokeAsync(() =>
        {
            var para = new Paragraph
            {
                Margin = string.IsNullOrEmpty(text)
                    ? new Thickness(0, 4, 0, 4)   // blank line: generous spacing
                    : new Thickness(0, 0, 0, 2),  // normal line: subtle gap
            };

            foreach (var inline in ParseMarkup(text))
                para.Inlines.Add(inline);

            OutputBox.Document.Blocks.Add(para);
            OutputBox.ScrollToEnd();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void ClearOutput()
    {
        Dispatcher.InvokeAsync(() =>
        {
            OutputBox.Document.Blocks.Clear();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    // ── Adventure markup parser (<B>, <I>, <COL:x>, <FONT:y>) ───────────────

    private static readonly Regex _markupTagRx = new(
        @"<((?<k>B|I)|(?<k>COL|FONT):[^>]+)>(.*?)<\/\k<k>>",
        RegexOptions.Singleline | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Parses Adventure-style supplementary markup into WPF inlines:
    //   <B>text</B>                    bold
    //   <I>text</I>                    italic
    //   <COL:red>text</COL>            coloured text
    //   <FONT:larger>text</FONT>       larger text
    private static List<Inline> ParseMarkup(string text)
    {
        var result = new List<Inline>();
        ParseMarkupInto(result, text);
        return result;
    }

    /// <summary>
    /// Recursive: the text before the first match becomes plain runs, the tag's inner text is
    /// parsed into its own list, and the text after the closing tag is parsed again. For example "a
    /// &lt;B&gt;b&lt;/B&gt; c" gives Run "a ", Bold(Run "b"), Run " c".
    /// </summary>
    private static void ParseMarkupInto(List<Inline> target, string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        // The closing tag must repeat the opening keyword through the k backreference, as in
        // <COL:red>x</COL>. Matching ignores case, and Singleline lets the inner text span
        // newlines.
        var m = _markupTagRx.Match(text);
        if (!m.Success)
        {
            // Text with no complete tag pair, an unclosed tag included, is kept as literal
            // characters.
            AddPlainText(target, text);
            return;
        }

        // Plain text before the tag.
        if (m.Index > 0)
            AddPlainText(target, text.Substring(0, m.Index));

        // Group 1 holds the whole opening tag body such as "COL:red", and group 2 holds the lazily
        // matched inner text.
        string tag = m.Groups[1].Value;
        string inner = m.Groups[2].Value;
        var innerInlines = new List<Inline>();
        // Parsing the inner text first allows tags of different kinds to nest, for example
        // <B><I>x</I></B> gives Bold(Italic(x)).
        ParseMarkupInto(innerInlines, inner);

        if (tag.Equals("B", StringComparison.OrdinalIgnoreCase))
        {
            var bold = new Bold();
            bold.Inlines.AddRange(innerInlines);
            target.Add(bold);
        }
        else if (tag.Equals("I", StringComparison.OrdinalIgnoreCase))
        {
            var italic = new Italic();
            italic.Inlines.AddRange(innerInlines);
            target.Add(italic);
        }
        else if (tag.StartsWith("COL:", StringComparison.OrdinalIgnoreCase))
        {
            // "COL:red" becomes "red". The lookup trims the name and ignores case, and unknown
            // names fall back to white.
            string colour = tag.Substring(4);
            var span = new Span { Foreground = MarkupColourToBrush(colour) };
            span.Inlines.AddRange(innerInlines);
            target.Add(span);
        }
        else if (tag.StartsWith("FONT:", StringComparison.OrdinalIgnoreCase))
        {
            // "FONT:larger" becomes "larger", which maps to 18 points. Unknown names give 12.
            string size = tag.Substring(5);
            var span = new Span { FontSize = MarkupFontSize(size) };
            span.Inlines.AddRange(innerInlines);
            target.Add(span);
        }
        else
        {
            // Unknown tag already consumed — add inner text without the tag wrapper.
            target.AddRange(innerInlines);
        }

        // Continue parsing after the closing tag.
        int nextIndex = m.Index + m.Length;
        // Nothing follows when the closing tag ends the text.
        if (nextIndex < text.Length)
            ParseMarkupInto(target, text.Substring(nextIndex));
    }

    // Adds plain text to target, converting \n to LineBreak inlines.
    private static void AddPlainText(List<Inline> target, string text)
    {
        if (string.IsNullOrEmpty(text)) return;

        // For example "a\nb\n" gives Run a, LineBreak, Run b, LineBreak. Empty parts add no Run,
        // but each split still adds its LineBreak.
        var parts = text.Split('\n');
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0) target.Add(new LineBreak());
            if (parts[i].Length > 0) target.Add(new Run(parts[i]));
        }
    }

    // Converts an Adventure colour name to a WPF Brush (dark-theme friendly).
    private static System.Windows.Media.Brush MarkupColourToBrush(string colour) =>
        colour.Trim().ToLowerInvariant() switch
        {
            "red"    => Brushes.Tomato,
            "green"  => Brushes.LightGreen,
            "blue"   => Brushes.CornflowerBlue,
            "yellow" => Brushes.Yellow,
            "orange" => Brushes.Orange,
            "white"  => Brushes.White,
            "grey" or "gray" => Brushes.Gray,
            "gold"   => Brushes.Gold,
            _        => Brushes.White,
        };

    // Converts an Adventure font size name to a point size for Span.FontSize.
    private static double MarkupFontSize(string size) =>
        size.Trim().ToLowerInvariant() switch
        {
            "smaller" => 9,
            "small"   => 10.5,
            "large"   => 15,
            "larger"  => 18,
            _         => 12, // normal or unknown
        };

    private void ImagePanel_Click(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is not PlayPanelViewModel vm) return;
        // With no current image the click does nothing. Otherwise each click opens a new
        // full-screen window.
        if (string.IsNullOrEmpty(vm.CurrentImagePath)) return;
        new ImageFullScreenWindow(vm.CurrentImagePath).Show();
    }

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Up and Down recall history only when a play view model is present, and otherwise keep
        // their default behaviour.
        if (e.Key == Key.Up || e.Key == Key.Down)
        {
            if (DataContext is PlayPanelViewModel history)
            {
                if (e.Key == Key.Up) history.HistoryUp();
                else history.HistoryDown();

                // Move caret to end after history recall.
                if (sender is TextBox tb)
                    tb.CaretIndex = tb.Text.Length;

                // Handling the key stops the TextBox from also moving the caret.
                e.Handled = true;
            }
        }
        else if (e.Key == Key.Enter)
        {
            // Only intercept Enter when the send command can run.
            if (DataContext is PlayPanelViewModel vm && vm.SendCommand.CanExecute(null))
            {
                // Enter is consumed only when a send can run. Otherwise it reaches the TextBox as
                // usual.
                vm.SendCommand.Execute(null);
                e.Handled = true;
            }
        }
    }
}
