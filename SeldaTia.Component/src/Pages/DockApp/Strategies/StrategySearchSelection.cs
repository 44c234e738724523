/*
 * Declares one immutable record that carries four values together as a single strategy search
 * selection.
 */
using System.Net.Http.Json;
using SeldaTia.Component.Helpers;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Strategies;

/// <summary>
/// Being a positional record, two instances with equal fields compare equal.
/// </summary>
public sealed record StrategySearchSelection(
    string CategoryId,
    string TemplateName,
    StrategySearchSelectionType SelectionType,
    string ExistingId);
