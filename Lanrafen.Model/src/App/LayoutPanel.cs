/*
 * WebContainer is one node of a layout tree. Its children sit in content, and it carries a
 * component descriptor, a grid config string, subscriptions and a string-to-string PanelConfigs
 * map. SetItem writes values to that map as strings. The GetConfigItem overloads read them back,
 * parsing to bool, int or double and falling back to the given default when the key is empty,
 * missing or unparsable. WebComponent names the panel shown in a node, with a title, a panel type
 * and a state string.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App
{
    public class WebContainer
    {
        public string id { get; set; }
        public int activeItemIndex { get; set; }
        public double width { get; set; }
        public double height { get; set; }
        public string type { get; set; }
        public string componentName { get; set; }
        public List<WebContainer> content { get; set; } = new List<WebContainer>();

        public bool isClosable { get; set; } = true;
        public WebComponent componentState { get; set; }
        public string UIGridConfig { get; set; }
        public List<string> Subscriptions { get; set; } = new List<string>();

        public Dictionary<string, string> PanelConfigs { get; set; } = new Dictionary<string, string>();



        /// <summary>
        /// Recreates PanelConfigs if it is null, for example after deserialization. A null value is
        /// stored as null. A double passed in as object is formatted with the current culture, not
        /// the invariant format of the double overload.
        /// </summary>
        public void SetItem(string key, object value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            (PanelConfigs ??= new Dictionary<string, string>())[key] = value?.ToString();
        }


        /// <summary>
        /// Rounds to at most two decimals in invariant culture: 3.14159 becomes "3.14" and 2.0
        /// becomes "2".
        /// </summary>
        public void SetItem(string key, double value)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            (PanelConfigs ??= new Dictionary<string, string>())[key] = value.ToString("0.##", CultureInfo.InvariantCulture);
        }



        /// <summary>
        /// A stored null value is returned as null, not as defaultVal.
        /// </summary>
        public string GetConfigItem(string key, string defaultVal = "")
        {
            if (string.IsNullOrEmpty(key))
            {
                return defaultVal;
            }
            if (PanelConfigs == null || !PanelConfigs.TryGetValue(key, out string value))
            {
                return defaultVal;
            }
            return value;
        }
        /// <summary>
        /// Uses bool.TryParse, which accepts "True" or "false" in any letter case and nothing else,
        /// such as "1".
        /// </summary>
        public bool GetConfigItem(string key, bool defaultVal = false)
        {
            if (string.IsNullOrEmpty(key))
            {
                return defaultVal;
            }
            if (PanelConfigs != null && PanelConfigs.TryGetValue(key, out string value) && bool.TryParse(value, out var res))
            {
                return res;
            }
            return defaultVal;
        }

        public int GetConfigItem(string key, int defaultVal = 0)
        {
            if (string.IsNullOrEmpty(key))
            {
                return defaultVal;
            }
            if (PanelConfigs != null && PanelConfigs.TryGetValue(key, out string value) && int.TryParse(value, out var res))
            {
                return res;
            }
            return defaultVal;
        }
        /// <summary>
        /// Also returns the default for zero or negative values: a stored "0" or "-1.5" gives
        /// defaultVal.
        /// </summary>
        public double GetConfigItem(string key, double defaultVal = 0)
        {
            if (string.IsNullOrEmpty(key))
            {
                return defaultVal;
            }
            if (PanelConfigs != null && PanelConfigs.TryGetValue(key, out string value) && double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out var res) && res > 0)
            {
                return res;
            }
            return defaultVal;
        }
    }

    public class WebComponent
    {
        public WebComponent() { }
        public WebComponent(string id, string title) { this.id = id; this.title = title; }
        public WebComponent(string id, string title, string vm) { this.id = id; this.title = title; panelType = vm; }   
        public string id { get; set; }

        /// <summary>
        /// Starts with a fixed default state string until set.
        /// </summary>
        public string state { get; set; } = "#808080";
        public string title { get; set; }

        public string panelType { get; set; }
    }
}
