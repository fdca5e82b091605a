/*
 * Groups one country's catalog servers for display and tracks which server is selected and whether
 * the group is expanded. The selection drives the derived city title, the list of other servers
 * and the lock state.
 */
using System.Collections.Generic;
using VellaVan.App.Utilities;

namespace VellaVan.App.Models;

public sealed class CountryServerGroup : ObservableObject
{
    private ServerCatalogItem? _selectedServer;
    private bool _isExpanded;

    public int CountryId { get; init; }
    public string CountryName { get; init; } = string.Empty;
    public string CountryCode { get; init; } = string.Empty;
    public string FlagImagePath => CountryFlagAssets.GetFlagImagePath(CountryCode, CountryName);
    public List<ServerCatalogItem> Servers { get; init; } = new();

    public ServerCatalogItem? SelectedServer
    {
        get => _selectedServer;
        set
        {
            // The derived properties read SelectedServer, so only a real change also raises their
            // notifications; setting the same value raises nothing.
            if (SetProperty(ref _selectedServer, value))
            {
                OnPropertyChanged(nameof(CityTitle));
                OnPropertyChanged(nameof(OtherServers));
                OnPropertyChanged(nameof(IsActiveConnection));
                OnPropertyChanged(nameof(IsLocked));
            }
        }
    }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetProperty(ref _isExpanded, value);
    }

    public bool HasMultipleServers => Servers.Count > 1;
    public string CityTitle => SelectedServer?.CityTitle ?? Servers.FirstOrDefault()?.CityTitle ?? string.Empty;
    /// <summary>
    /// Every server whose Id differs from the selected one, or all servers when none is selected; a
    /// new list is built on each read.
    /// </summary>
    public IReadOnlyList<ServerCatalogItem> OtherServers =>
        Servers.Where(x => SelectedServer is null || x.Id != SelectedServer.Id).ToList();
    public bool IsActiveConnection => Servers.Any(x => x.IsActiveConnection);
    /// <summary>
    /// Falls back to the first server, and to locked when the group has no servers.
    /// </summary>
    public bool IsLocked => SelectedServer?.IsLocked ?? Servers.FirstOrDefault()?.IsLocked ?? true;
}

public sealed class SettingOption
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;

    public override string ToString()
    {
        return string.IsNullOrWhiteSpace(Label) ? Key : Label;
    }
}
