/*
 * Runs a desktop test window that sends short text commands to fuel site equipment over TCP or
 * serial, under one of six protocol choices. The constructor builds the send services with getters
 * for the socket, serial port and transport flag, so they read the current connection each time
 * rather than a copy. Each button builds a payload from the selected dispenser and hose and passes
 * it to SendCommand, which picks a service by protocol and shows what was sent and received. Under
 * protocol 6 (OmegaJr) only serial is allowed. Connecting must first negotiate PCC mode, and
 * CanSendPcc then admits only a fixed set of payload shapes.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Sockets;
using System.Text;

namespace FD2TestUtility;

public partial class MainWindow : Window
{
    /// <summary>
    /// Numeric code taken from the checked protocol radio button's Tag. GetProtocolName maps 1 to
    /// 5, and names every other value OmegaJr.
    /// </summary>
    private int protocol = 1;
    /// <summary>
    /// Set only by Transport_Checked. ConnectSocket and the services read it to choose between
    /// serial and TCP.
    /// </summary>
    private bool isSerial;
    private Socket? mainSocket;
    private SerialPort? serialPort;
    /// <summary>
    /// Set on Closing, which comes before Closed. This lets DisconnectTransport in
    /// MainWindow_Closed skip touching controls.
    /// </summary>
    private bool isClosing;
    /// <summary>
    /// Moves through Transition, Pcc, Diagnostics and Disconnected. Under protocol 6, only Pcc
    /// enables the PCC command buttons.
    /// </summary>
    private OmegaJrMode omegaJrMode;
    /// <summary>
    /// Sent with a trailing carriage return by NegotiateOmegaJr. The reply must contain OJR:PCC.
    /// </summary>
    private const string OMEGA_JR_NEGOTIATION_TEXT = "OJR:FD2TU:DIAG:1";
    private decimal protocolV;
    /// <summary>
    /// Guards transportEndpoint and transportPortOrBaud. ConnectSocket copies both under it before
    /// opening anything.
    /// </summary>
    private readonly object transportLock = new();
    private string transportEndpoint = "127.0.0.1";
    private int transportPortOrBaud = 9200;
    private Services.PccFramedService? pccService;
    private Services.TransportHelper? transport;
    private Services.FdCfTextService? fdService;
    /// <summary>
    /// Replaced only by the custom price dialog. ScaledPricePair scales it for every price write.
    /// </summary>
    private CustomPriceResult currentPrice = new() { CreditPrice = 1.239m, CashPrice = 1.239m };
    /// <summary>
    /// Stays null until a framed *T reply arrives. Until then, Write Tank Configuration refuses to
    /// send.
    /// </summary>
    private string? lastTankConfiguration;

    public MainWindow()
    {
        InitializeComponent();
        InitializeUi();
        HookEvents();
        Closing += MainWindow_Closing;
        Closed += MainWindow_Closed;
        // The lambdas are evaluated at each call, so reconnecting or switching transport needs no
        // new services.
        transport = new Services.TransportHelper(
            ConnectSocket,
            () => mainSocket,
            () => serialPort,
            () => isSerial);
        pccService = new Services.PccFramedService(
            ConnectSocket,
            () => mainSocket,
            () => serialPort,
            () => isSerial,
            () => protocol != 6,
            PreparePccSend);
        // The FD service shares this transport helper, so it uses the same socket or serial port.
        fdService = new Services.FdCfTextService(transport);
        Services.TestUtilityLog.Info("Startup", "FD2 Test Utility started logPath=" + Services.TestUtilityLog.LogFilePath);
    }

    private void InitializeUi()
    {
        // Dispensers 01 to 64, always two digits. Payloads such as "C01" and the OmegaJr shape
        // checks depend on that width.
        for (int i = 1; i <= 64; i++)
            DispenserCombo.Items.Add(i.ToString("00", CultureInfo.InvariantCulture));
        DispenserCombo.SelectedIndex = 0;
        CurrentDispenserLabel.Text = "Selected: 01";

        // Hoses 1 to 6, one digit each. BtnPriceAll loops over the same range.
        for (int hose = 1; hose <= 6; hose++)
            PriceHoseCombo.Items.Add(hose.ToString(CultureInfo.InvariantCulture));
        PriceHoseCombo.SelectedIndex = 0;
        IpTextBox.Text = "127.0.0.1";
        PortTextBox.Text = "9200";
        DisconnectButton.IsEnabled = false;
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

    private void Protocol_Checked(object? sender, RoutedEventArgs e)
    {
        // IsCheckedChanged also fires on the button being unchecked. Only the newly checked button
        // is acted on.
        if (sender is not RadioButton rb)
            return;
        if (rb.IsChecked != true)
            return;
        // A Tag that does not parse as an integer leaves the protocol unchanged.
        if (int.TryParse(rb.Tag?.ToString(), out var value))
        {
            // Leaving OmegaJr while its mode is not the default closes the transport and resets
            // the mode before the new protocol takes effect.
            if (protocol == 6
                && value != 6
                && omegaJrMode != default)
            {
                DisconnectTransport();
            }
            protocol = value;
            if (protocol == 6)
            {
                // If serial was not already checked, this raises Transport_Checked. That fills in
                // the COM1/9600 defaults and captures them.
                RbSerial.IsChecked = true;
                RefreshOmegaJrDevices();
            }
            UpdateConnectionUi();
            UpdateOmegaJrCommandAvailability();
            Services.TestUtilityLog.Info("UI", "protocol changed protocol=" + GetProtocolName());
        }
    }

    private void Transport_Checked(object? sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.IsChecked != true)
            return;
        // Set before the guard below. Choosing Ethernet under protocol 6 makes this false for a
        // moment, until rechecking RbSerial re-enters here and sets it true.
        isSerial = ReferenceEquals(sender, RbSerial);
        if (protocol == 6 && !isSerial)
        {
            RbSerial.IsChecked = true;
            return;
        }
        if (isSerial)
        {
            // Switching transport overwrites the boxes with defaults. Any typed endpoint is lost.
            IpTextBox.Text = "COM1";
            PortTextBox.Text = "9600";
        }
        else
        {
            IpTextBox.Text = "127.0.0.1";
            PortTextBox.Text = "9200";
        }
        UpdateConnectionUi();
        CaptureTransportSettings();
        Services.TestUtilityLog.Info("UI", "transport changed " + GetTransportSummary());
    }

    private void RefreshOmegaJrDevices_Click(object? sender, RoutedEventArgs e) => RefreshOmegaJrDevices();

    private void RefreshOmegaJrDevices()
    {
        // Keeps the previous device if it is still present, matched without case. For example,
        // "com3" with ports COM1 and COM3 selects index 1. Otherwise the first port is chosen, or
        // nothing when there are no ports.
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
        // Under OmegaJr the device list replaces the IP and port boxes. CaptureTransportSettings
        // and ConnectSocket still read the port, parity, data and stop bit boxes while they are
        // hidden.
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
        // True outside OmegaJr. Under OmegaJr it is true only once negotiation has reached Pcc, so
        // Transition and Diagnostics disable these buttons.
        bool pccAvailable = !omegaJr || omegaJrMode == OmegaJrMode.Pcc;
        BtnF1.IsEnabled = pccAvailable;
        BtnFE.IsEnabled = pccAvailable;
        BtnSysVer.IsEnabled = pccAvailable;
        BtnCustom.IsEnabled = pccAvailable;
        // Enabled only under PCC (protocol 1).
        BtnPriceSign.IsEnabled = !omegaJr && protocol == 1;
        BtnOmegaJrDiagnostics.IsVisible = omegaJr;
        // Visible only under OmegaJr, and usable only after negotiation succeeded.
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
        // Unchecked because the extended forms F1X and FEX fail IsOmegaJrCompatiblePccCommand,
        // which takes only F1 and FE.
        if (omegaJr) ChkExtendedStatus.IsChecked = false;
    }

    /// <summary>
    /// Accepts only ASCII 0 to 9 and returns false for a range past either end. A count of 0
    /// returns true. For example, ("J011R", 1, 3) checks "011" and returns true.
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

    private static bool IsOmegaJrCompatiblePccCommand(string payload)
    {
        // Each case pins an exact length and character layout. For example, "J011W001239001239" is
        // 17 characters: dispenser and hose "011", then W, then twelve digits.
        if (string.IsNullOrEmpty(payload)) return false;
        switch (payload[0])
        {
            case 'K': return payload.Length == 1;
            case 'F': return payload is "F1" or "FE";
            case 'G': return payload.Length == 1;
            case 'C': case 'D': return payload.Length == 3 && IsDecimalRange(payload, 1, 2);
            case 'E': return payload.Length == 2 && "CRWES".IndexOf(payload[1]) >= 0;
            case 'I': return payload.Length == 4 && IsDecimalRange(payload, 1, 3);
            case 'H': return payload.Length == 7 && IsDecimalRange(payload, 1, 6);
            case 'B': return payload.Length == 4 && IsDecimalRange(payload, 1, 2) && (payload[3] == 'R' || payload[3] == 'C');
            // Index 4 is the character after dispenser and hose. Authorize puts its mode digit
            // there.
            case 'A': return payload.Length == 17 && IsDecimalRange(payload, 1, 16) && "012349".IndexOf(payload[4]) >= 0;
            case 'J':
                if (payload.Length == 5) return IsDecimalRange(payload, 1, 3) && payload[4] == 'R';
                // The 17-character J form takes W, E or D then twelve digits. Disable's
                // "J011D000000000000" matches it.
                return payload.Length == 17 && IsDecimalRange(payload, 1, 3) && "WED".IndexOf(payload[4]) >= 0 && IsDecimalRange(payload, 5, 12);
            default: return false;
        }
    }

    private bool CanSendPcc(string payload, bool showError)
    {
        // Protocols other than 6 are never filtered here.
        if (protocol != 6)
            return true;
        bool compatible = omegaJrMode == OmegaJrMode.Pcc && IsOmegaJrCompatiblePccCommand(payload);
        if (!compatible && showError)
            ShowTxRx(payload, "Blocked: this PCC command is not supported by OmegaJr DiagPort mode.");
        return compatible;
    }

    /// <summary>
    /// Falls back to "01" when nothing is selected.
    /// </summary>
    private string SelectedDispenser => DispenserCombo.SelectedItem?.ToString() ?? "01";

    private string SelectedHose => PriceHoseCombo.SelectedItem?.ToString() ?? "1";

    private string GetProtocolName() => protocol switch
    {
        1 => "PCC",
        2 => "PAM",
        3 => "Hyper PIB",
        4 => "IFSF",
        5 => "FD Socket",
        _ => "OmegaJr",
    };

    /// <summary>
    /// Copies the endpoint (IP, serial port name, or under protocol 6 the chosen OmegaJr device) and
    /// the port or baud rate from the boxes; a port that is not a number throws.
    /// </summary>
    private void CaptureTransportSettings()
    {
        string portText = PortTextBox.Text ?? string.Empty;
        // NumberStyles.None rejects signs, spaces and separators, so "9200 " fails. In
        // Connect_Click the exception reaches its catch and is shown.
        if (!int.TryParse(portText, NumberStyles.None, CultureInfo.InvariantCulture, out int portOrBaud))
            throw new FormatException($"'{portText}' is not a port number or baud rate.");
        lock (transportLock)
        {
            // Under OmegaJr the endpoint is the device name. It is empty when no device is
            // selected, which ConnectSocket rejects.
            transportEndpoint = protocol == 6
                ? OmegaJrDeviceCombo.SelectedItem?.ToString() ?? string.Empty
                : (IpTextBox.Text ?? string.Empty).Trim();
            transportPortOrBaud = portOrBaud;
        }
    }

    private string GetTransportSummary()
    {
        lock (transportLock)
        {
            return isSerial
                ? $"serial {transportEndpoint}@{transportPortOrBaud} {ParityTextBox.Text}{DataBitsTextBox.Text}{StopBitsTextBox.Text}"
                : $"eth {transportEndpoint}:{transportPortOrBaud}";
        }
    }

    /// <summary>
    /// Opens the captured endpoint: a TCP socket, or a serial port framed by the parity, data and
    /// stop bit boxes. The services call it when they find nothing open.
    /// </summary>
    private void ConnectSocket()
    {
        string endpoint;
        int portOrBaud;
        // Copied under the lock and used after it, so a slow connect does not hold the lock.
        lock (transportLock)
        {
            endpoint = transportEndpoint;
            portOrBaud = transportPortOrBaud;
        }

        if (isSerial)
        {
            if (protocol == 6 && endpoint.Length == 0)
                throw new InvalidOperationException("No OmegaJr DiagPort device is selected.");
            // Parity letters in the order of the Parity enum: None, Odd, Even, Mark, Space.
            var parity = (Parity)"NOEMS".IndexOf(char.ToUpperInvariant((ParityTextBox.Text ?? string.Empty).Trim().FirstOrDefault()));
            string stopText = (StopBitsTextBox.Text ?? string.Empty).Trim();
            // "1.5" is special-cased because int.Parse cannot read it. "1" and "2" cast to
            // StopBits.One and StopBits.Two. Any other text throws, and Connect_Click catches it.
            var stopBits = stopText == "1.5" ? StopBits.OnePointFive : (StopBits)int.Parse(stopText, CultureInfo.InvariantCulture);
            var port = new SerialPort(endpoint, portOrBaud, parity, int.Parse(DataBitsTextBox.Text ?? string.Empty, CultureInfo.InvariantCulture), stopBits);
            port.Open();
            // Assigned only after Open succeeds, so a failed open leaves serialPort unchanged.
            serialPort = port;
        }
        else
        {
            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
            try
            {
                socket.Connect(endpoint, portOrBaud);
            }
            catch
            {
                // The failed socket is disposed and the error rethrown, and mainSocket keeps its
                // previous value.
                socket.Dispose();
                throw;
            }
            mainSocket = socket;
        }

        // The controls are set here rather than in Connect_Click, so they show the connection
        // however ConnectSocket is reached.
        ConnectedLabel.IsVisible = true;
        ConnectButton.IsEnabled = false;
        DisconnectButton.IsEnabled = true;
        Services.TestUtilityLog.Info("Transport", "connected " + GetTransportSummary());
    }

    private void Connect_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            // Settings are captured first, because ConnectSocket reads only the captured copies,
            // not the boxes.
            CaptureTransportSettings();
            ConnectSocket();
            if (protocol == 6)
                NegotiateOmegaJr();
        }
        catch (Exception ex)
        {
            ShowTxRx("Connect " + GetTransportSummary(), "Connect failed: " + ex.Message);
            Services.TestUtilityLog.Info("Transport", $"connect failed {GetTransportSummary()} error={Services.TestUtilityLog.OneLine(ex.Message)}");
        }
    }

    private void Disconnect_Click(object? sender, RoutedEventArgs e)
    {
        DisconnectTransport();
        Services.TestUtilityLog.Info("Transport", "disconnected " + GetTransportSummary());
    }

    private void MainWindow_Closing(object? sender, WindowClosingEventArgs e) => isClosing = true;

    private void MainWindow_Closed(object? sender, EventArgs e) => DisconnectTransport();

    /// <summary>
    /// Closes whatever is open and returns to Disconnected; the controls are left alone while the
    /// window is closing.
    /// </summary>
    private void DisconnectTransport()
    {
        // Both are set to null, so the next send finds nothing open and reconnects through
        // ConnectSocket.
        mainSocket?.Close();
        mainSocket = null;
        serialPort?.Close();
        serialPort = null;
        omegaJrMode = OmegaJrMode.Disconnected;
        if (isClosing)
            return;
        ConnectedLabel.IsVisible = false;
        ConnectButton.IsEnabled = true;
        DisconnectButton.IsEnabled = false;
        UpdateOmegaJrCommandAvailability();
    }

    /// <summary>
    /// Asks the DiagPort for PCC payload mode; any answer but OJR:PCC closes the port.
    /// </summary>
    private void NegotiateOmegaJr()
    {
        // Transition disables the PCC buttons while the negotiation exchange is in flight.
        omegaJrMode = OmegaJrMode.Transition;
        UpdateOmegaJrCommandAvailability();
        // SendOmegaJrKeys returns errors as text instead of throwing. A failed send therefore
        // lacks OJR:PCC and takes the disconnect branch.
        string answer = SendOmegaJrKeys(OMEGA_JR_NEGOTIATION_TEXT + "\r");
        Services.TestUtilityLog.Info("OmegaJr", "negotiation answer=" + Services.TestUtilityLog.OneLine(answer));
        if (!answer.Contains("OJR:PCC", StringComparison.Ordinal))
        {
            DisconnectTransport();
            ShowTxRx(OMEGA_JR_NEGOTIATION_TEXT, "OmegaJr DiagPort did not enter PCC mode: " + answer.Trim());
            return;
        }
        omegaJrMode = OmegaJrMode.Pcc;
        UpdateOmegaJrCommandAvailability();
        ShowTxRx(OMEGA_JR_NEGOTIATION_TEXT, answer.Trim());
    }

    /// <summary>
    /// Writes keys to the DiagPort and returns what it prints, or the error as text.
    /// </summary>
    private string SendOmegaJrKeys(string keys)
    {
        try
        {
            return transport!.SendReceive(Encoding.ASCII.GetBytes(keys));
        }
        catch (Exception ex)
        {
            Services.TestUtilityLog.Info("OmegaJr", "send failed error=" + Services.TestUtilityLog.OneLine(ex.Message));
            return "Error: " + ex.Message;
        }
    }

    private async void BtnOmegaJrDiagnostics_Click(object? sender, RoutedEventArgs e)
    {
        // ESC returns the DiagPort to its menu, which becomes the window's first screen.
        string screen = SendOmegaJrKeys("\x1b");
        // Diagnostics mode disables the PCC buttons while the dialog owns the port. The dialog
        // sends its own keys through SendOmegaJrKeys.
        omegaJrMode = OmegaJrMode.Diagnostics;
        UpdateOmegaJrCommandAvailability();
        await new OmegaJrDiagnosticsWindow(SendOmegaJrKeys, screen).ShowDialog(this);
        // After the dialog closes, negotiation runs again. It either restores PCC mode or closes
        // the port.
        NegotiateOmegaJr();
    }

    private void ShowTxRx(string tx, string rx)
    {
        // Both boxes are replaced together, so they always describe the same exchange.
        LastSentTextBox.Text = tx;
        LastResponseTextBox.Text = rx;
    }

    /// <summary>
    /// Given to the PCC service as its gate. With showError true, a refused payload is explained in
    /// the boxes.
    /// </summary>
    private bool PreparePccSend(string payload) => CanSendPcc(payload, true);

    /// <summary>
    /// The one send path: protocol 5 through the FD CF translation, 4 as IFSF frames, the others as
    /// PCC frames. Returns the raw reply with showRaw, else its text; errors come back as text.
    /// </summary>
    private string SendCommand(string command, bool showRaw, bool updateMain)
    {
        string reply;
        try
        {
            // Protocols 1, 2, 3 and 6 all go to the PCC service. IFSF builds a fresh service per
            // call with an empty-string provider and joins its reply lines.
            string? raw = protocol switch
            {
                5 => fdService!.SendPccLike(command),
                4 => string.Join(Environment.NewLine, new Services.IfsfFramedService(transport!, () => string.Empty).SendIfsf(command)),
                _ => pccService!.Send(command),
            };
            // PreparePccSend has already shown why the payload was blocked.
            if (raw is null)
                return "Blocked: " + command;
            // Raw replies keep their frame bytes. Callers such as the tank read use them to tell a
            // framed reply from NAK or error text.
            reply = showRaw ? raw : ExtractReplyText(raw);
        }
        catch (Exception ex)
        {
            Services.TestUtilityLog.Info("Send", $"{GetProtocolName()} tx={Services.TestUtilityLog.OneLine(command)} error={Services.TestUtilityLog.OneLine(ex.Message)}");
            reply = "Error: " + ex.Message;
        }

        // Callers that pass false, such as Price All and the tank read, show their own combined
        // output.
        if (updateMain)
            ShowTxRx(command, RenderControlBytes(reply));
        return reply;
    }

    private void SendAndShow(string payload) => SendCommand(payload, false, true);

    /// <summary>
    /// The text between STX and ETX of a PCC reply, or "NAK"; FD CF and IFSF replies have no
    /// frame and come back whole.
    /// </summary>
    private static string ExtractReplyText(string raw)
    {
        int stx = raw.IndexOf('\u0002');
        int etx = stx < 0 ? -1 : raw.IndexOf('\u0003', stx + 1);
        if (etx > stx)
            return raw[(stx + 1)..etx];
        return raw.Contains('\u0015') ? "NAK" : raw;
    }

    private static string RenderControlBytes(string text)
    {
        var rendered = new StringBuilder();
        foreach (char c in text)
        {
            rendered.Append(c switch
            {
                '\u0002' => "<STX>",
                '\u0003' => "<ETX>",
                '\u0006' => "<ACK>",
                '\u0015' => "<NAK>",
                '\r' or '\n' => c.ToString(),
                _ when char.IsControl(c) => $"<{(int)c:X2}>",
                _ => c.ToString(),
            });
        }
        return rendered.ToString();
    }

    private void DispenserCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e) =>
        CurrentDispenserLabel.Text = "Selected: " + SelectedDispenser;

    /// <summary>
    /// The X suffix asks for extended status when the box is checked.
    /// </summary>
    private void GlobalF1_Click(object? sender, RoutedEventArgs e) => SendAndShow(ChkExtendedStatus.IsChecked == true ? "F1X" : "F1");

    private void GlobalFE_Click(object? sender, RoutedEventArgs e) => SendAndShow(ChkExtendedStatus.IsChecked == true ? "FEX" : "FE");

    private void GlobalLic_Click(object? sender, RoutedEventArgs e) => SendAndShow("*L");

    private void GlobalSysVersion_Click(object? sender, RoutedEventArgs e) => SendAndShow("K");

    private void BtnReadFiles_Click(object? sender, RoutedEventArgs e) => SendAndShow("*F");

    /// <summary>
    /// The current credit and cash prices as two six-digit fields, scaled by the price decimals
    /// box. Bad decimals, or a price that needs more than six digits, is shown and gives null.
    /// </summary>
    private string? ScaledPricePair()
    {
        // NumberStyles.None rejects a minus sign, which with the upper check limits decimals to 0
        // to 6. Empty text fails to parse.
        if (!int.TryParse(PriceDecimalsTextBox.Text, NumberStyles.None, CultureInfo.InvariantCulture, out int decimals) || decimals > 6)
        {
            ShowTxRx(string.Empty, "Price not sent: price decimals must be a whole number from 0 to 6.");
            return null;
        }
        // The scale is 10 to the power of decimals. For example, 1.239 at 3 decimals gives 1239,
        // written "001239". At 2 decimals, 123.9 rounds away from zero to 124, written "000124".
        decimal scale = 1m;
        for (int i = 0; i < decimals; i++)
            scale *= 10m;
        decimal credit = decimal.Round(currentPrice.CreditPrice * scale, 0, MidpointRounding.AwayFromZero);
        decimal cash = decimal.Round(currentPrice.CashPrice * scale, 0, MidpointRounding.AwayFromZero);
        if (credit > 999999m || cash > 999999m)
        {
            ShowTxRx(string.Empty, $"Price not sent: at {decimals} price decimals a price needs more than six digits.");
            return null;
        }
        return credit.ToString("000000", CultureInfo.InvariantCulture) + cash.ToString("000000", CultureInfo.InvariantCulture);
    }

    private void BtnSendPrice_Click(object? sender, RoutedEventArgs e)
    {
        string? prices = ScaledPricePair();
        if (prices is not null)
            SendAndShow($"J{SelectedDispenser}{SelectedHose}W{prices}");
    }

    private void BtnPriceAll_Click(object? sender, RoutedEventArgs e)
    {
        string? prices = ScaledPricePair();
        if (prices is null)
            return;
        var sent = new List<string>();
        var received = new List<string>();
        // Writes every hose 1 to 6 whatever hose is selected. Each failure becomes its own reply
        // line, and the loop carries on.
        for (int hose = 1; hose <= 6; hose++)
        {
            string payload = $"J{SelectedDispenser}{hose}W{prices}";
            sent.Add(payload);
            received.Add(SendCommand(payload, false, false));
        }
        ShowTxRx(string.Join(Environment.NewLine, sent), string.Join(Environment.NewLine, received));
    }

    /// <summary>
    /// The dialog's prices become the current pair and its decimals go to the price decimals box,
    /// then they are sent as Send Price sends them. Cancel sends nothing.
    /// </summary>
    private async void BtnCustomPrice_Click(object? sender, RoutedEventArgs e)
    {
        // The dialog starts from the current prices and the decimals text. A null result means it
        // was cancelled.
        var result = await new CustomPriceWindow(currentPrice, PriceDecimalsTextBox.Text).ShowDialog<CustomPriceResult?>(this);
        if (result is null)
            return;
        currentPrice = result;
        PriceDecimalsTextBox.Text = result.PriceDecimals.ToString(CultureInfo.InvariantCulture);
        // Send Price reads the decimals box that was just set, so the new decimals apply to this
        // send.
        BtnSendPrice_Click(sender, e);
    }

    /// <summary>
    /// D followed by twelve zeros.
    /// </summary>
    private void BtnDisable_Click(object? sender, RoutedEventArgs e) => SendAndShow($"J{SelectedDispenser}{SelectedHose}D000000000000");

    private void BtnReadGradeUnitPrice_Click(object? sender, RoutedEventArgs e) => SendAndShow($"J{SelectedDispenser}{SelectedHose}R");

    // Mode 1, fill-up limit 999999, volume 000000.
    private void BtnAuthorize_Click(object? sender, RoutedEventArgs e) => SendAndShow($"A{SelectedDispenser}{SelectedHose}1999999000000");

    private void BtnDeauthorize_Click(object? sender, RoutedEventArgs e) => SendAndShow("N" + SelectedDispenser);

    private void QuickStop_Click(object? sender, RoutedEventArgs e) => SendAndShow("C" + SelectedDispenser);

    private void BtnResume_Click(object? sender, RoutedEventArgs e) => SendAndShow("D" + SelectedDispenser);

    private void BtnPayout_Click(object? sender, RoutedEventArgs e) => SendAndShow($"B{SelectedDispenser}C");

    private void BtnGetTotals_Click(object? sender, RoutedEventArgs e) => SendAndShow($"I{SelectedDispenser}{SelectedHose}");

    private void BtnGetTransData_Click(object? sender, RoutedEventArgs e) => SendAndShow($"B{SelectedDispenser}R");

    // Hose n maps to grade n.
    private void BtnAssignGradeMap_Click(object? sender, RoutedEventArgs e) => SendAndShow($"M{SelectedDispenser}123456");

    private void BtnReserve_Click(object? sender, RoutedEventArgs e) => SendAndShow("R" + SelectedDispenser);

    private void BtnReleaseReservation_Click(object? sender, RoutedEventArgs e) => SendAndShow("U" + SelectedDispenser);

    private void BtnReaderCommands_Click(object? sender, RoutedEventArgs e) => SendAndShow("*R" + SelectedDispenser);

    private void BtnOtherDevices_Click(object? sender, RoutedEventArgs e) => SendAndShow("*D");

    /// <summary>
    /// Keeps the data of a framed *T reply for Write Tank Configuration; NAK and errors keep nothing.
    /// </summary>
    private void BtnReadTankCfg_Click(object? sender, RoutedEventArgs e)
    {
        // The reply is fetched raw, so the STX check below can tell a framed reply from NAK,
        // "Blocked" or error text.
        string raw = SendCommand("*T", true, false);
        string text = ExtractReplyText(raw);
        ShowTxRx("*T", RenderControlBytes(text));
        if (raw.Contains('\u0002'))
            lastTankConfiguration = text;
    }

    private void BtnWriteTankCfg_Click(object? sender, RoutedEventArgs e)
    {
        if (lastTankConfiguration is null)
        {
            ShowTxRx(string.Empty, "Nothing sent: read the tank configuration first; *W writes back the data of the last *T reply.");
            return;
        }
        // The stored data goes back unchanged after the *W prefix.
        SendAndShow("*W" + lastTankConfiguration);
    }

    private async void GlobalCustom_Click(object? sender, RoutedEventArgs e) =>
        await new CustomCommandWindow(SendCommand, GetProtocolName(), RenderControlBytes).ShowDialog(this);

    private async void BtnPriceSign_Click(object? sender, RoutedEventArgs e) =>
        await new PriceSignTestWindow(SendCommand, RenderControlBytes).ShowDialog(this);

    private void BtnHelp_Click(object? sender, RoutedEventArgs e) =>
        ShowTxRx(
            Title ?? string.Empty,
            "Protocols: PCC, PAM, Hyper PIB, IFSF, FD Socket, OmegaJr DiagPort (serial only)" + Environment.NewLine +
            "Log file: " + Services.TestUtilityLog.LogFilePath);
}
