/*
 * A dialog for sending one command through a caller-supplied send callback and showing the reply
 * after passing it through a render callback. Templates from PccCommandCatalog fill the combo box
 * only when the protocol name is "PCC" (any case); for any other name the template controls are
 * disabled. Choosing a template or pressing Apply copies its command and notes into the text
 * boxes.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FD2TestUtility.Models;

namespace FD2TestUtility;

public partial class CustomCommandWindow : Window
{
    /// <summary>
    /// Receives the trimmed command, the raw checkbox state and the update-main-window checkbox
    /// state, and returns the response text.
    /// </summary>
    private readonly Func<string, bool, bool, string> sendCommandCallback;
    private readonly string currentProtocolName;
    private readonly Func<string, string> renderResponseCallback;

    public CustomCommandWindow()
        : this(
            (_, _, _) => string.Empty,
            string.Empty,
            static s => s)
    {
    }

    public CustomCommandWindow(
        Func<string, bool, bool, string> sendCommandCallback,
        string currentProtocolName,
        Func<string, string>? renderResponseCallback)
    {
        this.sendCommandCallback = sendCommandCallback ?? throw new ArgumentNullException(nameof(sendCommandCallback));
        this.currentProtocolName = currentProtocolName;
        // A null render callback falls back to identity, while a null send callback throws.
        this.renderResponseCallback = renderResponseCallback ?? (static s => s);
        InitializeComponent();

        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // Runs before SelectionChanged is subscribed, so setting SelectedIndex to 0 fills no
        // command box text at startup.
        LoadTemplates();

        SendButton.Click += SendButton_Click;
        CloseButton.Click += CloseButton_Click;
        ApplyTemplateButton.Click += ApplyTemplateButton_Click;
        TemplateCombo.SelectionChanged += TemplateCombo_SelectionChanged;

        if (!string.IsNullOrEmpty(this.currentProtocolName))
        {
            ProtocolText.Text = $"({this.currentProtocolName})";
        }
    }

    private void LoadTemplates()
    {
        // A null or empty protocol name also takes this disabled path.
        if (!string.Equals(currentProtocolName, "PCC", StringComparison.OrdinalIgnoreCase))
        {
            TemplateCombo.IsEnabled = false;
            ApplyTemplateButton.IsEnabled = false;
            TemplateNotesText.Text = "Templates are currently available for the FD2 PCC POS protocol.";
            return;
        }

        foreach (var template in PccCommandCatalog.GetTemplates())
        {
            TemplateCombo.Items.Add(template);
        }

        if (TemplateCombo.Items.Count > 0)
        {
            TemplateCombo.SelectedIndex = 0;
        }
    }

    private void TemplateCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (TemplateCombo.SelectedItem is not PccCommandTemplate template)
        {
            return;
        }

        CommandBox.Text = template.Command;
        TemplateNotesText.Text = $"{template.Command} - {template.Notes}";
    }

    private void ApplyTemplateButton_Click(object? sender, RoutedEventArgs e)
    {
        ApplySelectedTemplate();
    }

    /// <summary>
    /// Repeats the selection handler's work, so Apply restores the template text after the user has
    /// edited the box.
    /// </summary>
    private void ApplySelectedTemplate()
    {
        if (TemplateCombo.SelectedItem is not PccCommandTemplate template)
        {
            return;
        }

        CommandBox.Text = template.Command;
        TemplateNotesText.Text = $"{template.Command} - {template.Notes}";
    }

    private void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        var command = CommandBox.Text ?? string.Empty;
        var showRaw = RawCheck.IsChecked == true;
        var updateMainWindow = UpdateMainCheck.IsChecked == true;

        // Empty or whitespace-only input never reaches the send callback.
        if (string.IsNullOrWhiteSpace(command))
        {
            ResponseBox.Text = "[nothing to send]";
            return;
        }

        var response = sendCommandCallback(command.Trim(), showRaw, updateMainWindow);
        ResponseBox.Text = renderResponseCallback(response);
    }

    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Close();
    }
}
