/*
 * Wraps an XML message in a hex-encoded IFSF frame, sends it over the shared transport and splits
 * the reply into framed messages. SendIfsf always uses type 1, whose MD5 checksum covers the
 * message plus the passphrase read on each send. The reply string's UTF-8 bytes are then parsed
 * frame by frame into a queue.
 */
using System;
using System.Collections.Generic;
using System.Text;
using FDUtils;

namespace FD2TestUtility.Services;

public sealed class IfsfFramedService
{
    private readonly TransportHelper transport;
    private readonly Func<string> getPassphrase;

    public IfsfFramedService(TransportHelper transport, Func<string> getPassphrase)
    {
        this.transport = transport;
        this.getPassphrase = getPassphrase;
    }

    public Queue<string> SendIfsf(string xml)
    {
        var request = BuildIfsfMessage(xml, 1); // MD5
        var response = transport.SendReceive(request);
        // An empty reply yields an empty queue; a failure reaches the caller.
        if (string.IsNullOrEmpty(response)) return new Queue<string>();
        var message = Encoding.UTF8.GetBytes(response);
        return EnqueueReceivedData(message);
    }

    private byte[] BuildIfsfMessage(string message, int encryptionType)
    {
        // The header is eight hex digits of the message length and four of the type, so "ABC" with
        // type 1 starts "000000030001" before the checksum and payload.
        var messageLength = message.Length.ToString("X8");
        var encryptionTypeStr = encryptionType.ToString("X4");
        var checksum = Utils.MD5(message + getPassphrase());
        var payload = Utils.CharStringToHexString(message);
        var hex = messageLength + encryptionTypeStr;
        if (encryptionType == 1) hex += checksum;
        hex += payload;
        return Utils.ConvertHexStringToByteArray(hex);
    }

    private Queue<string> EnqueueReceivedData(byte[] message)
    {
        var q = new Queue<string>();
        try
        {
            var hex = Utils.ByteArrayToHexString(message);
            int lastLength = 0;
            while (hex.Length > 0 && lastLength != hex.Length)
            {
                lastLength = hex.Length;
                var messageLength = Convert.ToInt32(hex.Substring(0, 8), 16);
                var enc = Convert.ToInt16(hex.Substring(8, 4), 16);
                var index = 12;
                // Skip the 12 header digits, plus 32 more for a type 1 checksum; a length field of
                // 00000003 then takes the next 6 hex digits as payload.
                if (enc == 1) index += 32;
                var payload = hex.Substring(index, messageLength * 2);
                index += messageLength * 2;
                hex = hex.Substring(index);
                var text = Utils.HexStringToCharString(payload);
                q.Enqueue(text);
            }
        }
        catch (Exception ex)
        {
            // A short or non-hex frame surfaces as a FormatException carrying the original error.
            throw new FormatException("Malformed IFSF reply: " + ex.Message, ex);
        }
        return q;
    }
}
