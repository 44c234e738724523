/*
 * Base Blazor page that registers itself with the injected UserStateProvider after its first
 * render. On Dispose it unsubscribes by ID and disposes everything passed to AddDisposable.
 * Derived pages override the empty virtual hooks. EditTabAction edits a grid's column settings in
 * a dialog and writes them back into the container's saved grid config.
 */
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using Lanrafen.Model.App;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using MudBlazor;
using System.Text.Json;

namespace SeldaTia.Component.Pages.Shared;

public class CustomPage : ComponentBase, IDisposable
{
    [Inject] internal UserStateProvider Provider { get; set; }

    /// <summary>
    /// Per-instance fallback, so ID still has a value when WebContainer or its id is null.
    /// </summary>
    private string tempId = Guid.NewGuid().ToString();

    public string ID { get { return WebContainer?.id ?? tempId; } }
    protected bool IsBusy;
    [Parameter]
    public WebContainer WebContainer { get; set; } = new();
    private readonly List<IDisposable> _disposables = [];

    public virtual Task UpdateLayoutSettings()
    {
        return Task.CompletedTask;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        base.OnAfterRender(firstRender);
        if (firstRender)
        {
            Provider.Subscribe(this);
        }
    }

    public virtual void OnLoaded()
    {
    }

    public virtual void OnStateUpdate(string stateId, string data)
    {
    }

    protected void AddDisposable(IDisposable disposable)
    {
        _disposables.Add(disposable);
    }

    public virtual void Dispose()
    {
        Provider.Unsubscribe(ID);
        foreach (var item in _disposables)
        {
            item.Dispose();
        }
        // Cleared so that a second Dispose call does not dispose the same items again.
        _disposables.Clear();
    }

    protected async void EditTabAction<T>(IDialogService dialog, UIGrid<T> uIGrid)
    {
        var state = await uIGrid.SaveState();
        var columns = uIGrid.GetColumns();
        // The saved grid state is JSON. A null result stops here after logging the container's
        // current grid config, leaving everything unchanged.
        var uiSettings = UIHelper.Deserialize<Dictionary<string, JsonElement>>(state);
        if (uiSettings == null)
        {
            Console.WriteLine(WebContainer.UIGridConfig);
            return;
        }
        var ColumnSettings = JsonSerializer.Deserialize<UIGridConfig[]>(uiSettings["columns"]);
        foreach (var col in ColumnSettings)
        {
            // Columns whose field has no matching grid column are labelled with the field itself,
            // so every entry shown in the dialog has a name.
            var def = columns.FirstOrDefault(x => x.Field == col.@field);
            if (def == null)
            {
                col.Name = col.@field;
            }
            else
            {
                col.Name = def.Header;
            }
        }
        var param = new DialogParameters()
        {
            { "Items" , ColumnSettings },
            { "WebContainer", WebContainer }
        };
        var result =await  (await dialog.ShowAsync<EditTabDialog>("Edit Tab", param)).Result;
        if (!result.Canceled)
        {
            if (result.Data is UIGridConfig[] gridConfigs)
            {
                // Only the "columns" entry is replaced. The rest of the saved grid state is
                // written back as it was, then the grid reloads it and the layout is saved.
                uiSettings["columns"] = JsonSerializer.SerializeToElement(gridConfigs);
                WebContainer.UIGridConfig = JsonSerializer.Serialize(uiSettings);
                await uIGrid.LoadState(WebContainer.UIGridConfig);
                Provider.SaveCurrentLayout();
            }
        }
    }

    public virtual Task UpdateUI()
    {
        return Task.CompletedTask;
    }
}
