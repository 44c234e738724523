/*
 * Keeps a clock string with seconds resolution for a mobile page. It re-renders only when the
 * formatted time changes, then lets the base page run its own update.
 */
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.MobileSupervision.Components
{
    public partial class MobileTopClock : MobilePage
    {
        private string _currentTimeText = DateTime.Now.ToString("HH:mm:ss");

        public override async Task UpdateUI()
        {
            var nextTimeText = DateTime.Now.ToString("HH:mm:ss");
            if (!string.Equals(_currentTimeText, nextTimeText, StringComparison.Ordinal))
            {
                _currentTimeText = nextTimeText;
                await InvokeAsync(StateHasChanged);
            }

            await base.UpdateUI();
        }
    }
}
