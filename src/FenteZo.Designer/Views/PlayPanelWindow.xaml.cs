using System;
using System.ComponentModel;
using System.Windows;
using FenteZo.Designer.Models;
using FenteZo.Designer.ViewModels;

namespace FenteZo.Designer.Views;

/// <summary>
/// The floating output window. Lifecycle:
///
///  - Shown at the previously saved bounds if any (FloatWindowLeft != NaN),
///    else centred on its owner.
///  - When the user closes it: hidden (not destroyed) so the output and
///    view model survive across dock/undock cycles.
///  - On Discard: geometry saved, then the window is really closed.
/// </summary>
public partial class PlayPanelWindow
{
    private readonly AppSettings _settings;
    private bool _suppressClose;

    public PlayPanelWindow(MainViewModel vm, AppSettings settings)
    {
        InitializeComponent();
        DataContext = vm;
        _settings   = settings;

        // A NaN Left means no saved bounds. Only Left is checked, so the other three are taken as
        // saved along with it.
        if (!double.IsNaN(settings.FloatWindowLeft))
        {
            // Restore previously saved position/size.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left   = settings.FloatWindowLeft;
            Top    = settings.FloatWindowTop;
            Width  = settings.FloatWindowWidth;
            Height = settings.FloatWindowHeight;
        }
        else
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
    }

    // ── External control (called by MainViewModel) ────────────────────────

    /// <summary>Hides the window without triggering its own OnClosing logic.</summary>
    public void HideSilently()
    {
        _suppressClose = true;
        Hide();
        _suppressClose = false;
    }

    /// <summary>Truly closes the window.</summary>
    public void Discard()
    {
        // The flag is never reset, since the window is closed for good after this.
        _suppressClose = true;
        SaveGeometry();
        Close();
    }

    // ── Window event overrides ────────────────────────────────────────────

    protected override void OnClosing(CancelEventArgs e)
    {
        // This is set only by HideSilently and Discard, so those paths bypass the
        // hide-instead-of-close handling below.
        if (_suppressClose)
        {
            base.OnClosing(e);
            return;
        }

        // User clicked the [X] — hide rather than destroy so the output survives.
        e.Cancel = true;
        SaveGeometry();
        Hide();

        // Keep the VM in sync: the play panel is no longer visible.
        if (DataContext is MainViewModel vm)
            vm.PlayPanelVisible = false;
    }

    protected override void OnLocationChanged(EventArgs e)
    {
        base.OnLocationChanged(e);
        // Runs on every move and resize, so the saved bounds follow the window continuously.
        SaveGeometry();
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        SaveGeometry();
    }

    private void SaveGeometry()
    {
        // Maximised or minimised bounds are skipped, so the restored bounds are always normal
        // ones.
        if (WindowState != WindowState.Normal) return;
        // This updates only the in-memory settings; nothing here calls Save.
        _settings.FloatWindowLeft   = Left;
        _settings.FloatWindowTop    = Top;
        _settings.FloatWindowWidth  = Width;
        _settings.FloatWindowHeight = Height;
    }
}
