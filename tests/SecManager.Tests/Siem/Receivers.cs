/*
 * Test doubles for SIEM forwarding. Receiver binds a loopback UDP or TCP socket, optionally
 * wrapping TCP in TLS, and a background loop records each datagram, or the full text of each
 * connection, in arrival order. Forwarding builds SIEM settings, polls conditions, finds an unused
 * port and picks out the forwarder's own log entries. Tests pass Receiver.Port into
 * Forwarding.Settings, write events, then poll Got through Until.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using SecManager.Core;
using SecManager.Core.Events;
using SecManager.Core.Siem;

namespace SecManager.Tests.Siem;

/// <summary>A syslog collector on 127.0.0.1: UDP datagrams, or TCP connections read to their end
/// (through TLS with a self-signed certificate when <c>tls</c>). <see cref="Got"/> holds what arrived, in order.</summary>
internal sealed class Receiver : IDisposable
{
    private readonly UdpClient? _udp;
    private readonly TcpListener? _tcp;
    private readonly List<string> _got = [];
    public int Port { get; }

    public Receiver(string kind, int port = 0)
    {
        if (kind == "udp")
        {
            _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
            // With port 0 the system picks a free port, so Port is read back from the bound
            // endpoint instead of being taken from the argument.
            Port = ((IPEndPoint)_udp.Client.LocalEndPoint!).Port;
            _ = Task.Run(async () =>
            {
                // Each datagram becomes one entry. Disposing the client makes ReceiveAsync throw,
                // which ends the loop quietly.
                try { while (true) Add(Encoding.UTF8.GetString((await _udp.ReceiveAsync()).Buffer)); }
                catch (Exception) { }
            });
            return;
        }
        _tcp = new TcpListener(IPAddress.Loopback, port);
        _tcp.Start();
        Port = ((IPEndPoint)_tcp.LocalEndpoint).Port;
        var key = RSA.Create(2048);
        // The certificate is valid from a day ago to a day ahead and is self-signed, so a sender
        // that validates certificates rejects it.
        var cert = kind == "tls"
            ? new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1))
            : null;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient c;
                // Stop in Dispose makes the pending accept throw, which returns from the loop.
                try { c = await _tcp.AcceptTcpClientAsync(); } catch (Exception) { return; }
                try
                {
                    Stream s = c.GetStream();
                    if (cert != null) { var ssl = new SslStream(s); await ssl.AuthenticateAsServerAsync(cert); s = ssl; }
                    // One entry per connection, added only once the sender closes it. A failed TLS
                    // handshake or read adds nothing, and the loop goes on to accept the next
                    // connection.
                    Add(await new StreamReader(s).ReadToEndAsync());
                }
                catch (Exception) { }
                finally { c.Dispose(); }
            }
        });
    }

    private void Add(string s) { lock (_got) _got.Add(s); }
    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while the loops keep
    /// adding.
    /// </summary>
    public List<string> Got { get { lock (_got) return [.. _got]; } }

    public void Dispose() { _udp?.Dispose(); _tcp?.Stop(); }
}

internal static class Forwarding
{
    /// <summary>Settings that send to 127.0.0.1 in the given mode, from MinLevel Warning up.</summary>
    public static AppSettings Settings(string mode, int port = 9, string url = "", string format = "RFC5424") => new()
    {
        Siem = new SiemSettings { Enabled = true, Mode = mode, Host = "127.0.0.1", Port = port, Url = url, Format = format },
    };

    /// <summary>Waits (at most 10 s) until the condition holds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms up to 200 times, then asserts once more, so a condition that is still
        // false after about 10 s fails the test instead of letting it continue.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>A port on 127.0.0.1 that nothing listens on.</summary>
    public static int ClosedPort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        // The port number is read while bound and then released by Stop, so the caller gets a port
        // with no listener behind it.
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    /// <summary>
    /// Keeps only entries whose source is SIEM, which are the forwarder's reports about itself.
    /// Reverse puts them in the order they were written, which the outage test relies on when it
    /// expects the outage report before the recovery report.
    /// </summary>
    public static List<SecurityEvent> Own(EventLog log) => [.. log.Recent().Where(e => e.Source == "SIEM").Reverse()];
}
