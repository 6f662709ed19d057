/*
 * Builds sing-box configs from parsed links and AppSettings, then checks the resulting JSON. The
 * checks cover inbounds, per-protocol outbounds, DNS, the ordered route rules, and the remote rule
 * sets that each routing mode or custom rule pulls in. The servers come from LinkParser, so these
 * tests also rely on its field mapping.
 */
using System.Text.Json.Nodes;
using PrisaVel.Core.Models;
using PrisaVel.Core.Parsers;
using PrisaVel.Core.SingBox;

namespace PrisaVel.Core.Tests;

public class SingBoxConfigBuilderTests
{
    private static ServerProfile Server(string uri)
    {
        // The parse result is ignored, so every link used here must be one that LinkParser
        // accepts.
        LinkParser.TryParse(uri, out var profile, out _);
        return profile!;
    }

    private static readonly ServerProfile Vless = Server(
        "vless://uuid-1@vl.example.com:443?security=reality&pbk=PUB&sid=ab&fp=chrome&sni=www.example.net&flow=xtls-rprx-vision#V");

    /// <summary>
    /// Parses the builder output back into a node tree so tests can index into it.
    /// </summary>
    private static JsonObject Build(ServerProfile server, AppSettings settings) =>
        JsonNode.Parse(new SingBoxConfigBuilder().BuildJson(server, settings))!.AsObject();

    /// <summary>
    /// Projects the tag of each rule_set entry, keeping their order.
    /// </summary>
    private static IEnumerable<string?> Tags(JsonNode? ruleSets) => ruleSets!.AsArray().Select(n => (string?)n!["tag"]);

    [Fact]
    public void FullConfigForServerAndSettings()
    {
        // Sets explicit ports, a log level and one entry per rule list, so each list's position
        // among the route rules can be seen.
        var config = Build(Vless, new AppSettings
        {
            HttpInboundPort = 2080, SocksInboundPort = 2081, ClashApiPort = 9999, LogLevel = "info",
            BlockRules = { "ads.example.com" }, DirectRules = { "ya.ru" }, ProxyRules = { "ip:1.1.1.1" },
            CustomRoutingRules = { "keyword:x->direct" },
        });

        Assert.Equal("info", (string?)config["log"]!["level"]);
        Assert.Equal("127.0.0.1:9999", (string?)config["experimental"]!["clash_api"]!["external_controller"]);

        // With Tunnel left unset there are exactly two inbounds, and the mixed one sets the system
        // proxy.
        var inbounds = config["inbounds"]!.AsArray();
        Assert.Equal(2, inbounds.Count);
        Assert.Equal(("mixed", 2080, true), ((string?)inbounds[0]!["type"], (int)inbounds[0]!["listen_port"]!, (bool)inbounds[0]!["set_system_proxy"]!));
        Assert.Equal(("socks", 2081), ((string?)inbounds[1]!["type"], (int)inbounds[1]!["listen_port"]!));

        // The proxy outbound comes first with tag proxy, and a direct outbound comes second. The
        // Reality and uTLS settings sit inside tls.
        var proxy = config["outbounds"]![0]!;
        Assert.Equal(("vless", "proxy", "uuid-1", "xtls-rprx-vision"),
            ((string?)proxy["type"], (string?)proxy["tag"], (string?)proxy["uuid"], (string?)proxy["flow"]));
        Assert.Equal(("vl.example.com", 443), ((string?)proxy["server"], (int)proxy["server_port"]!));
        var tls = proxy["tls"]!;
        Assert.Equal("www.example.net", (string?)tls["server_name"]);
        Assert.Equal(("PUB", "ab"), ((string?)tls["reality"]!["public_key"], (string?)tls["reality"]!["short_id"]));
        Assert.Equal("chrome", (string?)tls["utls"]!["fingerprint"]);
        Assert.Equal("direct", (string?)config["outbounds"]![1]!["tag"]);

        // Under default Global routing, DNS goes first to proxy-dns, and with IPv6 off the
        // strategy is ipv4_only.
        Assert.Equal("proxy-dns", (string?)config["dns"]!["servers"]![0]!["tag"]);
        Assert.Equal("ipv4_only", (string?)config["dns"]!["strategy"]);

        var rules = config["route"]!["rules"]!.AsArray().Select(r => r!.ToJsonString());
        // Rules come in a fixed order: sniff, resolve, the IPv6 reject and private IPs direct.
        // After those come the block, direct, proxy and custom rules, in that sequence.
        Assert.Equal(new[]
        {
            """{"action":"sniff"}""",
            """{"action":"resolve","strategy":"ipv4_only"}""",
            """{"ip_version":6,"action":"reject"}""",
            """{"ip_is_private":true,"outbound":"direct"}""",
            """{"domain_suffix":"ads.example.com","action":"reject"}""",
            """{"domain_suffix":"ya.ru","outbound":"direct"}""",
            """{"ip_cidr":"1.1.1.1/32","outbound":"proxy"}""",
            """{"domain_keyword":"x","outbound":"direct"}""",
        }, rules);
        Assert.Equal("proxy", (string?)config["route"]!["final"]);
        // Plain domain and IP rules need no remote rule sets, so the list is present but empty.
        Assert.Empty(config["route"]!["rule_set"]!.AsArray());
    }

    [Fact]
    public void Hysteria2AndTrojanOutbounds()
    {
        var hy2 = Build(Server("hy2://pw@h.example.com:8443?obfs=salamander&obfs-password=ob&up=10&down=20&sni=s.example.com"),
            new AppSettings())["outbounds"]![0]!;
        Assert.Equal(("hysteria2", "pw", 10, 20), ((string?)hy2["type"], (string?)hy2["password"], (int)hy2["up_mbps"]!, (int)hy2["down_mbps"]!));
        Assert.Equal(("salamander", "ob"), ((string?)hy2["obfs"]!["type"], (string?)hy2["obfs"]!["password"]));
        Assert.Equal("s.example.com", (string?)hy2["tls"]!["server_name"]);

        var trojan = Build(Server("trojan://pw@t.example.com:443?type=ws&path=/ws&host=cdn.example.com&alpn=h2,http/1.1"),
            new AppSettings())["outbounds"]![0]!;
        Assert.Equal(("trojan", "pw"), ((string?)trojan["type"], (string?)trojan["password"]));
        Assert.Equal("""{"type":"ws","path":"/ws","headers":{"Host":"cdn.example.com"}}""", trojan["transport"]!.ToJsonString());
        Assert.Equal("""["h2","http/1.1"]""", trojan["tls"]!["alpn"]!.ToJsonString());
    }

    [Fact]
    public void SniffingTunnelAndIpv6FollowSettings()
    {
        // Turning sniffing off drops the sniff rule. Turning IPv6 on removes the ip_version reject
        // and loosens DNS to prefer_ipv4.
        var config = Build(Vless, new AppSettings { EnableSniffing = false, Tunnel = TunnelMode.Tun, EnableIpv6 = true });

        var rules = config["route"]!["rules"]!.AsArray();
        Assert.DoesNotContain(rules, r => (string?)r!["action"] == "sniff");
        Assert.DoesNotContain(rules, r => r!["ip_version"] is not null);
        Assert.Equal("prefer_ipv4", (string?)config["dns"]!["strategy"]);

        // TUN mode keeps the mixed inbound but stops it setting the system proxy, and appends the
        // tun inbound as the third entry.
        var inbounds = config["inbounds"]!.AsArray();
        Assert.False((bool)inbounds[0]!["set_system_proxy"]!);
        var tun = inbounds[2]!;
        Assert.Equal(("tun", "tun-in", """["172.19.0.1/30"]"""), ((string?)tun["type"], (string?)tun["tag"], tun["address"]!.ToJsonString()));
        Assert.True((bool)tun["auto_route"]! && (bool)tun["strict_route"]!);
    }

    [Fact]
    public void EveryNamedRuleSetIsDefinedOnce()
    {
        // Rule sets come from the routing preset first and then from custom rules. geoip:ru is
        // already pulled in by the preset, so it must appear only once.
        var settings = new AppSettings { Routing = RoutingMode.AllExceptRussia, CustomRoutingRules = { "geoip:ru->direct", "geosite:youtube" } };
        var ruleSets = Build(Vless, settings)["route"]!["rule_set"]!.AsArray();
        Assert.Equal(new[] { "geosite-category-ru", "geoip-ru", "geosite-youtube" }, Tags(ruleSets));
        // Each set's download URL is built from its geoip or geosite tag.
        Assert.Equal("https://cdn.jsdelivr.net/gh/SagerNet/sing-geoip@rule-set/geoip-ru.srs", (string?)ruleSets[1]!["url"]);
        Assert.Equal("https://cdn.jsdelivr.net/gh/SagerNet/sing-geosite@rule-set/geosite-youtube.srs", (string?)ruleSets[2]!["url"]);

        // The same dedup holds for direct rules against the BypassLanAndCn preset's sets, and new
        // sets are appended after them.
        settings = new AppSettings { Routing = RoutingMode.BypassLanAndCn, DirectRules = { "geosite:cn", "geosite:steam" } };
        Assert.Equal(new[] { "geosite-cn", "geoip-cn", "geosite-geolocation-!cn", "geosite-category-ads-all", "geosite-steam" },
            Tags(Build(Vless, settings)["route"]!["rule_set"]));
    }

    [Fact]
    public void PresetsSetDnsOrderRulesAndFinal()
    {
        // ProxyByRules sends unmatched traffic direct and resolves through local-dns first.
        var config = Build(Vless, new AppSettings { Routing = RoutingMode.ProxyByRules });
        Assert.Equal("direct", (string?)config["route"]!["final"]);
        Assert.Equal("local-dns", (string?)config["dns"]!["servers"]![0]!["tag"]);
        Assert.Contains(config["route"]!["rules"]!.AsArray(), r => (string?)r!["rule_set"] == "geosite-geolocation-!cn");

        config = Build(Vless, new AppSettings { Routing = RoutingMode.RussiaDirect });
        // RussiaDirect adds a DNS rule that sends category-ru domains to local-dns, while
        // unmatched traffic still goes through proxy.
        Assert.Equal("""{"rule_set":"geosite-category-ru","server":"local-dns"}""", config["dns"]!["rules"]![1]!.ToJsonString());
        Assert.Equal("proxy", (string?)config["route"]!["final"]);
    }
}
