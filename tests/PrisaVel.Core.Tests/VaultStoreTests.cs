/*
 * Checks that vault data round-trips through its file: one store on a new path starts empty, gets
 * filled and saved, and a second store on the same path reads back the same values.
 */
using PrisaVel.Core.Models;
using PrisaVel.Core.Subscriptions;

namespace PrisaVel.Core.Tests;

public class VaultStoreTests
{
    [Fact]
    public void SavedVaultIsReadBackByNewStore()
    {
        // A new temporary directory means no file exists yet, so the first store should start
        // empty.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "vault.json");
        var vault = new VaultStore(path);
        Assert.Empty(vault.Data.Subscriptions);

        var saved = 0;
        // Counts Saved events so the test can show that one Save raises exactly one.
        vault.Saved += () => saved++;
        vault.Data.Subscriptions.Add(new Subscription { Name = "Моя", Url = "https://sub.example.com/x", ServerCount = 1 });
        vault.Data.Servers.Add(new ServerProfile { Name = "S", Server = "s.example.com", Port = 443, Protocol = ProxyProtocol.Trojan });
        vault.Data.Settings.Routing = RoutingMode.RussiaDirect;
        vault.Data.Settings.ActiveServerId = vault.Data.Servers[0].Id;
        vault.Save();
        Assert.Equal(1, saved);

        var read = new VaultStore(path).Data;
        Assert.Equal(("Моя", "https://sub.example.com/x", 1), (read.Subscriptions[0].Name, read.Subscriptions[0].Url, read.Subscriptions[0].ServerCount));
        // The test never sets Id, so a match shows the saved Id is read back.
        Assert.Equal(vault.Data.Subscriptions[0].Id, read.Subscriptions[0].Id);
        Assert.Equal(("s.example.com", 443, ProxyProtocol.Trojan), (read.Servers[0].Server, read.Servers[0].Port, read.Servers[0].Protocol));
        // ActiveServerId must still equal the server's read-back Id.
        Assert.Equal((RoutingMode.RussiaDirect, read.Servers[0].Id), (read.Settings.Routing, read.Settings.ActiveServerId));
    }
}
