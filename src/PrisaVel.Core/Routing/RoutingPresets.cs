using System.Text.Json.Nodes;
using PrisaVel.Core.Models;

namespace PrisaVel.Core.Routing;

/// <summary>
/// Шаблоны правил маршрутизации sing-box для встроенных preset'ов
/// BypassLanAndCn и ProxyByRules.
/// </summary>
public static class RoutingPresets
{
    private const string GeositeBase =
        "https://cdn.jsdelivr.net/gh/SagerNet/sing-geosite@rule-set";
    private const string GeoipBase =
        "https://cdn.jsdelivr.net/gh/SagerNet/sing-geoip@rule-set";

    /// <summary>
    /// Массив rule_set джсонов, подходящий для подстановки в route.rule_set[].
    /// URL относятся к sing-geosite / sing-geoip стандартным tag'ам
    /// rule-set'ов. Для preset'ов без геобаз возвращает пустой массив.
    /// </summary>
    public static JsonArray BuildRuleSets(RoutingMode mode)
    {
        var list = new JsonArray();
        // Both presets get all four sets, whichever their rules use; tags must match the rule_set
        // names in BuildRules.
        if (mode is RoutingMode.BypassLanAndCn or RoutingMode.ProxyByRules)
        {
            list.Add(RemoteRuleSet("geosite-cn",
                $"{GeositeBase}/geosite-cn.srs"));
            list.Add(RemoteRuleSet("geoip-cn",
                $"{GeoipBase}/geoip-cn.srs"));
            list.Add(RemoteRuleSet("geosite-geolocation-!cn",
                $"{GeositeBase}/geosite-geolocation-!cn.srs"));
            list.Add(RemoteRuleSet("geosite-category-ads-all",
                $"{GeositeBase}/geosite-category-ads-all.srs"));
        }
        return list;
    }

    /// <summary>Удалённый rule_set по стандартному tag'у: geoip-* из sing-geoip, остальные из sing-geosite.</summary>
    public static JsonObject RemoteRuleSet(string tag) =>
        RemoteRuleSet(tag, $"{(tag.StartsWith("geoip-") ? GeoipBase : GeositeBase)}/{tag}.srs");

    /// <summary>
    /// Tag "geoip-ru" maps to the geoip base plus "/geoip-ru.srs"; every other tag goes to the
    /// geosite base. download_detour direct fetches sets outside the proxy, so they load even when
    /// the proxy is down.
    /// </summary>
    private static JsonObject RemoteRuleSet(string tag, string url)
    {
        return new JsonObject
        {
            ["type"] = "remote",
            ["tag"] = tag,
            ["format"] = "binary",
            ["url"] = url,
            ["download_detour"] = "direct",
            ["update_interval"] = "30d",
        };
    }

    /// <summary>
    /// Sing-box route rule objects for the selected preset.
    /// Global and Custom add no rules.
    /// </summary>
    public static IEnumerable<JsonObject> BuildRules(RoutingMode mode)
    {
        // Global, Custom and modes without a case add no rules; their traffic falls to
        // route.final.
        switch (mode)
        {
            case RoutingMode.Global:
                yield break;

            case RoutingMode.BypassLanAndCn:
                // Ads are rejected first so the direct rules below never let them through.
                yield return new JsonObject
                {
                    ["rule_set"] = "geosite-category-ads-all",
                    ["action"] = "reject",
                };
                yield return new JsonObject
                {
                    ["rule_set"] = "geosite-cn",
                    ["outbound"] = "direct",
                };
                yield return new JsonObject
                {
                    ["rule_set"] = "geoip-cn",
                    ["outbound"] = "direct",
                };
                break;

            case RoutingMode.ProxyByRules:
                yield return new JsonObject
                {
                    ["rule_set"] = "geosite-category-ads-all",
                    ["action"] = "reject",
                };
                // Only non-China sites are sent to the proxy here; everything else reaches
                // route.final, which is direct for this mode.
                yield return new JsonObject
                {
                    ["rule_set"] = "geosite-geolocation-!cn",
                    ["outbound"] = "proxy",
                };
                break;

            case RoutingMode.Custom:
                yield break;
        }
    }
}
