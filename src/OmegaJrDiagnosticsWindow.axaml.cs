/*
 * Runs an interactive text-menu firmware diagnostics session in a window. Each keypress goes
 * through the injected send function, and the screen text it returns is stripped of escape codes
 * and appended to a log. That text is also scanned for menu options and known prompts, which
 * become buttons and input panels. Send and ShowScreen form the loop, and both bump menuGeneration
 * so a button from an older screen does nothing when clicked. Commands that look state-changing
 * need a second click within 6 seconds through ConfirmCommand, which shares the armedCommand and
 * armedUntil fields with the click handlers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace FD2TestUtility;

public partial class OmegaJrDiagnosticsWindow : Window
{
    /// <summary>
    /// Takes the keystrokes to send and returns the screen text that ShowScreen then parses. It is
    /// called synchronously from Send.
    /// </summary>
    private readonly Func<string, string> sendInput;
    /// <summary>
    /// Incremented by both Send and ShowScreen. Buttons record the value current when ShowScreen
    /// builds them, so a click arriving after any later send or redraw is ignored.
    /// </summary>
    private int menuGeneration;
    /// <summary>
    /// Key of the command waiting for its second click, paired with the deadline in armedUntil.
    /// Send and any non-modifying menu click clear it.
    /// </summary>
    private string? armedCommand;
    private DateTime armedUntil;
    /// <summary>
    /// Set when A or B is sent from the configuration screen and reset on entering that screen.
    /// BackButton_Click uses it to demand confirmation before leaving.
    /// </summary>
    private bool configurationChanged;
    private bool configurationScreen;
    /// <summary>
    /// Persists across screens: only a range prompt sets it and only a "Select option or press ESC"
    /// screen clears it, so other screens keep the previous state and bounds.
    /// </summary>
    private bool numericEntryActive;
    private double numericMinimum;
    private double numericMaximum;

    /// <summary>
    /// Matches CSI escape sequences: ESC, '[', parameter bytes, intermediate bytes, then one final
    /// byte.
    /// </summary>
    private static readonly Regex AnsiSequence = new(@"\x1B\[[0-?]*[ -/]*[@-~]", RegexOptions.Compiled);
    /// <summary>
    /// Matches whole lines like "  [3] Show Errors" or "&lt;Space&gt; Continue". Group 1 is a
    /// bracketed key, group 2 an angle-bracketed key, and group 3 the trimmed description, so the
    /// first example gives key "3" and "Show Errors".
    /// </summary>
    private static readonly Regex MenuOption = new(
        @"^\s*(?:\[([^\]\r\n]+)\]|<([^>\r\n]+)>)\s*(.+?)\s*$",
        RegexOptions.Multiline | RegexOptions.Compiled);
    /// <summary>
    /// "Program a Number (0 to 99)" yields minimum 0 and maximum 99.
    /// </summary>
    private static readonly Regex NumericRange = new(
        @"Program a Number \((\d+) to (\d+)\)",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Captures digits after '=' at a line end, such as "Timeout = 15" giving 15. ShowScreen uses
    /// the last such line.
    /// </summary>
    private static readonly Regex NumericCurrentValue = new(
        @"=\s*(\d+)\s*$",
        RegexOptions.Compiled | RegexOptions.Multiline);

    /// <summary>
    /// Uses a sender that returns empty text, so every screen shows nothing and no buttons appear.
    /// </summary>
    public OmegaJrDiagnosticsWindow() : this(_ => string.Empty, string.Empty) { }

    public OmegaJrDiagnosticsWindow(Func<string, string> sendInput, string initialScreen)
    {
        this.sendInput = sendInput ?? throw new ArgumentNullException(nameof(sendInput));
        InitializeComponent();

        // Space is sent as the generic any-key response and a carriage return as Enter.
        ContinueButton.Click += (_, _) => Send(" ");
        EnterButton.Click += (_, _) => Send("\r");
        BackButton.Click += BackButton_Click;
        SendAdvancedButton.Click += SendAdvancedButton_Click;
        SubmitSecurityCodeButton.Click += SubmitSecurityCodeButton_Click;
        ApplyNumericButton.Click += ApplyNumericButton_Click;
        NumericNotUsedButton.Click += (_, _) => Send("a");
        // Moving the slider only refreshes the label; nothing is sent until Apply is clicked.
        NumericValueSlider.PropertyChanged += (_, args) =>
        {
            if (args.Property == RangeBase.ValueProperty)
                UpdateNumericSelectedValue();
        };
        EnableAdvancedCheck.IsCheckedChanged += (_, _) => UpdateAdvancedInputState();
        CloseButton.Click += (_, _) => Close();

        // Runs after handler wiring and InitializeComponent because it writes to the named
        // controls.
        ShowScreen(initialScreen);
    }

    /// <summary>
    /// Acts only while the checkbox is ticked. "1F00" is sent as "1F00\r", while "0x1F" or nine
    /// digits are rejected. Afterwards the checkbox is unticked, so each address needs re-enabling.
    /// </summary>
    private void SendAdvancedButton_Click(object? sender, RoutedEventArgs e)
    {
        if (EnableAdvancedCheck.IsChecked != true)
            return;

        var value = (AdvancedInputBox.Text ?? string.Empty).Trim();
        if (!Regex.IsMatch(value, "^[0-9A-Fa-f]{1,8}$"))
        {
            SafetyStatusText.Text = "Memory address blocked: enter 1-8 hexadecimal digits only.";
            return;
        }

        Send(value + "\r");
        AdvancedInputBox.Text = string.Empty;
        EnableAdvancedCheck.IsChecked = false;
    }

    /// <summary>
    /// Ignored unless the current screen posed a range prompt.
    /// </summary>
    private void ApplyNumericButton_Click(object? sender, RoutedEventArgs e)
    {
        if (!numericEntryActive)
            return;

        // Clamping and truncating mean a slider at 12.9 sends "12\r", and 45 with a 0 to 40 range
        // sends "40\r".
        var selected = Math.Clamp(NumericValueSlider.Value, numericMinimum, numericMaximum);
        Send(Math.Truncate(selected).ToString(CultureInfo.InvariantCulture) + "\r");
    }

    private void UpdateNumericSelectedValue() =>
        NumericSelectedValueText.Text = "Selected: " +
            Math.Truncate(NumericValueSlider.Value).ToString(CultureInfo.InvariantCulture);

    private void SubmitSecurityCodeButton_Click(object? sender, RoutedEventArgs e)
    {
        var value = (SecurityCodeBox.Text ?? string.Empty).Trim();
        // Accepts 1 to 6 ASCII or Unicode decimal digits after trimming; the box is cleared before
        // sending.
        if (!Regex.IsMatch(value, "^\\d{1,6}$"))
        {
            SafetyStatusText.Text = "Security response blocked: enter numeric digits only.";
            return;
        }

        SecurityCodeBox.Text = string.Empty;
        Send(value + "\r");
    }

    private void MenuButton_Click(object? sender, RoutedEventArgs e)
    {
        // A button whose generation no longer matches belongs to a screen that has been replaced,
        // so its click is dropped.
        if (sender is not Button { Tag: MenuCommand command } ||
            command.Generation != menuGeneration)
        {
            return;
        }

        var requiresConfirmation = IsModifyingCommand(command.Key, command.Description);
        // A harmless click disarms any pending confirmation, so a modifying command must again be
        // clicked twice in a row.
        if (!requiresConfirmation)
            armedCommand = null;

        if (requiresConfirmation &&
            !ConfirmCommand(command.Key, $"Confirm [{command.Key}] {command.Description}"))
        {
            return;
        }

        // Reached only once any needed confirmation has passed, so an unconfirmed first click
        // never marks the configuration as changed.
        if (configurationScreen &&
            (command.Key.Equals("A", StringComparison.OrdinalIgnoreCase) ||
             command.Key.Equals("B", StringComparison.OrdinalIgnoreCase)))
        {
            configurationChanged = true;
        }

        Send(command.Key);
    }

    /// <summary>
    /// Bumps the generation, clears the buttons and disables the controls before the blocking call,
    /// so no click can act on the old screen. ShowScreen re-enables everything after the reply.
    /// </summary>
    private void Send(string input)
    {
        menuGeneration++;
        MenuButtons.Children.Clear();
        NumericInputPanel.IsVisible = false;
        MenuTitle.Text = "Waiting for the firmware response...";
        SetCommandControlsEnabled(false);
        armedCommand = null;
        ShowScreen(sendInput(input));
    }

    private void ShowScreen(string rawScreen)
    {
        menuGeneration++;
        var screen = rawScreen ?? string.Empty;

        // The firmware clears the whole UART screen when a submenu opens. Preserve
        // GUI history, but parse and display only the current firmware screen.
        var latestClear = screen.LastIndexOf("\x1B[2J", StringComparison.Ordinal);
        if (latestClear >= 0)
            screen = screen[(latestClear + 4)..];

        var cleanScreen = AnsiSequence.Replace(screen, string.Empty)
            .Replace("\0", string.Empty);

        // Empty replies add nothing to the log. Otherwise a newline separates screens, and moving
        // the caret to the end keeps the newest text in view.
        if (cleanScreen.Length > 0)
        {
            if (!string.IsNullOrEmpty(OutputBox.Text))
                OutputBox.Text += Environment.NewLine;

            OutputBox.Text += cleanScreen;
            OutputBox.CaretIndex = OutputBox.Text?.Length ?? 0;
        }

        var matches = MenuOption.Matches(cleanScreen);

        MenuButtons.Children.Clear();
        NumericInputPanel.IsVisible = false;

        var previousConfigurationScreen = configurationScreen;
        configurationScreen = cleanScreen.Contains(
            "Configure Dispenser Types", StringComparison.OrdinalIgnoreCase);
        // Only the transition onto the configuration screen resets the change flag; redraws of the
        // same screen keep it.
        if (configurationScreen && !previousConfigurationScreen)
            configurationChanged = false;

        var rangeMatch = NumericRange.Match(cleanScreen);
        // NumberStyles.None accepts digits only, and both bounds must parse for the numeric panel
        // to switch on.
        if (rangeMatch.Success &&
            double.TryParse(rangeMatch.Groups[1].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsedMinimum) &&
            double.TryParse(rangeMatch.Groups[2].Value, NumberStyles.None,
                CultureInfo.InvariantCulture, out var parsedMaximum))
        {
            numericEntryActive = true;
            numericMinimum = parsedMinimum;
            numericMaximum = parsedMaximum;
        }
        else if (cleanScreen.Contains("Select option or press ESC",
            StringComparison.OrdinalIgnoreCase))
        {
            numericEntryActive = false;
        }

        // Keys are deduplicated case-insensitively on the value sent. Options printed by the
        // firmware are added first, so later synthetic buttons with the same key are skipped.
        var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in matches)
        {
            // Firmware prints Space as <Space>; send the actual keypress.
            var key = (match.Groups[1].Success ? match.Groups[1].Value : match.Groups[2].Value).Trim();
            var description = match.Groups[3].Value.Trim();
            AddMenuButton(key, description, added);
        }

        // The following blocks add buttons for prompts whose keys are not printed in bracket form.
        if (cleanScreen.Contains("Select Channel (1 or 2)",
            StringComparison.OrdinalIgnoreCase))
        {
            AddMenuButton("1", "Monitor POS Channel 1", added);
            AddMenuButton("2", "Monitor POS Channel 2", added);
        }

        // Any one of these text combinations turns on the +/- buttons.
        var supportsPumpNavigation =
            (cleanScreen.Contains("Pump Number", StringComparison.OrdinalIgnoreCase) &&
             cleanScreen.Contains("Preset Dollar", StringComparison.OrdinalIgnoreCase) &&
             cleanScreen.Contains("Send PPGs", StringComparison.OrdinalIgnoreCase)) ||
            (cleanScreen.Contains("Next Pump", StringComparison.OrdinalIgnoreCase) &&
             cleanScreen.Contains("Prev Pump", StringComparison.OrdinalIgnoreCase)) ||
            (cleanScreen.Contains("Next Position", StringComparison.OrdinalIgnoreCase) &&
             cleanScreen.Contains("Prev Position", StringComparison.OrdinalIgnoreCase)) ||
            cleanScreen.Contains("Select (+/- or ESC)", StringComparison.OrdinalIgnoreCase);

        if (supportsPumpNavigation)
        {
            AddMenuButton("-", "Previous Fueling Position", added);
            AddMenuButton("+", "Next Fueling Position", added);
        }

        if (numericEntryActive)
        {
            NumericValueSlider.Minimum = numericMinimum;
            NumericValueSlider.Maximum = numericMaximum;
            NumericRangeText.Text =
                $"Allowed range: {numericMinimum.ToString(CultureInfo.InvariantCulture)}–{numericMaximum.ToString(CultureInfo.InvariantCulture)}";

            // A value already on screen positions the slider. Otherwise the slider keeps its old
            // value if that lies within the new range, and falls to the minimum if it does not.
            var currentMatches = NumericCurrentValue.Matches(cleanScreen);
            if (currentMatches.Count > 0 &&
                double.TryParse(currentMatches[^1].Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var currentValue))
            {
                NumericValueSlider.Value = Math.Clamp(currentValue, numericMinimum, numericMaximum);
            }
            else if (NumericValueSlider.Value < numericMinimum ||
                     NumericValueSlider.Value > numericMaximum)
            {
                NumericValueSlider.Value = numericMinimum;
            }

            UpdateNumericSelectedValue();
            NumericInputPanel.IsVisible = true;
        }

        if (cleanScreen.Contains("Press A to toggle AUTH relay",
                StringComparison.OrdinalIgnoreCase) &&
            cleanScreen.Contains("Press V to toggle VALVE relay",
                StringComparison.OrdinalIgnoreCase))
        {
            AddMenuButton("A", "Toggle AUTH relay", added);
            AddMenuButton("V", "Toggle VALVE relay", added);
        }

        if (cleanScreen.Contains("Select (C to clear or ESC",
            StringComparison.OrdinalIgnoreCase))
        {
            AddMenuButton("C", "Clear error queue", added);
        }

        if (cleanScreen.Contains("NPUMP->", StringComparison.OrdinalIgnoreCase))
            AddMenuButton("?", "Show Help", added);

        // Buttons take priority in the title, then numeric entry, then the no-command message.
        if (MenuButtons.Children.Count > 0)
            MenuTitle.Text = $"Available options ({MenuButtons.Children.Count})";
        else if (numericEntryActive)
            MenuTitle.Text = "Enter numeric configuration value";
        else
            MenuTitle.Text = "No menu command is available for this prompt.";

        ContinueButton.IsVisible =
            cleanScreen.Contains("Press any key", StringComparison.OrdinalIgnoreCase) ||
            cleanScreen.Contains("press a key", StringComparison.OrdinalIgnoreCase);

        var memoryInputRequested =
            cleanScreen.Contains("Enter Memory Address", StringComparison.OrdinalIgnoreCase);
        var securityInputRequested =
            cleanScreen.Contains("Enter Security Code", StringComparison.OrdinalIgnoreCase);

        // A generic "Enter" prompt shows the Enter button only when no dedicated numeric, memory
        // or security panel handles it.
        EnterButton.IsVisible = !numericEntryActive && !memoryInputRequested &&
                                !securityInputRequested &&
            cleanScreen.Contains("Enter ", StringComparison.OrdinalIgnoreCase);

        SecurityCodeExpander.IsVisible = securityInputRequested;
        // Hidden input panels lose their text, and the memory panel also loses its enable tick, so
        // nothing typed for one screen carries into another.
        if (!securityInputRequested)
            SecurityCodeBox.Text = string.Empty;

        MemoryInputExpander.IsVisible = memoryInputRequested;
        if (!memoryInputRequested)
        {
            EnableAdvancedCheck.IsChecked = false;
            AdvancedInputBox.Text = string.Empty;
        }

        // Restores the controls that Send disabled; the advanced input box stays governed by the
        // checkbox.
        SetCommandControlsEnabled(true);
        SafetyStatusText.Text = "Only commands from this current firmware screen are enabled.";
    }

    private void AddMenuButton(string key, string description, HashSet<string> added)
    {
        // ESC is left to the Back button, and empty keys cannot be sent.
        if (key.Length == 0 ||
            key.Equals("ESC", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A key printed as "Space" sends an actual space, while the label still shows "[Space]".
        var sendKey = key.Equals("Space", StringComparison.OrdinalIgnoreCase)
            ? " "
            : key;

        if (!added.Add(sendKey))
            return;

        var button = new Button
        {
            Content = $"[{key}] {description}",
            Tag = new MenuCommand(sendKey, description, menuGeneration)
        };
        button.Classes.Add("secondary");
        button.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
        button.Click += MenuButton_Click;
        MenuButtons.Children.Add(button);
    }

    private void BackButton_Click(object? sender, RoutedEventArgs e)
    {
        // Leaving the configuration screen after an A or B change needs a second Back click within
        // 6 seconds; otherwise ESC is sent at once.
        if (configurationScreen && configurationChanged &&
            !ConfirmCommand("__SAVE_CONFIG__",
                "Confirm saving dispenser configuration and resetting OmegaJr"))
        {
            return;
        }

        Send("\x1b");
    }

    /// <summary>
    /// The first call arms the command and returns false. A second call with the same command
    /// before the deadline disarms it and returns true. Arming at t=0 sets the deadline to t=6, so
    /// a click at t=4 proceeds and a click at t=7 re-arms. Calling with a different command
    /// replaces the armed one.
    /// </summary>
    private bool ConfirmCommand(string command, string message)
    {
        var now = DateTime.UtcNow;
        if (armedCommand == command && now <= armedUntil)
        {
            armedCommand = null;
            return true;
        }

        armedCommand = command;
        armedUntil = now.AddSeconds(6);
        SafetyStatusText.Text =
            $"{message}. Click the same button again within 6 seconds to proceed.";
        return false;
    }

    private bool IsModifyingCommand(string key, string description)
    {
        // On the configuration screen, A and B count as modifying whatever their description says.
        if (configurationScreen &&
            (key.Equals("A", StringComparison.OrdinalIgnoreCase) ||
             key.Equals("B", StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // Matching is a plain substring test on the lowercased description, so "Reset Counters"
        // and "Run Display Test" both need confirmation. A keyword inside a longer word also
        // matches.
        var text = description.ToLowerInvariant();
        foreach (var keyword in new[]
        {
            "clear", "configure", "disable", "enable", "erase", "exception",
            "delete", "reset", "save", "set ", "test", "throw", "toggle",
            "update", "write"
        })
        {
            if (text.Contains(keyword, StringComparison.Ordinal))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Covers the fixed controls only. Menu buttons are removed rather than disabled, and the
    /// advanced inputs follow the checkbox.
    /// </summary>
    private void SetCommandControlsEnabled(bool enabled)
    {
        ContinueButton.IsEnabled = enabled;
        EnterButton.IsEnabled = enabled;
        BackButton.IsEnabled = enabled;
        CloseButton.IsEnabled = enabled;
        SubmitSecurityCodeButton.IsEnabled = enabled;
        SecurityCodeBox.IsEnabled = enabled;
        NumericValueSlider.IsEnabled = enabled;
        ApplyNumericButton.IsEnabled = enabled;
        NumericNotUsedButton.IsEnabled = enabled;
    }

    private void UpdateAdvancedInputState()
    {
        var enabled = EnableAdvancedCheck.IsChecked == true;
        AdvancedInputBox.IsEnabled = enabled;
        SendAdvancedButton.IsEnabled = enabled;
    }

    /// <summary>
    /// Immutable tag on each menu button holding the key to send, the description used for
    /// confirmation checks, and the generation it was created in.
    /// </summary>
    private sealed class MenuCommand
    {
        public MenuCommand(string key, string description, int generation)
        {
            Key = key;
            Description = description;
            Generation = generation;
        }

        public string Key { get; }
        public string Description { get; }
        public int Generation { get; }
    }
}
