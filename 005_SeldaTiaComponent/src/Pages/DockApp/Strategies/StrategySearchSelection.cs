using System.Net.Http.Json;
using Lanrafen.Model.ExternalData.ExternalStream;
using Lanrafen.Model.ExternalData.ExternalStream.OrganizedStocks;
using Lanrafen.Model.ExternalData.ExternalStream.TickerStream;
using Lanrafen.Model.ExternalData.Organized;
using Lanrafen.Model.ExternalData.Ticker;
using SeldaTia.Component.Pages.DockApp.Helpers;
using SeldaTia.Component.Pages.DockApp.Search.Search;
using SeldaTia.Component.Pages.DockApp.Stream;
using SeldaTia.Component.Pages.DockApp.Stream.Stocks;
using SeldaTia.Component.Pages.DockApp.Strategies.Extensions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies;

/// <summary>
/// Equality compares all four members, with strings matched ordinally and case-sensitively, so
/// differing casing counts as a different selection; nothing rejects null members.
/// </summary>
public sealed record StrategySearchSelection(
    string CategoryId,
    string TemplateName,
    StrategySearchSelectionType SelectionType,
    string ExistingId);
