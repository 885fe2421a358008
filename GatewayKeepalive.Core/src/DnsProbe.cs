/*
 * Resolves a host name to IPv4 addresses by sending one DNS A query over UDP to a given IPv4
 * server, optionally from a chosen local address. QueryAAsync builds the query with a random
 * transaction ID, accepts the reply only from the exact server endpoint, and resends over TCP when
 * the reply has the truncation bit set. ParseResponse then walks the whole message, checking the
 * header flags, the echoed question and every record, and collects only answer-section A records.
 * Malformed replies raise InvalidDataException, DNS error codes raise DnsQueryException, and a
 * reply with no A records is also rejected.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace GatewayKeepalive.Core;

/// <summary>Raised when a DNS server returns a valid but unsuccessful DNS response.</summary>
public sealed class DnsQueryException : IOException
{
    public DnsQueryException(int responseCode, string message) : base(message)
    {
        ResponseCode = responseCode;
    }

    /// <summary>
    /// Carries the 4-bit RCODE from the response flags; ParseResponse throws this only for values 1
    /// to 15, e.g. flags 0x8183 yield 3.
    /// </summary>
    public int ResponseCode { get; }
}

/// <summary>Small strict DNS A-record probe used to verify each transaction side.</summary>
public static class DnsProbe
{
    public const int DefaultPort = 53;
    /// <summary>
    /// The fixed DNS header holds the ID, the flags and the four section counts, each a big-endian
    /// 16-bit field at offsets 0, 2, 4, 6, 8 and 10.
    /// </summary>
    private const int HeaderLength = 12;
    /// <summary>
    /// Also bounds the port check in QueryAAsync, since it equals 65535.
    /// </summary>
    private const int MaximumMessageLength = ushort.MaxValue;

    /// <summary>
    /// Queries the standard port 53.
    /// </summary>
    public static Task<IPAddress[]> QueryAAsync(
        IPAddress server,
        string host,
        IPAddress? sourceAddress,
        CancellationToken ct) =>
        QueryAAsync(server, DefaultPort, host, sourceAddress, ct);

    /// <summary>
    /// Before any socket is opened, checks that the server and any source address are IPv4 and that
    /// the port lies in 1 to 65535; cancellation is honoured at each awaited network step.
    /// </summary>
    public static async Task<IPAddress[]> QueryAAsync(
        IPAddress server,
        int serverPort,
        string host,
        IPAddress? sourceAddress,
        CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(server);
        if (server.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("DNS 服务器必须是 IPv4 地址。", nameof(server));
        }
        if (serverPort is < 1 or > MaximumMessageLength)
        {
            throw new ArgumentOutOfRangeException(nameof(serverPort));
        }
        if (sourceAddress is not null && sourceAddress.AddressFamily != AddressFamily.InterNetwork)
        {
            throw new ArgumentException("DNS 源地址必须是 IPv4 地址。", nameof(sourceAddress));
        }
        ct.ThrowIfCancellationRequested();

        ushort transactionId;
        byte[] query = BuildQuery(host, out transactionId);
        var endpoint = new IPEndPoint(server, serverPort);
        byte[] response;
        using (var udp = new UdpClient(AddressFamily.InterNetwork))
        {
            if (sourceAddress is not null)
            {
                // Port 0 lets the OS choose an ephemeral port while fixing the query's local IPv4
                // address.
                udp.Client.Bind(new IPEndPoint(sourceAddress, 0));
            }
            await udp.SendAsync(query, endpoint, ct).ConfigureAwait(false);
            // Only the first datagram received is examined; a mismatched source or ID throws
            // rather than waiting for another.
            UdpReceiveResult udpResponse = await udp.ReceiveAsync(ct).ConfigureAwait(false);
            // Re-check the peer explicitly so an off-path datagram cannot authorize a different IP.
            if (!udpResponse.RemoteEndPoint.Equals(endpoint))
            {
                throw new InvalidDataException($"DNS 响应来源不匹配：期望 {endpoint}，实际 {udpResponse.RemoteEndPoint}。");
            }
            response = udpResponse.Buffer;
        }
        if (response.Length < HeaderLength)
        {
            throw new InvalidDataException("DNS 响应短于固定头。");
        }
        // Checked before the truncation bit so that only a reply to this query can trigger the TCP
        // retry.
        if (ReadUInt16(response, 0) != transactionId)
        {
            throw new InvalidDataException("DNS 事务 ID 不匹配。");
        }
        if (IsTruncated(response))
        {
            // The same query bytes, and so the same transaction ID, are resent over TCP from the
            // same source address, and the TCP reply replaces the UDP one.
            response = await QueryTcpAsync(endpoint, query, sourceAddress, ct).ConfigureAwait(false);
        }
        if (IsTruncated(response))
        {
            throw new InvalidDataException("DNS TCP 响应仍标记为截断。");
        }

        // ParseResponse repeats the length and ID checks, and on the TCP path that is what
        // validates the reply.
        IReadOnlyList<IPAddress> addresses = ParseResponse(response, transactionId, host);
        // A successful reply with no A answer, such as an empty answer section or one holding only
        // a CNAME, is treated as failure.
        if (addresses.Count == 0)
        {
            throw new InvalidDataException("DNS 未返回 " + host + " 的 A 记录。");
        }
        return addresses.ToArray();
    }

    /// <summary>
    /// Strictly parses a DNS response: header, echoed question, all declared
    /// sections, and all RDATA must consume the complete message. Only answer
    /// A records with exactly four bytes of RDATA are collected.
    /// </summary>
    public static IReadOnlyList<IPAddress> ParseResponse(ReadOnlySpan<byte> response, ushort transactionId, string host)
    {
        if (response.Length < HeaderLength)
        {
            throw new InvalidDataException("DNS 响应短于固定头。");
        }
        if (ReadUInt16(response, 0) != transactionId)
        {
            throw new InvalidDataException("DNS 事务 ID 不匹配。");
        }
        // The flags hold QR in bit 15, the opcode in bits 11 to 14 and the RCODE in the low 4
        // bits; e.g. 0x8180 passes all three checks below.
        ushort flags = ReadUInt16(response, 2);
        if ((flags & 0x8000) == 0)
        {
            throw new InvalidDataException("DNS 响应缺少 QR 标志。");
        }
        if (((flags >> 11) & 0xF) != 0)
        {
            throw new InvalidDataException("DNS 响应操作码不匹配。");
        }
        int responseCode = flags & 0xF;
        if (responseCode != 0)
        {
            throw new DnsQueryException(responseCode, $"DNS 返回错误码 {responseCode}。");
        }

        ushort questions = ReadUInt16(response, 4);
        if (questions != 1)
        {
            throw new InvalidDataException("DNS 响应问题段数量无效。");
        }
        ushort answerCount = ReadUInt16(response, 6);
        ushort authorityCount = ReadUInt16(response, 8);
        ushort additionalCount = ReadUInt16(response, 10);

        // The question starts right after the header, and its name must equal the normalized
        // request name ignoring case, so a query for Example.COM. matches an echoed example.com.
        int offset = HeaderLength;
        string echoedName = ReadName(response, ref offset);
        string requestedName = NormalizeHost(host);
        if (!string.Equals(echoedName, requestedName, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("DNS 问题名称不匹配：" + echoedName + "。");
        }
        // QTYPE and QCLASS must both be 1 (A, IN), matching what BuildQuery sent.
        EnsureAvailable(response, offset, 4);
        if (ReadUInt16(response, offset) != 1 || ReadUInt16(response, offset + 2) != 1)
        {
            throw new InvalidDataException("DNS 响应问题类型或类别无效。");
        }
        offset += 4;

        List<IPAddress> addresses = [];
        for (int i = 0; i < questions - 1; i++)
        {
            ReadName(response, ref offset);
            EnsureAvailable(response, offset, 4);
            offset += 4;
        }
        // Answers are collected; authority and additional records are only walked so that the
        // offset reaches the message end.
        ReadRecords(response, ref offset, answerCount, addresses, collectA: true);
        ReadRecords(response, ref offset, authorityCount, addresses, collectA: false);
        ReadRecords(response, ref offset, additionalCount, addresses, collectA: false);
        // Any bytes left after the declared records make the whole response invalid.
        if (offset != response.Length)
        {
            throw new InvalidDataException("DNS 响应在段结束前仍有未消费数据。");
        }
        return addresses;
    }

    /// <summary>
    /// Each record is a name, a 10-byte fixed part (type, class, 4-byte TTL, RDATA length) and then
    /// RDATA; the TTL at offset+4 is skipped. The RDATA length is bounds-checked before use, so the
    /// offset stays within data.
    /// </summary>
    private static void ReadRecords(
        ReadOnlySpan<byte> data,
        ref int offset,
        int count,
        List<IPAddress> addresses,
        bool collectA)
    {
        for (int i = 0; i < count; i++)
        {
            ReadName(data, ref offset);
            EnsureAvailable(data, offset, 10);
            ushort type = ReadUInt16(data, offset);
            ushort @class = ReadUInt16(data, offset + 2);
            ushort length = ReadUInt16(data, offset + 8);
            offset += 10;
            EnsureAvailable(data, offset, length);
            // Only IN-class A records with exactly 4 bytes are kept; other records, e.g. a CNAME
            // in the answer section, are consumed but ignored.
            if (collectA && type == 1 && @class == 1 && length == 4)
            {
                addresses.Add(new IPAddress(data.Slice(offset, 4).ToArray()));
            }
            offset += length;
        }
    }

    /// <summary>
    /// Decodes a possibly compressed name into dotted labels and moves offset past the name as it
    /// sits in place: after the first pointer's two bytes if a pointer was followed, else after the
    /// terminating zero.
    /// </summary>
    private static string ReadName(ReadOnlySpan<byte> data, ref int offset)
    {
        List<string> labels = [];
        int cursor = offset;
        int returnOffset = -1;
        int jumps = 0;
        int nameLength = 0;
        while (true)
        {
            if ((uint)cursor >= (uint)data.Length)
            {
                throw new InvalidDataException("DNS 名称越界。");
            }
            byte length = data[cursor++];
            if (length == 0)
            {
                offset = returnOffset >= 0 ? returnOffset : cursor;
                return string.Join('.', labels);
            }
            if ((length & 0xC0) == 0xC0)
            {
                if (cursor >= data.Length)
                {
                    throw new InvalidDataException("DNS 压缩指针不完整。");
                }
                // A pointer is the low 14 bits of two bytes, e.g. 0xC0 0x0C points to offset 12,
                // the first question name.
                int pointer = ((length & 0x3F) << 8) | data[cursor++];
                if (returnOffset < 0)
                {
                    returnOffset = cursor;
                }
                // Pointers must land after the header and strictly before the current position, so
                // every jump moves backward and cannot loop; the 32-jump cap adds a further bound.
                if (pointer < HeaderLength || pointer >= data.Length || pointer >= cursor || ++jumps > 32)
                {
                    throw new InvalidDataException("DNS 压缩指针无效或形成循环。");
                }
                cursor = pointer;
            }
            else
            {
                // Top bits 01 or 10 mark reserved label types and are rejected, along with labels
                // over 63 bytes or labels running past the end.
                if ((length & 0xC0) != 0 || length > 63 || cursor + length > data.Length)
                {
                    throw new InvalidDataException("DNS 标签长度无效。");
                }
                // Counts each label plus its length byte, e.g. example.com accumulates 8 + 4 = 12,
                // and the total may not exceed 254.
                nameLength += length + 1;
                if (nameLength > 254)
                {
                    throw new InvalidDataException("DNS 名称过长。");
                }
                labels.Add(Encoding.ASCII.GetString(data.Slice(cursor, length)));
                cursor += length;
            }
        }
    }

    /// <summary>
    /// TC is bit 9 (0x0200) of the flags; a message shorter than a header is never reported as
    /// truncated.
    /// </summary>
    private static bool IsTruncated(ReadOnlySpan<byte> response) =>
        response.Length >= HeaderLength && (ReadUInt16(response, 2) & 0x0200) != 0;

    /// <summary>
    /// Performs one DNS-over-TCP exchange: a 2-byte big-endian length prefix followed by the query,
    /// then the same framing for the reply.
    /// </summary>
    private static async Task<byte[]> QueryTcpAsync(
        IPEndPoint endpoint,
        byte[] query,
        IPAddress? sourceAddress,
        CancellationToken ct)
    {
        using var client = new TcpClient(AddressFamily.InterNetwork);
        if (sourceAddress is not null)
        {
            client.Client.Bind(new IPEndPoint(sourceAddress, 0));
        }
        await client.ConnectAsync(endpoint, ct).ConfigureAwait(false);
        using NetworkStream stream = client.GetStream();
        var prefix = new byte[2];
        // checked makes a query over 65535 bytes throw instead of wrapping the length prefix.
        BinaryPrimitives.WriteUInt16BigEndian(prefix, checked((ushort)query.Length));
        await stream.WriteAsync(prefix, ct).ConfigureAwait(false);
        await stream.WriteAsync(query, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
        // The prefix buffer is reused to receive the reply's length.
        await ReadExactlyAsync(stream, prefix, ct).ConfigureAwait(false);
        int responseLength = BinaryPrimitives.ReadUInt16BigEndian(prefix);
        // A length below 12 cannot hold a header; the 16-bit prefix already caps the upper end at
        // 65535.
        if (responseLength < HeaderLength)
        {
            throw new InvalidDataException("DNS TCP 响应长度无效。");
        }
        var response = new byte[responseLength];
        await ReadExactlyAsync(stream, response, ct).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// ReadAsync may return fewer bytes than asked, so this loops until the buffer is full; a
    /// zero-byte read means the peer closed early.
    /// </summary>
    private static async Task ReadExactlyAsync(Stream stream, Memory<byte> buffer, CancellationToken ct)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int count = await stream.ReadAsync(buffer[read..], ct).ConfigureAwait(false);
            if (count == 0)
            {
                throw new EndOfStreamException("DNS TCP 响应在完整读取前结束。");
            }
            read += count;
        }
    }

    /// <summary>
    /// Builds a header with a random ID, flags 0x0100 (recursion desired), QDCOUNT 1 and the other
    /// counts left 0, then the encoded name, QTYPE 1 and QCLASS 1; e.g. example.com gives 12 + 13 +
    /// 4 = 29 bytes.
    /// </summary>
    private static byte[] BuildQuery(string host, out ushort transactionId)
    {
        byte[] nameWire = EncodeName(host);
        // The upper bound is exclusive, so IDs cover the full 0 to 65535 range.
        transactionId = (ushort)RandomNumberGenerator.GetInt32(0, ushort.MaxValue + 1);
        var data = new byte[HeaderLength + nameWire.Length + 4];
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(0, 2), transactionId);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(2, 2), 0x0100); // RD
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(4, 2), 1);
        nameWire.CopyTo(data, HeaderLength);
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(HeaderLength + nameWire.Length, 2), 1); // A
        BinaryPrimitives.WriteUInt16BigEndian(data.AsSpan(HeaderLength + nameWire.Length + 2, 2), 1); // IN
        return data;
    }

    /// <summary>
    /// Turns a host name into wire labels after IDN normalization, rejecting IP literals, names
    /// over 253 characters and empty or over-63 labels such as the middle of a..b.
    /// </summary>
    private static byte[] EncodeName(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("DNS 查询名称不能为空。", nameof(host));
        }
        string normalized = NormalizeHost(host);
        if (IPAddress.TryParse(normalized, out _))
        {
            throw new ArgumentException("DNS A 查询需要域名，不能使用 IP 地址。", nameof(host));
        }
        if (normalized.Length > 253)
        {
            throw new ArgumentException("DNS 查询名称过长。", nameof(host));
        }
        string[] labels = normalized.Split('.');
        // Starts at 1 for the terminating zero; example.com gives 1 + 8 + 4 = 13 bytes: 7 example
        // 3 com 0.
        int length = 1;
        foreach (string label in labels)
        {
            if (label.Length == 0 || label.Length > 63)
            {
                throw new ArgumentException("DNS 标签长度无效。", nameof(host));
            }
            length += label.Length + 1;
        }
        var result = new byte[length];
        int offset = 0;
        foreach (string label in labels)
        {
            result[offset++] = (byte)label.Length;
            byte[] bytes = Encoding.ASCII.GetBytes(label);
            bytes.CopyTo(result, offset);
            offset += bytes.Length;
        }
        result[offset] = 0;
        return result;
    }

    /// <summary>
    /// Converts Unicode names to their ASCII punycode form and drops trailing dots, so BuildQuery
    /// and ParseResponse compare the same form.
    /// </summary>
    private static string NormalizeHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            throw new ArgumentException("DNS 名称不能为空。", nameof(host));
        }
        string ascii = new IdnMapping().GetAscii(host.Trim()).TrimEnd('.');
        if (ascii.Length == 0)
        {
            throw new ArgumentException("DNS 名称不能为空。", nameof(host));
        }
        return ascii;
    }

    /// <summary>
    /// Bounds are checked first, so a short buffer raises InvalidDataException rather than an index
    /// error.
    /// </summary>
    private static ushort ReadUInt16(ReadOnlySpan<byte> data, int offset)
    {
        EnsureAvailable(data, offset, 2);
        return BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
    }

    /// <summary>
    /// E.g. with 20 bytes of data, offset 18 and length 4, 18 &gt; 16, so this throws.
    /// </summary>
    private static void EnsureAvailable(ReadOnlySpan<byte> data, int offset, int length)
    {
        // Invariant against malformed/attacker-chosen lengths: offset+length is never evaluated.
        if (offset < 0 || length < 0 || offset > data.Length - length)
        {
            throw new InvalidDataException("DNS 响应被截断或长度字段无效。");
        }
    }
}
