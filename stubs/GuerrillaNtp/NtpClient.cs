// Stand-in for the GuerrillaNtp package, which the package registry does not serve. Only the
// members that TimeSyncService calls: NtpClient(EndPoint, TimeSpan), Query() and NtpClock.UtcNow,
// doing a real SNTP (RFC 4330) exchange over UDP.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace GuerrillaNtp;

/// <summary>
/// The local clock corrected by the offset that one NTP exchange measured.
/// </summary>
public sealed class NtpClock
{
    private readonly TimeSpan _offset;

    internal NtpClock(TimeSpan offset) => _offset = offset;

    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow + _offset;
}

public sealed class NtpClient
{
    private static readonly DateTime Epoch = new(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private readonly EndPoint _endpoint;
    private readonly TimeSpan _timeout;

    public NtpClient(EndPoint endpoint, TimeSpan timeout)
    {
        _endpoint = endpoint;
        _timeout = timeout;
    }

    /// <summary>
    /// Throws SocketException on a timeout or an unreachable server, and InvalidDataException on
    /// a reply that is not a server reply with a transmit time.
    /// </summary>
    public NtpClock Query()
    {
        using var socket = new Socket(SocketType.Dgram, ProtocolType.Udp);
        socket.ReceiveTimeout = socket.SendTimeout = (int)_timeout.TotalMilliseconds;
        socket.Connect(_endpoint);

        var request = new byte[48];
        request[0] = 0x23; // LI 0, version 4, mode 3 (client)
        var t1 = DateTime.UtcNow;
        WriteTimestamp(request, 40, t1);
        socket.Send(request);

        var reply = new byte[48];
        int received = socket.Receive(reply);
        var t4 = DateTime.UtcNow;
        if (received < 48 || (reply[0] & 0x07) != 4 || BinaryPrimitives.ReadUInt64BigEndian(reply.AsSpan(40)) == 0)
            throw new InvalidDataException("Geçersiz NTP yanıtı");

        var t2 = ReadTimestamp(reply, 32);
        var t3 = ReadTimestamp(reply, 40);
        return new NtpClock(((t2 - t1) + (t3 - t4)) / 2);
    }

    private static DateTime ReadTimestamp(byte[] buffer, int offset)
    {
        ulong seconds = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset));
        ulong fraction = BinaryPrimitives.ReadUInt32BigEndian(buffer.AsSpan(offset + 4));
        return Epoch.AddTicks((long)(seconds * TimeSpan.TicksPerSecond + (fraction * TimeSpan.TicksPerSecond >> 32)));
    }

    private static void WriteTimestamp(byte[] buffer, int offset, DateTime time)
    {
        var ticks = (time - Epoch).Ticks;
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset), (uint)(ticks / TimeSpan.TicksPerSecond));
        BinaryPrimitives.WriteUInt32BigEndian(buffer.AsSpan(offset + 4), (uint)(((ulong)(ticks % TimeSpan.TicksPerSecond) << 32) / TimeSpan.TicksPerSecond));
    }
}
