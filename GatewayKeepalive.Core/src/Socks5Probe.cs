/*
 * Performs a client-side SOCKS5 CONNECT handshake over a stream that is already open, offering
 * only the no-authentication method. ConnectAsync first encodes the target, then writes the
 * greeting and checks the method reply. It then sends the CONNECT request and drains the
 * variable-length bound address, so the stream is left positioned just after the reply. Malformed
 * replies raise InvalidDataException, refusals by the server raise Socks5Exception carrying the
 * server's code, and an early end of stream raises EndOfStreamException.
 */
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GatewayKeepalive.Core;

/// <summary>
/// Exposes the raw method byte from the greeting reply or the REP byte from the CONNECT reply.
/// </summary>
public sealed class Socks5Exception(byte replyCode, string message) : IOException(message)
{
    public byte ReplyCode { get; } = replyCode;
}

public static class Socks5Probe
{
    private const byte Version = 0x05;
    private const byte NoAuthentication = 0x00;

    public static async Task ConnectAsync(
        Stream stream,
        string host,
        int port,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ct.ThrowIfCancellationRequested();
        if (port is < 1 or > 65535)
        {
            throw new ArgumentOutOfRangeException(nameof(port));
        }

        // The target is encoded before anything is written, so an invalid host fails without
        // sending any bytes to the proxy.
        var address = EncodeTarget(host);
        // Greeting is version 5, one method offered, and that method is no-authentication.
        await WriteAllAsync(stream, new byte[] { Version, 0x01, NoAuthentication }, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        var greetingReply = new byte[2];
        await ReadExactlyAsync(stream, greetingReply, ct).ConfigureAwait(false);
        if (greetingReply[0] != Version)
        {
            throw new InvalidDataException($"SOCKS5 握手响应版本无效：{greetingReply[0]}。");
        }

        if (greetingReply[1] != NoAuthentication)
        {
            var message = greetingReply[1] switch
            {
                0x02 => "SOCKS5 服务要求用户名密码认证；程序仅提供无认证。",
                0xFF => "SOCKS5 服务不接受无认证方式。",
                _ => $"SOCKS5 服务选择了未提供的方法：0x{greetingReply[1]:X2}。",
            };
            throw new Socks5Exception(greetingReply[1], message);
        }

        // Request layout is VER, CMD, RSV, the ATYP-prefixed address, then a two-byte port; for an
        // IPv4 target that is 3 + 5 + 2 = 10 bytes.
        var request = new byte[3 + address.Length + 2];
        request[0] = Version;
        request[1] = 0x01;              // CONNECT
        request[2] = 0x00;              // RSV
        address.CopyTo(request, 3);
        // Port is written big-endian, so 1080 (0x0438) becomes 0x04 then 0x38.
        request[^2] = (byte)(port >> 8);
        request[^1] = (byte)port;
        await WriteAllAsync(stream, request, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);

        var reply = new byte[4];
        await ReadExactlyAsync(stream, reply, ct).ConfigureAwait(false);
        if (reply[0] != Version)
        {
            throw new InvalidDataException($"SOCKS5 CONNECT 响应版本无效：{reply[0]}。");
        }

        if (reply[2] != 0x00)
        {
            throw new InvalidDataException($"SOCKS5 CONNECT 响应保留字段无效：{reply[2]}。");
        }

        // The bound address and port are read before REP is checked, so the whole reply is
        // consumed even when the connect is refused.
        await ConsumeBoundEndpointAsync(stream, reply[3], ct).ConfigureAwait(false);

        if (reply[1] != 0x00)
        {
            throw new Socks5Exception(reply[1], $"SOCKS5 CONNECT 被拒绝，REP=0x{reply[1]:X2}。");
        }
    }

    /// <summary>
    /// Returns ATYP followed by the address: 0x01 plus 4 bytes for IPv4, 0x04 plus 16 bytes for
    /// IPv6, or 0x03 plus a length byte and ASCII for a name. For example, "example.com" gives
    /// 0x03, 11, then its 11 characters.
    /// </summary>
    private static byte[] EncodeTarget(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("SOCKS5 目标主机为空。", nameof(host));
        }

        host = host.Trim();
        if (host.Contains('\0') || host.Contains('/') || host.Contains('\\'))
        {
            throw new ArgumentException("SOCKS5 目标主机格式无效。", nameof(host));
        }

        if (IPAddress.TryParse(host, out var address))
        {
            var bytes = address.GetAddressBytes();
            if (address.AddressFamily == AddressFamily.InterNetwork)
            {
                return [0x01, .. bytes];
            }

            if (address.AddressFamily == AddressFamily.InterNetworkV6)
            {
                return [0x04, .. bytes];
            }

            throw new ArgumentException("SOCKS5 目标地址类型不受支持。", nameof(host));
        }

        // Names are converted to their IDNA ASCII form and trailing dots are removed; the single
        // length byte limits the result to 255 bytes.
        var ascii = new IdnMapping().GetAscii(host).TrimEnd('.');
        if (ascii.Length is 0 or > 255)
        {
            throw new ArgumentException("SOCKS5 域名长度无效。", nameof(host));
        }

        var labelBytes = Encoding.ASCII.GetBytes(ascii);
        if (labelBytes.Length is 0 or > 255)
        {
            throw new ArgumentException("SOCKS5 域名长度无效。", nameof(host));
        }

        return [0x03, (byte)labelBytes.Length, .. labelBytes];
    }

    private static async Task ConsumeBoundEndpointAsync(
        Stream stream,
        byte addressType,
        CancellationToken ct)
    {
        // A domain reply carries its own length byte, so one extra byte is read first to learn how
        // many address bytes follow.
        int payloadLength = addressType switch
        {
            0x01 => 4,      // IPv4
            0x04 => 16,     // IPv6
            0x03 => await ReadOneAsync(stream, ct).ConfigureAwait(false), // 域名长度
            _ => throw new InvalidDataException($"SOCKS5 响应 ATYP 无效：0x{addressType:X2}。"),
        };

        if (addressType == 0x03 && payloadLength == 0)
        {
            throw new InvalidDataException("SOCKS5 响应中的域名为空。");
        }

        // BND.PORT 同样必须读完。
        var buffer = new byte[payloadLength + 2];
        await ReadExactlyAsync(stream, buffer, ct).ConfigureAwait(false);
    }

    private static async Task<byte> ReadOneAsync(Stream stream, CancellationToken ct)
    {
        var one = new byte[1];
        await ReadExactlyAsync(stream, one, ct).ConfigureAwait(false);
        return one[0];
    }

    /// <summary>
    /// Loops because a single ReadAsync may return fewer bytes than asked; a zero-byte read means
    /// the peer closed before the buffer filled.
    /// </summary>
    internal static async Task ReadExactlyAsync(
        Stream stream,
        Memory<byte> buffer,
        CancellationToken ct)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            ct.ThrowIfCancellationRequested();
            var received = await stream.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            if (received == 0)
            {
                throw new EndOfStreamException("SOCKS5 响应在完整读取前结束。");
            }

            read += received;
        }
    }

    private static async Task WriteAllAsync(
        Stream stream,
        ReadOnlyMemory<byte> buffer,
        CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        await stream.WriteAsync(buffer, ct).ConfigureAwait(false);
    }
}
