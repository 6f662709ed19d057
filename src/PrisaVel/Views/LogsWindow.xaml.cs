/*
 * Log viewer window bound to the ShellViewModel from the service container, with handlers that
 * copy the log text, clear it through the view model and keep the view scrolled to the end.
 */
using System.Windows;
using PrisaVel.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace PrisaVel.App.Views;

public partial class LogsWindow : Window
{
    public LogsWindow()
    {
        InitializeComponent();
        DataContext = App.Services.GetRequiredService<ShellViewModel>();
    }

    private void OnCopyLogs(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrEmpty(LogTextBox.Text)) return;
        // Empty text is skipped and clipboard failures are swallowed.
        try { Clipboard.SetText(LogTextBox.Text); } catch { }
    }

    private void OnClearLogs(object sender, RoutedEventArgs e)
    {
        if (DataContext is ShellViewModel vm) vm.ClearLogs();
    }

    private void OnLogTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        LogTextBox.ScrollToEnd();
    }
}
