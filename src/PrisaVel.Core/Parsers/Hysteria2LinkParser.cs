using System.Web;
using PrisaVel.Core.Models;

namespace PrisaVel.Core.Parsers;

/// <summary>
/// Парсер ссылок hysteria2:// и hy2://.
/// 
/// Формат: hysteria2://[auth@]server:port/?obfs=salamander&obfs-password=…&sni=…&up=100&down=100&insecure=0#Name
/// </summary>
public static class Hysteria2LinkParser
{
    public static bool TryParse(string uri, out ServerProfile? profile, out string? error)
    {
        profile = null;
        error   = null;

        string prefix;
        // The prefix is matched case-insensitively, and the length of whichever prefix matched is
        // used to cut the body.
        if (uri.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase)) prefix = "hysteria2://";
        else if (uri.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase))        prefix = "hy2://";
        else
        {
            error = "Не hysteria2:// / hy2:// ссылка";
            return false;
        }

        try
        {
            var body = uri[prefix.Length..];
            string name = "";
            // The fragment is removed first, so a '?' or '@' inside the name cannot be mistaken
            // for the query start or the auth separator.
            var hashIdx = body.IndexOf('#');
            if (hashIdx >= 0)
            {
                name = HttpUtility.UrlDecode(body[(hashIdx + 1)..]) ?? "";
                body = body[..hashIdx];
            }

            string query = "";
            var qIdx = body.IndexOf('?');
            if (qIdx >= 0)
            {
                query = body[(qIdx + 1)..];
                body  = body[..qIdx];
            }

            // Removes the slash before the query, so "h:443/?sni=x" leaves "h:443"; otherwise the
            // port text would be "443/" and int.TryParse would fail.
            body = body.TrimEnd('/');

            // The last '@' is used, so an unencoded '@' inside the password stays in auth:
            // "a@b@h:1" gives auth "a@b" and host "h".
            var atIdx = body.LastIndexOf('@');
            if (atIdx < 0) { error = "Нет '@' (пароля)"; return false; }

            var auth        = HttpUtility.UrlDecode(body[..atIdx]) ?? "";
            var hostAndPort = body[(atIdx + 1)..];

            string host;
            int port;
            // A bracketed IPv6 host such as "[::1]:443" gives host "::1" and port 443; an
            // unbracketed host is split at its last colon instead.
            if (hostAndPort.StartsWith('['))
            {
                var close = hostAndPort.IndexOf(']');
                if (close < 0) { error = "Некорректный IPv6"; return false; }
                host = hostAndPort[1..close];
                var rest = hostAndPort[(close + 1)..];
                if (!rest.StartsWith(':') || !int.TryParse(rest.AsSpan(1), out port))
                { error = "Нет порта"; return false; }
            }
            else
            {
                var colon = hostAndPort.LastIndexOf(':');
                if (colon < 0) { error = "Нет порта"; return false; }
                host = hostAndPort[..colon];
                if (!int.TryParse(hostAndPort.AsSpan(colon + 1), out port))
                { error = "Порт не число"; return false; }
            }

            var qs = HttpUtility.ParseQueryString(query);

            // TLS is always on for this protocol. Sni falls back to "peer" and may stay null, and
            // insecure mode is enabled only when the value is exactly "1".
            profile = new ServerProfile
            {
                Protocol        = ProxyProtocol.Hysteria2,
                Name            = string.IsNullOrWhiteSpace(name) ? $"{host}:{port}" : name,
                Server          = host,
                Port            = port,
                Auth            = auth,
                Tls             = true,
                Sni             = qs["sni"] ?? qs["peer"],
                AllowInsecure   = qs["insecure"] == "1",
                Hy2Obfs         = qs["obfs"],
                Hy2ObfsPassword = qs["obfs-password"],
                OriginalUri     = uri,
            };
            // Bandwidth fields are set only when the values parse as integers; otherwise they keep
            // the ServerProfile defaults.
            if (int.TryParse(qs["up"],   out var up))   profile.Hy2UpMbps   = up;
            if (int.TryParse(qs["down"], out var down)) profile.Hy2DownMbps = down;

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
