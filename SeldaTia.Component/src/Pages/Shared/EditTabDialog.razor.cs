/*
 * A MudBlazor dialog for editing a panel's title, the visibility of its grid columns and the saved
 * column templates for its panel type. The templates are loaded from the layout engine after the
 * first render and kept in a local list. Choosing a template replaces Items. The add, save and
 * delete actions update the local list and then call the layout engine. SaveAction renames the
 * container through the provider when its title has changed, then closes the dialog and returns
 * Items as the result.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared;

public partial class EditTabDialog: ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance DialogInstance { get; set; }

    [Parameter]
    public WebContainer WebContainer { get; set; }

    [Parameter]
    public UIGridConfig[] Items { get; set; } = [];

    [Inject]
    private UserStateProvider _provider { get; set; }

    [Inject]
    private IDialogService _dialog { get; set; }

    [Inject]
    private ILayoutEngine _layout { get; set; }

    private UIGridConfig[] OriginalLayout { get; set; }

    /// <summary>
    /// The title as it was when parameters were last set, so SaveAction can tell whether the user
    /// renamed the container; it stays null while WebContainer is null.
    /// </summary>
    private string OldName;

    private readonly List<GridTemplate> layoutTemplates = new List<GridTemplate>();
    private string TemplateName;
    private bool PopupOpen;
    /// <summary>
    /// The template the select shows and that save and delete act on; when it is null, the markup
    /// disables those two menu items.
    /// </summary>
    private GridTemplate CurTemplate;

    /// <summary>
    /// Exceptions from the template fetch are observed by the renderer. The list is filled after
    /// the first render, and a re-render is then requested so the select shows the templates.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        await base.OnAfterRenderAsync(firstRender);

        if (firstRender)
        {
            ActionResponse<GridTemplate[]> response = await _layout.GetGridTemplates(WebContainer.componentState.panelType);
            // The list is cleared first so it holds only the fetched templates; if the response
            // fails, it stays empty.
            layoutTemplates.Clear();
            if (response.Success)
            {
                layoutTemplates.AddRange(response.Data);
            }
            StateHasChanged();
        }
    }

    protected override void OnParametersSet()
    {
        base.OnParametersSet();
        OldName = WebContainer?.componentState.title;
    }

    private async void AddTemplateAction()
    {
        PopupOpen = false;
        if (!string.IsNullOrWhiteSpace(TemplateName))
        {
            // The template stores Items as serialized text, so later checkbox edits don't reach it
            // until Save Template is used.
            GridTemplate template = new GridTemplate()
            {
                Name = TemplateName,
                ColumnDefination = UIHelper.Serialize(Items),
                TemplateType = WebContainer.componentState.panelType
            };

            // The template is listed and selected before the layout engine call, so the select
            // shows it at once.
            layoutTemplates.Add(template);
            CurTemplate = template;
            await _layout.AddUpdateGridTemplate(template);
        }
        TemplateName = string.Empty;
    }

    private void OnValueChanged(GridTemplate template)
    {
        CurTemplate = template;
        if (CurTemplate != null)
        {
            // Items becomes a newly deserialized array, so the table now edits these objects
            // rather than the earlier ones.
            Items = UIHelper.Deserialize<UIGridConfig[]>(CurTemplate.ColumnDefination);
        }
    }

    private async void SaveTemplateAction()
    {
        if (CurTemplate != null)
        {
            CurTemplate.ColumnDefination = UIHelper.Serialize(Items);
            await _layout.AddUpdateGridTemplate(CurTemplate);
        }
    }

    private async void DeleteTemplateAction()
    {
        if (CurTemplate != null)
        {
            layoutTemplates.Remove(CurTemplate);
            await _layout.DeleteGridTemplate(CurTemplate.Id);
            await InvokeAsync(StateHasChanged);
        }
    }

    private void SaveAction()
    {
        // UpdateName is called only when the title differs from OldName; Items is returned either
        // way.
        if (WebContainer.componentState.title != OldName)
        {
            _provider.UpdateName(WebContainer);
        }
        DialogInstance.Close(Items);
    }

    private void CloseAction()
    {
        DialogInstance.Cancel();
    }
}
