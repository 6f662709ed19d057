/*
 * Holds the application's user settings as a mutable object. The four rule lists start empty
 * rather than null, so callers can add to them directly. Ports, sniffing and log level have
 * built-in defaults, while the routing mode, tunnel mode and IPv6 flag start at their type
 * defaults.
 */
using System.Collections.Generic;

namespace PrisaVel.Core.Models;

public sealed class AppSettings
{
    public List<string> CustomRoutingRules { get; set; } = new();
    public List<string> DirectRules        { get; set; } = new();
    public List<string> ProxyRules         { get; set; } = new();
    public List<string> BlockRules         { get; set; } = new();
    public RoutingMode Routing    { get; set; }
    public TunnelMode  Tunnel     { get; set; }
    public bool        EnableIpv6 { get; set; }
    /// <summary>
    /// Stays null until a server id is assigned.
    /// </summary>
    public string?     ActiveServerId { get; set; }

    public int    HttpInboundPort { get; set; } = 10809;
    public int    SocksInboundPort { get; set; } = 10808;
    public int    ClashApiPort    { get; set; } = 9090;
    /// <summary>Enable sing-box sniffing.</summary>
    public bool   EnableSniffing  { get; set; } = true;
    public string LogLevel        { get; set; } = "warn";
}
