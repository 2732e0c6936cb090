using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using System.Text;

namespace FD2TestUtility.Services;

public sealed class TransportHelper
{
    // The first reply byte may take a while; after it, a pause of QuietMs means the peer is done.
    internal const int ReplyTimeoutMs = 3000;
    private const int QuietMs = 150;

    private readonly Action connect;
    private readonly Func<Socket?> socket;
    private readonly Func<SerialPort?> serial;
    private readonly Func<bool> isSerial;

    public TransportHelper(Action connect, Func<Socket?> socket, Func<SerialPort?> serial, Func<bool> isSerial)
    {
        this.connect = connect;
        this.socket = socket;
        this.serial = serial;
        this.isSerial = isSerial;
    }

    public string SendReceive(byte[] request)
    {
        Write(request);
        var reply = new List<byte>();
        for (int value = ReadByte(ReplyTimeoutMs); value >= 0; value = ReadByte(QuietMs))
            reply.Add((byte)value);
        return Encoding.UTF8.GetString(reply.ToArray());
    }

    /// <summary>
    /// Opens the link through the connect delegate when nothing is open for the current transport.
    /// </summary>
    internal void Write(byte[] data)
    {
        if (isSerial() ? serial()?.IsOpen != true : socket()?.Connected != true)
            connect();
        if (isSerial())
            serial()!.Write(data, 0, data.Length);
        else
            socket()!.Send(data);
    }

    /// <summary>
    /// Returns the next byte, or -1 when none arrives within the timeout or the peer has closed.
    /// </summary>
    internal int ReadByte(int timeoutMs)
    {
        if (isSerial())
        {
            var port = serial()!;
            port.ReadTimeout = timeoutMs;
            try
            {
                return port.ReadByte();
            }
            catch (TimeoutException)
            {
                return -1;
            }
        }

        var open = socket()!;
        if (!open.Poll(TimeSpan.FromMilliseconds(timeoutMs), SelectMode.SelectRead))
            return -1;
        var one = new byte[1];
        return open.Receive(one) == 1 ? one[0] : -1;
    }
}
