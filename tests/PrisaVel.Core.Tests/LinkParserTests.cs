/*
 * Checks that LinkParser maps vless, hysteria2 and trojan share links onto ServerProfile fields.
 * It also checks that batch and single parsing report the exact error text for bad input.
 */
using PrisaVel.Core.Models;
using PrisaVel.Core.Parsers;

namespace PrisaVel.Core.Tests;

public class LinkParserTests
{
    /// <summary>
    /// Fails the test with the parser's own error message whenever a link is rejected.
    /// </summary>
    private static ServerProfile Parse(string uri)
    {
        Assert.True(LinkParser.TryParse(uri, out var profile, out var error), error);
        return profile!;
    }

    [Fact]
    public void VlessRealityLink()
    {
        // Reality security is expected to set Tls, and the percent-encoded fragment becomes the
        // name that CountryCode is taken from.
        var p = Parse("vless://0b7e-uuid@vl.example.com:443?security=reality&pbk=PUBKEY&sid=ab12&flow=xtls-rprx-vision" +
                      "&fp=chrome&sni=www.example.net&type=tcp#%F0%9F%87%A9%F0%9F%87%AA%20Berlin");

        Assert.Equal(ProxyProtocol.Vless, p.Protocol);
        Assert.Equal(("vl.example.com", 443, "0b7e-uuid"), (p.Server, p.Port, p.Auth));
        Assert.True(p.Tls);
        Assert.Equal(("PUBKEY", "ab12", "xtls-rprx-vision"), (p.RealityPublicKey, p.RealityShortId, p.Flow));
        Assert.Equal(("www.example.net", "chrome", "tcp"), (p.Sni, p.Fingerprint, p.Transport));
        Assert.Equal("🇩🇪 Berlin", p.Name);
        Assert.Equal("DE", p.CountryCode);
    }

    [Fact]
    public void Hysteria2LinkWithObfsAndSpeeds()
    {
        // Covers the hy2 scheme alias, a bracketed IPv6 host and insecure=1. With no fragment, the
        // name falls back to host and port with the brackets dropped.
        var p = Parse("hy2://secret@[2001:db8::1]:8443/?obfs=salamander&obfs-password=ob&up=50&down=100&insecure=1");

        Assert.Equal(ProxyProtocol.Hysteria2, p.Protocol);
        Assert.Equal(("2001:db8::1", 8443, "secret"), (p.Server, p.Port, p.Auth));
        Assert.Equal(("salamander", "ob"), (p.Hy2Obfs, p.Hy2ObfsPassword));
        Assert.Equal((50, 100), (p.Hy2UpMbps, p.Hy2DownMbps));
        Assert.True(p.AllowInsecure && p.Tls);
        Assert.Equal("2001:db8::1:8443", p.Name);
        Assert.Null(p.CountryCode);

        Assert.Equal(ProxyProtocol.Hysteria2, Parse("hysteria2://pw@h.example.com:443?sni=s.example.com#H").Protocol);
    }

    [Fact]
    public void TrojanWsLink()
    {
        // Percent-encoded userinfo is decoded, and with no sni parameter the host doubles as SNI.
        var p = Parse("trojan://p%40ss@tr.example.org:443?type=ws&path=%2Fws&host=cdn.example.org&alpn=h2,http/1.1#Tr");

        Assert.Equal(ProxyProtocol.Trojan, p.Protocol);
        Assert.Equal(("p@ss", "Tr", true), (p.Auth, p.Name, p.Tls));
        Assert.Equal(("ws", "/ws", "cdn.example.org"), (p.Transport, p.WsPath, p.WsHost));
        Assert.Equal(("tr.example.org", "h2,http/1.1"), (p.Sni, p.Alpn));
    }

    [Fact]
    public void BatchSkipsCommentsAndReportsBadLines()
    {
        // Lines starting with # or //, and blank lines, are skipped without error; CRLF and LF
        // endings both split lines.
        var servers = LinkParser.ParseBatch(
            "# подписка\r\n// ещё комментарий\n\nvless://u@a.example.com:443#A\r\nss://abc\ntrojan://p@b.example.com:443#B\n",
            out var errors);

        Assert.Equal(new[] { "A", "B" }, servers.Select(s => s.Name));
        // Each batch error repeats the offending line, then an ellipsis and an arrow, before the
        // TryParse message.
        Assert.Equal("ss://abc… → Протокол не поддерживается: ss", Assert.Single(errors));
    }

    [Theory]
    [InlineData("   ", "Пустая строка")]
    [InlineData("ss://abc@h:1", "Протокол не поддерживается: ss")]
    [InlineData("vless://vl.example.com:443", "Нет '@' в ссылке")]
    [InlineData("trojan://p@tr.example.org", "Нет порта")]
    [InlineData("hy2://p@h.example.com:abc", "Порт не число")]
    [InlineData("vless://u@[::1:443", "Некорректный IPv6")]
    public void BadLinksGiveTheirError(string uri, string expected)
    {
        // A rejected link yields a null profile alongside the message.
        Assert.False(LinkParser.TryParse(uri, out var profile, out var error));
        Assert.Null(profile);
        Assert.Equal(expected, error);
    }
}
