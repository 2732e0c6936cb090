/*
 * Checks what a freshly opened, unconnected main window shows: title, icon, resource-driven
 * colours, disconnected controls and a startup log entry. Also checks the text that Help writes
 * into the Tx and Rx boxes.
 */
using System.IO;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using FD2TestUtility.Services;
using Xunit;

namespace FD2TestUtility.Tests;

public class StartupTests
{
    [AvaloniaFact]
    public void MainWindowOpensStyledFromItsResources()
    {
        var window = Ui.Open();

        Assert.Equal("FD2 Test Utility v26.07.13", window.Title);
        Assert.NotNull(window.Icon);
        Assert.Equal(Color.Parse("#E5E7EB"), ((ISolidColorBrush)window.Find<RadioButton>("RbPcc").Foreground!).Color);
        // The panel's Border is two parents above EndpointPanel.
        Assert.Equal(Color.Parse("#111827"), ((ISolidColorBrush)((Border)window.Find<StackPanel>("EndpointPanel").Parent!.Parent!).Background!).Color);
        Assert.Equal(Color.Parse("#2563EB"), ((ISolidColorBrush)window.Find<Button>("ConnectButton").Background!).Color);
        Assert.False(window.Find<TextBlock>("ConnectedLabel").IsVisible);
        Assert.False(window.Find<Button>("DisconnectButton").IsEnabled);
        // The log file is shared by every test and run, so only a substring is checked.
        Assert.Contains("Startup", File.ReadAllText(TestUtilityLog.LogFilePath));
    }

    [AvaloniaFact]
    public void HelpShowsTitleProtocolsAndLogFile()
    {
        var window = Ui.Open();

        window.Click("BtnHelp");

        // Help writes the window title to the sent box and the help text, including the log file
        // path, to the response box.
        Assert.Equal(window.Title, window.Tx());
        Assert.Contains("FD Socket", window.Rx());
        Assert.Contains(TestUtilityLog.LogFilePath, window.Rx());
    }
}
