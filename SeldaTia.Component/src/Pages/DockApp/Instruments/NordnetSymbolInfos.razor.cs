/*
 * Shows dividend records from the instrument engine in a MudBlazor dialog, with the render tree
 * built by hand instead of in Razor markup. OnInitialized widens the dialog. After the first
 * render the data is fetched once and a re-render is requested so the table picks up the new
 * array. BuildRenderTree nests the dialog, tabs and table through separate builder methods, and
 * the header and cell helpers take their starting sequence numbers from each caller.
 */
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Blazored.LocalStorage;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.JSInterop;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Net.Http.Json;

namespace SeldaTia.Component.Pages.DockApp.Instruments
{
    public class NordnetSymbolInfos: CustomPage
    {
        /// <summary>
        /// The dialog instance is cascaded from the dialog that hosts this component, and
        /// OnInitialized uses it.
        /// </summary>
        [CascadingParameter] MudBlazor.IMudDialogInstance MudDialog { get; set; }

        [Inject]
        private IInstrumentEngine _instrument { get; set; }

        /// <summary>
        /// Starts as an empty array so the table has something to bind before the fetch finishes,
        /// and it keeps its previous contents when the response reports no success.
        /// </summary>
        DividentData[] Dividents = new DividentData[] { };

        protected override void OnInitialized()
        {
            var options = new DialogOptions() { MaxWidth = MaxWidth.ExtraLarge };
            MudDialog.SetOptionsAsync(options);
            base.OnInitialized();
        }

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            // Fetching only on the first render means the request runs once per component
            // instance, and later renders reuse Dividents.
            if (firstRender)
            {
                var response = await _instrument.GetNordnetDividents();
                if (response.Success)
                {
                    Dividents = response.Data;
                }
                // Assigning the field alone does not re-render, so StateHasChanged is queued
                // through InvokeAsync on the renderer's context. This also runs when the response
                // fails.
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// Any date in a year before the current UTC year, including DateTime.MinValue, shows "-".
        /// Dates in this year or later are printed as a short date in the current culture.
        /// </summary>
        private string GetDate(DateTime dateTime)
        {
            if (dateTime.Year < DateTime.UtcNow.Date.Year)
                return "-";
            return dateTime.ToShortDateString();
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Each builder lambda gets its own frame sequence, so numbers restart inside nested
            // fragments. Constant numbers per source position let the renderer match frames
            // between renders.
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "Class", "border border-secondary rounded-xl");
            builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(3);
                title.AddComponentParameter(4, "Typo", Typo.h5);
                title.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, "Dividends")));
                title.CloseComponent();
            }));
            builder.AddAttribute(7, "DialogContent", (RenderFragment)BuildDialogContent);
            builder.CloseComponent();
        }

        private void BuildDialogContent(RenderTreeBuilder content)
        {
            content.OpenComponent<MudTabs>(8);
            content.AddAttribute(9, "ChildContent", (RenderFragment)(tabs =>
            {
                tabs.OpenComponent<MudTabPanel>(10);
                tabs.AddComponentParameter(11, "Text", "Dividends");
                tabs.AddAttribute(12, "ChildContent", (RenderFragment)BuildDividendTable);
                tabs.CloseComponent();

                // The second tab holds only an empty 400px-high div.
                tabs.OpenComponent<MudTabPanel>(103);
                tabs.AddComponentParameter(104, "Text", "Dividends");
                tabs.AddAttribute(105, "ChildContent", (RenderFragment)(panel =>
                    panel.AddMarkupContent(106, "<div style=\"height:400px\"></div>")));
                tabs.CloseComponent();
            }));
            content.CloseComponent();
        }

        private void BuildDividendTable(RenderTreeBuilder panel)
        {
            panel.OpenComponent<MudTable<DividentData>>(13);
            panel.AddComponentParameter(14, "Dense", true);
            // IsBusy comes from CustomPage and switches the table into its loading state.
            panel.AddComponentParameter(15, "Loading", IsBusy);
            panel.AddComponentParameter(16, "Striped", true);
            panel.AddComponentParameter(17, "FixedHeader", true);
            panel.AddComponentParameter(18, "Height", "400px");
            // The current array reference is passed on every render, so replacing Dividents after
            // the fetch shows the new rows on the next render.
            panel.AddComponentParameter(19, "Items", (IEnumerable<DividentData>)Dividents);
            // The five col widths follow the header order: Symbol at 30%, the next three at 15%,
            // and Ex Div Date at 20%.
            panel.AddAttribute(20, "ColGroup", (RenderFragment)(colGroup =>
                colGroup.AddMarkupContent(21,
                    "<col style=\"width:30%;\">" +
                    "<col style=\"width:15%;\">" +
                    "<col style=\"width:15%;\">" +
                    "<col style=\"width:15%;\">" +
                    "<col style=\"width:20%;\">")));
            panel.AddAttribute(22, "HeaderContent", (RenderFragment)BuildHeader);
            // Both templates are RenderFragment<DividentData>, so the table calls them once per
            // item and passes the item in as context.
            panel.AddAttribute(49, "RowTemplate", (RenderFragment<DividentData>)(context => row => BuildRow(row, context)));
            panel.AddAttribute(74, "RowEditingTemplate", (RenderFragment<DividentData>)(context => row => BuildEditingRow(row, context)));
            panel.CloseComponent();
        }

        private void BuildHeader(RenderTreeBuilder header)
        {
            header.OpenComponent<MudTh>(23);
            header.AddAttribute(24, "ChildContent", (RenderFragment)(th =>
            {
                // The Symbol column is the initial ascending sort. The Dividend column below sorts
                // by Volume but sets no starting direction.
                th.OpenComponent<MudTableSortLabel<DividentData>>(25);
                th.AddComponentParameter(26, "InitialDirection", SortDirection.Ascending);
                th.AddComponentParameter(27, "SortBy", new Func<DividentData, object>(x => x.Symbol));
                th.AddAttribute(28, "ChildContent", (RenderFragment)(label => label.AddContent(29, "Symbol")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(31);
            header.AddAttribute(32, "ChildContent", (RenderFragment)(th =>
            {
                th.OpenComponent<MudTableSortLabel<DividentData>>(33);
                th.AddComponentParameter(34, "SortBy", new Func<DividentData, object>(x => x.Volume));
                th.AddAttribute(35, "ChildContent", (RenderFragment)(label => label.AddContent(36, "Dividend")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            // AddHeader uses sequence and sequence + 1, so starting values spaced by four stay
            // distinct.
            AddHeader(header, 38, "Dividend Date");
            AddHeader(header, 42, "Record Date");
            AddHeader(header, 46, "Ex Div Date");
        }

        private static void AddHeader(RenderTreeBuilder header, int sequence, string text)
        {
            header.OpenComponent<MudTh>(sequence);
            // The text sequence restarts at 0 because it sits inside its own fragment.
            header.AddAttribute(sequence + 1, "ChildContent", (RenderFragment)(th => th.AddContent(0, text)));
            header.CloseComponent();
        }

        /// <summary>
        /// Each AddCell call uses three consecutive sequences from its start, so starts spaced by
        /// five never overlap. The Dividend cell shows Volume, and the date cells go through
        /// GetDate.
        /// </summary>
        private void BuildRow(RenderTreeBuilder row, DividentData context)
        {
            AddCell(row, 50, "Symbol", cell => cell.AddContent(0, context.Symbol));
            AddCell(row, 55, "Dividend", cell => cell.AddContent(0, context.Volume));
            AddCell(row, 60, "Dividend Date", cell => cell.AddContent(0, GetDate(context.DividentDate)));
            AddCell(row, 65, "Record Date", cell => cell.AddContent(0, GetDate(context.ReportDate)));
            AddCell(row, 70, "Ex Div Date", cell => cell.AddContent(0, GetDate(context.ExcludingDate)));
        }

        private void BuildEditingRow(RenderTreeBuilder row, DividentData context)
        {
            AddCell(row, 75, "Symbol", cell => cell.AddContent(0, context.Symbol));
            AddCell(row, 80, "Dividend", cell =>
            {
                cell.OpenComponent<MudNumericField<double>>(0);
                // Value paired with ValueChanged forms a two-way binding: edits write straight
                // into the DividentData item. Passing this to the factory re-renders this
                // component after each change.
                cell.AddComponentParameter(1, "Value", context.Volume);
                cell.AddComponentParameter(2, "ValueChanged",
                    EventCallback.Factory.Create<double>(this, value => context.Volume = value));
                cell.CloseComponent();
            });
            AddCell(row, 87, "Dividend Date", cell => cell.AddContent(0, GetDate(context.DividentDate)));
            AddCell(row, 92, "Record Date", cell => cell.AddContent(0, GetDate(context.ReportDate)));
            AddCell(row, 97, "Date", cell =>
            {
                cell.OpenComponent<MudDatePicker>(0);
                // The ex-dividend date is passed as a nullable DateTime because that is the
                // picker's Date type.
                cell.AddComponentParameter(1, "Date", (DateTime?)context.ExcludingDate);
                cell.CloseComponent();
            });
        }

        /// <summary>
        /// DataLabel names the column beside each value when MudTable stacks rows on narrow
        /// screens.
        /// </summary>
        private static void AddCell(RenderTreeBuilder row, int sequence, string label, RenderFragment content)
        {
            row.OpenComponent<MudTd>(sequence);
            row.AddComponentParameter(sequence + 1, "DataLabel", label);
            row.AddAttribute(sequence + 2, "ChildContent", content);
            row.CloseComponent();
        }
    }
}
