/*
 * Selects system-proxy mode, or an added TUN inbound in the sing-box config.
 */
namespace PrisaVel.Core.Models;

public enum TunnelMode
{
    SystemProxy,
    Tun
}
