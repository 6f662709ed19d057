/*
 * Holds one proxy server as read from a share link: its address, credentials, TLS and transport
 * options, and the Reality and Hysteria2 extras. It also records which subscription the server
 * came from. Only PingMs raises PropertyChanged, so a bound view refreshes latency live while
 * edits to other properties do not notify it.
 */
using System.ComponentModel;

namespace PrisaVel.Core.Models;

/// <summary>Сервер из ссылки vless:// / hysteria2:// / trojan://.</summary>
public sealed class ServerProfile : INotifyPropertyChanged
{
    /// <summary>
    /// Each instance gets a fresh GUID string; ShellViewModel matches it against the saved
    /// Settings.ActiveServerId to restore the selection.
    /// </summary>
    public string        Id       { get; set; } = Guid.NewGuid().ToString();
    public ProxyProtocol Protocol { get; set; }
    public string        Name     { get; set; } = "";
    public string        Server   { get; set; } = "";
    public int           Port     { get; set; }
    /// <summary>UUID (vless) или пароль (hysteria2, trojan).</summary>
    public string        Auth     { get; set; } = "";

    public bool    Tls           { get; set; }
    public string? Sni           { get; set; }
    public string? Alpn          { get; set; }
    public string? Fingerprint   { get; set; }
    public bool    AllowInsecure { get; set; }

    public string? Transport       { get; set; }
    public string? Flow            { get; set; }
    public string? WsPath          { get; set; }
    public string? WsHost          { get; set; }
    public string? GrpcServiceName { get; set; }

    public string? RealityPublicKey { get; set; }
    public string? RealityShortId   { get; set; }

    public string? Hy2Obfs         { get; set; }
    public string? Hy2ObfsPassword { get; set; }
    public int?    Hy2UpMbps       { get; set; }
    public int?    Hy2DownMbps     { get; set; }

    /// <summary>
    /// The link tests expect CountryCode to come from a flag in the name, such as "DE" or "NL".
    /// SourceSubscriptionId holds the owning Subscription.Id, so a refresh can replace just that
    /// subscription's servers.
    /// </summary>
    public string? CountryCode          { get; set; }
    public string  OriginalUri          { get; set; } = "";
    public string? SourceSubscriptionId { get; set; }

    private int? _pingMs;
    /// <summary>Время TCP-подключения к серверу, мс; null — не отвечает или не проверялся.</summary>
    public int? PingMs
    {
        get => _pingMs;
        set { _pingMs = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingMs))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
