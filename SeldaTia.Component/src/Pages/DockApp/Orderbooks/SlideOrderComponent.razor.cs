/*
 * Renders the side order panel for the instrument held in the shared OrderbookPanelConfig, and
 * draws nothing inside the panel until an instrument is set. The panel offers an account picker,
 * an order-type picker and an Advanced Orders checkbox. The checkbox swaps the volume field for a
 * strategy picker and a parameter template editor. Every control writes straight back into Config,
 * so the chosen values live there rather than in this component. After the first render it loads
 * the default configs for "BaseVirtualStrategy", keeps the virtual ones and preselects the first.
 * When the user picks a strategy, OnStrategyUpdate sets the step sizes of its price and volume
 * parameters from the instrument's ticks.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Core;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.StrategyEdits;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using System;
using System.Linq;

namespace SeldaTia.Component.Pages.DockApp.Orderbooks
{
    public class SlideOrderComponent : ComponentBase
    {
        [Parameter]
        public OrderbookPanelConfig Config { get; set; } = null!;

        /// <summary>
        /// Read through Config on every access, so a new instrument assigned by the search popup
        /// shows up on the next render.
        /// </summary>
        private InstrumentContainer? Instrument => Config?.Instrument;

        [Inject]
        private IStrategyEngine _strategy { get; set; } = null!;

        /// <summary>
        /// Filled once after the first render; until then the Pro Orders picker has no items.
        /// </summary>
        private StrategyConfig[] Configs = [];

        /// <summary>
        /// The outer div is always emitted. The order form is built only when Instrument is
        /// non-null, and BuildOrderPanel's non-null assertions on Instrument rely on this check.
        /// </summary>
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "right-order-panel mud-paper border-1 border-light border-start border-opacity-50 rounded-0");
            if (Instrument is not null)
            {
                builder.OpenComponent<MudPaper>(2);
                builder.AddComponentParameter(3, "Class", "px-3");
                builder.AddAttribute(4, "ChildContent", (RenderFragment)BuildOrderPanel);
                builder.CloseComponent();
            }
            builder.CloseElement();
        }

        /// <summary>
        /// Builds the form on every render from the current Config values, so toggling
        /// ShowAdvancedOrders changes which branch appears on the next render.
        /// </summary>
        private void BuildOrderPanel(RenderTreeBuilder panel)
        {
            panel.OpenComponent<MudSelect<Account>>(5);
            panel.AddComponentParameter(6, "Dense", true);
            panel.AddComponentParameter(7, "Label", "Account");
            panel.AddComponentParameter(8, "Margin", Margin.Dense);
            panel.AddComponentParameter(9, "Class", "py-1");
            panel.AddComponentParameter(10, "Variant", Variant.Text);
            panel.AddComponentParameter(11, "ToStringFunc", new Func<Account?, string?>(x => x?.AccountNumber));
            panel.AddComponentParameter(12, "Value", Config.CurrentAccount);
            panel.AddComponentParameter(13, "ValueChanged", EventCallback.Factory.Create<Account>(this, value => Config.CurrentAccount = value));
            panel.AddAttribute(14, "ChildContent", (RenderFragment)(items =>
            {
                // Config.Accounts is set by the search popup after an instrument is chosen; an
                // empty list gives a select with no options.
                foreach (var account in Config.Accounts)
                {
                    items.OpenComponent<MudSelectItem<Account>>(15);
                    items.AddComponentParameter(16, "Value", account);
                    items.CloseComponent();
                }
            }));
            panel.CloseComponent();
            panel.AddMarkupContent(17, "\n\n            ");

            panel.OpenComponent<MudSelect<OrderType>>(18);
            panel.AddComponentParameter(19, "Label", "Order Type");
            panel.AddComponentParameter(20, "Dense", true);
            panel.AddComponentParameter(21, "Class", "py-1");
            panel.AddComponentParameter(22, "Margin", Margin.Dense);
            panel.AddComponentParameter(23, "Variant", Variant.Text);
            panel.AddComponentParameter(24, "Value", Config.OrderType);
            panel.AddComponentParameter(25, "ValueChanged", EventCallback.Factory.Create<OrderType>(this, value => Config.OrderType = value));
            panel.AddAttribute(26, "ChildContent", (RenderFragment)(items =>
            {
                // One option per OrderType value, in enum declaration order.
                foreach (var orderType in Enum.GetValues<OrderType>())
                {
                    items.OpenComponent<MudSelectItem<OrderType>>(27);
                    items.AddComponentParameter(28, "Value", orderType);
                    items.CloseComponent();
                }
            }));
            panel.CloseComponent();
            panel.AddMarkupContent(29, "\n            ");

            panel.OpenComponent<MudDivider>(30);
            panel.AddComponentParameter(31, "Class", "my-3");
            panel.CloseComponent();
            panel.AddMarkupContent(32, "\n            ");

            panel.OpenComponent<MudCheckBox<bool>>(33);
            panel.AddComponentParameter(34, "Class", "p-0 ms-n2");
            panel.AddComponentParameter(35, "Label", "Advanced Orders");
            panel.AddComponentParameter(36, "Value", Config.ShowAdvancedOrders);
            panel.AddComponentParameter(37, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => Config.ShowAdvancedOrders = value));
            panel.CloseComponent();

            // Advanced mode shows the strategy picker and its parameters; otherwise a plain volume
            // field is shown.
            if (Config.ShowAdvancedOrders)
            {
                panel.OpenComponent<MudSelect<StrategyConfig>>(38);
                panel.AddComponentParameter(39, "Variant", Variant.Outlined);
                panel.AddComponentParameter(40, "Margin", Margin.Dense);
                panel.AddComponentParameter(41, "Underline", false);
                panel.AddComponentParameter(42, "Label", "Pro Orders");
                panel.AddComponentParameter(43, "Value", Config.CurrentStrategyConfig);
                // A pick is routed through OnStrategyUpdate rather than assigned directly, so the
                // step sizes get adjusted.
                panel.AddComponentParameter(44, "ValueChanged", EventCallback.Factory.Create<StrategyConfig>(this, OnStrategyUpdate));
                panel.AddComponentParameter(45, "ToStringFunc", new Func<StrategyConfig?, string?>(x => x?.StrategyTypeName));
                panel.AddAttribute(46, "ChildContent", (RenderFragment)(items =>
                {
                    foreach (var config in Configs)
                    {
                        items.OpenComponent<MudSelectItem<StrategyConfig>>(47);
                        items.AddComponentParameter(48, "Value", config);
                        items.AddAttribute(49, "ChildContent", (RenderFragment)(item => item.AddContent(50, config.StrategyTypeName)));
                        items.CloseComponent();
                    }
                }));
                panel.CloseComponent();
                panel.AddMarkupContent(51, "\n                ");

                // CurrentStrategyConfig is only set once the default configs have loaded; checking
                // Advanced Orders before that, or when none are virtual, shows no template selector.
                if (Config.CurrentStrategyConfig is not null)
                {
                    panel.OpenComponent<StrategyTemplateSelector>(52);
                    panel.AddComponentParameter(53, "Parameters", Config.CurrentStrategyConfig.Parameters);
                    panel.CloseComponent();
                }
            }
            else
            {
                panel.OpenComponent<MudNumericField<double>>(54);
                panel.AddComponentParameter(55, "Label", "Volume");
                panel.AddComponentParameter(56, "Variant", Variant.Text);
                panel.AddComponentParameter(57, "Margin", Margin.Dense);
                panel.AddComponentParameter(58, "Class", "py-1");
                // The step follows the instrument's volume tick, so with a tick of 0.01 each
                // increment moves the volume by 0.01.
                panel.AddComponentParameter(59, "Step", Instrument!.VolumeTick);
                panel.AddComponentParameter(60, "Value", Config.OrderVolume);
                panel.AddComponentParameter(61, "ValueChanged", EventCallback.Factory.Create<double>(this, value => Config.OrderVolume = value));
                panel.CloseComponent();
            }
        }

        /// <summary>
        /// Loads only on the first render and only while Configs is empty. StateHasChanged is
        /// called through InvokeAsync after the await, so the new options and the preselected
        /// config appear without user input.
        /// </summary>
        protected override async void OnAfterRender(bool firstRender)
        {
            base.OnAfterRender(firstRender);
            if (firstRender && Configs.Length == 0)
            {
                var response = await _strategy.GetDefaultConfigsByStrategyType("BaseVirtualStrategy");
                if (response.Success)
                {
                    // If the call succeeds but no config is virtual, Configs stays empty and
                    // CurrentStrategyConfig becomes null, so no template selector is shown.
                    Configs = [.. response.Data.Where(x => x.IsVirtual)];
                    // The preselected config is assigned directly, not through OnStrategyUpdate,
                    // so its step values are not adjusted here.
                    Config.CurrentStrategyConfig = Configs.FirstOrDefault();
                    await InvokeAsync(StateHasChanged);
                }
            }
        }

        private void OnStrategyUpdate(StrategyConfig config)
        {
            Config.CurrentStrategyConfig = config;
            // The "Price" name match is exact and case-sensitive. Its step is set only while its
            // value is still 0; for example, an unset price with a PriceTick of 0.5 gets a step of
            // 0.5, while a price of 101.5 keeps its step.
            var param = config.Parameters.FirstOrDefault(x => x.Name == "Price");
            if (param is not null && param.DoubleData == 0)
            {
                param.Step = Instrument!.PriceTick;
            }

            // 初始化滑杆参数
            var sliderParams = config.Parameters.Where(x => x.HasSlider && x.SliderParamName is not null);

            // Only parameters that have a slider and a slider name are considered. A name equal to
            // "Price" gets the price tick and "Volume" gets the volume tick; any other name is
            // left unchanged. A slider parameter handled here overrides any step set by the Price
            // check above.
            foreach (var p in sliderParams)
            {
                if (p.SliderParamName == nameof(OrderData.Price))
                {
                    p.Step = Instrument!.PriceTick;
                }
                else if (p.SliderParamName == nameof(OrderData.Volume))
                {
                    p.Step = Instrument!.VolumeTick;
                }
            }
        }
    }
}
