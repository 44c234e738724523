/*
 * Registers the application's client-side services with a dependency injection container and sets
 * up MudBlazor snackbar defaults. Init adds authorization with a custom authentication state
 * provider, an HttpClient bound to the given base address, scoped state and engine services, and
 * Blazored local storage. A static constructor sets the shared color service on AppConstants.
 * MobileNav is static state kept apart from the scoped registrations.
 */
using System;
using System.Net.Http;
using Lanrafen.Model.App;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Handlers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.MobileSupervision.Services;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Blazored.LocalStorage;

namespace SeldaTia.Component;

public class ServiceHolder
{
    /// <summary>The mobile app's navigator, set by the mobile layout when it starts.</summary>
    public static MobileUINavigator MobileNav { get; set; }

    /// <summary>
    /// Runs once, before the first use of any ServiceHolder member, so AppConstants.ColorService is
    /// already set by the time Init is called.
    /// </summary>
    static ServiceHolder()
    {
        AppConstants.ColorService = ColorService.Instance;
    }

    public static void Init(IServiceCollection services, string baseAddress)
    {
        services.AddAuthorizationCore();
        services.AddScoped<AuthenticationStateProvider, CustomStateProvider>();
        // Each scope gets its own HttpClient. new Uri throws if baseAddress is not a valid
        // absolute URI.
        services.AddScoped(sp => new HttpClient { BaseAddress = new Uri(baseAddress) });

        services.AddScoped<NodeClient>();
        services.AddScoped<NodeFactory>();
        services.AddScoped<UserStateProvider>();
        services.AddScoped<GridStateProvider>();
        services.AddScoped<MobileUINavigator>();
        services.AddScoped<CacheState>();
        services.AddBlazoredLocalStorage();

        // Each engine is registered under its interface, so consumers resolve the abstraction and
        // get one instance per scope.
        services.AddScoped<IAdminEngine, AdminEngine>();
        services.AddScoped<IDashboardEngine, DashboardEngine>();
        services.AddScoped<IHistoryEngine, HistoryEngine>();
        services.AddScoped<IInstrumentEngine, InstrumentEngine>();
        services.AddScoped<ILayoutEngine, LayoutEngine>();
        services.AddScoped<IOrderEngine, OrderEngine>();
        services.AddScoped<ISourceEngine, SourceEngine>();
        services.AddScoped<IStrategyEngine, StrategyEngine>();
        services.AddScoped<IUserEngine, UserEngine>();

        services.AddMudServices(config =>
        {
            config.SnackbarConfiguration.PositionClass = "mud-snackbar-location-bottom-right";
            // An identical snackbar already on screen is not shown a second time.
            config.SnackbarConfiguration.PreventDuplicates = true;
            config.SnackbarConfiguration.NewestOnTop = false;
            config.SnackbarConfiguration.ShowCloseIcon = true;
            // Values are milliseconds: each snackbar stays 5000 ms, with 500 ms fades in and out.
            config.SnackbarConfiguration.VisibleStateDuration = 5000;
            config.SnackbarConfiguration.HideTransitionDuration = 500;
            config.SnackbarConfiguration.ShowTransitionDuration = 500;
            config.SnackbarConfiguration.SnackbarVariant = Variant.Filled;
        });
    }
}
