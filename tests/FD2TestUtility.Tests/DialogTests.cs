/*
 * Tests for the dialogs that the main window opens as owned windows: custom price, custom command
 * and price sign. Each dialog is found through Ui.Dialog, and its sends are checked in the main
 * window's Tx and Rx.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using FD2TestUtility.Models;
using Xunit;

namespace FD2TestUtility.Tests;

public class DialogTests
{
    [AvaloniaFact]
    public void CustomPriceBecomesTheSentPairAndCancelSendsNothing()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);

        window.Click("BtnCustomPrice");
        var dialog = window.Dialog<CustomPriceWindow>();
        // The dialog opens with the main window's current price, 1.239 at 3 decimals.
        Assert.Equal(("1.239", "3"), (dialog.Find<TextBox>("CreditBox").Text, dialog.Find<TextBox>("DecimalsBox").Text));
        dialog.Find<TextBox>("CreditBox").Text = "-2";
        // A negative credit price is refused, and the dialog stays open.
        dialog.Click("SendButton");
        Assert.True(dialog.IsVisible);
        dialog.Find<TextBox>("CreditBox").Text = "2.5";
        dialog.Find<TextBox>("CashBox").Text = "2.45";
        // At 2 decimals, 2.5 becomes 000250 and 2.45 becomes 000245, giving J011W000250000245 for
        // dispenser 01, hose 1.
        dialog.Find<TextBox>("DecimalsBox").Text = "2";
        dialog.Click("SendButton");
        Assert.Equal("J011W000250000245", window.Tx());

        window.Click("BtnReadGradeUnitPrice");
        Assert.Equal("000250000245", window.Rx());
        // The custom pair replaces the main window's price, so a later Send price repeats it.
        window.Click("BtnSendPrice");
        Assert.Equal("J011W000250000245", window.Tx());

        window.Click("BtnCustomPrice");
        window.Dialog<CustomPriceWindow>().Click("CancelButton");
        // Cancel sends nothing, so Tx still holds the earlier payload, and the dialog is no longer
        // owned.
        Assert.Equal("J011W000250000245", window.Tx());
        Assert.Empty(window.OwnedWindows);
    }

    [AvaloniaFact]
    public void CustomCommandSendsTemplatesThroughTheMainWindow()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);

        window.Click("BtnCustom");
        var custom = window.Dialog<CustomCommandWindow>();
        var combo = custom.Find<ComboBox>("TemplateCombo");
        Assert.Equal(PccCommandCatalog.GetTemplates().Count, combo.ItemCount);
        combo.SelectedItem = PccCommandCatalog.GetTemplates().Single(t => t.Command == "K");
        custom.Click("SendButton");

        string shown = custom.Find<TextBox>("ResponseBox").Text!;
        // Over Ethernet the dialog shows the reply with its ACK, STX and ETX markers spelled out,
        // and the main window's Rx shows the same text.
        Assert.StartsWith("<ACK><STX>FD2 02.01.07;PCC 1.04;DIAGPORT 030.001.033<ETX>", shown);
        Assert.Equal(shown, window.Rx());
        Assert.Equal("K", window.Tx());

        // A command of only whitespace is not sent, and Tx keeps the previous K.
        custom.Find<TextBox>("CommandBox").Text = "   ";
        custom.Click("SendButton");
        Assert.Equal("[nothing to send]", custom.Find<TextBox>("ResponseBox").Text);
        Assert.Equal("K", window.Tx());
        custom.CloseDialog();
    }

    [AvaloniaFact]
    public void PriceSignTestDecodesTheDeviceStatus()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);

        window.Click("BtnPriceSign");
        var sign = window.Dialog<PriceSignTestWindow>();
        sign.Click("StatusButton");
        // The status reports NOT SENT before any price has gone to the sign.
        Assert.Contains("Price delivery: NOT SENT", sign.Find<TextBox>("OutputBox").Text);

        sign.Click("SetPriceButton");
        Assert.Equal("*H011300003499", window.Tx());
        sign.Find<TextBox>("IntensityBox").Text = "75";
        sign.Click("SetIntensityButton");
        sign.Click("StatusButton");

        string output = sign.Find<TextBox>("OutputBox").Text!;
        Assert.Contains("Communication: OK", output);
        Assert.Contains("Price delivery: CURRENT", output);
        // The intensity 75 comes back padded to three digits.
        Assert.Contains("Intensity: 075", output);
        sign.CloseDialog();
    }
}
