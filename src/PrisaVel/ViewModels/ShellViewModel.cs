/*
 * Holds main-window state: subscription groups rebuilt from the vault, the selected server,
 * connection status and a log. Connecting builds a sing-box config from the server and settings,
 * starts the runner off the UI thread and records the server as active. The runner's output and
 * exit events are marshalled back to the dispatcher, and groups are refilled whenever the vault
 * saves.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrisaVel.Core.Models;
using PrisaVel.Core.SingBox;
using PrisaVel.Core.Subscriptions;

namespace PrisaVel.App.ViewModels;

public partial class ShellViewModel : ObservableObject
{
    private readonly VaultStore _vault;
    private readonly SubscriptionService _subscriptions;
    private readonly SingBoxConfigBuilder _builder;
    private readonly SingBoxRunner _runner;

    public ObservableCollection<SubscriptionGroup> Groups { get; } = new();

    [ObservableProperty] private ServerProfile? _selectedServer;
    /// <summary>
    /// Disconnect is enabled only while connected; the attribute makes the command re-query this on
    /// each change.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DisconnectCommand))] private bool _isConnected;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _logText = "";

    public ShellViewModel(VaultStore vault, SubscriptionService subscriptions, SingBoxConfigBuilder builder, SingBoxRunner runner)
    {
        _vault         = vault;
        _subscriptions = subscriptions;
        _builder       = builder;
        _runner        = runner;

        // Группы следуют за изменениями из других окон.
        _vault.Saved += FillGroups;
        // Вывод и завершение sing-box приходят из фоновых потоков.
        _runner.Output += line => Application.Current.Dispatcher.BeginInvoke(() => AppendLog(line));
        // IsRunning reflects whichever process the runner currently holds. An exit from a process
        // that Start has already replaced therefore need not clear the flag.
        _runner.Exited += () => Application.Current.Dispatcher.BeginInvoke(() =>
        {
            IsConnected = _runner.IsRunning;
            AppendLog("sing-box завершил работу");
        });
    }

    public void OnVaultUnlocked()
    {
        FillGroups();
        // Stays null when no ActiveServerId is stored or when its server has been removed.
        SelectedServer = _vault.Data.Servers.FirstOrDefault(s => s.Id == _vault.Data.Settings.ActiveServerId);
    }

    public void ClearLogs() => LogText = "";

    private void AppendLog(string line) => LogText += line + Environment.NewLine;

    private void FillGroups()
    {
        // Expansion state is keyed by subscription Id and carried across the rebuild;
        // subscriptions new to the list start expanded.
        var collapsed = Groups.Where(g => !g.IsExpanded).Select(g => g.Subscription.Id).ToHashSet();
        Groups.Clear();
        foreach (var sub in _vault.Data.Subscriptions)
        {
            var servers = _vault.Data.Servers.Where(s => s.SourceSubscriptionId == sub.Id).ToList();
            Groups.Add(new SubscriptionGroup(sub, servers) { IsExpanded = !collapsed.Contains(sub.Id) });
        }
    }

    public async Task ActivateAsync(ServerProfile server)
    {
        IsBusy = true;
        try
        {
            // Config building stays on the UI thread. Only Start, which stops any old process,
            // writes config.json and launches sing-box, moves to the thread pool.
            var json = _builder.BuildJson(server, _vault.Data.Settings);
            await Task.Run(() => _runner.Start(json));
            IsConnected = true;
            AppendLog($"Подключено: {server.Name}");
            // The active server is saved only after a successful start; Save also fires Saved,
            // which rebuilds Groups.
            _vault.Data.Settings.ActiveServerId = server.Id;
            _vault.Save();
        }
        catch (Exception ex)
        {
            AppendLog("✗ Ошибка подключения: " + ex.Message);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(CanExecute = nameof(IsConnected))]
    private void Disconnect()
    {
        _runner.Stop();
        IsConnected = false;
    }

    [RelayCommand]
    private void ToggleGroup(SubscriptionGroup group) => group.IsExpanded = !group.IsExpanded;

    [RelayCommand]
    private async Task RefreshSubscriptionAsync(SubscriptionGroup group)
    {
        try
        {
            // RefreshAsync saves the vault, so Groups are already rebuilt before these lines are
            // logged. Each unparsed line is logged separately.
            var errors = await _subscriptions.RefreshAsync(group.Subscription);
            AppendLog($"Подписка «{group.Subscription.Name}» обновлена: {group.Subscription.ServerCount} серверов");
            foreach (var error in errors) AppendLog(error);
        }
        catch (Exception ex)
        {
            AppendLog($"✗ Подписка «{group.Subscription.Name}»: " + ex.Message);
        }
    }

    /// <summary>
    /// Probes all servers of the group in parallel; each PingAsync sets its own server's PingMs,
    /// which the view observes.
    /// </summary>
    [RelayCommand]
    private Task PingSubscriptionAsync(SubscriptionGroup group) =>
        Task.WhenAll(group.Servers.Select(_subscriptions.PingAsync));

    /// <summary>Удаление с тем же подтверждением, что и в окне подписок.</summary>
    [RelayCommand]
    private void DeleteSubscription(SubscriptionGroup group) =>
        new SubscriptionsViewModel(_vault) { Selected = group.Subscription }.RemoveCommand.Execute(null);
}
