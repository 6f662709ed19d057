/*
 * Starts the WPF app. It creates the per-user data folder, registers shared services in a
 * container exposed through App.Services, and then shows the main window. On exit it stops the
 * sing-box runner.
 */
using System.IO;
using System.Net.Http;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using PrisaVel.App.ViewModels;
using PrisaVel.App.Views;
using PrisaVel.Core.SingBox;
using PrisaVel.Core.Subscriptions;

namespace PrisaVel.App;

public partial class App : Application
{
    public static IServiceProvider Services { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // %APPDATA%\PrisaVel: vault.json, а также config.json и cache.db sing-box.
        var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PrisaVel");
        Directory.CreateDirectory(dataDir);

        // The singletons share one VaultStore, so every view model sees the same data and the same
        // Saved events. The sub-window view models are transient, so each resolve gives a new
        // instance.
        Services = new ServiceCollection()
            .AddSingleton(new VaultStore(Path.Combine(dataDir, "vault.json")))
            .AddSingleton(new HttpClient())
            .AddSingleton<SubscriptionService>()
            .AddSingleton<SingBoxConfigBuilder>()
            .AddSingleton(new SingBoxRunner(Path.Combine(AppContext.BaseDirectory, "sing-box.exe"), dataDir))
            .AddSingleton<ShellViewModel>()
            .AddTransient<SubscriptionsViewModel>()
            .AddTransient<RoutingViewModel>()
            .AddTransient<SettingsViewModel>()
            .BuildServiceProvider();

        new ShellWindow().Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Services.GetRequiredService<SingBoxRunner>().Stop();
        base.OnExit(e);
    }
}
