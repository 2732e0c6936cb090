/*
 * Tests the link itself: Ethernet connect, send and disconnect; failed connects; refusals and a
 * dropped device; and the FD Socket and IFSF protocol modes on an open connection. In each case
 * failures are expected as text in the response box and lines in the log, not as exceptions.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using FD2TestUtility.Services;
using Xunit;

namespace FD2TestUtility.Tests;

public class TransportTests
{
    [AvaloniaFact]
    public void ConnectSendAndDisconnectOverEthernet()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);
        // While connected, Connect is disabled and Disconnect is the only way to reset the link.
        Assert.False(window.Find<Button>("ConnectButton").IsEnabled);

        window.Click("BtnF1");
        Assert.Equal("F1", window.Tx());
        Assert.Equal("00000000", window.Rx());

        window.Click("DisconnectButton");
        Assert.False(window.Find<TextBlock>("ConnectedLabel").IsVisible);
        Assert.True(window.Find<Button>("ConnectButton").IsEnabled);
        Assert.Contains($"connected eth 127.0.0.1:{device.Port}", File.ReadAllText(TestUtilityLog.LogFilePath));
    }

    [AvaloniaFact]
    public void ConnectFailuresAreShownAndLogged()
    {
        // Binding port 0 and stopping again yields a port on which nothing listens.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int closedPort = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var window = Ui.Open();

        window.Find<TextBox>("PortTextBox").Text = closedPort.ToString();
        window.Click("ConnectButton");
        Assert.StartsWith("Connect failed", window.Rx());
        Assert.Contains($"connect failed eth 127.0.0.1:{closedPort}", File.ReadAllText(TestUtilityLog.LogFilePath));

        // A port that is not a number is rejected with the offending text quoted.
        window.Find<TextBox>("PortTextBox").Text = "92x0";
        window.Click("ConnectButton");
        Assert.Contains("'92x0' is not a port number", window.Rx());

        // In serial mode the IP box holds the device path, so a path that does not exist fails to
        // connect and leaves the window disconnected.
        window.Find<RadioButton>("RbSerial").IsChecked = true;
        window.Find<TextBox>("IpTextBox").Text = "/dev/fd2-no-such-port";
        window.Click("ConnectButton");
        Assert.StartsWith("Connect failed", window.Rx());
        Assert.False(window.Find<TextBlock>("ConnectedLabel").IsVisible);
        Assert.True(window.Find<Button>("ConnectButton").IsEnabled);
    }

    [AvaloniaFact]
    public void RefusalsAndLostLinksComeBackAsText()
    {
        // The device is disposed by hand halfway through, so there is no using.
        var device = new StandIn();
        var window = Ui.ConnectedTo(device);

        window.Find<CheckBox>("ChkExtendedStatus").IsChecked = true;
        window.Find<RadioButton>("RbHyper").IsChecked = true;
        window.Click("BtnFE");
        // Extended status with Hyper selected turns FE into FEX.
        Assert.Equal("FEX", window.Tx());
        Assert.StartsWith("01", window.Rx());

        window.Click("BtnReleaseReservation");
        // Releasing a reservation that was never made gets NAK.
        Assert.Equal("NAK", window.Rx());

        device.Dispose();
        window.Click("BtnF1");
        // Once the device process is gone, a send reports Error: in Rx and leaves the window
        // usable.
        Assert.StartsWith("Error: ", window.Rx());
    }

    [AvaloniaFact]
    public void FdSocketSendsCfTextAndShowsItsReply()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);
        // FD Socket mode answers in CRLF-separated key=value lines.
        window.Find<RadioButton>("RbFd").IsChecked = true;

        window.Click("BtnSendPrice");
        Assert.Contains("Command=PRICE", window.Rx());
        window.Click("BtnAuthorize");
        Assert.Contains("Result=OK\r\nCommand=AUTHORIZE", window.Rx());

        window.Click("BtnCustom");
        var custom = window.Dialog<CustomCommandWindow>();
        // Both a named command and a PCC-style authorize payload come back as an AUTHORIZE result.
        foreach (var command in new[] { "AUTH01", "A0112000500" })
        {
            custom.Find<TextBox>("CommandBox").Text = command;
            custom.Click("SendButton");
            Assert.Contains("Result=OK\r\nCommand=AUTHORIZE", custom.Find<TextBox>("ResponseBox").Text);
        }
        custom.CloseDialog();

        // Switching back to PCC works on the same connection without reconnecting.
        window.Find<RadioButton>("RbPcc").IsChecked = true;
        window.Click("BtnReadGradeUnitPrice");
        Assert.Equal("001239001239", window.Rx());
        window.Click("BtnF1");
        Assert.Equal("10000000", window.Rx());
    }

    [AvaloniaFact]
    public void IfsfFramesGoOutSignedAndComeBackDecoded()
    {
        using var device = new StandIn();
        var window = Ui.ConnectedTo(device);
        window.Find<RadioButton>("RbIfsf").IsChecked = true;

        window.Click("BtnCustom");
        var custom = window.Dialog<CustomCommandWindow>();
        custom.Find<TextBox>("CommandBox").Text = "<ServiceRequest RequestType=\"GetStatus\"/>";
        custom.Click("SendButton");

        // The dialog shows the reply as plain XML, and the main window's Rx holds the same text.
        Assert.Equal("<ServiceResponse RequestType=\"GetStatus\" OverallResult=\"Success\"/>", custom.Find<TextBox>("ResponseBox").Text);
        Assert.Equal(custom.Find<TextBox>("ResponseBox").Text, window.Rx());
        custom.CloseDialog();
    }
}
