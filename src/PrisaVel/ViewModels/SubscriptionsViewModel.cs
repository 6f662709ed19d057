/*
 * Keeps an observable list of subscriptions in step with the vault's stored list so the view can
 * add and delete them. The constructor copies the stored entries into Items once. Add and Remove
 * then change both lists together and call Save after each change. Removing a subscription also
 * drops the servers whose SourceSubscriptionId matches its Id.
 */
using System;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrisaVel.Core.Models;
using PrisaVel.Core.Subscriptions;
using System.Windows;

namespace PrisaVel.App.ViewModels;

public partial class SubscriptionsViewModel : ObservableObject
{
    private readonly VaultStore _vault;

    public ObservableCollection<Subscription> Items { get; } = new();

    [ObservableProperty] private Subscription? _selected;
    [ObservableProperty] private string _newName = "";
    [ObservableProperty] private string _newUrl = "";

    /// <summary>
    /// Событие: VM просит View (code-behind) очистить поле ввода URL.
    /// </summary>
    public event Action? ClearUrlInputRequested;

    public SubscriptionsViewModel(VaultStore vault)
    {
        _vault = vault;
        // Items starts as a copy of the stored list, so every later edit must update both lists,
        // because nothing here syncs them again.
        foreach (var s in _vault.Data.Subscriptions)
            Items.Add(s);
    }

    [RelayCommand]
    private void Add()
    {
        if (string.IsNullOrWhiteSpace(NewUrl))
        {
            MessageBox.Show("URL обязателен");
            return;
        }
        // Only the scheme prefix is checked, ignoring case, and the check runs on the untrimmed
        // text, so leading spaces fail it.
        if (!NewUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !NewUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            MessageBox.Show("URL должен начинаться с http:// или https://");
            return;
        }

        // A blank name gets a number one past the stored count, so with two subscriptions stored
        // the new one is numbered 3.
        string name = string.IsNullOrWhiteSpace(NewName)
            ? $"Подписка #{_vault.Data.Subscriptions.Count + 1}"
            : NewName.Trim();

        var sub = new Subscription { Name = name, Url = NewUrl.Trim() };
        _vault.Data.Subscriptions.Add(sub);
        Items.Add(sub);
        _vault.Save();

        NewName = "";
        NewUrl = "";
        // Очистка поля URL — через событие.
        ClearUrlInputRequested?.Invoke();
    }

    [RelayCommand]
    private void Remove()
    {
        if (Selected == null) return;

        var result = MessageBox.Show(
            $"Удалить подписку «{Selected.Name}»?\n\n" +
            $"Вместе с ней удалятся {Selected.ServerCount} серверов.\n" +
            "URL подписки невозможно будет восстановить.",
            "Удаление подписки",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (result != MessageBoxResult.Yes) return;

        _vault.Data.Subscriptions.Remove(Selected);
        _vault.Data.Servers.RemoveAll(s => s.SourceSubscriptionId == Selected.Id);
        Items.Remove(Selected);
        _vault.Save();
    }
}
