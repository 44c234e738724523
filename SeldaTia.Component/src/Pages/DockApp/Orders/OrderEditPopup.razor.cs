/*
 * Shows a MudBlazor dialog for editing an existing order's price and volume, alongside the live
 * bid and ask prices and volumes of the order's instrument. When parameters arrive, it copies the
 * order's price and volume into local decimals and fetches the instrument container from the
 * stream engine. That container supplies both the displayed quotes and the tick sizes used as step
 * values. UpdateUI fetches the container again and re-renders. The Modify button sends a clone
 * carrying the edited values to the order engine and closes the dialog only on a successful
 * response.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;

namespace SeldaTia.Component.Pages.DockApp.Orders
{
    public class OrderEditPopup : CustomPage, IDisposable
    {
        #region Parameters
        [Parameter]
        public OrderData OrderData { get; set; }

        [CascadingParameter]
        public IMudDialogInstance DialogInstance { get; set; }
        #endregion Parameters

        #region Data Members
        /// <summary>
        /// Stays null until the stream engine lookup returns a container. While it is null, the
        /// dialog body renders nothing and ModifyAction returns early.
        /// </summary>
        private SeldaTia.Component.Containers.InstrumentContainer Container = null;
        /// <summary>
        /// Price and Volume hold the values being edited; OrderData itself is not written to.
        /// </summary>
        private decimal Price { get; set; }
        private decimal Volume { get; set; }
        /// <summary>
        /// PriceTick and VolumeTick keep their default of zero when the container lookup returns
        /// null.
        /// </summary>
        private decimal PriceTick { get; set; }
        private decimal VolumeTick { get; set; }
        #endregion Data Members

        #region IIntrument
        /// <summary>
        /// The cast uses `as`, so this is null when the injected instrument engine does not
        /// implement IInstrumentStreamEngine.
        /// </summary>
        IInstrumentStreamEngine _streamEngine => _instrument as IInstrumentStreamEngine;
        #endregion IInstrument

        #region Layout
        /// <summary>
        /// The render tree is built by hand. Each helper call opens its own region at the given
        /// sequence number, and numbering restarts at 0 inside that region.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenComponent<MudDialog>(0);
            builder.AddComponentParameter(1, "ActionsClass", "justify-center");
            builder.AddComponentParameter(2, "Class", "border border-secondary rounded-xl");
            builder.AddAttribute(3, "TitleContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudText>(4);
                title.AddComponentParameter(5, "Class", "text-center");
                title.AddComponentParameter(6, "Typo", Typo.h4);
                title.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8, OrderData?.Symbol)));
                title.CloseComponent();
            }));
            builder.AddAttribute(9, "DialogContent", (RenderFragment)(content =>
            {
                if (Container == null)
                    return;

                content.OpenComponent<MudGrid>(10);
                content.AddComponentParameter(11, "Spacing", 0);
                content.AddComponentParameter(12, "Class", "p-1");
                content.AddAttribute(13, "ChildContent", (RenderFragment)(grid =>
                {
                    // Each row has two half-width items: bid on the left, pushed right with
                    // float-end, and ask on the right. Only the price rows get a colour.
                    RenderValue(grid, 14, Color.Primary, "float-end px-2", Typo.h5, Container.BidPrice);
                    RenderValue(grid, 24, Color.Error, "px-2", Typo.h5, Container.AskPrice);
                    RenderValue(grid, 34, null, "float-end px-3", Typo.subtitle2, Container.BidVolume);
                    RenderValue(grid, 43, null, "px-4", Typo.subtitle2, Container.AskVolume);
                    // The tick size becomes the field's step. The setter lambda writes the edited
                    // number back into Price or Volume.
                    RenderNumericField(grid, 52, "Price", PriceTick, "pt-2 pr-1", Price, value => Price = value);
                    RenderNumericField(grid, 66, "Volume", VolumeTick, "pt-2 pl-1", Volume, value => Volume = value);
                }));
                content.CloseComponent();
            }));
            builder.AddAttribute(79, "DialogActions", (RenderFragment)(actions =>
            {
                actions.OpenComponent<MudButton>(80);
                actions.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, ModifyAction));
                actions.AddComponentParameter(82, "Class", "mt-3 w-25");
                // The button colour follows the order side: success for Buy, error for any other
                // side.
                actions.AddComponentParameter(83, "Color", OrderData.Side == Side.Buy ? Color.Success : Color.Error);
                actions.AddComponentParameter(84, "Variant", Variant.Filled);
                actions.AddAttribute(85, "ChildContent", (RenderFragment)(text => text.AddContent(86, "Modify")));
                actions.CloseComponent();
            }));
            builder.CloseComponent();
        }

        private static void RenderValue(RenderTreeBuilder builder, int sequence, Color? color, string cssClass, Typo typo, object value)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "xs", 6);
            builder.AddAttribute(2, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudText>(0);
                // Color is set only when one is given, so a null colour leaves MudText's default
                // colour, as on the volume rows.
                if (color.HasValue)
                    item.AddComponentParameter(1, "Color", color.Value);
                item.AddComponentParameter(2, "Class", cssClass);
                item.AddComponentParameter(3, "Typo", typo);
                item.AddAttribute(4, "ChildContent", (RenderFragment)(text => text.AddContent(0, value)));
                item.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }

        /// <summary>
        /// Unlike RenderValue, this method is not static. EventCallback.Factory.Create needs the
        /// component as receiver so that a value change re-renders this dialog.
        /// </summary>
        private void RenderNumericField(RenderTreeBuilder builder, int sequence, string label, decimal step, string cssClass, decimal value, Action<decimal> setValue)
        {
            builder.OpenRegion(sequence);
            builder.OpenComponent<MudItem>(0);
            builder.AddComponentParameter(1, "md", 6);
            builder.AddComponentParameter(2, "xs", 12);
            builder.AddAttribute(3, "ChildContent", (RenderFragment)(item =>
            {
                item.OpenComponent<MudNumericField<decimal>>(0);
                item.AddComponentParameter(1, "Label", label);
                // Min of zero stops the field from accepting negative price or volume.
                item.AddComponentParameter(2, "Min", decimal.Zero);
                item.AddComponentParameter(3, "Margin", Margin.Dense);
                item.AddComponentParameter(4, "Variant", Variant.Outlined);
                item.AddComponentParameter(5, "Step", step);
                item.AddComponentParameter(6, "Class", cssClass);
                item.AddComponentParameter(7, "Value", value);
                item.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<decimal>(this, setValue));
                item.CloseComponent();
            }));
            builder.CloseComponent();
            builder.CloseRegion();
        }
        #endregion Layout

        #region Lifecycle
        protected override void OnInitialized()
        {
            base.OnInitialized();

            // Only Position and FullWidth are carried over from the dialog's current options;
            // MaxWidth is set to Small.
            DialogOptions options = new() { Position = DialogInstance.Options.Position, FullWidth = DialogInstance.Options.FullWidth, MaxWidth = MaxWidth.Small };
            DialogInstance.SetOptionsAsync(options);
        }

        /// <summary>
        /// Runs every time parameters are set, so Price and Volume are reset from OrderData each
        /// time, replacing any unsaved edits.
        /// </summary>
        protected async override void OnParametersSet()
        {
            base.OnParametersSet();

            if (OrderData != null)
            {
                Price = (decimal)OrderData.Price;
                Volume = (decimal)OrderData.Volume;

                // While this await is pending, the component can render with Container still null.
                // The StateHasChanged call below redraws once the lookup finishes.
                Container = await _streamEngine.GetInstrumentContainer(OrderData.Identifier);

                if (Container != null)
                {
                    PriceTick = (decimal)Container.PriceTick;
                    VolumeTick = (decimal)Container.VolumeTick;
                }

                await InvokeAsync(StateHasChanged);
            }
        }
        #endregion Lifecycle

        #region Support Methods
        /// <summary>
        /// Only the container is refreshed, so the quotes update while the user's Price, Volume and
        /// the tick sizes stay as they are.
        /// </summary>
        public override async Task UpdateUI()
        {
            Container = await _streamEngine.GetInstrumentContainer(OrderData.Identifier);
            await InvokeAsync(StateHasChanged);

            return;
        }
        #endregion Support Methods

        #region OrderEngine
        [Inject]
		private IInstrumentEngine _instrument { get; set; }

        [Inject]
        private IOrderEngine _order { get; set; }

        /// <summary>
        /// The order is modified from the local edit fields and then the dialog is closed if the
        /// engine reports success.
        /// </summary>
        private async void ModifyAction()
        {
            if (Container == null)
                return;

            // The edits go onto the object returned by Clone instead of the bound OrderData.
            OrderData modified = OrderData.Clone();

            modified.Price = (double)Price;
            modified.Volume = (double)Volume;

            // IsBusy is true only while the modify request is awaited.
            IsBusy = true;
            ActionResponse<bool> result = await _order.ModifyOrder(modified);
            IsBusy = false;

            // When Data is false, the dialog stays open with the edited values kept.
            if (result.Data)
                DialogInstance.Close();

            return;
        }
        #endregion OrderEngine
    }
}
