/*
 * Tests the OmegaJr DiagPort path over the pseudo-terminal that StandIn creates with serial set.
 * Connect negotiates PCC mode, shown as Tx and Rx. Some payloads are then blocked. The diagnostics
 * dialog takes over the link while it is open and hands it back to PCC when it closes.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FD2TestUtility.Tests;

public class OmegaJrTests
{
    /// <summary>
    /// SerialPort.GetPortNames() lists no pseudo-terminal, so the test picks the stand-in's link
    /// in the device list the way Refresh would show it.
    /// </summary>
    private static MainWindow ConnectedOmegaJr(StandIn device)
    {
        var window = Ui.Open();
        window.Find<RadioButton>("RbOmegaJr").IsChecked = true;
        var devices = window.Find<ComboBox>("OmegaJrDeviceCombo");
        devices.Items.Add(device.SerialLink);
        devices.SelectedItem = device.SerialLink;
        window.Click("ConnectButton");
        return window;
    }

    [AvaloniaFact]
    public void ConnectNegotiatesPccModeThenF1IsAnswered()
    {
        using var device = new StandIn(serial: true);
        var window = Ui.Open();
        window.Find<RadioButton>("RbOmegaJr").IsChecked = true;
        // With no device selected, the pump buttons are already disabled, and Connect reports the
        // missing selection.
        window.Find<ComboBox>("OmegaJrDeviceCombo").SelectedIndex = -1;
        Assert.False(window.Find<Button>("BtnF1").IsEnabled);
        window.Click("ConnectButton");
        Assert.Contains("No OmegaJr DiagPort device is selected", window.Rx());

        // A new main window is opened for the connected part; the first one stays open.
        window = ConnectedOmegaJr(device);
        // The connect handshake is shown as the last sent line and the device's answer.
        Assert.Equal(("OJR:FD2TU:DIAG:1", "OJR:PCC"), (window.Tx(), window.Rx()));
        window.Click("BtnF1");
        Assert.Equal(("F1", "00000000"), (window.Tx(), window.Rx()));
    }

    [AvaloniaFact]
    public void PayloadsOmegaJrDoesNotTakeAreBlocked()
    {
        using var device = new StandIn(serial: true);
        var window = ConnectedOmegaJr(device);
        Assert.False(window.Find<Button>("BtnDeauthorize").IsEnabled);

        // The custom dialog bypasses button enabling, so this checks the blocking at send time: Tx
        // records N01 while the response reports it blocked.
        window.Click("BtnCustom");
        var custom = window.Dialog<CustomCommandWindow>();
        custom.Find<TextBox>("CommandBox").Text = "N01";
        custom.Click("SendButton");
        Assert.Equal("Blocked: N01", custom.Find<TextBox>("ResponseBox").Text);
        Assert.Equal("N01", window.Tx());
        Assert.StartsWith("Blocked:", window.Rx());

        custom.Find<TextBox>("CommandBox").Text = "K";
        custom.Click("SendButton");
        // In OmegaJr mode the reply is shown without the ACK marker that Ethernet replies carry.
        Assert.Equal("<STX>FD2 02.01.07;PCC 1.04;DIAGPORT 030.001.033<ETX>", custom.Find<TextBox>("ResponseBox").Text);
        custom.CloseDialog();
    }

    [AvaloniaFact]
    public void DiagnosticsWalksTheMenuAndClosingReturnsToPcc()
    {
        using var device = new StandIn(serial: true);
        var window = ConnectedOmegaJr(device);

        window.Click("BtnOmegaJrDiagnostics");
        // While the diagnostics dialog is open, the main window's pump buttons are disabled.
        Assert.False(window.Find<Button>("BtnF1").IsEnabled);
        var diagnostics = window.Dialog<OmegaJrDiagnosticsWindow>();
        // Finds a menu button by its "[key]" prefix. Single fails if no button or more than one
        // button matches.
        Button Option(string key) => diagnostics.Find<WrapPanel>("MenuButtons").Children.OfType<Button>()
            .Single(b => b.Content!.ToString()!.StartsWith($"[{key}]"));

        Ui.Press(Option("2"));
        diagnostics.Find<Slider>("NumericValueSlider").Value = 5;
        diagnostics.Click("ApplyNumericButton");
        Ui.Press(Option("1"));
        // After 5 is applied under option 2, the listing from option 1 includes pump 05 and stops
        // before pump 06.
        Assert.Contains("Pump 05: IDLE", diagnostics.Find<TextBox>("OutputBox").Text);
        Assert.DoesNotContain("Pump 06", diagnostics.Find<TextBox>("OutputBox").Text);
        diagnostics.Click("ContinueButton");

        Ui.Press(Option("3"));
        diagnostics.Find<CheckBox>("EnableAdvancedCheck").IsChecked = true;
        // Advanced input stays off until the checkbox is set. "1f" comes back as the eight-digit
        // address 0000001F.
        diagnostics.Find<TextBox>("AdvancedInputBox").Text = "1f";
        diagnostics.Click("SendAdvancedButton");
        Assert.Contains("Memory 0000001F:", diagnostics.Find<TextBox>("OutputBox").Text);
        diagnostics.Click("BackButton");

        Ui.Press(Option("4"));
        diagnostics.Find<TextBox>("SecurityCodeBox").Text = "1234";
        diagnostics.Click("SubmitSecurityCodeButton");
        Assert.Contains("Service access granted", diagnostics.Find<TextBox>("OutputBox").Text);

        diagnostics.CloseDialog();
        // Closing the dialog renegotiates PCC mode. The next F1 reply then has five characters
        // instead of eight.
        Assert.Equal("OJR:PCC", window.Rx());
        window.Click("BtnF1");
        Assert.Equal("00000", window.Rx());
    }
}
