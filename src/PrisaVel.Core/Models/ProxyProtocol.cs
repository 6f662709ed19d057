/*
 * Lists the three proxy protocols a ServerProfile can carry.
 */
namespace PrisaVel.Core.Models;

public enum ProxyProtocol
{
    Vless,
    Hysteria2,
    Trojan
}
