/*
 * Backs the settings window by exposing the vault's AppSettings for binding, along with the value
 * lists for the routing mode, tunnel mode and log level pickers; its save command persists the
 * vault and shows a status line.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrisaVel.Core.Models;
using PrisaVel.Core.Subscriptions;

namespace PrisaVel.App.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    private readonly VaultStore _vault;

    public AppSettings Settings { get; }
    public RoutingMode[]  RoutingModes  { get; } = Enum.GetValues<RoutingMode>();
    public TunnelMode[]   TunnelModes   { get; } = Enum.GetValues<TunnelMode>();
    public string[]       LogLevels     { get; } = { "trace", "debug", "info", "warn", "error" };

    [ObservableProperty] private string _saveStatus = "";
    [ObservableProperty] private bool   _saveStatusVisible;

    public SettingsViewModel(VaultStore vault)
    {
        _vault   = vault;
        Settings = _vault.Data.Settings;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            // Nothing is copied into Settings here, and the vault is saved as it stands. On
            // success the status hides again after 2.5 seconds, while an error message stays
            // visible.
            _vault.Save();
            SaveStatus        = "✓ Настройки сохранены";
            SaveStatusVisible = true;
            await Task.Delay(2500);
            SaveStatusVisible = false;
        }
        catch (Exception ex)
        {
            SaveStatus        = "✗ Ошибка: " + ex.Message;
            SaveStatusVisible = true;
        }
    }
}
