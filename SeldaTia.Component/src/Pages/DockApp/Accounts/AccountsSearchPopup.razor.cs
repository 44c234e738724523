/*
 * Shows a dialog where the user searches accounts and picks one. The SearchBox passes the typed
 * text to OnFiltering and renders each account it returns as a clickable paper showing the account
 * number. Clicking a paper closes the cascaded dialog with that account as an Ok result. Accounts
 * are fetched from the injected source engine on the first search, then filtered in memory.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Accounts;

public class AccountsSearchPopup : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudDialog>(0);
        builder.AddComponentParameter(1, "Class", "border border-secondary rounded-xl");
        builder.AddAttribute(2, "TitleContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudText>(3);
            title.AddComponentParameter(4, "Typo", Typo.h6);
            title.AddAttribute(5, "ChildContent", (RenderFragment)(text => text.AddContent(6, "Search Account")));
            title.CloseComponent();
        }));
        builder.AddAttribute(7, "DialogContent", (RenderFragment)(content =>
        {
            content.OpenComponent<SearchBox<Account>>(8);
            content.AddComponentParameter(9, "SearchFunc", new Func<string, Task<Dictionary<string, Account[]>>>(OnFiltering));
            content.AddAttribute(10, "ChildContent", (RenderFragment<Account>)(context => item =>
            {
                item.OpenComponent<MudPaper>(11);
                // The lambda captures this item's Account, so each paper closes the dialog with
                // its own account.
                item.AddComponentParameter(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectedItem(context)));
                item.AddAttribute(13, "ChildContent", (RenderFragment)(paper =>
                {
                    paper.OpenComponent<MudText>(14);
                    paper.AddAttribute(15, "ChildContent", (RenderFragment)(text => text.AddContent(16, context.AccountNumber)));
                    paper.CloseComponent();
                }));
                item.CloseComponent();
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = default!;
    private Account[] Accounts = [];
    public async Task<Dictionary<string, Account[]>> OnFiltering(string data)
    {
        // The cache is filled only while it is empty, so a failed or empty fetch leaves it empty
        // and the next search asks the source again.
        if (Accounts.Length==0) 
        {
            var response = await _source.GetAccounts(string.Empty);
            Accounts= response.Success ? response.Data : [];
        }
        var returnResult = new Dictionary<string, Account[]>();
        // Matching is a case-insensitive substring test on either the number or the source name,
        // so empty text matches every account. For example, "ab" keeps account "AB12" from source
        // "X", drops "CD9" from "Y" and gives {"X": [AB12]}.
        foreach (var group in Accounts.Where(x =>
                     x.AccountNumber.Contains(data, StringComparison.InvariantCultureIgnoreCase)
                     ||
                     x.SourceName.Contains(data, StringComparison.InvariantCultureIgnoreCase)
                     )
                     .GroupBy(x => x.SourceName))
        {
            // GroupBy yields each source name once, so Add never meets a duplicate key.
            returnResult.Add(group.Key, group.ToArray());
        }
        
        return returnResult;

    }
    private void SelectedItem(Account data) => MudDialog.Close(DialogResult.Ok(data)!);
    [Inject] ISourceEngine _source { get; set; }

}
