using System.Web;
using PrisaVel.Core.Models;

namespace PrisaVel.Core.Parsers;

/// <summary>
/// Парсер ссылок trojan://.
/// 
/// Формат: trojan://password@host:port?security=tls&sni=…&type=…&path=…&host=…&alpn=…#Name
/// </summary>
public static class TrojanLinkParser
{
    public static bool TryParse(string uri, out ServerProfile? profile, out string? error)
    {
        profile = null;
        error   = null;

        // The prefix is checked again here, so the parser can also be called directly without
        // going through LinkParser.
        if (string.IsNullOrWhiteSpace(uri) || !uri.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
        {
            error = "Не trojan:// ссылка";
            return false;
        }

        try
        {
            var body = uri["trojan://".Length..];
            string name = "";
            var hashIdx = body.IndexOf('#');
            // Cutting the name first keeps a '?' or '@' inside it from affecting the later
            // searches.
            if (hashIdx >= 0) { name = HttpUtility.UrlDecode(body[(hashIdx + 1)..]) ?? ""; body = body[..hashIdx]; }

            string query = "";
            var qIdx = body.IndexOf('?');
            if (qIdx >= 0) { query = body[(qIdx + 1)..]; body = body[..qIdx]; }

            // The last '@' is used, so an unencoded '@' in the password stays part of the
            // password.
            var atIdx = body.LastIndexOf('@');
            if (atIdx < 0) { error = "Нет '@' в ссылке"; return false; }

            var password    = HttpUtility.UrlDecode(body[..atIdx]);
            var hostAndPort = body[(atIdx + 1)..];

            string host; int port;
            // "[::1]:443" gives host "::1" and port 443; a missing ']' or port text that is not a
            // number fails.
            if (hostAndPort.StartsWith('['))
            {
                var close = hostAndPort.IndexOf(']');
                if (close < 0) { error = "Некорректный IPv6"; return false; }
                host = hostAndPort[1..close];
                var rest = hostAndPort[(close + 1)..];
                if (!rest.StartsWith(':') || !int.TryParse(rest.AsSpan(1), out port)) { error = "Нет порта"; return false; }
            }
            else
            {
                var colon = hostAndPort.LastIndexOf(':');
                if (colon < 0) { error = "Нет порта"; return false; }
                host = hostAndPort[..colon];
                if (!int.TryParse(hostAndPort.AsSpan(colon + 1), out port)) { error = "Порт не число"; return false; }
            }

            var qs = HttpUtility.ParseQueryString(query);

            // Sni falls back to "peer" and then to the host, so it is never null here. Transport
            // defaults to "tcp", and insecure mode is read from "allowInsecure" and enabled only
            // when the value is "1".
            profile = new ServerProfile
            {
                Protocol      = ProxyProtocol.Trojan,
                Name          = string.IsNullOrWhiteSpace(name) ? $"{host}:{port}" : name,
                Server        = host,
                Port          = port,
                Auth          = password,
                OriginalUri   = uri,
                Tls           = true, // Trojan always uses TLS
                Transport     = qs["type"] ?? "tcp",
                Sni           = qs["sni"] ?? qs["peer"] ?? host,
                Alpn          = qs["alpn"],
                Fingerprint   = qs["fp"],
                WsPath        = qs["path"],
                WsHost        = qs["host"],
                GrpcServiceName = qs["serviceName"],
                AllowInsecure = qs["allowInsecure"] == "1",
            };

            // The country is detected from the final name, which may be the "host:port" fallback.
            profile.CountryCode = CountryDetector.Detect(profile.Name);
            return true;
        }
        catch (Exception ex)
        {
            error = "Ошибка парсинга: " + ex.Message;
            return false;
        }
    }
}
