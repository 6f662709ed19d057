/*
 * Exercises SubscriptionService against a one-shot local HTTP server and a local TCP listener.
 * Refreshing must replace only the subscription's own servers, whatever the body encoding. Pinging
 * must give a time or null.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PrisaVel.Core.Models;
using PrisaVel.Core.Subscriptions;

namespace PrisaVel.Core.Tests;

public class SubscriptionServiceTests
{
    /// <summary>
    /// One valid link whose name carries a flag and a literal ?, plus one line that must fail to
    /// parse.
    /// </summary>
    private const string Links = "vless://u@new.example.com:443?security=tls#🇳🇱 Новый?\nbogus\n";

    /// <summary>Отдаёт body на один HTTP-запрос с 127.0.0.1; возвращает URL.</summary>
    private static string ServeOnce(string body)
    {
        // Port 0 lets the OS pick a free port, which is read back for the URL below.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var request = new StreamReader(stream);
            // Reads request headers up to the blank line before answering; Connection: close and
            // Content-Length let HttpClient finish the read.
            while (!string.IsNullOrEmpty(await request.ReadLineAsync())) { }
            var bytes = Encoding.UTF8.GetBytes(body);
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n"));
            await stream.WriteAsync(bytes);
            listener.Stop();
        });
        return $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/sub";
    }

    [Theory]
    [InlineData("base64")]
    [InlineData("base64url")]
    [InlineData("plain")]
    public async Task RefreshReplacesOnlyItsOwnServers(string encoding)
    {
        var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Links));
        // The three bodies cover standard base64, URL-safe base64 without padding, and raw links.
        var body = encoding switch
        {
            "base64"    => base64,
            "base64url" => base64.Replace('+', '-').Replace('/', '_').TrimEnd('='),
            _           => Links,
        };
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "vault.json");
        var vault = new VaultStore(path);
        var sub = new Subscription { Url = ServeOnce(body) };
        vault.Data.Subscriptions.Add(sub);
        // One server belongs to this subscription and one to another; only the first may be
        // removed.
        vault.Data.Servers.Add(new ServerProfile { Name = "старый", SourceSubscriptionId = sub.Id });
        vault.Data.Servers.Add(new ServerProfile { Name = "чужой", SourceSubscriptionId = "other" });

        var errors = await new SubscriptionService(new HttpClient(), vault).RefreshAsync(sub);

        Assert.Contains("bogus", Assert.Single(errors));
        Assert.Equal(1, sub.ServerCount);
        // Reading through a fresh VaultStore proves the refresh was saved to disk, with the other
        // server kept ahead of the new one.
        var read = new VaultStore(path).Data;
        Assert.Equal(new[] { "чужой", "🇳🇱 Новый?" }, read.Servers.Select(s => s.Name));
        Assert.Equal((sub.Id, "NL", "new.example.com"), (read.Servers[1].SourceSubscriptionId, read.Servers[1].CountryCode, read.Servers[1].Server));
    }

    [Fact]
    public async Task PingMeasuresTcpConnectOrGivesNull()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var service = new SubscriptionService(new HttpClient(), new VaultStore(Path.GetTempFileName() + ".json"));
        var server = new ServerProfile { Server = "127.0.0.1", Port = port };

        await service.PingAsync(server);
        Assert.InRange(server.PingMs ?? -1, 0, 3000);

        // Once the listener stops the connect fails, so PingMs goes back to null.
        listener.Stop();
        await service.PingAsync(server);
        Assert.Null(server.PingMs);
    }
}
