/*
 * Pairs a subscription with its server list for the main window. IsExpanded notifies bindings, and
 * ShellViewModel carries it across rebuilds.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using PrisaVel.Core.Models;

namespace PrisaVel.App.ViewModels;

/// <summary>Группа в главном окне: подписка и её серверы.</summary>
public partial class SubscriptionGroup : ObservableObject
{
    public Subscription Subscription { get; }
    public List<ServerProfile> Servers { get; }

    [ObservableProperty] private bool _isExpanded = true;

    public SubscriptionGroup(Subscription subscription, List<ServerProfile> servers)
    {
        Subscription = subscription;
        Servers      = servers;
    }
}
