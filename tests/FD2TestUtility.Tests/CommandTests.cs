/*
 * Headless UI tests that connect the main window to a StandIn device over Ethernet, click buttons,
 * and compare the sent payload (Tx) and the reply (Rx) text boxes. The device keeps state between
 * commands, so the order of clicks inside a test matters.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace FD2TestUtility.Tests;

public class CommandTests
{
    [AvaloniaFact]
    public void SentPriceReadsBackForTheSelectedDispenserAndHose()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);
        // Index 4 is the fifth entry, dispenser 05. Hose index 2 is hose 3, as the J053 payloads
        // below show.
        window.Find<ComboBox>("DispenserCombo").SelectedIndex = 4;
        window.Find<ComboBox>("PriceHoseCombo").SelectedIndex = 2;
        Assert.Equal("Selected: 05", window.Find<TextBlock>("CurrentDispenserLabel").Text);

        // The default price yields 001239 for both credit and cash, as in the catalog template,
        // with the dispenser and hose filled in from the combos.
        window.Click("BtnSendPrice");
        Assert.Equal("J053W001239001239", window.Tx());
        Assert.Equal("OK", window.Rx());
        window.Click("BtnReadGradeUnitPrice");
        Assert.Equal("J053R", window.Tx());
        Assert.Equal("001239001239", window.Rx());

        // Disable sends twelve zeros. The read-back then returns zeros, which shows that the
        // device keeps the last price per hose.
        window.Click("BtnDisable");
        Assert.Equal("J053D000000000000", window.Tx());
        window.Click("BtnReadGradeUnitPrice");
        Assert.Equal("000000000000", window.Rx());

        // Price all sends one W command for each hose from 1 to 6 on the selected dispenser. Tx
        // and Rx hold one line per command, joined by Environment.NewLine.
        window.Click("BtnPriceAll");
        Assert.Equal(Enumerable.Range(1, 6).Select(h => $"J05{h}W001239001239"), window.Tx().Split(Environment.NewLine));
        Assert.Equal(Enumerable.Repeat("OK", 6), window.Rx().Split(Environment.NewLine));
    }

    [AvaloniaFact]
    public void PricesThatDoNotFitSixDigitsAreNotSent()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);

        // With 6 decimals, 1.239 becomes 1239000, which is seven digits. Nothing is sent, Tx stays
        // empty and Rx explains why.
        window.Find<TextBox>("PriceDecimalsTextBox").Text = "6";
        window.Click("BtnSendPrice");
        Assert.Equal(string.Empty, window.Tx());
        Assert.Contains("more than six digits", window.Rx());

        // A count outside 0 to 6 is rejected before sending, by Price all as well as by Send
        // price.
        window.Find<TextBox>("PriceDecimalsTextBox").Text = "-1";
        window.Click("BtnPriceAll");
        Assert.Equal(string.Empty, window.Tx());
        Assert.Contains("whole number from 0 to 6", window.Rx());

        // With 5 decimals, 1.239 becomes 123900, which fits, so the same value goes out as both
        // credit and cash.
        window.Find<TextBox>("PriceDecimalsTextBox").Text = "5";
        window.Click("BtnSendPrice");
        Assert.Equal("J011W123900123900", window.Tx());
    }

    [AvaloniaFact]
    public void PumpActionsDriveTheDispenserThroughASale()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);
        window.Click("BtnSendPrice");

        // Authorization uses the catalog payload unchanged because the combos are still at
        // dispenser 01 and hose 1.
        window.Click("BtnAuthorize");
        Assert.Equal("A0111999999000000", window.Tx());
        // After Stop, F1 answers 20000000. After Resume it answers 10000000, so only the first
        // character changes.
        window.Click("BtnStop");
        window.Click("BtnF1");
        Assert.Equal("20000000", window.Rx());
        window.Click("BtnResume");
        window.Click("BtnF1");
        Assert.Equal("10000000", window.Rx());

        window.Click("BtnDeauthorize");
        window.Click("BtnGetTransData");
        Assert.Equal("B01R", window.Tx());
        Assert.Equal("1010000001239000012390", window.Rx());
        // A transaction pays out once; the second payout gets NAK.
        window.Click("BtnPayout");
        Assert.Equal("OK", window.Rx());
        window.Click("BtnPayout");
        Assert.Equal("NAK", window.Rx());
        window.Click("BtnGetTotals");
        Assert.Equal("I011", window.Tx());
        Assert.Equal("00000100000000001239", window.Rx());
    }

    [AvaloniaFact]
    public void EveryOtherButtonSendsItsPayload()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);
        (string Button, string Tx, string Rx)[] cases =
        [
            ("BtnFE", "FE", "00000000"),
            ("BtnLic", "*L", "NOT LICENSED"),
            ("BtnSysVer", "K", "FD2 02.01.07;PCC 1.04;DIAGPORT 030.001.033"),
            ("BtnReadFiles", "*F", "PRICES.DAT;GRADEMAP.DAT;TANKS.CFG;SIGNS.CFG"),
            ("BtnAssignGradeMap", "M01123456", "OK"),
            ("BtnReserve", "R01", "OK"),
            ("BtnReleaseReservation", "U01", "OK"),
            ("BtnReaderCommands", "*R01", "READER 01 IDLE"),
            ("BtnOtherDevices", "*D", "PRICESIGN01=OK;PRICESIGN02=OK;PRICESIGN03=DOWN;PRICESIGN04=DOWN"),
        ];

        foreach (var (button, tx, rx) in cases)
        {
            window.Click(button);
            // Comparing the pair in one assertion makes a failure show both the sent and the
            // received text.
            Assert.Equal((tx, rx), (window.Tx(), window.Rx()));
        }
    }

    [AvaloniaFact]
    public void TankConfigurationIsWrittenBackOnlyAfterARead()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);

        // Write is refused until a read has supplied data: Tx stays empty and nothing reaches the
        // device.
        window.Click("BtnWriteTankCfg");
        Assert.Equal(string.Empty, window.Tx());
        Assert.Contains("read the tank configuration first", window.Rx());

        window.Click("BtnReadTankCfg");
        Assert.Equal("T1G1C020000;T2G2C015000", window.Rx());
        window.Click("BtnWriteTankCfg");
        // The write payload is *W followed by exactly the text the read returned.
        Assert.Equal("*WT1G1C020000;T2G2C015000", window.Tx());
        Assert.Equal("OK", window.Rx());
    }
}
