/*
 * Base component for mobile pages that registers itself with the injected MobileUINavigator and
 * UserStateProvider on initialization, and on Dispose unsubscribes from the provider by
 * MobilePageId.
 */
using Microsoft.AspNetCore.Components;
using SeldaTia.Component.Containers;
using System;

namespace SeldaTia.Component.Pages.Shared
{
    public class MobilePage : ComponentBase,IDisposable
    {
        [Inject]
        internal UserStateProvider Provider { get; set; }
        [Inject]
        internal MobileUINavigator Navigator { get; set; }

        /// <summary>
        /// A GUID in "N" format: 32 hex digits with no hyphens.
        /// </summary>
        internal string MobilePageId { get; } = Guid.NewGuid().ToString("N");

        protected override void OnInitialized()
        {
            base.OnInitialized();
            Navigator.Subscribe(this);
            Provider.Subscribe(this);
        }
        public virtual Task UpdateUI()
        {
            return Task.CompletedTask;
        }
        public virtual void Dispose()
        {
            Provider.UnsubscribeMobile(MobilePageId);
        }
    }
}
