/*
 * Shows the news items in a grid, filtered by provider and by reference value. On load it restores
 * two saved filter strings from WebContainer.Subscriptions, subscribes to pushed NewsData batches
 * and loads the full news list from the source engine. FilterData turns the comma-separated filter
 * strings into four include/exclude arrays. FilterNews then reads those arrays, both for the
 * initial load and for every pushed batch. The header menu opens a tab editor or a filter dialog
 * that rewrites the filters and reloads, or clears the grid and the stored news.
 * UpdateLayoutSettings saves the grid state and both filters in the order OnLoaded reads them
 * back.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Core;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SeldaTia.Component.Pages.DockApp.Accounts
{
    public class NewsPanel : CustomPage, INewsDataHub
    {
        [Inject]
        private NodeFactory _factory { get; set; }

        [Inject]
        private ISourceEngine _source { get; set; }

        [Inject]
        private IDialogService _dialog { get; set; }

        /// <summary>
        /// Set by the reference capture in BuildRenderTree, so it stays null until the grid has
        /// rendered once; every handler below dereferences it.
        /// </summary>
        private UIGrid<NewsData> grid;
        private IDisposable _dispose;

        private string Filter { get; set; } = string.Empty;

        private string ReferenceFilter { get; set; } = string.Empty;

        private string SourceFilter { get; set; } = string.Empty;

        /// <summary>
        /// Rebuilt by FilterData. While these are null or empty, FilterNews places no restriction
        /// on the matching field.
        /// </summary>
        string[] sourceContain;
        string[] sourceNotContain;
        string[] referContain;
        string[] referNotContain;

        /// <summary>
        /// Builds a new list on every read, so each render passes fresh menu items to the grid.
        /// </summary>
        private List<GridMenuItem> HeaderMenus =>
        new()
        {
            new GridMenuItem("Edit Tab", EditTabAction),
            new GridMenuItem("Filter", GroupAction),
            new GridMenuItem("Clear", ClearAction)
        };

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<UIGrid<NewsData>>(0);
            builder.AddComponentParameter(1, "HeaderMenus", HeaderMenus);
            builder.AddComponentParameter(2, "OnDoubleClick", new Action<string, MouseEventArgs>(OnMouseEvent));
            builder.AddComponentParameter(3, "Webstate", WebContainer.UIGridConfig);
            // The hidden Id column is the primary key; OnMouseEvent receives this id on a double
            // click and looks the row up with it.
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(columns =>
            {
                columns.OpenComponent<UIColumn>(5);
                columns.AddComponentParameter(6, "Field", "Id");
                columns.AddComponentParameter(7, "Hidden", true);
                columns.AddComponentParameter(8, "PrimaryKey", true);
                columns.AddComponentParameter(9, "Header", "Id");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(11);
                columns.AddComponentParameter(12, "Field", "DateTimeData");
                columns.AddComponentParameter(13, "Align", UIAlign.Left);
                columns.AddComponentParameter(14, "Header", "DateTime");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(16);
                columns.AddComponentParameter(17, "Field", "ReferenceData");
                columns.AddComponentParameter(18, "Align", UIAlign.Left);
                columns.AddComponentParameter(19, "Header", "Type");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(21);
                columns.AddComponentParameter(22, "Field", "Provider");
                columns.AddComponentParameter(23, "Align", UIAlign.Left);
                columns.AddComponentParameter(24, "Header", "Source");
                columns.CloseComponent();

                columns.OpenComponent<UIColumn>(26);
                columns.AddComponentParameter(27, "Field", "Headline");
                columns.AddComponentParameter(28, "Align", UIAlign.Left);
                columns.AddComponentParameter(29, "Header", "Headline");
                columns.CloseComponent();
            }));
            builder.AddComponentReferenceCapture(30, value => grid = (UIGrid<NewsData>)value);
            builder.CloseComponent();
        }

        public override async void OnLoaded()
        {
            base.OnLoaded();

            // Index 0 holds the reference filter and index 1 the source filter, the order
            // UpdateLayoutSettings writes them. Fewer than two entries keeps the empty defaults.
            if (WebContainer.Subscriptions.Count > 1)
            {
                ReferenceFilter = WebContainer.Subscriptions[0];
                SourceFilter = WebContainer.Subscriptions[1];
            }
            // FilterData is not awaited, so a batch pushed before it sets the arrays is filtered
            // against null arrays and passes unrestricted.
            _dispose = await _factory.Subscribe<NewsData[]>(OnNewsDatas, nameof(OnNewsDatas));

            FilterData();
        }

        /// <summary>
        /// Filters a pushed batch with the current arrays and inserts the matches; unlike
        /// FilterData it does no today-only check. The grid is not touched when nothing matches.
        /// </summary>
        public async Task OnNewsDatas(NewsData[] newsResp)
        {
            List<NewsData> newsDatas = new();
            foreach (var newsData in newsResp)
            {
                if (FilterNews(newsData))
                {
                    newsDatas.Add(newsData);
                }
            }

            if (newsDatas.Count > 0)
            {
                await grid.InsertData(newsDatas);
            }
        }

        void EditTabAction()
        {
            EditTabAction<NewsData>(_dialog, grid);
        }

        private async void GroupAction()
        {
            Dictionary<string, List<string>> filters = new();
            // Split without trimming, so the dialog sees entries with any surrounding spaces still
            // in place.
            filters.Add("Reference", ReferenceFilter.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());
            filters.Add("Source", SourceFilter.Split(',', StringSplitOptions.RemoveEmptyEntries).ToList());

            var parameters = new DialogParameters
                    {
                        { "FilterDatas", filters },
                    };

            var dialog = await _dialog.ShowAsync<NewsFilterDialog>("Filter", parameters);
            var result = await dialog.Result;

            if (!result.Canceled)
            {

                // The dialog must return a dictionary with both "Reference" and "Source" keys; the
                // indexers below throw if either is missing.
                if (result.Data is Dictionary<string, List<string>> filterDatas)
                {
                    var refs = filterDatas["Reference"];
                    var sources = filterDatas["Source"];

                    ReferenceFilter = string.Join(',', refs);
                    SourceFilter = string.Join(',',sources);

                    FilterData();
                }
            }
        }

        async void ClearAction()
        {
            // Empties the grid first, then asks the source engine to drop its stored news.
            await grid.SetData(Array.Empty<NewsData>());
            await _source.ClearNews();
        }

        private async void FilterData()
        {

            var newsResp = await _source.GetAllNews();

            // The arrays are reset before the success check. A failed fetch therefore leaves the
            // grid unchanged but stops all filtering of pushed items.
            sourceContain = new string[] { };
            sourceNotContain = new string[] { };
            referContain = new string[] { };
            referNotContain = new string[] { };

            if (newsResp.Success)
            {
                if (!string.IsNullOrWhiteSpace(SourceFilter))
                {
                    // A leading '!' marks an exclusion. For "A, !B, C" the result is sourceContain
                    // ["A","C"] and sourceNotContain ["B"], with the '!' removed.
                    var inputSources = SourceFilter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    sourceContain = inputSources.Where(x => x.StartsWith('!') != true).ToArray();

                    sourceNotContain = inputSources.Where(x => x.StartsWith('!') == true).Select(x => x.Substring(1)).ToArray();
                }

                // Uses IsNullOrEmpty rather than IsNullOrWhiteSpace. A whitespace-only value still
                // yields no entries, because empty and trimmed entries are removed.
                if (!string.IsNullOrEmpty(ReferenceFilter))
                {
                    var inputRefers = ReferenceFilter.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                    referContain = inputRefers.Where(x => x.StartsWith('!') != true).ToArray();

                    referNotContain = inputRefers.Where(x => x.StartsWith('!') == true).Select(x => x.Substring(1)).ToArray();
                }

                List<NewsData> newsDatas = new();
                // Keeps only items whose CreatedOn falls on today's local date. They are then
                // shown newest first.
                foreach(var newsData in newsResp.Data.Where(x => x.CreatedOn.Date == DateTime.Today))
                {
                    if (FilterNews(newsData))
                    {
                        newsDatas.Add(newsData);
                    }
                }

                await grid.SetData(newsDatas.OrderByDescending(x => x.CreatedOn));
            }
        }

        /// <summary>
        /// Each check runs only while isMatch is still true, so the first failing rule decides the
        /// result. Matching uses exact, case-sensitive string equality. Example: with sourceContain
        /// ["A"] and referNotContain ["X"], an item with Provider "A" and ReferenceData "X" passes
        /// the first check and fails the last, giving false.
        /// </summary>
        private bool FilterNews(NewsData news)
        {
            if (news == null) return false;

            bool isMatch = true;

            if (sourceContain != null && sourceContain.Length != 0 && isMatch)
            {
                isMatch = sourceContain.Contains(news.Provider);
            }

            if (sourceNotContain != null && sourceNotContain.Length != 0 && isMatch)
            {
                isMatch = !sourceNotContain.Contains(news.Provider);
            }

            if (referContain != null && referContain.Length != 0 && isMatch)
            {
                isMatch = referContain.Contains(news.ReferenceData);
            }

            if (referNotContain != null && referNotContain.Length != 0 && isMatch)
            {
                isMatch = !referNotContain.Contains(news.ReferenceData);
            }

            return isMatch;
        }

        /// <summary>
        /// Opens the article popup with a one-element array holding the row found by the grid id.
        /// An id that matches no row does nothing.
        /// </summary>
        private async void OnMouseEvent(string id, MouseEventArgs args)
        {
            var newsData = await grid.GetData(id);
            if (newsData != null)
            {
                var parameters = new DialogParameters
                    {
                        { "NewsDatas", new[] { newsData } },
                    };
                await _dialog.ShowAsync<NewsArticlePopup>("News", parameters);
            }
        }

        public override async Task UpdateLayoutSettings()
        {
            // Saves the grid layout, then replaces the subscriptions with exactly two entries,
            // reference first and source second, so OnLoaded can restore both filters.
            WebContainer.UIGridConfig = await grid.SaveState();

            WebContainer.Subscriptions.Clear();
            WebContainer.Subscriptions.Add(ReferenceFilter);
            WebContainer.Subscriptions.Add(SourceFilter);
        }
    }
}
