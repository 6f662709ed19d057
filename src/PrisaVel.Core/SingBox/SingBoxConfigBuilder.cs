/*
 * Turns a server profile and app settings into a sing-box configuration as a JSON node tree. Build
 * assembles the log, experimental, DNS, inbound, outbound and route sections from private helpers,
 * then scans DNS and route rules so that every rule_set tag they name is also declared. BuildJson
 * serializes that tree to indented text. The helpers share fixed tags ("local-dns", "proxy-dns",
 * "proxy", "direct") that later sections refer to, so renaming one means updating every reference.
 * Unsupported protocols make Build throw NotSupportedException.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using PrisaVel.Core.Models;
using PrisaVel.Core.Routing;


namespace PrisaVel.Core.SingBox;


public sealed class SingBoxConfigBuilder
{
    public JsonObject Build(ServerProfile active, AppSettings s)
    {
        // The clash_api controller listens only on loopback at the configured port. cache_file
        // uses a relative path, so the file lands wherever sing-box resolves relative paths.
        var root = new JsonObject
        {
            ["log"] = new JsonObject
            {
                ["level"] = s.LogLevel,
                ["timestamp"] = true
            },

            ["experimental"] = new JsonObject
            {

                ["cache_file"] = new JsonObject
                {
                    ["enabled"] = true,                                // ВАЖНО: true
                    ["path"] = "cache.db"
                },


                ["clash_api"] = new JsonObject
                {
                    ["external_controller"] = $"127.0.0.1:{s.ClashApiPort}",
                    ["default_mode"] = "rule"
                }
            },


            ["dns"] = BuildDns(s),
            ["inbounds"] = BuildInbounds(s),
            ["outbounds"] = BuildOutbounds(active),
            ["route"] = BuildRoute(s)
        };

        // Каждый rule_set, на который ссылаются правила DNS и маршрутов, должен быть объявлен в route.rule_set.
        var ruleSets = root["route"]!["rule_set"]!.AsArray();
        // A rule without a "rule_set" key yields a null node, which casts to a null string and is
        // then dropped by OfType. For example, the DNS rule naming "geosite-category-ru" adds that
        // tag once, even if route rules name it too.
        var named = root["dns"]!["rules"]!.AsArray().Concat(root["route"]!["rules"]!.AsArray())
            .Select(r => (string?)r!["rule_set"]).OfType<string>().Distinct().ToList();
        // Only tags that no declared entry already uses are appended, so presets that declare
        // their own sets are not duplicated.
        foreach (var tag in named.Where(t => ruleSets.All(d => (string?)d!["tag"] != t)))
            ruleSets.Add(RoutingPresets.RemoteRuleSet(tag));

        return root;
    }

    /// <summary>
    /// The resolver is set explicitly so ToJsonString has type metadata without relying on a
    /// default resolver.
    /// </summary>
    public string BuildJson(ServerProfile active, AppSettings s)
    {
        return Build(active, s).ToJsonString(new JsonSerializerOptions
        {
            WriteIndented = true,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver()
        });
    }


    // ---------------- DNS ----------------


    private JsonObject BuildDns(AppSettings s)
    {
        // These nodes serve as templates. Each one is deep-cloned on insert because a JsonNode can
        // belong to only one parent, and they already belong to this array.
        var directServers = new JsonArray
        {
            new JsonObject { ["tag"] = "local-dns", ["type"] = "udp", ["server"] = "77.88.8.8" },
            new JsonObject { ["tag"] = "local-dns-alt", ["type"] = "udp", ["server"] = "1.1.1.1" },
            new JsonObject { ["tag"] = "local-dns-alt2", ["type"] = "udp", ["server"] = "8.8.8.8" }
        };
        // DoH queries go out through the "proxy" outbound. Any hostname this server needs is
        // looked up with local-dns.
        var proxyDns = new JsonObject
        {
            ["tag"] = "proxy-dns",
            ["type"] = "https",
            ["server"] = "1.1.1.1",
            ["detour"] = "proxy",
            ["domain_resolver"] = "local-dns"
        };

        var servers = new JsonArray();
        // The order decides which server answers queries that match no DNS rule: sing-box falls
        // back to the first listed server. Global mode sends such queries through the proxy, and
        // every other mode answers them with local-dns.
        if (s.Routing == RoutingMode.Global)
        {
            servers.Add(proxyDns);
            foreach (var d in directServers) servers.Add(d!.DeepClone());
        }
        else
        {
            foreach (var d in directServers) servers.Add(d!.DeepClone());
            servers.Add(proxyDns);
        }

        var rules = new JsonArray();
        // With IPv6 off, AAAA queries are refused outright, matching the "ipv4_only" strategy set
        // below.
        if (!s.EnableIpv6)
        {
            rules.Add(new JsonObject { ["query_type"] = new JsonArray { "AAAA" }, ["action"] = "reject" });
        }
        // Both Russia-related modes resolve "geosite-category-ru" domains with local-dns. Other
        // modes add no rule here and rely on the server order above.
        switch (s.Routing)
        {
            case RoutingMode.AllExceptRussia:
                rules.Add(new JsonObject { ["rule_set"] = "geosite-category-ru", ["server"] = "local-dns" });

                break;
            case RoutingMode.RussiaDirect:
                rules.Add(new JsonObject { ["rule_set"] = "geosite-category-ru", ["server"] = "local-dns" });

                break;
        }

        return new JsonObject
        {
            ["servers"] = servers,
            ["rules"] = rules,
            ["strategy"] = s.EnableIpv6 ? "prefer_ipv4" : "ipv4_only"
        };
    }



    private JsonArray BuildInbounds(AppSettings s)
    {
        var inbounds = new JsonArray
        {
            new JsonObject
            {
                // The mixed inbound accepts both HTTP and SOCKS on one port. It changes the OS
                // proxy only in SystemProxy mode.
                ["type"] = "mixed",
                ["tag"] = "mixed-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = s.HttpInboundPort,
                ["set_system_proxy"] = s.Tunnel == TunnelMode.SystemProxy
            },
            new JsonObject
            {
                ["type"] = "socks",
                ["tag"] = "socks-in",
                ["listen"] = "127.0.0.1",
                ["listen_port"] = s.SocksInboundPort,
                ["udp_timeout"] = "30s"
            }
        };
        // The TUN interface is added only in Tun mode. strict_route together with auto_route makes
        // sing-box take over system routing for the small /30 address range given.
        if (s.Tunnel == TunnelMode.Tun)
            inbounds.Add(new JsonObject
            {
                ["type"] = "tun",
                ["tag"] = "tun-in",
                ["address"] = new JsonArray { "172.19.0.1/30" },
                ["auto_route"] = true,
                ["strict_route"] = true
            });
        return inbounds;
    }

    private JsonArray BuildOutbounds(ServerProfile active)
    {
        // The tags "proxy" and "direct" are the targets named by route rules, route.final and the
        // proxy-dns detour.
        return new JsonArray
        {
            BuildOutboundFor(active),
            new JsonObject { ["type"] = "direct", ["tag"] = "direct" }
        };
    }


    private JsonObject BuildOutboundFor(ServerProfile p)
    {
        // These fields are common to every protocol. A hostname in p.Server is resolved with
        // local-dns.
        var proxy = new JsonObject
        {
            ["tag"] = "proxy",
            ["server"] = p.Server,
            ["server_port"] = p.Port,
            ["domain_resolver"] = "local-dns"
        };

        switch (p.Protocol)
        {
            case ProxyProtocol.Vless:

                proxy["type"] = "vless";
                proxy["uuid"] = p.Auth;
                if (!string.IsNullOrEmpty(p.Flow)) proxy["flow"] = p.Flow!;
                // VLESS gets TLS only when p.Tls is set. The bare block keeps the transport
                // variable local so the Trojan case can reuse the name.
                if (p.Tls) proxy["tls"] = BuildTls(p);
                {
                    var transport = BuildTransport(p);
                    if (transport != null) proxy["transport"] = transport;
                }
                break;
            case ProxyProtocol.Hysteria2:

                proxy["type"] = "hysteria2";
                proxy["password"] = p.Auth;
                // Bandwidth hints are written only when present, so sing-box uses its own handling
                // when they are absent.
                if (p.Hy2UpMbps.HasValue) proxy["up_mbps"] = p.Hy2UpMbps.Value;
                if (p.Hy2DownMbps.HasValue) proxy["down_mbps"] = p.Hy2DownMbps.Value;
                if (!string.IsNullOrEmpty(p.Hy2Obfs))
                    proxy["obfs"] = new JsonObject { ["type"] = p.Hy2Obfs, ["password"] = p.Hy2ObfsPassword ?? "" };
                // Hysteria2 and Trojan always get a TLS block, whatever p.Tls says.
                proxy["tls"] = BuildTls(p);
                break;
            case ProxyProtocol.Trojan:

                proxy["type"] = "trojan";
                proxy["password"] = p.Auth;
                proxy["tls"] = BuildTls(p);
                {
                    var transport = BuildTransport(p);
                    if (transport != null) proxy["transport"] = transport;
                }
                break;
            default:

                // Other protocols throw, which aborts the whole Build and BuildJson call.
                throw new NotSupportedException($"Протокол {p.Protocol} пока не поддерживается билдером");
        }


        return proxy;
    }

    private JsonObject BuildTls(ServerProfile p)
    {
        var tls = new JsonObject
        {
            ["enabled"] = true,
            ["insecure"] = p.AllowInsecure
        };
        if (!string.IsNullOrEmpty(p.Sni)) tls["server_name"] = p.Sni;
        if (!string.IsNullOrEmpty(p.Alpn))
        {
            // A comma-separated list such as "h2, http/1.1" becomes ["h2","http/1.1"] after
            // trimming each entry.
            tls["alpn"] = new JsonArray(p.Alpn!.Split(',')
                .Select(a => (JsonNode?)a.Trim()).ToArray());
        }
        if (!string.IsNullOrEmpty(p.Fingerprint))
        {
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = p.Fingerprint };
        }
        // REALITY is turned on only by a non-empty public key. The short id defaults to an empty
        // string.
        if (!string.IsNullOrEmpty(p.RealityPublicKey))
        {
            tls["reality"] = new JsonObject
            {
                ["enabled"] = true,
                ["public_key"] = p.RealityPublicKey,
                ["short_id"] = p.RealityShortId ?? ""
            };
        }
        return tls;
    }

    private JsonObject? BuildTransport(ServerProfile p)
    {
        // Matching is exact and case-sensitive. A null or unknown value returns null, and the
        // caller then omits "transport".
        switch (p.Transport)
        {
            case "ws":
                return new JsonObject
                {
                    ["type"] = "ws",
                    ["path"] = p.WsPath ?? "/",
                    ["headers"] = string.IsNullOrEmpty(p.WsHost)
                        ? new JsonObject()
                        : new JsonObject { ["Host"] = p.WsHost }
                };
            case "grpc":
                return new JsonObject { ["type"] = "grpc", ["service_name"] = p.GrpcServiceName ?? "" };
            case "http":
                return new JsonObject { ["type"] = "http" };
            case "httpupgrade":
                // httpupgrade reuses the WebSocket path and host fields, with the same "/" default
                // path.
                return new JsonObject { ["type"] = "httpupgrade", ["path"] = p.WsPath ?? "/", ["host"] = p.WsHost ?? "" };
            default:
                return null;
        }
    }


    // ---------------- Маршруты ----------------


    private JsonObject BuildRoute(AppSettings s)
    {
        var rules = new JsonArray();

        // Sniff and resolve are non-final actions placed first so that the matching rules below
        // see the sniffed domains and resolved addresses.
        if (s.EnableSniffing) rules.Add(new JsonObject { ["action"] = "sniff" });
        rules.Add(new JsonObject
        {
            ["action"] = "resolve",
            ["strategy"] = s.EnableIpv6 ? "prefer_ipv4" : "ipv4_only"
        });

        if (!s.EnableIpv6)
        {
            // With IPv6 off, any remaining IPv6 connection is rejected after resolution.
            rules.Add(new JsonObject { ["ip_version"] = 6, ["action"] = "reject" });
        }

        // Private addresses go direct before any user list is checked, so user proxy rules cannot
        // capture LAN traffic.
        rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });

        // 1) Block — пользовательский список
        foreach (var r in RoutingRuleParser.ParseList(s.BlockRules, "reject"))
            rules.Add(r);

        // 2) Direct / Proxy списки и пользовательские правила
        foreach (var r in RoutingRuleParser.ParseList(s.DirectRules, "direct"))
            rules.Add(r);
        // Rules match top to bottom, so for the same host a block entry wins over direct, direct
        // wins over proxy, and all of them win over custom rules and presets.
        foreach (var r in RoutingRuleParser.ParseList(s.ProxyRules, "proxy"))
            rules.Add(r);

        foreach (var r in RoutingRuleParser.Parse(s.CustomRoutingRules))
            rules.Add(r);

        // 3) Роут-пресеты
        foreach (var r in RoutingPresets.BuildRules(s.Routing))
            rules.Add(r);

        // Traffic that matches no rule goes direct in ProxyByRules mode and through the proxy in
        // every other mode.
        return new JsonObject
        {
            ["rules"] = rules,
            ["rule_set"] = RoutingPresets.BuildRuleSets(s.Routing),
            ["final"] = s.Routing == RoutingMode.ProxyByRules ? "direct" : "proxy",
            ["auto_detect_interface"] = true,
            ["default_domain_resolver"] = "local-dns"
        };
    }
}
