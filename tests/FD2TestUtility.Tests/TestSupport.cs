/*
 * Test infrastructure: a headless app builder, a wrapper that runs the Python device script for
 * each test, and UI helpers that find controls, click like a user and read Tx/Rx. Parallel
 * execution is turned off so that only one test at a time uses the UI thread, the device processes
 * and the shared log file.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(FD2TestUtility.Tests.TestAppBuilder))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FD2TestUtility.Tests;

public static class TestAppBuilder
{
    /// <summary>
    /// The AvaloniaTestApplication attribute points the headless test runner to this builder, which
    /// runs App on the headless platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// Runs stubs/fd2_standin.py on a free port, and with serial on a pseudo-terminal in the temp folder.
/// </summary>
internal sealed class StandIn : IDisposable
{
    private readonly Process process;

    public StandIn(bool serial = false)
    {
        // Walks up from the test output folder until one contains stubs/fd2_standin.py, and throws
        // once the root is passed without a match.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory.FullName, "stubs", "fd2_standin.py")))
            directory = directory.Parent ?? throw new FileNotFoundException("stubs/fd2_standin.py");
        // Requires python3 on the path. Standard output is redirected so the listening line can be
        // read.
        var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(directory.FullName, "stubs", "fd2_standin.py"));
        info.ArgumentList.Add("--port");
        // Port 0 lets the script choose a free port, which it then reports.
        info.ArgumentList.Add("0");
        if (serial)
        {
            // The GUID, written as 32 hex digits, gives every serial test its own link path in the
            // temp folder.
            SerialLink = Path.Combine(Path.GetTempPath(), "fd2-" + Guid.NewGuid().ToString("N"));
            info.ArgumentList.Add("--serial");
            info.ArgumentList.Add(SerialLink);
        }
        process = Process.Start(info)!;
        string? line;
        // Skips the script's output until a line starting with listening appears. If the output
        // ends first, line is null and the constructor throws.
        while ((line = process.StandardOutput.ReadLine()) is not null && !line.StartsWith("listening", StringComparison.Ordinal))
        {
        }
        string listening = line ?? throw new InvalidOperationException("The stand-in did not start.");
        // The port is the text after the last colon, so a line ending in ":50123" gives 50123.
        Port = int.Parse(listening[(listening.LastIndexOf(':') + 1)..], CultureInfo.InvariantCulture);
    }

    public int Port { get; }

    public string? SerialLink { get; }

    public void Dispose()
    {
        // The process is killed and awaited before the link file is deleted.
        process.Kill();
        process.WaitForExit();
        if (SerialLink is not null)
            File.Delete(SerialLink);
    }
}

internal static class Ui
{
    public static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    public static MainWindow ConnectedTo(StandIn device)
    {
        var window = Open();
        // Only the port is set; the remaining endpoint fields keep their defaults, which the
        // transport test's log check shows as 127.0.0.1.
        window.Find<TextBox>("PortTextBox").Text = device.Port.ToString(CultureInfo.InvariantCulture);
        window.Click("ConnectButton");
        // If the connection fails, the response text becomes the assertion message, so the failure
        // shows why.
        Assert.True(window.Find<TextBlock>("ConnectedLabel").IsVisible, window.Rx());
        return window;
    }

    /// <summary>
    /// Throws with the control's name instead of returning null, so a renamed control fails at the
    /// lookup.
    /// </summary>
    public static T Find<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException("No control named " + name);

    /// <summary>
    /// Clicks as a user can: only an enabled, visible button.
    /// </summary>
    public static void Click(this Window window, string name) => Press(window.Find<Button>(name));

    public static void Press(Button button)
    {
        // The effective checks include parent controls. Raising Click directly would otherwise
        // fire even on a button the user could not press.
        Assert.True(button.IsEffectivelyEnabled && button.IsEffectivelyVisible, $"{button.Name ?? button.Content?.ToString()} cannot be clicked");
        button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Runs the jobs queued on the UI thread so the handler's updates are in place before the
        // test reads them.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// A box that was never filled reads as empty, so tests can compare it with string.Empty.
    /// </summary>
    public static string Tx(this Window window) => window.Find<TextBox>("LastSentTextBox").Text ?? string.Empty;

    public static string Rx(this Window window) => window.Find<TextBox>("LastResponseTextBox").Text ?? string.Empty;

    /// <summary>
    /// Exactly one owned window of type T must exist; none or several throws.
    /// </summary>
    public static T Dialog<T>(this Window owner) where T : Window => owner.OwnedWindows.OfType<T>().Single();

    /// <summary>
    /// Running the queued jobs after Close lets closing handlers finish, such as the OmegaJr return
    /// to PCC, before the next assertion.
    /// </summary>
    public static void CloseDialog(this Window dialog)
    {
        dialog.Close();
        Dispatcher.UIThread.RunJobs();
    }
}
