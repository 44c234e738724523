/*
 * Dialog that lets the user resize an existing position. After the first render that has position
 * data, it loads the instrument and its source's accounts once, seeds price, tick sizes and
 * volume, and resets the slider to 100%. The slider turns a percentage of the current quantity
 * into a target volume and a buy or sell side. PlaceOrder sends the edited price and target volume
 * to the strategy engine as a position request.
 */
using Lanrafen.Model.Configs;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Shared;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Lanrafen.Model.Core;

namespace SeldaTia.Component.Pages.DockApp.Strategies
{
    public partial class ModPositionPopup : CustomPage
    {
        private Side OrderSide;
        private Account[] Accounts = Array.Empty<Account>();
        private readonly string[] orderTypes = Enum.GetNames<OrderType>();
        private string orderType = OrderType.Market.ToString();
        private decimal SliderPercentage { get; set; } = 100;
        [Inject] private IStrategyEngine _strategy { get; set; }
        [Inject] private IInstrumentEngine _instrument { get; set; }
        [Inject] private ISourceEngine _source { get; set; }
        [Parameter] public PositionData PositionData { get; set; }
        /// <summary>
        /// Falls back to 100 when no position data is bound.
        /// </summary>
        private decimal CurrentPosition => (decimal?)PositionData?.Quantity ?? 100;
        private InstrumentContainer Instrument { get; set; }
        [CascadingParameter] DialogContainer DialogInstance { get; set; }
        private IInstrumentStreamEngine _streamInstrument => _instrument as IInstrumentStreamEngine;
        
        private decimal Price { get; set; }
        private decimal PriceTick { get; set; }
        private decimal Volume { get; set; }
        private decimal VolumeTick { get; set; }
        private bool PlaceUnderStrategy { get; set; } = false;
        private bool IsBookKeeping { get; set; } = false;
        private Account CurrentAccount { get; set; }

        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            // A loaded instrument blocks reloading, so this runs once; until the container is
            // found, each render tries again.
            if (Instrument == null && PositionData != null)
            {
                Instrument = await _streamInstrument.GetInstrumentContainer(PositionData.Identifier);
                if (Instrument == null)
                    return;
                ActionResponse<Account[]> response = await _source.GetAccounts(Instrument.SourceName);
                Accounts  = response.Success ? response.Data : Array.Empty<Account>();
                // Prefer the account the position belongs to, then the source's default account;
                // either lookup may leave this null.
                CurrentAccount = Accounts.FirstOrDefault(x => x.AccountNumber == PositionData.AccountNo);
                CurrentAccount ??= Accounts.FirstOrDefault(x => x.IsDefault);
                Price = (decimal)Instrument.AskPrice;
                PriceTick = (decimal)Instrument.PriceTick;
                Volume = (decimal)PositionData.Quantity;
                VolumeTick = (decimal)Instrument.VolumeTick;
                // Slider at 100% makes the target volume equal the current quantity.
                OnSliderValueChanged(100);
                await InvokeAsync(StateHasChanged);
            }
        }

        /// <summary>
        /// The range -100 to 200 maps to a target from minus the quantity up to twice the quantity.
        /// </summary>
        private const decimal MinSlider = -100;
        private const decimal MaxSlider = 200;
        private void OnSliderValueChanged(decimal value)
        {
            SliderPercentage = value;

            if (PositionData.Quantity != 0)
            {
                decimal quantity = (decimal)PositionData.Quantity;

                // Worked example with quantity 10: slider 150 gives 10 + 50 × 10 / 100 = 15, a
                // buy; slider 50 gives 5, a sell; slider -100 gives -10.
                Volume = quantity + (value - 100) * quantity / 100;
                Volume = UIHelper.Round(Volume, VolumeTick);
                // An unchanged volume counts as a buy.
                OrderSide = Volume < quantity ? Side.Sell : Side.Buy;
            }
            else
            {
                OrderSide = Side.Undefined;
            }

            // Sell and undefined sides both show the error color.
            SliderColor = OrderSide == Side.Buy ? Color.Success : Color.Error;
        }

        private Color SliderColor;

        public override async Task UpdateUI()
        {
            // Redraws are skipped until the instrument has loaded.
            if (Instrument != null)
                await InvokeAsync(StateHasChanged);
        }

        private async void PlaceOrder()
        {
            if (Instrument == null)
                return;
            // Uses the text before the first underscore, or the whole Id if it has none.
            string strategyId = PositionData.Id.Split('_')[0];
            var request = new PositionRequest
            {
                Price = (double)Price,
                Identifier = Instrument.Identifier,
                Volume = (double)Volume,
                StrategyId = strategyId,
                PlaceUnderStrategy = PlaceUnderStrategy,
                IsBookKeeping = IsBookKeeping
            };
            // The request carries the target volume, not the difference from the current quantity.
            await _strategy.PositionModRequest(request);
        }
    }
}
