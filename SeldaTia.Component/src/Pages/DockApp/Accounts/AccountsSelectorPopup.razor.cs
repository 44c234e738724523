/*
 * Shows the accounts of the source named by SourceState in a dialog and lets the user mark one as
 * the default. OnParametersSet fetches the accounts for that source name while the local list is
 * still empty. Each rendered row gets an icon chosen by IsDefault. Clicking a row sets the
 * IsDefault flags locally and then sends the chosen account to the source engine.
 */
using SeldaTia.Component.Interfaces;

using Lanrafen.Model.Core;
using Lanrafen.Model.Node;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Accounts
{
    public class AccountSelectorPopup : ComponentBase
    {
        private const string AccountIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M12,6c1.93,0,3.5,1.57,3.5,3.5 c0,1.93-1.57,3.5-3.5,3.5s-3.5-1.57-3.5-3.5C8.5,7.57,10.07,6,12,6z M19,19H5v-0.23c0-0.62,0.28-1.2,0.76-1.58 C7.47,15.82,9.64,15,12,15s4.53,0.82,6.24,2.19c0.48,0.38,0.76,0.97,0.76,1.58V19z\"/></g>";
        private const string DefaultIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M9 16.2L4.8 12l-1.4 1.4L9 19 21 7l-1.4-1.4L9 16.2z\"/>";
        private const string OtherIcon = "<path d=\"M10 17l5-5-5-5v10z\"/><path d=\"M0 24V0h24v24H0z\" fill=\"none\"/>";

        /// <summary>
        /// Its Name is both the dialog title and the argument to GetAccounts.
        /// </summary>
        [Parameter] public SourceState SourceState { get; set; }

        [Inject] private ISourceEngine _source { get; set; }
        /// <summary>
        /// Starts empty so the list renders before loading, and the Length check in OnParametersSet
        /// knows to fetch.
        /// </summary>
        private Account[] Accounts = [];

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddAttribute(1, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(2);
                title.AddComponentParameter(3, "Typo", Typo.h6);
                title.AddAttribute(4, "ChildContent", (RenderFragment)(text =>
                {
                    text.OpenComponent<MudIcon>(5);
                    text.AddComponentParameter(6, "Icon", AccountIcon);
                    text.AddComponentParameter(7, "Class", "mr-3 mb-n1");
                    text.CloseComponent();
                    text.AddContent(9, SourceState?.Name);
                }));
                title.CloseComponent();
            }));
            builder.AddAttribute(10, "DialogContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudList<Account>>(11);
                content.AddComponentParameter(12, "SelectionMode", SelectionMode.SingleSelection);
                content.AddAttribute(13, "ChildContent", (RenderFragment)(list =>
                {
                    foreach (Account item in Accounts)
                    {
                        // The default account gets DefaultIcon and every other account gets
                        // OtherIcon.
                        string icon = item.IsDefault ? DefaultIcon : OtherIcon;
                        list.OpenComponent<MudListItem<Account>>(14);
                        list.AddComponentParameter(15, "Text", item.AccountNumber);
                        // The foreach variable is fresh on each pass, so each row's lambda passes
                        // its own account.
                        list.AddComponentParameter(16, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectionChanged(item)));
                        list.AddComponentParameter(17, "Icon", icon);
                        list.CloseComponent();
                    }
                }));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        protected override async void OnParametersSet()
        {
            base.OnParametersSet();

            // Fetches only while the list is empty: a failed response or a source with no accounts
            // leaves it empty, so the next parameter set tries again.
            if (Accounts.Length == 0 && SourceState is not null)
            {
                var response = await _source.GetAccounts(SourceState.Name);
                Accounts = response.Success ? response.Data : [];
                await InvokeAsync(StateHasChanged);
            }

            await InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// The flags are set before the first await, so the re-render that follows a Blazor event
        /// callback already shows the new default icon. The clicked account gets true and all
        /// others false before the source is updated.
        /// </summary>
        private async void SelectionChanged(Account account)
        {
            foreach (Account acc in Accounts)
            {
                acc.IsDefault = acc == account;
            }

            await _source.UpdateDefaultAccount(account);
        }
    }
}
