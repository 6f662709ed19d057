using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using PrisaVel.Core.Models;
using PrisaVel.Core.Parsers;

namespace PrisaVel.Core.Subscriptions;

/// <summary>Обновление подписок и пинг серверов.</summary>
public sealed class SubscriptionService
{
    private static readonly TimeSpan PingTimeout = TimeSpan.FromSeconds(3);

    private readonly HttpClient _http;
    private readonly VaultStore _vault;

    public SubscriptionService(HttpClient http, VaultStore vault)
    {
        _http  = http;
        _vault = vault;
    }

    /// <summary>
    /// Скачивает подписку, заменяет её серверы в хранилище и сохраняет его.
    /// Возвращает строки, которые не удалось разобрать.
    /// </summary>
    public async Task<List<string>> RefreshAsync(Subscription subscription)
    {
        // Download and parse finish before anything is removed, so an exception here leaves the
        // vault unchanged.
        var body    = await _http.GetStringAsync(subscription.Url);
        var servers = LinkParser.ParseBatch(Decode(body), out var errors);
        foreach (var s in servers) s.SourceSubscriptionId = subscription.Id;

        _vault.Data.Servers.RemoveAll(s => s.SourceSubscriptionId == subscription.Id);
        _vault.Data.Servers.AddRange(servers);
        subscription.ServerCount = servers.Count;
        _vault.Save();
        return errors;
    }

    /// <summary>Тело подписки — base64 (обычный или URL-safe, '=' необязательны) либо ссылки как есть.</summary>
    private static string Decode(string body)
    {
        // Any "://" means plain links, which skip decoding.
        if (body.Contains("://")) return body;
        var base64 = string.Concat(body.Split()).TrimEnd('=').Replace('-', '+').Replace('_', '/');
        try
        {
            // Example: 10 chars left after trimming '=' are padded to (10+3)/4*4 = 12. Invalid
            // base64 falls back to the raw body.
            return Encoding.UTF8.GetString(Convert.FromBase64String(base64.PadRight((base64.Length + 3) / 4 * 4, '=')));
        }
        catch (FormatException)
        {
            return body;
        }
    }

    /// <summary>Время TCP-подключения к серверу в PingMs; null, если не удалось.</summary>
    public async Task PingAsync(ServerProfile server)
    {
        using var tcp = new TcpClient();
        using var cts = new CancellationTokenSource(PingTimeout);
        var sw = Stopwatch.StartNew();
        try
        {
            // The timeout cancels the connect, and that exception lands below as null. A host name
            // is resolved inside ConnectAsync, so the time includes the lookup.
            await tcp.ConnectAsync(server.Server, server.Port, cts.Token);
            server.PingMs = (int)sw.ElapsedMilliseconds;
        }
        catch (Exception)
        {
            server.PingMs = null;
        }
    }
}
