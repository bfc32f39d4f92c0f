/*
 * Stand-in for the real chat server (and, with --phone, for a retro phone that pairs with it).
 * Reads the options, keeps a self-signed certificate in the data folder, listens with TLS on
 * 127.0.0.1 and runs one read loop per connection; each line is one JSON request handled by Hub.
 * Writes go through a per-connection queue so replies and events keep their order.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace GGMessenger;

static class Program
{
    const SslProtocols Tls = SslProtocols.Tls12 | SslProtocols.Tls13;

    static async Task<int> Main(string[] args)
    {
        int port = 5222;
        string data = "ggm-server-data", ice = "[]";
        string? update = null;
        for (int i = 0; i < args.Length; i++)
            switch (args[i])
            {
                case "--port": port = int.Parse(args[++i]); break;
                case "--data": data = args[++i]; break;
                case "--user":
                    string[] up = args[++i].Split(':', 2);
                    long num = long.Parse(up[0]);
                    Hub.Accounts[num] = new Account(num, up.Length > 1 ? up[1] : "");
                    break;
                case "--ice": ice = args[++i]; break;
                case "--update": update = args[++i]; break;
                case "--update-version": Hub.UpdateVersion = args[++i]; break;
                case "--phone":
                    if (i + 4 >= args.Length) { Console.Error.WriteLine("--phone HOST:PORT NUM CODE LABEL"); return 2; }
                    return await Phone(args[i + 1], args[i + 2], args[i + 3], args[i + 4]);
                default: Console.Error.WriteLine("nieznana opcja: " + args[i]); return 2;
            }
        using (var doc = JsonDocument.Parse(ice)) Hub.Ice = doc.RootElement.Clone();
        if (update == null) Hub.UpdateVersion = "";
        else
        {
            Hub.Update = File.ReadAllBytes(update);
            Hub.UpdateSha = Convert.ToHexStringLower(SHA256.HashData(Hub.Update));
        }

        var cert = LoadCertificate(data);
        Hub.Fingerprint = Fingerprint(cert.RawData);
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine($"listening on 127.0.0.1:{port}");
        Console.Out.Flush();
        while (true)
        {
            var tcp = await listener.AcceptTcpClientAsync();
            _ = Serve(tcp, cert);
        }
    }

    /// <summary>The PFX in the data folder, made on the first start (RSA 2048, SHA-256, CN=localhost).</summary>
    static X509Certificate2 LoadCertificate(string dir)
    {
        Directory.CreateDirectory(dir);
        string pfx = Path.Combine(dir, "server.pfx");
        if (!File.Exists(pfx))
        {
            using var rsa = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var made = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(pfx, made.Export(X509ContentType.Pfx, ""));
        }
        return X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(pfx), "", X509KeyStorageFlags.Exportable);
    }

    /// <summary>The first 10 bytes of the certificate's SHA-256, "AB12 CD34 …".</summary>
    static string Fingerprint(byte[] der)
    {
        string hex = Convert.ToHexString(SHA256.HashData(der), 0, 10);
        return string.Join(" ", Enumerable.Range(0, hex.Length / 4).Select(i => hex.Substring(i * 4, 4)));
    }

    static async Task Serve(TcpClient tcp, X509Certificate2 cert)
    {
        using var _ = tcp;
        using var ssl = new SslStream(tcp.GetStream(), false);
        try
        {
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = cert, EnabledSslProtocols = Tls, ClientCertificateRequired = false,
            });
        }
        catch { return; }
        var c = new Client(ssl);
        var writer = c.WriteLoop();
        try
        {
            var rd = new StreamReader(ssl, new UTF8Encoding(false));
            while (await rd.ReadLineAsync() is { } line)
                if (line.Trim() != "") Hub.Request(c, line);
        }
        catch { /* zerwane połączenie */ }
        finally
        {
            Hub.Closed(c);
            c.Out.Writer.TryComplete();
            await writer;
        }
    }

    /// <summary>The phone stand-in: connects, shows the fingerprint, sends pair, prints the reply.</summary>
    static async Task<int> Phone(string hostPort, string num, string code, string label)
    {
        int colon = hostPort.LastIndexOf(':');
        string host = hostPort[..colon];
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(host, int.Parse(hostPort[(colon + 1)..]));
        using var ssl = new SslStream(tcp.GetStream(), false);
        byte[]? seen = null;
        await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = host, EnabledSslProtocols = Tls,
            RemoteCertificateValidationCallback = (_, crt, _, _) => { seen = crt?.GetRawCertData(); return true; },
        });
        Console.WriteLine("fingerprint: " + (seen == null ? "?" : Fingerprint(seen)));
        string req = JsonSerializer.Serialize(new { id = 1, cmd = "pair", num = long.Parse(num), code, label }, Hub.Opt);
        await ssl.WriteAsync(Encoding.UTF8.GetBytes(req + "\n"));
        await ssl.FlushAsync();
        string? line = await new StreamReader(ssl, new UTF8Encoding(false)).ReadLineAsync();
        Console.WriteLine(line ?? "(brak odpowiedzi)");
        if (line == null) return 1;
        using var doc = JsonDocument.Parse(line);
        return doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True ? 0 : 1;
    }
}

/// <summary>One TLS connection: the account it logged in as and its queue of outgoing lines.</summary>
sealed class Client(SslStream ssl)
{
    public Account? Me;
    public readonly Channel<string> Out = Channel.CreateUnbounded<string>(new() { SingleReader = true });

    public async Task WriteLoop()
    {
        try
        {
            await foreach (string s in Out.Reader.ReadAllAsync())
            {
                await ssl.WriteAsync(Encoding.UTF8.GetBytes(s + "\n"));
                await ssl.FlushAsync();
            }
        }
        catch { ssl.Close(); }
    }
}
