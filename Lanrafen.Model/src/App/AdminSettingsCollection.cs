/*
 * Holds admin settings as CustomSetting entries in a dictionary, and each typed property reads or
 * writes the entry keyed by its own property name through CallerMemberName. So renaming a property
 * changes which stored key it uses. The constructor seeds the dictionary. Getters go through
 * GetSettings, and setters go through SetData, which updates an existing entry in place or adds a
 * new one.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanrafen.Model.App
{
    public class AdminSettingsCollection
    {
        /// <summary>
        /// Builds a new array from the dictionary values each time it is read, so adding to or
        /// replacing items in the returned array does not change the collection.
        /// </summary>
        public CustomSetting[] Settings => Datas.Values.ToArray();
        #region Setting
        private readonly Dictionary<string, CustomSetting> Datas = new Dictionary<string, CustomSetting>();
        public AdminSettingsCollection(CustomSetting[] customSettings)
        {
            // TryAdd keeps the first setting for a repeated key and silently drops later ones.
            foreach (var item in customSettings)
            {
                Datas.TryAdd(item.Key, item);
            }
        }
        public TimeSpan? NordnetStart { get => GetSettings().TimeSpanData; set => SetData(value); }
        public TimeSpan? NordnetEnd { get => GetSettings().TimeSpanData; set => SetData(value); }
        public string Github { get => GetSettings().Data; set => SetData(value); }
        public string ChatGPT4 { get => GetSettings().Data; set => SetData(value); }

        public bool EnableMillistream { get => GetSettings().BoolData; set => SetData(value); }
        public string MillistreamUri { get => GetSettings().Data; set => SetData(value); }
        public int MillistreamPort { get => GetSettings().IntData; set => SetData(value); }
        public string MillisteamUsername { get => GetSettings().Data; set => SetData(value); }
        public string MillisteamPassword { get => GetSettings().Data; set => SetData(value); }
        public bool ForceFullSync { get => GetSettings().BoolData; set => SetData(value); }
            #endregion


        /// <summary>
        /// Wraps the value in a CustomSetting built from the property name. If the key is already
        /// stored, only its Data is replaced and its other fields stay as they were. Otherwise the
        /// new entry is added with UserId set to "Admin".
        /// </summary>
        void SetData(object data, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            var setting = new CustomSetting(name, data);
            if (Datas.TryGetValue(setting.Key, out CustomSetting cust))
            {
                cust.Data = setting.Data;
                return;
            }
            setting.UserId = "Admin";
            Datas.TryAdd(setting.Key, setting);
        }


        /// <summary>
        /// On a missing key this returns a new setting with empty string data that is not added to
        /// the dictionary, so a read never creates an entry.
        /// </summary>
        CustomSetting GetSettings([System.Runtime.CompilerServices.CallerMemberName] string name = "")
        {
            if (Datas.TryGetValue(name, out CustomSetting setting))
            {
                return setting;
            }
            return new CustomSetting(name, string.Empty);
        }
    }

}
