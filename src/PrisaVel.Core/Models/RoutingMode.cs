namespace PrisaVel.Core.Models;

/// <summary>Режим маршрутизации. Global (по умолчанию) — всё через прокси.</summary>
public enum RoutingMode
{
    /// <summary>
    /// Global is value zero, the default; modes are saved by number.
    /// </summary>
    Global,
    BypassLanAndCn,
    ProxyByRules,
    AllExceptRussia,
    RussiaDirect,
    Custom
}
