using System.Web;
using PrisaVel.Core.Models;

namespace PrisaVel.Core.Parsers;

/// <summary>
/// Парсер формата vless://UUID@host:port?params#Name.
/// Понимает security <c>none/tls/reality/xtls</c> без внешних зависимостей.
/// Результат — ServerProfile; при ошибке возвращает false и текст ошибки.
/// </summary>
public static class VlessLinkParser
{
    public static bool TryParse(string uri, out ServerProfile? profile, out string? error)
    {
        profile = null;
        error   = null;

        // The prefix is checked again, so the parser is also usable when called directly without
        // going through LinkParser.
        if (string.IsNullOrWhiteSpace(uri) || !uri.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
        {
            error = "Не vless:// ссылка";
            return false;
        }

        try
        {
            var body = uri["vless://".Length..];

            string name = "";
            // The fragment is removed before the '?' and '@' searches, so characters inside the
            // name cannot mislead them.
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

            // Всё, что до последнего '@', — UUID.
            var atIdx = body.LastIndexOf('@');
            if (atIdx < 0)
            {
                error = "Нет '@' в ссылке";
                return false;
            }

            // Unlike the password in the Trojan and Hysteria2 parsers, the user part is stored
            // without URL decoding.
            var username    = body[..atIdx];
            var hostAndPort = body[(atIdx + 1)..];

            string host;
            int    port;
            if (hostAndPort.StartsWith('['))    // IPv6 [::1]:443
            {
                var closeBracket = hostAndPort.IndexOf(']');
                if (closeBracket < 0) { error = "Некорректный IPv6"; return false; }
                host = hostAndPort[1..closeBracket];
                var rest = hostAndPort[(closeBracket + 1)..];
                if (!rest.StartsWith(':') || !int.TryParse(rest.AsSpan(1), out port))
                { error = "Нет порта"; return false; }
            }
            else
            {
                // A plain host is split at its last colon: "example.com:8443" gives host
                // "example.com" and port 8443.
                var colon = hostAndPort.LastIndexOf(':');
                if (colon < 0) { error = "Нет порта"; return false; }
                host = hostAndPort[..colon];
                if (!int.TryParse(hostAndPort.AsSpan(colon + 1), out port))
                { error = "Порт не число"; return false; }
            }

            var qs = HttpUtility.ParseQueryString(query);

            // Transport defaults to "tcp". Sni falls back only to "peer" and may stay null, and
            // insecure mode is enabled only when "allowInsecure" is exactly "1".
            profile = new ServerProfile
            {
                Protocol    = ProxyProtocol.Vless,
                Name        = string.IsNullOrWhiteSpace(name) ? $"{host}:{port}" : name,
                Server      = host,
                Port        = port,
                Auth        = username,
                OriginalUri = uri,

                Transport       = qs["type"] ?? "tcp",
                Flow            = qs["flow"],                 // xtls-rprx-vision
                Sni             = qs["sni"] ?? qs["peer"],
                Alpn            = qs["alpn"],
                Fingerprint     = qs["fp"],
                WsPath          = qs["path"],
                WsHost          = qs["host"],
                GrpcServiceName = qs["serviceName"],
                AllowInsecure   = qs["allowInsecure"] == "1",
            };

            var security = qs["security"];
            // The comparison is case-sensitive: "tls", "reality" or "xtls" turn TLS on, while a
            // missing value, "none" or any other value leaves it off.
            profile.Tls = security == "tls" || security == "reality" || security == "xtls";

            // The public key and short id are read only for Reality, so with any other security
            // value they are ignored even if present.
            if (security == "reality")
            {
                profile.RealityPublicKey = qs["pbk"];
                profile.RealityShortId   = qs["sid"];
            }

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
