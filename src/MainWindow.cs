using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FD2TestUtility.Services;
using System;
using System.Buffers.Text;
using System.Globalization;
using System.IO.Ports;
using System.Net.Sockets;
using System.Threading;
using System.Timers;
using Timer = System.Timers.Timer;

namespace FD2TestUtility;

public partial class MainWindow : Window
{
    private int protocol = 1;
    private bool isSerial;
    private Socket? mainSocket;
    private SerialPort? serialPort;
    private bool isClosing;
    private OmegaJrMode omegaJrMode;
    private const string OMEGA_JR_NEGOTIATION_TEXT = "OJR:FD2TU:DIAG:1";
    private decimal protocolV;
    private readonly object transportLock = new();
    private string transportEndpoint = "127.0.0.1";
    private int transportPortOrBaud = 9200;
    private Services.PccFramedService? pccService;
    private Services.TransportHelper? transport;
    private Services.FdCfTextService? fdService;

    public MainWindow()
    {
        InitializeComponent();
        InitializeUi();
        HookEvents();
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        transport = new Services.TransportHelper(
            ConnectSocket,
            () => mainSocket,
            () => serialPort,
            () => isSerial);
        // The `() => protocol != 6` argument is read on each send, so it follows later protocol
        // changes without rebuilding the service.
        pccService = new Services.PccFramedService(
            ConnectSocket,
            () => mainSocket,
            () => serialPort,
            () => isSerial,
            () => protocol != 6,
            PreparePccSend);
        fdService = new Services.FdCfTextService(transport);
        Services.TestUtilityLog.Info("Startup", "FD2 Test Utility started logPath=" + Services.TestUtilityLog.LogFilePath);
    }

    private void InitializeUi()
    {
        // Dispenser numbers run from 01 to 64 and are zero-padded to two digits, matching the
        // two-digit pump fields in the payloads.
        for (int i = 1; i <= 64; i++)
            DispenserCombo.Items.Add(i.ToString("00", CultureInfo.InvariantCulture));
        DispenserCombo.SelectedIndex = 0;
        CurrentDispenserLabel.Text = "Selected: 01";

        for (int hose = 1; hose <= 6; hose++)
            PriceHoseCombo.Items.Add(hose.ToString(CultureInfo.InvariantCulture));
        PriceHoseCombo.SelectedIndex = 0;
        IpTextBox.Text = "127.0.0.1";
        PortTextBox.Text = "9200";
        RefreshOmegaJrDevices();
    }

    private void HookEvents()
    {
        RbPcc.IsCheckedChanged += Protocol_Checked;
        RbPam.IsCheckedChanged += Protocol_Checked;
        RbHyper.IsCheckedChanged += Protocol_Checked;
        RbIfsf.IsCheckedChanged += Protocol_Checked;
        RbFd.IsCheckedChanged += Protocol_Checked;
        RbOmegaJr.IsCheckedChanged += Protocol_Checked;
        RbEth.IsCheckedChanged += Transport_Checked;
        RbSerial.IsCheckedChanged += Transport_Checked;

        ConnectButton.Click += Connect_Click;
        DisconnectButton.Click += Disconnect_Click;
        RefreshOmegaJrDevicesButton.Click += RefreshOmegaJrDevices_Click;
        DispenserCombo.SelectionChanged += DispenserCombo_SelectionChanged;

        BtnSendPrice.Click += BtnSendPrice_Click;
        BtnPriceAll.Click += BtnPriceAll_Click;
        BtnCustomPrice.Click += BtnCustomPrice_Click;
        BtnDisable.Click += BtnDisable_Click;
        BtnAuthorize.Click += BtnAuthorize_Click;
        BtnDeauthorize.Click += BtnDeauthorize_Click;
        BtnStop.Click += QuickStop_Click;
        BtnResume.Click += BtnResume_Click;
        BtnPayout.Click += BtnPayout_Click;
        BtnGetTotals.Click += BtnGetTotals_Click;
        BtnGetTransData.Click += BtnGetTransData_Click;
        BtnAssignGradeMap.Click += BtnAssignGradeMap_Click;
        BtnReleaseReservation.Click += BtnReleaseReservation_Click;
        BtnReserve.Click += BtnReserve_Click;
        BtnReaderCommands.Click += BtnReaderCommands_Click;
        BtnOtherDevices.Click += BtnOtherDevices_Click;
        BtnReadTankCfg.Click += BtnReadTankCfg_Click;
        BtnWriteTankCfg.Click += BtnWriteTankCfg_Click;
        BtnReadGradeUnitPrice.Click += BtnReadGradeUnitPrice_Click;

        BtnF1.Click += GlobalF1_Click;
        BtnFE.Click += GlobalFE_Click;
        BtnLic.Click += GlobalLic_Click;
        BtnSysVer.Click += GlobalSysVersion_Click;
        BtnCustom.Click += GlobalCustom_Click;
        BtnPriceSign.Click += BtnPriceSign_Click;
        BtnOmegaJrDiagnostics.Click += BtnOmegaJrDiagnostics_Click;
        BtnReadFiles.Click += BtnReadFiles_Click;
        BtnIfsf.Click += (_, _) => ShowTxRx("IFSF Commands (not ported)", "");
        BtnHelp.Click += BtnHelp_Click;
    }

    private void Protocol_Checked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not RadioButton rb)
            return;
        if (rb.IsChecked != true)
            return;
        if (int.TryParse(rb.Tag?.ToString(), out var value))
        {
            // Leaving OmegaJr with a mode still negotiated tears down the link first. Otherwise
            // the other protocol would inherit a session set up for the diagnostic device.
            if (protocol == 6
                && value != 6
                && omegaJrMode != default)
            {
                DisconnectTransport();
            }
            protocol = value;
            if (protocol == 6)
            {
                // OmegaJr runs only over serial, so switching to it forces the serial transport.
                // Transport_Checked then refuses to go back to Ethernet while protocol 6 is
                // active.
                RbSerial.IsChecked = true;
                RefreshOmegaJrDevices();
            }
            UpdateConnectionUi();
            UpdateOmegaJrCommandAvailability();
            Services.TestUtilityLog.Info("UI", "protocol changed protocol=" + GetProtocolName());
        }
    }

    private void Transport_Checked(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.IsChecked != true)
            return;
        isSerial = ReferenceEquals(sender, RbSerial);
        // Resetting the check to serial fires this handler again with isSerial true, so the early
        // return skips the defaults that the second call applies.
        if (protocol == 6 && !isSerial)
        {
            RbSerial.IsChecked = true;
            return;
        }
        if (isSerial)
        {
            IpTextBox.Text = "COM1";
            PortTextBox.Text = "9600";
        }
        else
        {
            IpTextBox.Text = "127.0.0.1";
            PortTextBox.Text = "9200";
        }
        UpdateConnectionUi();
        // Runs after the default endpoint text is written, so the captured settings match what the
        // boxes now show.
        CaptureTransportSettings();
        Services.TestUtilityLog.Info("UI", "transport changed " + GetTransportSummary());
    }

    private void RefreshOmegaJrDevices_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e) => RefreshOmegaJrDevices();

    /// <summary>
    /// Keeps the previously chosen port when it still exists, matching case-insensitively.
    /// Otherwise it falls back to the first port, or to no selection when none are found.
    /// </summary>
    private void RefreshOmegaJrDevices()
    {
        string? previous = OmegaJrDeviceCombo.SelectedItem?.ToString();
        string[] ports = SerialPort.GetPortNames();
        Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
        OmegaJrDeviceCombo.Items.Clear();
        foreach (string port in ports)
            OmegaJrDeviceCombo.Items.Add(port);
        int previousIndex = previous is null ? -1 : Array.FindIndex(ports, p => string.Equals(p, previous, StringComparison.OrdinalIgnoreCase));
        OmegaJrDeviceCombo.SelectedIndex = previousIndex >= 0 ? previousIndex : (ports.Length > 0 ? 0 : -1);
    }

    private void UpdateConnectionUi()
    {
        bool omegaJr = protocol == 6;
        EndpointPanel.IsVisible = !omegaJr;
        PortPanel.IsVisible = !omegaJr;
        OmegaJrDevicePanel.IsVisible = omegaJr;
        SerialPanel.IsVisible = isSerial && !omegaJr;
        RbEth.IsEnabled = !omegaJr;
        RbSerial.IsEnabled = !omegaJr;
    }

    private void UpdateOmegaJrCommandAvailability()
    {
        bool omegaJr = protocol == 6;
        // Under OmegaJr, PCC commands are enabled only once the mode has been negotiated as Pcc;
        // all other protocols always allow them.
        bool pccAvailable = !omegaJr || omegaJrMode == OmegaJrMode.Pcc;
        BtnF1.IsEnabled = pccAvailable;
        BtnFE.IsEnabled = pccAvailable;
        BtnSysVer.IsEnabled = pccAvailable;
        BtnCustom.IsEnabled = pccAvailable;
        // PriceSign is available only for protocol 1.
        BtnPriceSign.IsEnabled = !omegaJr && protocol == 1;
        BtnOmegaJrDiagnostics.IsVisible = omegaJr;
        // Depends on the negotiated mode alone, but is visible only while protocol 6 is selected.
        BtnOmegaJrDiagnostics.IsEnabled = omegaJrMode == OmegaJrMode.Pcc;
        BtnSendPrice.IsEnabled = pccAvailable;
        BtnPriceAll.IsEnabled = pccAvailable;
        BtnCustomPrice.IsEnabled = pccAvailable;
        BtnDisable.IsEnabled = pccAvailable;
        BtnAuthorize.IsEnabled = pccAvailable;
        BtnStop.IsEnabled = pccAvailable;
        BtnResume.IsEnabled = pccAvailable;
        BtnPayout.IsEnabled = pccAvailable;
        BtnGetTotals.IsEnabled = pccAvailable;
        BtnGetTransData.IsEnabled = pccAvailable;
        BtnLic.IsEnabled = !omegaJr;
        BtnReadFiles.IsEnabled = !omegaJr;
        BtnIfsf.IsEnabled = !omegaJr;
        BtnDeauthorize.IsEnabled = !omegaJr;
        BtnAssignGradeMap.IsEnabled = !omegaJr;
        BtnReleaseReservation.IsEnabled = !omegaJr;
        BtnReserve.IsEnabled = !omegaJr;
        BtnReaderCommands.IsEnabled = !omegaJr;
        BtnOtherDevices.IsEnabled = !omegaJr;
        BtnReadTankCfg.IsEnabled = !omegaJr;
        BtnWriteTankCfg.IsEnabled = !omegaJr;
        BtnReadGradeUnitPrice.IsEnabled = !omegaJr;
        ChkExtendedStatus.IsEnabled = !omegaJr;
        // Extended status is switched off for OmegaJr, since 'F' payloads other than F1 and FE
        // would be rejected there.
        if (omegaJr) ChkExtendedStatus.IsChecked = false;
    }

    /// <summary>
    /// Returns false instead of throwing when the range falls outside the string, so callers can
    /// test a fixed offset without first checking the length.
    /// </summary>
    private static bool IsDecimalRange(string text, int start, int count)
    {
        if (start < 0 || count < 0 || start + count > text.Length)
            return false;
        for (int i = start; i < start + count; i++)
            if (text[i] < '0' || text[i] > '9')
                return false;
        return true;
    }

    /// <summary>
    /// Accepts only the PCC payload shapes listed here when the OmegaJr protocol is active;
    /// anything else returns false, including null or empty text. Lengths count the command letter,
    /// so "C05" is length 3 with two digits at 1..2.
    /// </summary>
    private static bool IsOmegaJrCompatiblePccCommand(string payload)
    {
        if (string.IsNullOrEmpty(payload)) return false;
        switch (payload[0])
        {
            case 'K': return payload.Length == 1;
            case 'F': return payload is "F1" or "FE";
            case 'G': return payload.Length == 1;
            case 'C': case 'D': return payload.Length == 3 && IsDecimalRange(payload, 1, 2);
            // 'E' takes exactly one sub-letter from C, R, W, E or S.
            case 'E': return payload.Length == 2 && "CRWES".IndexOf(payload[1]) >= 0;
            case 'I': return payload.Length == 4 && IsDecimalRange(payload, 1, 3);
            case 'H': return payload.Length == 7 && IsDecimalRange(payload, 1, 6);
            // 'B' is two digits plus a trailing R or C, e.g. "B03R".
            case 'B': return payload.Length == 4 && IsDecimalRange(payload, 1, 2) && (payload[3] == 'R' || payload[3] == 'C');
            // 'A' needs 16 digits after the letter, and the fourth character (index 4) must also
            // be one of 0,1,2,3,4,9. Example: "A0120000000000000" passes because index 4 is '0'.
            case 'A': return payload.Length == 17 && IsDecimalRange(payload, 1, 16) && "012349".IndexOf(payload[4]) >= 0;
            case 'J':
                // 'J' has two shapes: a 5-character read ("J001R") or a 17-character write with a
                // W, E or D mode letter followed by 12 digits.
                if (payload.Length == 5) return IsDecimalRange(payload, 1, 3) && payload[4] == 'R';
                return payload.Length == 17 && IsDecimalRange(payload, 1, 3) && "WED".IndexOf(payload[4]) >= 0 && IsDecimalRange(payload, 5, 12);
            default: return false;
        }
    }

    /// <summary>
    /// Outside protocol 6 every payload passes. Under protocol 6 the payload must match an allowed
    /// shape and the PCC mode must have been negotiated; otherwise it returns false, and the
    /// blocked payload is shown only when showError is set.
    /// </summary>
    private bool CanSendPcc(string payload, bool showError)
    {
        if (protocol != 6)
            return true;
        bool compatible = omegaJrMode == OmegaJrMode.Pcc && IsOmegaJrCompatiblePccCommand(payload);
        if (!compatible && showError)
            ShowTxRx(payload, "Blocked: this PCC command is not supported by OmegaJr DiagPort mode.");
        return compatible;
    }
}
