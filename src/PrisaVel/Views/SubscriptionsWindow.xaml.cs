/*
 * Subscription dialog bound to the SubscriptionsViewModel; it passes the URL typed into a
 * PasswordBox to the view model and clears that box when the view model raises its request.
 */
using System.Windows;
using System.Windows.Controls;
using PrisaVel.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PrisaVel.App.Views;

public partial class SubscriptionsWindow : Window
{
    private readonly SubscriptionsViewModel _vm;

    public SubscriptionsWindow()
    {
        InitializeComponent();
        _vm = App.Services.GetRequiredService<SubscriptionsViewModel>();
        DataContext = _vm;
        _vm.ClearUrlInputRequested += ClearUrlInput;
        // Unsubscribing on close stops the view model from calling into a closed window.
        Closed += (_, _) => _vm.ClearUrlInputRequested -= ClearUrlInput;
    }

    private void OnUrlChanged(object sender, RoutedEventArgs e)
    {
        if (sender is PasswordBox pb) _vm.NewUrl = pb.Password;
    }

    public void ClearUrlInput() => UrlBox.Password = "";
}
