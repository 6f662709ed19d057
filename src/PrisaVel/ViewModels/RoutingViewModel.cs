/*
 * Lets the routing rule lists be edited as multi-line text: the constructor joins the direct,
 * proxy and block lists from the vault settings with newlines, and the save command splits each
 * text back into a list, writes it onto Settings, saves the vault and shows a status.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PrisaVel.Core.Models;
using PrisaVel.Core.Subscriptions;

namespace PrisaVel.App.ViewModels;

public partial class RoutingViewModel : ObservableObject
{
    private readonly VaultStore _vault;

    public AppSettings Settings { get; }

    [ObservableProperty] private string _directText = "";
    [ObservableProperty] private string _proxyText  = "";
    [ObservableProperty] private string _blockText  = "";
    [ObservableProperty] private string _saveStatus = "";
    [ObservableProperty] private bool   _saveStatusVisible;

    public RoutingViewModel(VaultStore vault)
    {
        _vault    = vault;
        Settings  = _vault.Data.Settings;
        // Assigning the backing fields rather than the generated properties fills the texts
        // without raising change notifications during construction.
        _directText = string.Join("\n", Settings.DirectRules);
        _proxyText  = string.Join("\n", Settings.ProxyRules);
        _blockText  = string.Join("\n", Settings.BlockRules);
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        try
        {
            Settings.DirectRules = SplitLines(DirectText);
            Settings.ProxyRules  = SplitLines(ProxyText);
            Settings.BlockRules  = SplitLines(BlockText);
            _vault.Save();
            SaveStatus        = "✓ Правила сохранены";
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

    /// <summary>
    /// Trimming happens before empty entries are removed, so a trailing \r from Windows line ends
    /// is stripped and whitespace-only lines are dropped: "a\r\n \r\nb" gives ["a", "b"].
    /// </summary>
    private static List<string> SplitLines(string text) =>
        text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
}
