/*
 * Builds a modal prompt entirely in code for choosing an event trigger name. The constructor
 * styles each control from application theme brushes and fills an editable combo box with the
 * names suggested for the given owner type. It also wires Add and Cancel buttons that set
 * DialogResult. The caller reads TriggerName after ShowDialog returns true, and it then holds the
 * trimmed combo text. Owner types with no entry in the suggestion table still get the dialog, with
 * an empty combo box for free typing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using WpfControls = System.Windows.Controls;

namespace FenteZo.Designer.Views;

/// <summary>
/// A small modal dialog that lets the user type or pick a trigger function name when adding an event to a WorldObject.
/// </summary>
public class TriggerNameDialog : Window
{
    /// <summary>Text input box.</summary>
    private readonly WpfControls.TextBox _input;

    /// <summary>Owner type the dialog was created for.</summary>
    private readonly string _ownerType;

    /// <summary>Returns the ThemeBrush.</summary>
    private static Brush ThemeBrush(string key)
        => Application.Current.Resources[key] as Brush ?? Brushes.Gray;

    /// <summary>Gets or sets the TriggerName.</summary>
    public string TriggerName { get; private set; } = string.Empty;

    /// <summary>
    /// Creates a new trigger name dialog.
    /// </summary>
    /// <param name="ownerType">Owner type (Global, Location, Item, NPC); determines suggested names.</param>
    public TriggerNameDialog(string ownerType)
    {
        // ownerType must be non-null, because the dictionary lookup below throws
        // ArgumentNullException for a null key; keys also match case-sensitively, so "item" finds
        // no suggestions.
        _ownerType = ownerType;

        Title = "Add Event";
        Width = 340;
        Height = 200;
        // CenterOwner only centres over another window when the caller sets Owner before showing
        // the dialog.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = ThemeBrush("BrushWindowBackground");

        var panel = new WpfControls.StackPanel
        {
            Margin = new Thickness(16)
        };

        panel.Children.Add(new WpfControls.TextBlock
        {
            Text = "Select or type an event name:",
            Foreground = ThemeBrush("BrushTextPrimary"),
            Margin = new Thickness(0, 0, 0, 8)
        });

        _input = new WpfControls.TextBox
        {
            Background = ThemeBrush("BrushEditorBackground"),
            Foreground = ThemeBrush("BrushTextPrimary"),
            BorderBrush = ThemeBrush("BrushControlBorder"),
            Padding = new Thickness(6, 4, 6, 4),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var combo = new WpfControls.ComboBox
        {
            Background = ThemeBrush("BrushEditorBackground"),
            Foreground = ThemeBrush("BrushTextPrimary"),
            BorderBrush = ThemeBrush("BrushControlBorder"),
            IsEditable = true,
            Margin = new Thickness(0, 0, 0, 12)
        };

        // Populate suggestions
        if (KnownEvents.TryGetValue(ownerType, out var names))
        {
            foreach (var name in names)
            {
                combo.Items.Add(name);
            }
        }

        // names is null when the owner type has no table entry, which leaves the text empty.
        // Otherwise the first suggestion is pre-filled, for example OnEnter for Location, so Add
        // works without typing.
        combo.Text = names?.FirstOrDefault() ?? string.Empty;

        var buttonPanel = new WpfControls.StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };

        var btnAdd = new WpfControls.Button
        {
            Content = "Add",
            Width = 70,
            Height = 28,
            Margin = new Thickness(0, 0, 8, 0),
            Background = ThemeBrush("BrushButtonPrimary"),
            Foreground = ThemeBrush("BrushButtonPrimaryText"),
            FontWeight = FontWeights.Bold
        };
        btnAdd.Click += (_, _) =>
        {
            // TriggerName is assigned before the check, so after a blank entry it reads empty and
            // the dialog stays open. Because the combo is editable, its Text is whatever was
            // typed, not only a picked item.
            TriggerName = (combo.Text ?? string.Empty).Trim();
            if (!string.IsNullOrEmpty(TriggerName))
            {
                // Setting DialogResult closes the window and returns from ShowDialog; this only
                // works when the window was opened with ShowDialog.
                DialogResult = true;
            }
        };

        var btnCancel = new WpfControls.Button
        {
            Content = "Cancel",
            Width = 70,
            Height = 28,
            Background = ThemeBrush("BrushButtonSecondary"),
            Foreground = ThemeBrush("BrushTextPrimary")
        };
        btnCancel.Click += (_, _) => DialogResult = false;

        buttonPanel.Children.Add(btnAdd);
        buttonPanel.Children.Add(btnCancel);

        panel.Children.Add(combo);
        panel.Children.Add(buttonPanel);

        Content = panel;
    }

    /// <summary>
    /// Being static, the table is initialised before any constructor runs, even though it is
    /// declared after the constructor. Several names, such as OnExamine and OnTurn, appear under
    /// more than one owner type.
    /// </summary>
    private static readonly Dictionary<string, string[]> KnownEvents = new()
    {
        ["Location"] = new[]
        {
            "OnEnter", "OnExit", "OnTurn", "OnExamine", "OnListen", "OnHint", "OnClimb"
        },
        ["Item"] = new[]
        {
            "OnPickUp", "OnDrop", "OnExamine", "OnUse", "OnUseOn", "OnBreak",
            "OnRead", "OnEat", "OnDrink", "OnOpen", "OnClose", "OnPush", "OnPull",
            "OnWear", "OnRemove", "OnClimb", "OnPutOn", "OnPutIn", "OnTurn", "OnAbsent"
        },
        ["NPC"] = new[]
        {
            "OnTalk", "OnExamine", "OnTurn", "OnPlayerEnter", "OnPlayerExit",
            "OnGive", "OnAttack", "OnLeave", "OnEnter", "OnAbsent"
        },
        ["Global"] = Services.GlobalScriptTemplates.KnownTriggers
    };
}
