/*
 * Settings window that takes the SettingsViewModel from the service container as its data context.
 */
using System.Windows;
using PrisaVel.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PrisaVel.App.Views;

public partial class SettingsWindow : Window
{
    public SettingsWindow()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<SettingsViewModel>();
    }
}
