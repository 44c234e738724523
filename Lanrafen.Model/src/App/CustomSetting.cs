/*
 * Holds one setting as a key with its value kept as a string, optionally tied to a user, and
 * parses that string as a bool, int or TimeSpan when read.
 */
namespace Lanrafen.Model.App
{
    public class CustomSetting
    {
        public Guid Id { get; set; }

        public CustomSetting() { }

        /// <summary>
        /// The default goes through ToString, so null leaves Data null and any other value is kept
        /// only in its string form.
        /// </summary>
        public CustomSetting(string key, object? defData)
        {
            Key = key;

            if (defData == null)
                Data = null;
            else
                Data = defData.ToString();
        }


        public const string TradeDuration = "TradeDuration";
        public const string FundingPaymentDuration = "FundingPaymentDuration";
        public const string MobileInstruments = "MobileInstruments";
        public const string MobileStrategies = "MobileStrategies";

        public string Key { get; set; }

        public string? UserId { get; set; }

        public string Data { get; set; }

        public bool BoolData
        {
            get
            {
                _ = bool.TryParse(Data, out var booleanValue);
                return booleanValue;
            }
        }

        public int IntData
        {
            get
            {
                // A failed parse gives 0, so "12" yields 12 but "abc" or null yields 0; BoolData
                // likewise falls back to false.
                _ = int.TryParse(Data, out var iVal);
                return iVal;
            }
        }

        public TimeSpan? TimeSpanData
        {
            get
            {
                // Unlike the other readers, a failed parse gives null; "00:05:00" gives five
                // minutes.
                if (TimeSpan.TryParse(Data, out var tVal))
                    return tVal;

                return null;
            }
        }
    }
}
