using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace FD2TestUtility.Services;

public sealed class PccFramedService
{
    private const byte Stx = 0x02;
    private const byte Etx = 0x03;
    private const byte Nak = 0x15;

    private readonly TransportHelper transport;
    private readonly Func<bool> useLrc;
    private readonly Func<string, bool> prepare;

    public PccFramedService(
        Action connect,
        Func<Socket?> socket,
        Func<SerialPort?> serial,
        Func<bool> isSerial,
        Func<bool> useLrc,
        Func<string, bool> prepare)
    {
        transport = new TransportHelper(connect, socket, serial, isSerial);
        this.useLrc = useLrc;
        this.prepare = prepare;
    }

    /// <summary>
    /// Sends STX payload ETX, plus the LRC while useLrc is true, and returns the raw reply (ACK,
    /// STX, text, ETX and LRC, or a lone NAK). Returns null without sending when prepare refuses
    /// the payload; a reply that does not arrive in time throws.
    /// </summary>
    public string? Send(string payload)
    {
        if (!prepare(payload))
            return null;

        bool lrc = useLrc();
        var frame = new List<byte> { Stx };
        frame.AddRange(Encoding.Latin1.GetBytes(payload));
        frame.Add(Etx);
        if (lrc)
            frame.Add(ComputeLrc(frame));

        using var operation = TestUtilityLog.Begin("PCC", $"Send lrc={lrc} tx={TestUtilityLog.OneLine(payload)}");
        try
        {
            transport.Write(frame.ToArray());
            var reply = new List<byte>();
            bool inFrame = false;
            bool etxRead = false;
            while (true)
            {
                int value = transport.ReadByte(TransportHelper.ReplyTimeoutMs);
                if (value < 0)
                    throw new TimeoutException("No reply from the device.");
                reply.Add((byte)value);
                // After ETX only the LRC byte is left to read.
                if (etxRead || (value == Nak && !inFrame))
                    break;
                if (value == Stx)
                    inFrame = true;
                else if (value == Etx && inFrame)
                {
                    if (!lrc)
                        break;
                    etxRead = true;
                }
            }

            var response = Encoding.Latin1.GetString(reply.ToArray());
            operation.Complete($"complete rx={TestUtilityLog.OneLine(response)}");
            return response;
        }
        catch (Exception ex)
        {
            operation.Fail(ex, "failed");
            throw;
        }
    }

    /// <summary>
    /// XOR of every byte after STX, up to and including ETX.
    /// </summary>
    private static byte ComputeLrc(List<byte> frame)
    {
        byte lrc = 0;
        for (int i = 1; i < frame.Count; i++)
            lrc ^= frame[i];
        return lrc;
    }
}
