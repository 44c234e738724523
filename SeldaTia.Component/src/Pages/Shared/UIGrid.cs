/*
 * Bridges a Blazor component to a client-side JavaScript grid exposed as BlazorUIGrid. The
 * component renders its child content under two cascading values, the column list and the
 * generated Id, followed by an empty div that carries that Id. After the first render it sends the
 * collected columns, toolbar flags and menus to createGrid and then restores any saved state. Each
 * later public method serializes data to JSON and forwards it, keyed by Id, through CallApi or a
 * direct interop call, so they all depend on the client grid created after that first render. User
 * actions come back through ActionHandler, which holds the edit, double-click and unselect
 * callbacks.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public class UIGrid<T> : ComponentBase
{
    private readonly List<ColumnDefinition> _columnDefinitions = new ();
    /// <summary>
    /// Used only by UpdateData and the public SetData, so null properties are left out of their
    /// JSON; the other data methods use default options and write nulls explicitly.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Thirty-two hex characters from a Guid with hyphens removed, unique per instance; it serves
    /// both as the DOM id of the host div and as the first argument of every JS call.
    /// </summary>
    public string Id { get; } = Guid.NewGuid().ToString().Replace("-", string.Empty);
    [Inject] private IJSRuntime _js { get; set; }
    [Parameter] public RenderFragment ChildContent { get; set; }
    [Parameter] public string HeightStyle { get; set; } = "inherit";
    [Parameter] public string? Webstate { get; set; }
    [Parameter] public Action<string,MouseEventArgs> OnDoubleClick { get; set; }
    [Parameter] public Action<EditRequest> OnEditComplete { get; set; }
    [Parameter] public string WidthStyle { get; set; } = "inherit";
    [Parameter] public List<GridMenuItem> HeaderMenus { get; set; } = [];
    [Parameter] public List<GridMenuItem> RowMenus { get; set; } = [];
    [Parameter] public string Class { get; set; }
    [Parameter] public bool IsVisible { get; set; } = true;
    [Parameter] public string BackgroundColor { get; set; } = "#27272f";
    [Parameter] public bool ShowColumnHeaders { get; set; } = true;
    [Parameter] public bool ShowToolbar { get; set; }
    [Parameter] public bool ShowFooter { get; set; }
    [Parameter] public bool ShowHeader { get; set; }
    [Parameter] public bool ShowExpandColumn { get; set; }
    [Parameter] public bool ShowLineNumbers { get; set; }
    [Parameter] public bool ShowSelectColumn { get; set; }
    [Parameter] public int RecordHeight { get; set; } = 26;
    [Parameter] public bool ToggleOnClickExpand { get; set; }
    [Parameter] public string ExpandDetailsField { get; set; }
    [Parameter] public bool PreserveExpandedOnSetData { get; set; }
    [Parameter] public bool DisableRowSelection { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        // Child content receives the live _columnDefinitions list as a cascade named
        // ColumnDefinition, so anything it adds is already present when CreateGrid reads the list
        // after the first render.
        __builder.OpenComponent<CascadingValue<List<ColumnDefinition>>>(0);
        __builder.AddComponentParameter(1, "Name", "ColumnDefinition");
        __builder.AddComponentParameter(2, "Value", _columnDefinitions);
        __builder.AddAttribute(3, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenComponent<CascadingValue<string>>(4);
            __builder2.AddComponentParameter(5, "Name", "Id");
            __builder2.AddComponentParameter(6, "Value", Id);
            __builder2.AddAttribute(7, "ChildContent", (RenderFragment)((__builder3) =>
            {
                __builder3.AddContent(8, ChildContent);
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\n");
        // Empty host element for the JavaScript grid; IsVisible switches display between inherit
        // and none, so hiding keeps the element and the grid in the DOM.
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "id", Id);
        __builder.AddAttribute(12, "class", Class);
        __builder.AddAttribute(13, "style", "background-color:" + BackgroundColor + "; height: " + HeightStyle + "; width:auto; display: " + (IsVisible ? "inherit" : "none") + ";");
        __builder.CloseElement();
    }

    protected override Task OnAfterRenderAsync(bool firstRender)
    {
        // Only the first render builds the client grid; gridData is assembled once, so parameters
        // changed later are not resent.
        if (firstRender) return CreateGrid();
        return Task.CompletedTask;
    }
    /// <summary>
    /// CreateGrid created a new table based on Columns collection, and creates the
    /// client side javascript table.
    /// </summary>
    private async Task CreateGrid()
    {
        // The handler holds the edit, double-click and unselect callbacks, and its reference is
        // handed to createGrid so the client can call back into .NET.
        _actionHandler = new ActionHandler(OnEditComplete, OnDoubleClick, UnSelectAction);
        // The first column marked PrimaryKey supplies IdField, so at least one column must be
        // marked before the first render.
        var primaryKey = _columnDefinitions.FirstOrDefault(x => x.PrimaryKey);
        _actionHandler.SetButtons(_columnDefinitions.SelectMany(x => x.Buttons));
        _actionHandler.SetHeader(HeaderMenus);
        _actionHandler.SetRows(RowMenus);
        var gridData = new
        {
            AllowCellEdit = false,
            Toolbar = new
            {
                ShowToolbarReload = false,
                ShowToolbarColumns = false,
                ShowToolbar = ShowToolbar,
                ShowFooter = ShowFooter,
                ShowHeader = ShowHeader,
                ShowColumnHeaders = ShowColumnHeaders,
                ShowLineNumbers = ShowLineNumbers,
                ShowSelectColumn = ShowSelectColumn,
                ShowExpandColumn = ShowExpandColumn
            },
            IdField = primaryKey.Field,
            ElementId = Id,
            Menus = RowMenus,
            AllowColumnEdit = false,
            Columns = _columnDefinitions,
            ShowBottom = true,
            RecordHeight = RecordHeight,
            ToggleOnClickExpand = ToggleOnClickExpand,
            ExpandedDetailsField = ExpandDetailsField,
            PreserveExpandedOnSetData = PreserveExpandedOnSetData,
            DisableRowSelection = DisableRowSelection
        };
        // State is applied only after createGrid has been awaited, so setState targets a grid that
        // already exists.
        await CallApi("createGrid",  Id, _actionHandler.GetReference(), gridData, HeaderMenus);
        await LoadState(Webstate);
    }

    /// <summary>
    /// Load the data session into the grid.
    /// </summary>
    public async Task AddData(IEnumerable<T> datas)
    {
        var json = JsonSerializer.Serialize(datas);
        await CallApi("addData", Id, json);
    }
    /// <summary>
    /// Add section data to the grid
    /// </summary>
    public async Task AddData(params T[] datas)
    {
        // The params overload lets callers write AddData(a, b); both overloads send the same
        // addData call.
        var json = JsonSerializer.Serialize(datas);
        await CallApi("addData", Id, json);
    }
    /// <summary>
    /// Add/Replace the data in the grid
    /// </summary>
    public async Task InsertData(IEnumerable<T> datas)
    {
        var json = JsonSerializer.Serialize(datas);
        await CallApi("insertData", Id, json);
    }

    /// <summary>
    /// Update all the data in the grid with this collection
    /// </summary>
    public async Task UpdateData(IEnumerable<T> datas, bool reset = false)
    {
        var json = JsonSerializer.Serialize(datas, Options);
        // reset is passed through unchanged as a third argument to updateData.
        await CallApi("updateData", Id, json, reset);
    }

    public async Task AddUpdateData(T data)
    {
        // A null record sends nothing; likewise AddUpdateDatas returns early on an empty list.
        if (data == null) return;
        var json = JsonSerializer.Serialize(data);
        await CallApi("addUpdateData", Id, json);
    }

    public async Task AddUpdateDatas(List<T> datas)
    {
        if (datas.Count <= 0) return;
        var json = JsonSerializer.Serialize(datas);
        await CallApi("addUpdateDatas", Id, json);
    }

    /// <summary>
    /// Get a data object
    /// </summary>
    public async Task<T> GetData(object recId)
    {
        // The value returned by the client is deserialized into T by the interop layer.
        return await _js.InvokeAsync<T>("BlazorUIGrid.getData", Id, recId);
    }
    /// <summary>
    /// Get record Ids
    /// </summary>
    public async Task<string[]> GetIds()
    {
        return await _js.InvokeAsync<string[]>("BlazorUIGrid.getRecordIds", Id);
    }
    
    /// <summary>
    /// Dynamic data loader
    /// </summary>
    public async Task SetData(IEnumerable<object> datas)
    {
        // Overload resolution picks the private SetData(string) because string is not an
        // IEnumerable<object>.
        var json = JsonSerializer.Serialize(datas, Options);
        await SetData(json);
    }

    public async Task SetSummary(params T[] summaries)
    {
        var json = JsonSerializer.Serialize(summaries);
        await CallApi("setSummary", [Id, json]);
    }

    private async Task SetData(string datas)
    {
        await CallApi("setData", [Id, datas]);
    }

    public async Task Remove(string id)
    {
        // Single removals go through the generic callApi entry with the method name remove, while
        // lists use deleteDatas.
        await CallApi("callApi", [Id, "remove", id]);
    }

    public async Task Remove(List<string> ids)
    {
        if (ids.Count <= 0) return;
        var json = JsonSerializer.Serialize(ids);
        await CallApi("deleteDatas", Id, json);
    }

    public async Task Expand(string recId)
    {
        await CallApi("callApi", Id, "expand", recId);
    }


    private ActionHandler _actionHandler;

    /// <summary>
    /// Passed to ActionHandler as the unselect callback; being async void, it returns to its caller
    /// before selectNone completes.
    /// </summary>
    private async void UnSelectAction()
    {
        await CallApi("callApi", Id, "selectNone");
    }
    private async Task CallApi(string function, params object[] args)
    {
        // For example CallApi("addData", Id, json) invokes BlazorUIGrid.addData with Id and json
        // as two arguments.
        function = $"BlazorUIGrid.{function}";
        await _js.InvokeVoidAsync(function, args);
    }

    /// <summary>
    /// Returns the same list the grid is built from, so edits through it change _columnDefinitions
    /// but reach the client only if made before the first render.
    /// </summary>
    public List<ColumnDefinition> GetColumns() => _columnDefinitions;

    public async Task<string> SaveState()
    {
        return await _js.InvokeAsync<string>("BlazorUIGrid.getState", Id);
    }

    public async Task LoadState(string state)
    {
        // Pairs with SaveState: a string returned by getState can be passed back here or through
        // Webstate, while null or whitespace is ignored.
        if(!String.IsNullOrWhiteSpace(state))
            await CallApi("setState", Id, state);
    }
}
