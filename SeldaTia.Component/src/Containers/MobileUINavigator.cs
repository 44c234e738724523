/*
 * Drives page navigation in the mobile layout with a back stack of Blazor render fragments, and
 * caches per-key lists of comma-separated user settings loaded from the dashboard engine. Init
 * must run first: until it stores the layout, Navigate and GoBack do nothing. The home fragment is
 * never pushed on the stack, so going back from the first pushed page returns home. The list edits
 * in SetSettings and RemoveSettings update the cache and then save the rejoined list through the
 * dashboard engine.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Core;
using SeldaTia.Component.Handlers;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.Mobile.Home;
using SeldaTia.Component.Pages.Shared;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Containers
{
    public class MobileUINavigator
    {
        private readonly IDashboardEngine _dashboardEngine;
        private readonly IOrderEngine _orderEngine;
        private readonly IHistoryEngine _historyEngine;

        private MobileLayout _layout;
        private RenderFragment homeFragment;
        private MobilePage _currentPage;

        /// <summary>
        /// Maps a setting key to its split values. Init fills "MobileStrategies" and
        /// "MobileInstruments", and the public SetSettings and RemoveSettings only change keys that
        /// are already present.
        /// </summary>
        private readonly Dictionary<string, string[]> SettingsData;
        /// <summary>
        /// Back stack of pushed pages. The last entry is the page on screen, and an empty stack
        /// means home is shown.
        /// </summary>
        private readonly List<RenderFragment> historyPages;

        public MobileUINavigator(IDashboardEngine _dash, IOrderEngine _order, IHistoryEngine _history)
        {
            _dashboardEngine = _dash;
            _orderEngine = _order;
            _historyEngine = _history;

            // The home page: the tabs (home, instruments, strategies, accounts).
            homeFragment = ToRenderFragment<MobileHome>();
            SettingsData = new Dictionary<string, string[]>();
            historyPages = new List<RenderFragment>();
            TradeOrderDatas = new List<TradeOrderData>();
        }

        public List<TradeOrderData> TradeOrderDatas { get; }

        public bool CanGoBack => historyPages.Count > 0;


        public async Task<RenderFragment> Init(MobileLayout layout)
        {
            _layout = layout;

            var settingsRes = await _dashboardEngine.GetSettings("MobileInstruments", "MobileStrategies");
            // A failed request falls back to an empty array, so both keys still get an empty entry
            // and later additions can be stored under them.
            var data = settingsRes.Success ? settingsRes.Data : Array.Empty<CustomSetting>();
            SetSettings("MobileStrategies", data);
            SetSettings("MobileInstruments", data);
            SubscribeTrades();
            return homeFragment;
        }

        private void SubscribeTrades()
        {
            // Only the concrete OrderEngine and HistoryEngine types are initialized here. Other
            // implementations of the interfaces are left untouched.
            if (_orderEngine is OrderEngine ordEng)
            {
                ordEng.InitOrders();
            }

            if (_historyEngine is HistoryEngine hstEng)
            {
                hstEng.InitTrades();
            }
        }

        /// <summary>
        /// Splits the stored Data of the setting whose Key matches. For example, "BTC,ETH" gives
        /// ["BTC","ETH"]. Split does not trim, so "BTC, ETH" keeps a leading space on " ETH".
        /// </summary>
        private void SetSettings(string key, CustomSetting[] customSettings)
        {
            if (customSettings == null || customSettings.Length == 0)
            {
                SettingsData[key] = Array.Empty<string>();
                 return;
            }

            var customSetting = customSettings.FirstOrDefault(x => x.Key == key);
            if (customSetting == null || string.IsNullOrEmpty(customSetting.Data))
            {
                SettingsData[key] = Array.Empty<string>();
                return;
            }

            SettingsData[key] = customSetting.Data.Split(',');
        }

        /// <summary>
        /// Each call builds a new fragment and pushes it, so navigating to the same page twice adds
        /// two stack entries.
        /// </summary>
        public void Navigate<T>(Dictionary<string, object> parameters = null) where T : IComponent
        {
            if(_layout != null)
            {
                var fragment = ToRenderFragment<T>(parameters);
                historyPages.Add(fragment);
                _layout.Navigate(fragment);
            }
        }

        /// <summary>
        /// The current page is popped before the next top is read. With a stack of [A, B], B is
        /// removed and A is shown. With [A], home is shown.
        /// </summary>
        public void GoBack()
        {
            if (_layout != null && historyPages.Count > 0)
            {
                historyPages.RemoveAt(historyPages.Count - 1);
                _layout.Navigate(historyPages.Count > 0 ? historyPages[^1] : homeFragment);
            }
        }

        /// <summary>
        /// Sequence numbers start at 1 for the component, and each parameter takes the next one.
        /// The parameters dictionary is read when the fragment renders, not when it is built.
        /// </summary>
        private static RenderFragment ToRenderFragment<T>(Dictionary<string, object> parameters = null) where T : IComponent => builder =>
        {
            int seq = 1;
            builder.OpenComponent<T>(seq++);
            if (parameters != null)
            {
                foreach (var kvp in parameters)
                {
                    builder.AddComponentParameter(seq++, kvp.Key, kvp.Value);
                }
            }
            builder.CloseComponent();
        };


        private static RenderFragment ToRenderFragment(Type type) => builder =>
        {
            int seq = 1;
            builder.OpenComponent(seq++, type);
            builder.CloseComponent();
        };

        /// <summary>
        /// Only one mobile page is tracked, so each call replaces the page that UpdateUI refreshes.
        /// </summary>
        internal void Subscribe(MobilePage mobilePage)
        {
            _currentPage = mobilePage;
        }

        internal async Task UpdateUI()
        {
            if(_currentPage != null)
                await _currentPage.UpdateUI();
        }

        /// <summary>
        /// An unknown key gives an empty array, never null.
        /// </summary>
        public string[] GetSettings(string key)
        {
            return SettingsData.TryGetValue(key, out var settings) ? settings : Array.Empty<string>();
        }

        /// <summary>
        /// Duplicates are ignored, and so are keys not loaded by Init. Otherwise the value is
        /// appended and the whole list is saved rejoined. For example, ["A"] plus "B" saves "A,B".
        /// </summary>
        public async void SetSettings(string key, string value)
        {
            if (SettingsData.TryGetValue(key, out var settings))
            {
                if (settings.Contains(value))
                    return;

                var list = settings.ToList();
                list.Add(value);
                SettingsData[key] = list.ToArray();

                var customSetting = new CustomSetting(key, string.Join(",", list));
                await _dashboardEngine.SaveSettings(customSetting);
            }
        }

        /// <summary>
        /// List.Remove drops only the first matching entry. The remaining list is then saved
        /// rejoined, so removing the last item saves an empty string.
        /// </summary>
        public async void RemoveSettings(string key, string value)
        {
            if (SettingsData.TryGetValue(key, out var settings))
            {
                if (!settings.Contains(value))
                    return;

                var list = settings.ToList();
                list.Remove(value);
                SettingsData[key] = list.ToArray();

                var customSetting = new CustomSetting(key, string.Join(",", list));
                await _dashboardEngine.SaveSettings(customSetting);
            }
        }
    }
}
