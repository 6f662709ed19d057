/*
 * Routing rules window whose data context is the RoutingViewModel from the service container;
 * OnClose and OnSaveClose both just call Close.
 */
using System.Windows;
using PrisaVel.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PrisaVel.App.Views;

public partial class RoutingWindow : Window
{
    public RoutingWindow()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<RoutingViewModel>();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
    private void OnSaveClose(object sender, RoutedEventArgs e) => Close();
}
