using System;
using System.Text;

namespace FD2TestUtility.Services;

public sealed class FdCfTextService
{
    private readonly TransportHelper transport;
    public FdCfTextService(TransportHelper transport) => this.transport = transport;

    // Send FD CF text exactly as entered (normalized to CRLF)
    public string SendRawCfText(string cfText)
    {
        var normalized = NormalizeToCRLF(cfText);
        var bytes = Encoding.UTF8.GetBytes(normalized);
        // The log entry shows the text after CRLF normalization, which is what is sent, not what
        // the caller typed.
        using var operation = TestUtilityLog.Begin("FD Socket", $"SendRawCfText bytes={bytes.Length} tx={TestUtilityLog.OneLine(normalized)}");
        try
        {
            var response = transport.SendReceive(bytes);
            operation.Complete($"complete responseLen={response.Length}");
            return response;
        }
        catch (Exception ex)
        {
            operation.Fail(ex, "failed");
            // Rethrows after logging so the caller still sees the transport failure; the operation
            // is disposed either way.
            throw;
        }
    }

    // Translate PCC-like commands to FD CF (sent to the FD socket)
    public string SendPccLike(string pccCommand)
    {
        if (string.IsNullOrWhiteSpace(pccCommand))
            return string.Empty;

        // If user typed CF text (has '='), pass it through as-is
        if (pccCommand.IndexOf('=') >= 0 || pccCommand.IndexOf('\n') >= 0 || pccCommand.IndexOf('\r') >= 0)
            return SendRawCfText(pccCommand);

        // Commands are matched upper-case, so "d01" and "D01" both give RESUME for
        // FuelingPosition=01.
        var c = pccCommand.Trim().ToUpperInvariant();
        if (c.Length == 0) return string.Empty;

        // J{FP}{HOSE}W{6T1DIGITS}{6T2DIGITS} -> PRICE (Tier1/Tier2)
        if (c[0] == 'J') return TranslatePccJToFd(c);

        // A{FP}{HOSE}{MODE}{LIMIT6}
        if (c[0] == 'A' && !c.StartsWith("AUTH")) return TranslatePccAToFd(c);

        // D/C/N/B mapping to FD verbs (FP-based)
        if (c[0] == 'D' && c.Length >= 3) return SendCFBlock("RESUME", "FuelingPosition", c.Substring(1, 2));
        // Only characters 1-2 are taken as the position; "C0" is too short and falls through to
        // the fallback block with verb "C0".
        if (c[0] == 'C' && c.Length >= 3) return SendCFBlock("STOP", "FuelingPosition", c.Substring(1, 2));
        if (c[0] == 'N' && c.Length >= 3) return SendCFBlock("DEAUTHORIZE", "FuelingPosition", c.Substring(1, 2));
        if (c[0] == 'B' && c.Length >= 3) return SendCFBlock("SALEINFO", "FuelingPosition", c.Substring(1, 2));

        // Others that PCC documents, but FD may not support
        if (c == "F1" || c == "FE" || c == "*T")
            return "Error=SYSTEM_INVALID_FUNC\r\nCode=1\r\nMessage=Unknown command\r\n";

        // If a PCC-style AUTH shorthand is used ("AUTHXXYZZZZZZ")
        if (c.StartsWith("AUTHF") && c.Length >= 6)
            return SendFdAuthorizeFillup(c.Substring(5, 2), null);
        // Checked after AUTHF so a fill-up shorthand is not taken as a limit authorize; "AUTH03"
        // gives FuelingPosition=03, MOP=1, Limit=000000.
        if (c.StartsWith("AUTH") && c.Length >= 6)
            return SendFdAuthorizeMopLimit(c.Substring(4, 2), null, 1, 0); // default MOP 1 (off)

        // Fallback: send CF block (verb + FP)
        return SendCFBlock(c, "FuelingPosition", "01");
    }

    // Build/send a CF block quickly
    private string SendCFBlock(string verb, string key, string val)
    {
        var sb = new StringBuilder();
        sb.Append(verb).Append("\r\n");
        sb.Append(key).Append('=').Append(val).Append("\r\n");
        return SendRawCfText(sb.ToString());
    }

    // AUTHORIZE with MOP and 6-digit money limit (unit implied by context; tests use cents)
    private string SendFdAuthorizeMopLimit(string fp, int? hose, int mop, int limitCents)
    {
        var sb = new StringBuilder();
        sb.Append("AUTHORIZE\r\n");
        sb.Append("FuelingPosition=").Append(fp).Append("\r\n");
        if (hose.HasValue) sb.Append("Hose=").Append(hose.Value).Append("\r\n");
        sb.Append("MOP=").Append(mop).Append("\r\n");
        // Always six digits: 1234 becomes "001234"; a value above 999999 prints more digits.
        sb.Append("Limit=").Append(limitCents.ToString("000000")).Append("\r\n"); // 6 digits
        return SendRawCfText(sb.ToString());
    }

    // AUTHORIZE FILLUP
    private string SendFdAuthorizeFillup(string fp, int? hose)
    {
        var sb = new StringBuilder();
        sb.Append("AUTHORIZE\r\n");
        sb.Append("FuelingPosition=").Append(fp).Append("\r\n");
        if (hose.HasValue) sb.Append("Hose=").Append(hose.Value).Append("\r\n");
        sb.Append("MOP=F\r\n");
        // All nines stands for an open fill-up, matching the "999999" limit test in the A
        // translation.
        sb.Append("Limit=999999\r\n");
        return SendRawCfText(sb.ToString());
    }

    // J => PRICE (FD Tier1/Tier2)
    private string TranslatePccJToFd(string upper)
    {
        // J{FP2}{HOSE1}W{6T1}{6T2}
        if (upper.Length < 17) // minimal check
            return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed J command\r\n";

        var fp = upper.Substring(1, 2);
        var hoseCh = upper[3];
        // Digit character to number, e.g. '2' gives 2; a non-digit gives a value outside 0-9 and
        // is not rejected.
        int hoseNum = hoseCh - '0';

        // The first 'W' is used, searched from the start, so a 'W' in the position field would
        // shift the tiers.
        int w = upper.IndexOf('W');
        // Six digits for each tier must follow the W: "J011W001234005678" has W at 4, and 4+13 =
        // 17 equals the length.
        if (w < 0 || w + 1 + 6 + 6 > upper.Length)
            return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed J command\r\n";

        var t1 = upper.Substring(w + 1, 6);
        var t2 = upper.Substring(w + 7, 6);
        // "001234" becomes "1234" and "000000" becomes "0", so a zero price is never sent as an
        // empty value.
        var t1Num = TrimLeftZeros(t1);
        var t2Num = TrimLeftZeros(t2);

        return SendFdPriceTier12(fp, hoseNum, t1Num, t2Num);
    }

    // A => DEAUTHORIZE or AUTHORIZE variants
    private string TranslatePccAToFd(string upper)
    {
        // A{FP2}{HOSE1}{MODE}{LIMIT6}
        if (upper.Length < 11)
            return "Error=SYSTEM_INVALID_DATA\r\nCode=2\r\nMessage=Malformed A command\r\n";

        var fp = upper.Substring(1, 2);
        char mode = upper[4];
        var limit = upper.Substring(5, 6);

        // Mode '4' returns before the limit is read, so its limit digits are ignored.
        if (mode == '4') // Deauthorize/stop
            return SendCFBlock("DEAUTHORIZE", "FuelingPosition", fp);

        // Fillup when limit is all 9's
        if (limit == "999999")
            return SendFdAuthorizeFillup(fp, null);

        // Map PCC mode codes to FD MOP "codes":
        // PCC modes 0/2 -> MOP=2 (preset) ; all other modes -> MOP=1
        int mopCode =
            (mode == '0' || mode == '2') ? 2 :    // preset
            (mode == '1' || mode == '3') ? 1 : 1; // default off

        // Six characters always fit in an int, but a non-digit throws FormatException out of this
        // method.
        int amount = int.Parse(TrimLeftZeros(limit));
        return SendFdAuthorizeMopLimit(fp, null, mopCode, amount);
    }

    // PRICE command with Tier1/Tier2 (and optional SlowdownPoint)
    private string SendFdPriceTier12(string fp, int hose, string? tier1, string? tier2, string? slowdownPoint = null)
    {
        var sb = new StringBuilder();
        sb.Append("PRICE\r\n");
        sb.Append("FuelingPosition=").Append(fp).Append("\r\n");
        if (!string.IsNullOrEmpty(slowdownPoint))
            sb.Append("SlowdownPoint=").Append(slowdownPoint).Append("\r\n");
        sb.Append("Hose=").Append(hose).Append("\r\n");
        sb.Append("Tier1=").Append(tier1).Append("\r\n");
        sb.Append("Tier2=").Append(tier2).Append("\r\n");
        return SendRawCfText(sb.ToString());
    }

    // Normalize to CRLF CF endings
    private string NormalizeToCRLF(string? s)
    {
        if (string.IsNullOrEmpty(s)) return string.Empty;
        // Folds CRLF first so it is not doubled, then lone CR, leaving only LF to expand.
        string lf = s.Replace("\r\n", "\n").Replace("\r", "\n");
        return lf.Replace("\n", "\r\n");
    }
    private string TrimLeftZeros(string? s)
    {
        var t = (s ?? string.Empty).TrimStart('0');
        return t.Length > 0 ? t : "0";
    }
}
