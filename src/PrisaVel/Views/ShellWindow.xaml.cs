/*
 * Code-behind for the main window: it binds to the ShellViewModel from the service container,
 * calls its OnVaultUnlocked once loaded, and turns mouse and button events on server rows and
 * subscription group headers into selection changes, view model commands or connect and disconnect
 * calls. It also opens the logs, routing and settings windows as owned modeless windows and the
 * subscriptions window as a modal dialog.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PrisaVel.App.ViewModels;
using PrisaVel.Core.Models;
using Microsoft.Extensions.DependencyInjection;

namespace PrisaVel.App.Views;

public partial class ShellWindow : Window
{
    private readonly ShellViewModel _vm;

    public ShellWindow()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<ShellViewModel>();
        DataContext = _vm;
        Loaded += (_, _) => _vm.OnVaultUnlocked();
    }

    private async void OnServerClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe) return;
        if (fe.DataContext is not ServerProfile server) return;

        // Selection is set on every click, so the first click of a double click already selects
        // the row and the power button later sees it; the second click, with ClickCount 2, also
        // activates the server.
        _vm.SelectedServer = server;

        if (e.ClickCount >= 2)
            await _vm.ActivateAsync(server);
    }

    private void OnServerDoubleClick(object sender, MouseButtonEventArgs e) { }

    private void OnServerRightClick(object sender, MouseButtonEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.DataContext is ServerProfile server)
            _vm.SelectedServer = server;
    }

    private void OnGroupHeaderClick(object sender, MouseButtonEventArgs e)
    {
        // Clicks whose original source is a Button are skipped so a button press inside the header
        // does not also toggle the group.
        if (e.OriginalSource is Button) return;
        if (sender is FrameworkElement fe && fe.DataContext is SubscriptionGroup group)
            _vm.ToggleGroupCommand.Execute(group);
    }

    private void OnGroupRefreshClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SubscriptionGroup group)
            _vm.RefreshSubscriptionCommand.Execute(group);
    }

    private void OnGroupPingClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SubscriptionGroup group)
            _vm.PingSubscriptionCommand.Execute(group);
    }

    private void OnGroupDeleteClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.Tag is SubscriptionGroup group)
            _vm.DeleteSubscriptionCommand.Execute(group);
    }

    private async void OnPowerButtonClick(object sender, RoutedEventArgs e)
    {
        // Ignored while the view model is busy; when connected it disconnects, otherwise it
        // activates the selected server or asks the user to pick one first.
        if (_vm.IsBusy) return;

        if (_vm.IsConnected)
        {
            if (_vm.DisconnectCommand.CanExecute(null))
                _vm.DisconnectCommand.Execute(null);
        }
        else
        {
            if (_vm.SelectedServer == null)
            {
                MessageBox.Show("Сначала выбери сервер в списке слева.", "CyviVik");
                return;
            }
            await _vm.ActivateAsync(_vm.SelectedServer);
        }
    }

    private void OnOpenLogs(object sender, RoutedEventArgs e)
    {
        new LogsWindow { Owner = this }.Show();
    }

    private void OnOpenRouting(object sender, RoutedEventArgs e)
    {
        new RoutingWindow { Owner = this }.Show();
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        new SettingsWindow { Owner = this }.Show();
    }

    private void OnAddSubscription(object sender, RoutedEventArgs e)
    {
        new SubscriptionsWindow { Owner = this }.ShowDialog();
    }
}
