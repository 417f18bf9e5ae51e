/*
 * Sends a DNS TXT query over UDP port 53 to the IPv4 DNS servers of the network adapters that are
 * up, and returns the text of the first reply that has TXT records. QueryAsync builds the packet
 * once with BuildQuery and tries the servers one after another. It hands each reply to
 * ParseAnswer, which steps over names with SkipName. BuildQuery and ParseAnswer must be given the
 * same transaction id, or every reply is rejected.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace SecManager.Core.Antivirus;

/// <summary>Minimaler DNS-TXT-Client (RFC 1035) auf UDP-53 — .NET hat kein TXT()-API.</summary>
public static class DnsTxt
{
    /// <summary>TXT-Abfrage an die DNS-Server der lokalen Adapter (LAN hat Vorrang).</summary>
    public static async Task<List<string>> QueryAsync(string name, CancellationToken ct = default)
    {
        var servers = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().DnsAddresses)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
            .Distinct().ToList();
        // If no adapter reports an IPv4 DNS server, a fixed fallback address is used so the query
        // still has a target.
        if (servers.Count == 0) servers.Add(IPAddress.Parse("9.9.9.9"));
        var query = BuildQuery(name, 0x5ECC);
        // Only the first four distinct servers are tried, each with its own socket and its own
        // receive timeout.
        foreach (var srv in servers.Take(4))
        {
            // Socket errors and the four-second timeout move on to the next server. Cancellation
            // through the caller's token is not caught and propagates.
            try
            {
                using var udp = new UdpClient();
                udp.Connect(srv, 53);
                await udp.SendAsync(query, ct);
                using var to = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The linked source fires on the caller's token or after four seconds, so a silent
                // server costs at most four seconds of waiting for a reply.
                to.CancelAfter(TimeSpan.FromSeconds(4));
                var r = await udp.ReceiveAsync(to.Token);
                var answers = ParseAnswer(r.Buffer, r.Buffer.Length);
                // A reply without TXT records, or one ParseAnswer rejects, does not end the loop;
                // the next server is tried.
                if (answers.Count > 0) return answers;
            }
            catch (Exception ex) when (ex is SocketException || ex is OperationCanceledException && !ct.IsCancellationRequested)
            {
                // nächsten Server probieren
            }
        }
        return new List<string>();
    }

    /// <summary>Serialisiert eine TXT/IN-Abfrage. Name wird als DNS-Labels kodiert.</summary>
    public static byte[] BuildQuery(string name, ushort id = 0x5ECC)
    {
        var ms = new MemoryStream();
        Span<byte> header = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(header[0..], id);
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], 0x0100); // RD
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], 1);       // QDCOUNT
        ms.Write(header);
        // Each label is written as a length byte plus its ASCII bytes, so "a.bc" becomes
        // 1,'a',2,'b','c'. Empty labels from leading, trailing or doubled dots are dropped.
        foreach (var label in name.Split('.', StringSplitOptions.RemoveEmptyEntries))
        {
            var b = Encoding.ASCII.GetBytes(label);
            ms.WriteByte((byte)b.Length);
            ms.Write(b);
        }
        // The zero byte ends the name, followed by the big-endian type 16 (TXT) and class 1 (IN).
        ms.Write(new byte[] { 0, 0, 16, 0, 1 }); // Ende + QTYPE TXT + QCLASS IN
        return ms.ToArray();
    }

    /// <summary>TXT-RDATA aus einer DNS-Antwort extrahieren (zusammengesetzt).</summary>
    public static List<string> ParseAnswer(byte[] p, int len, ushort id = 0x5ECC)
    {
        var result = new List<string>();
        // An empty list is returned if the header is shorter than 12 bytes, the id differs, the
        // response bit is clear, or the response code in the low four bits of byte 3 is nonzero.
        if (len < 12 || ((p[0] << 8) | p[1]) != id || (p[2] & 0x80) == 0 || (p[3] & 0x0F) != 0)
            return result;
        int qd = (p[4] << 8) | p[5], an = (p[6] << 8) | p[7];
        int i = 12;
        // Each question is skipped as its name plus 4 bytes of type and class.
        for (int q = 0; q < qd; q++) { i = SkipName(p, len, i); if (i < 0) return result; i += 4; }
        for (int a = 0; a < an && i < len; a++)
        {
            i = SkipName(p, len, i);
            // After the name, each record has 10 fixed bytes: type (2), class (2), TTL (4) and
            // data length (2).
            if (i < 0 || i + 10 > len) return result;
            int type = (p[i] << 8) | p[i + 1];
            int rdlen = (p[i + 8] << 8) | p[i + 9];
            i += 10;
            if (i + rdlen > len) return result;
            if (type == 16) // TXT
            {
                var sb = new StringBuilder();
                // TXT data is a run of length-prefixed strings joined into one entry, so
                // 3,'a','b','c',2,'d','e' gives "abcde".
                for (int j = i; j < i + rdlen;)
                {
                    int n = p[j++];
                    if (j + n > i + rdlen) break;
                    sb.Append(Encoding.ASCII.GetString(p, j, n));
                    j += n;
                }
                result.Add(sb.ToString());
            }
            // Records of other types are skipped by their data length.
            i += rdlen;
        }
        return result;
    }

    /// <summary>Überspringt einen (ggf. komprimierten) DNS-Namen; -1 bei Überlauf.</summary>
    private static int SkipName(byte[] p, int len, int i)
    {
        while (i < len)
        {
            byte b = p[i];
            if (b == 0) return i + 1;
            // A compression pointer is two bytes long and ends the name here; its target is not
            // followed.
            if ((b & 0xC0) == 0xC0) return i + 2; // Kompressionszeiger
            i += 1 + b;
        }
        // Returns -1 when the data ends before a terminating zero or pointer.
        return -1;
    }
}
