/*
 * Pins the JSON that RoutingRuleParser emits for each rule prefix and for bare list entries,
 * including how the action maps to an outbound or to reject.
 */
using PrisaVel.Core.Routing;

namespace PrisaVel.Core.Tests;

public class RoutingRuleParserTests
{
    [Fact]
    public void PrefixesAndActions()
    {
        // Both -> and → separate an action, with or without spaces, and a rule without one goes to
        // proxy. Comments, empty lines, a non-numeric port and an unknown prefix produce no rule.
        var rules = RoutingRuleParser.Parse(new[]
        {
            "domain:example.com", "suffix:google.com->direct", "keyword:discord → block", "regex:^api\\.x",
            "ip:1.2.3.4→proxy", "process:Discord.exe", "port:443", "geosite:netflix", "geoip:us->direct",
            "# комментарий", "", "port:abc", "unknown:x",
        });

        Assert.Equal(new[]
        {
            """{"domain":"example.com","outbound":"proxy"}""",
            """{"domain_suffix":"google.com","outbound":"direct"}""",
            """{"domain_keyword":"discord","action":"reject"}""",
            """{"domain_regex":"^api\\.x","outbound":"proxy"}""",
            """{"ip_cidr":"1.2.3.4/32","outbound":"proxy"}""",
            """{"process_name":"Discord.exe","outbound":"proxy"}""",
            """{"port":443,"outbound":"proxy"}""",
            """{"rule_set":"geosite-netflix","outbound":"proxy"}""",
            """{"rule_set":"geoip-us","outbound":"direct"}""",
        }, rules.Select(r => r.ToJsonString()));
    }

    [Fact]
    public void BareIpCidrAndDomainsWithListAction()
    {
        // Bare entries are classified by shape. Single IPs get /32 or /128, CIDRs pass through, a
        // leading *. or a dotted name makes a suffix, and a dotless name becomes a keyword.
        var rules = RoutingRuleParser.ParseList(
            new[] { "10.1.2.3", "2001:db8::1", "10.0.0.0/8", "*.example.com", "ya.ru", "localhost" }, "block");

        Assert.Equal(new[]
        {
            """{"ip_cidr":"10.1.2.3/32","action":"reject"}""",
            """{"ip_cidr":"2001:db8::1/128","action":"reject"}""",
            """{"ip_cidr":"10.0.0.0/8","action":"reject"}""",
            """{"domain_suffix":"example.com","action":"reject"}""",
            """{"domain_suffix":"ya.ru","action":"reject"}""",
            """{"domain_keyword":"localhost","action":"reject"}""",
        }, rules.Select(r => r.ToJsonString()));

        // The list action applies to every entry: block becomes action reject, and direct becomes
        // an outbound.
        Assert.Equal("""{"domain_suffix":"ya.ru","outbound":"direct"}""",
            RoutingRuleParser.ParseList(new[] { "ya.ru" }, "direct").Single().ToJsonString());
    }
}
