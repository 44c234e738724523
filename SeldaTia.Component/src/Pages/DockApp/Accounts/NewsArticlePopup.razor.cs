/*
 * Shows a dialog that lists news articles as expansion panels in a bordered, scrollable box. Each
 * panel's title shows the article's date, provider and headline, and its body shows the tagged
 * symbols and the article text. Bodies load lazily: UpdateBody fetches the full article from the
 * injected source engine when a panel is expanded, and once after the first render for the first
 * article. The fetched text is written onto the NewsData object itself, so later expansions show
 * it without another fetch.
 */
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Accounts;

public class NewsArticlePopup : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenElement(2, "div");
            content.AddAttribute(3, "style", "border: 1px solid #4B4B4B; border-radius: 4px;");
            content.OpenComponent<MudExpansionPanels>(4);
            content.AddComponentParameter(5, "Style", "max-height:550px; overflow-y:auto;");
            content.AddAttribute(6, "ChildContent", (RenderFragment)(panels =>
            {
                foreach (var news in NewsDatas)
                {
                    panels.OpenComponent<MudExpansionPanel>(7);
                    // Each panel's callback captures its own article, so expanding a panel loads
                    // only that body, and collapsing it does nothing.
                    panels.AddComponentParameter(8, "ExpandedChanged", EventCallback.Factory.Create<bool>(this, x => OnExpansionChanged(news, x)));
                    // A lone article starts expanded, while two or more all start collapsed.
                    panels.AddComponentParameter(9, "Expanded", NewsDatas.Length == 1);
                    panels.AddAttribute(10, "TitleContent", (RenderFragment)(title =>
                    {
                        title.OpenElement(11, "div");
                        title.AddAttribute(12, "style", "display: flex; justify-content: space-between; align-items: center;");
                        title.OpenComponent<MudText>(13);
                        title.AddComponentParameter(14, "Typo", Typo.subtitle2);
                        title.AddComponentParameter(15, "Style", "color: #FFA726;");
                        // Formats as the full weekday name, abbreviated month, two-digit day, year
                        // and 24-hour time, using the current culture.
                        title.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, news.CreatedOn.ToString("dddd, MMM dd yyyy HH:mm:ss"))));
                        title.CloseComponent();
                        title.AddMarkupContent(18, "\n");
                        title.OpenComponent<MudText>(19);
                        title.AddComponentParameter(20, "Typo", Typo.subtitle2);
                        title.AddComponentParameter(21, "Style", "color: #90CAF9;");
                        title.AddAttribute(22, "ChildContent", (RenderFragment)(text => text.AddContent(23, news.Provider)));
                        title.CloseComponent();
                        title.CloseElement();
                        title.AddMarkupContent(24, "\n");
                        title.OpenComponent<MudText>(25);
                        title.AddComponentParameter(26, "Typo", Typo.h6);
                        title.AddComponentParameter(27, "Color", Color.Default);
                        title.AddAttribute(28, "ChildContent", (RenderFragment)(text => text.AddContent(29, news.Headline)));
                        title.CloseComponent();
                    }));
                    panels.AddAttribute(30, "ChildContent", (RenderFragment)(body =>
                    {
                        body.OpenElement(31, "div");
                        body.AddAttribute(32, "style", "font-size: 0.75rem; color: #90CAF9; margin-top: 8px;");
                        foreach (var symbol in news.Symbols)
                        {
                            body.OpenElement(33, "span");
                            body.AddAttribute(34, "style", "margin-right: 10px;");
                            body.AddContent(35, symbol);
                            body.CloseElement();
                        }
                        body.CloseElement();
                        body.AddMarkupContent(36, "\n");
                        body.OpenElement(37, "div");
                        body.AddAttribute(38, "style", "max-height: 400px; overflow-y:auto; margin-top: 1rem; white-space:pre-wrap; color: #DDDDDD;");
                        // Body stays null until UpdateBody fills it, so this area starts empty and
                        // fills in on the re-render after the fetch.
                        body.AddContent(39, news.Body);
                        body.CloseElement();
                    }));
                    panels.CloseComponent();
                }
            }));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    [Parameter] public NewsData[] NewsDatas { get; set; } = default!;

    private void OnExpansionChanged(NewsData newsData, bool expanded)
    {
        if (expanded)
        {
            UpdateBody(newsData);
        }
    }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            // The first article is prefetched even when several are listed and its panel is
            // collapsed, and an empty array skips this.
            if (NewsDatas.Length > 0)
            {
                UpdateBody(NewsDatas[0]);
            }
        }
    }

    async void UpdateBody(NewsData newsData)
    {
        // A non-null Body counts as already loaded. After a failed fetch Body stays null, so the
        // next expansion tries again.
        if (newsData.Body == null)
        {
            var fullNewsResponse = await _source.GetFullNews(newsData);
            if (fullNewsResponse.Success)
            {
                newsData.Body = fullNewsResponse.Data.Body;
            }
            // The code after await may run outside the renderer's context, so the re-render goes
            // through InvokeAsync. It runs even when the fetch failed.
            await InvokeAsync(StateHasChanged);
        }
    }
    [Inject] ISourceEngine _source { get; set; }
}
