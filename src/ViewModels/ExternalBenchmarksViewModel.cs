/*
 * Builds the list of external benchmark entries the view shows, one per supported app, each given
 * the same runner and settings service passed in here. It also holds an expanded or collapsed flag
 * for the view, whose changes are announced through the base class's SetField.
 */
using System.Collections.Generic;
using GallaVia.Models;
using GallaVia.Services;

namespace GallaVia.ViewModels;

public class ExternalBenchmarksViewModel : ViewModelBase
{
    private bool _isExpanded;

    public ExternalBenchmarksViewModel(
        ExternalBenchmarkRunViewModel runner,
        IExternalBenchmarkSettingsService settingsService)
    {
        // The array order is the order consumers see in Apps. A new app needs both an
        // ExternalBenchmarkApp value and an entry here.
        Apps = new[]
        {
            new ExternalBenchmarkAppViewModel(
                ExternalBenchmarkApp.Geekbench7,
                "Geekbench 7",
                runner,
                settingsService),
            new ExternalBenchmarkAppViewModel(
                ExternalBenchmarkApp.Cinebench2024,
                "Cinebench 2024",
                runner,
                settingsService),
            new ExternalBenchmarkAppViewModel(
                ExternalBenchmarkApp.Cinebench2026,
                "Cinebench 2026",
                runner,
                settingsService),
        };
    }

    public IReadOnlyList<ExternalBenchmarkAppViewModel> Apps { get; }

    public bool IsExpanded
    {
        get => _isExpanded;
        set => SetField(ref _isExpanded, value);
    }
}
