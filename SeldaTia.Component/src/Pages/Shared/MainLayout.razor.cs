/*
 * Provides the layout's injected navigation service and a redirect component that shows a
 * "Redirecting..." heading, then sends the browser to the Page path, which defaults to "/login".
 */
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.Shared
{
	public partial class MainLayout : LayoutComponentBase
	{
        [Inject]
        private NavigationManager navMan {get;set;}=null!;

    }

    public class RedirectComponent:ComponentBase
    {
        [Inject]
        private NavigationManager _nav {get;set;} = null!;

        [Parameter]
        public string Page {get;set;} = "/login";

        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
        {
            builder.AddMarkupContent(0,"<h3>Redirecting...</h3>");
        }

        protected override void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            // Redirecting only after the first render lets the heading appear first, and later
            // renders cannot navigate again.
            if(firstRender)
            {
                // forceLoad makes the browser load the page in full rather than route on the
                // client, and replace swaps out the current history entry, so Back skips this
                // page.
                _nav.NavigateTo(Page, forceLoad:true, replace:true);
            }
        }
    }

}
