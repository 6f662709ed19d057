using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;

namespace PrisaVel.Core.Routing;

/// <summary>
/// Преобразует удобные для человека правила маршрутов в JSON для
/// route.rules sing-box. Поддерживает следующие формы записи, любая из
/// которых может быть перемешана в одном списке:
///
///     domain:example.com           точное совпадение домена
///     suffix:cdn.example.com       суффикс + любые поддомены
///     keyword:discord              подстрочное совпадение в домене
///     regex:^api\.example\..+      domain_regex
///     ip:1.2.3.4                   /32 (или /128 для v6)
///     1.2.3.4/24                   сырой CIDR (без префикса)
///     process:Discord.exe          match по процессу (Windows/Linux)
///     port:443                     только порт назначения
///     geosite:netflix              ссылка на предсобранный rule-set
///     geoip:us                     ссылка на предсобранный rule-set
/// </summary>
public static class RoutingRuleParser
{
    /// <summary>
    /// Перечисляет JSON-правила для route.rules.
    /// Пустые строки, комментарии и нераспознанные правила пропускаются.
    /// 
    /// Формат строки:
    ///   "domain:example.com"             → proxy (по умолчанию)
    ///   "domain:example.com→direct"      → direct (без прокси)
    ///   "domain:example.com→block"       → reject
    ///   "suffix:google.com->direct"      → альтернативный разделитель
    ///   "ip:1.2.3.4/32→proxy"            → явно указать прокси
    /// Action: proxy | direct | block / reject
    /// </summary>
    public static IEnumerable<JsonObject> Parse(IEnumerable<string> rules)
    {
        // Lazy iterator: rules are parsed only as the caller enumerates, and each new enumeration
        // parses the input again.
        foreach (var raw in rules)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;

            // По умолчанию — proxy.
            string? action = "proxy";

            // Поддержка двух вариантов разделителя
            var parts = line.Split("→", 2, StringSplitOptions.TrimEntries);
            // '->' is tried only when no '→' is present. With a count of 2, everything after the
            // first separator becomes the action, so 'a→b→c' gives action 'b→c'.
            if (parts.Length == 1)
                parts = line.Split("->", 2, StringSplitOptions.TrimEntries);
            if (parts.Length == 2)
            {
                line = parts[0];
                // The action is lowercased, so 'Direct' and 'DIRECT' give the same outbound tag.
                action = parts[1].ToLowerInvariant();
            }

            // Unrecognised rules are dropped without any error report.
            var rule = BuildRule(line);
            if (rule is null) continue;

            ApplyAction(rule, action);
            yield return rule;
        }
    }

    /// <summary>
    /// Строит список правил из набора шаблонов с общим действием.
    /// Пустые строки, комментарии и нераспознанные шаблоны пропускаются.
    /// </summary>
    public static IEnumerable<JsonObject> ParseList(
        IEnumerable<string> patterns, string action)
    {
        foreach (var raw in patterns)
        {
            var line = raw.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#")) continue;
            var rule = BuildRule(line);
            if (rule is null) continue;
            ApplyAction(rule, action);
            yield return rule;
        }
    }

    private static JsonObject? BuildRule(string line)
    {
        var rule = new JsonObject();

        // keyword:foo   regex:^x\.  process:bar
        if (line.Contains(':') && !IPAddress.TryParse(line, out _) && !IsCidr(line))
        {
            // Splits at the first ':', so values keep their own colons, e.g. 'regex:a:b' has value
            // 'a:b'. An unknown key returns null and does not fall through to the bare-domain
            // handling.
            var idx = line.IndexOf(':');
            var key = line[..idx].Trim().ToLowerInvariant();
            var val = line[(idx + 1)..].Trim();
            return key switch
            {
                "domain"          => Set(rule, "domain", val),
                "suffix" or
                "domain_suffix"   => Set(rule, "domain_suffix", val),
                "domain_keyword" or
                "keyword"         => Set(rule, "domain_keyword", val),
                "domain_regex" or
                "regex"           => Set(rule, "domain_regex", val),
                "ip_cidr" or
                "ip"              => Set(rule, "ip_cidr", NormalizeCidr(val)),
                "process" or
                "process_name"    => Set(rule, "process_name", val),
                "port"            => int.TryParse(val, out var p)
                                     ? Set(rule, "port", p)
                                     : null,
                "geosite"         => Set(rule, "rule_set", $"geosite-{val}"),
                "geoip"           => Set(rule, "rule_set", $"geoip-{val}"),
                _                 => null,
            };
        }

        // Bare IP / CIDR
        if (IPAddress.TryParse(line, out var ip))
        {
            rule["ip_cidr"] = ip.AddressFamily == AddressFamily.InterNetworkV6
                ? $"{line}/128"
                : $"{line}/32";
            return rule;
        }

        if (IsCidr(line))
        {
            // A valid CIDR is passed through unchanged.
            rule["ip_cidr"] = line;
            return rule;
        }

        // Bare domain — suffix wins (matches www and subdomains).
        if (line.StartsWith("*."))
            rule["domain_suffix"] = line[2..];
        else if (line.Contains('.'))
            rule["domain_suffix"] = line;
        else
            rule["domain_keyword"] = line;

        return rule;
    }

    /// <summary>
    /// Returns the same object so that switch arms can produce the rule directly.
    /// </summary>
    private static JsonObject Set(JsonObject o, string key, JsonNode value)
    {
        o[key] = value;
        return o;
    }

    /// <summary>
    /// Sets the rule's action: reject for block/reject, otherwise the outbound tag.
    /// </summary>
    private static void ApplyAction(JsonObject rule, string action)
    {
        // Пользователь-friendly 'block' == sing-box 'reject'
        action = action.ToLowerInvariant();
        // block and reject set the reject action and no outbound. Any other value becomes the
        // outbound tag, e.g. 'direct'.
        if (action == "reject" || action == "block")
            rule["action"] = "reject";
        else
            rule["outbound"] = action;
    }

    private static string NormalizeCidr(string value)
    {
        // Any value containing '/' is returned as-is, without validation.
        if (value.Contains('/')) return value;
        if (IPAddress.TryParse(value, out var ip))
        {
            return ip.AddressFamily == AddressFamily.InterNetworkV6
                ? $"{value}/128"
                : $"{value}/32";
        }
        return value; // pass through — sing-box will validate
    }

    private static bool IsCidr(string s)
    {
        var slash = s.IndexOf('/');
        // slash < 1 rejects both a missing slash and a leading slash.
        if (slash < 1) return false;
        var ipPart = s[..slash];
        var lenPart = s[(slash + 1)..];
        if (!IPAddress.TryParse(ipPart, out _)) return false;
        // The prefix length must be an integer from 0 to 128.
        return int.TryParse(lenPart, out var n) && n >= 0 && n <= 128;
    }
}
