/*
 * Singleton that turns numbers and run states into display colors, either hex or MudBlazor palette
 * values. Some results are wrapped as inline CSS such as "color:..." or "background-color:...".
 * The sign and size of a value pick the shade, using the thresholds in the private CreateColor and
 * CreateBGColor helpers.
 */
using Lanrafen.Model.Interfaces;
using MudBlazor;

namespace SeldaTia.Component.Helpers
{
    public class ColorService : IColorService
    {

        /// <summary>
        /// This is the single shared instance; the private constructor stops callers from creating
        /// others.
        /// </summary>
        public static readonly ColorService Instance = new ColorService();
        public string ChartColor = MudBlazor.Colors.Cyan.Default;
        private string[] colors = new string[] {
            "#1E90FF", // DodgerBlue
            "#32CD32", // LimeGreen
            "#FF4500", // OrangeRed
            "#FFD700", // Gold
            "#8A2BE2", // BlueViolet
            "#00CED1", // DarkTurquoise
            "#FF1493", // DeepPink
            "#2E8B57", // SeaGreen
            "#FF6347", // Tomato
            "#7FFF00", // Chartreuse
            "#00FF7F", // SpringGreen
            "#4682B4", // SteelBlue
            "#FF69B4", // HotPink
            "#4B0082", // Indigo
            "#DC143C", // Crimson
            "#9ACD32", // YellowGreen
            "#20B2AA", // LightSeaGreen
            "#9370DB", // MediumPurple
            "#FF8C00", // DarkOrange
            "#FF00FF"  // Magenta
        };

        private ColorService()
        {

        }

        /// <summary>
        /// Position 0 always gets the first palette entry. Any other position draws a random entry,
        /// so colors can repeat and can differ between calls.
        /// </summary>
        public string GetRandomColor(int pos)
        {
            if (pos == 0) return colors[0];
            var index = new Random().Next(colors.Length);
            return colors[index];
        }

        public string GetActiveColor(bool IsRunning)
        {
            if (IsRunning) return Colors.Green.Darken1;
            return Colors.Gray.Lighten1;
        }

        public string GetColor(double data)
        {
            return "color:" + CreateColor(data, Colors.Gray.Lighten1);
        }

        public string GetBackgroundColor(double data)
        {
            return  "background-color:" + CreateBGColor(data, Colors.Shades.Transparent);
        }

        public string GetPNLColor(double data)
        {
            return "color:" + GetPnlColorDefination(data);
        }

        /// <summary>
        /// Returns a bare hex value: white for exactly zero, green for gains and red for losses.
        /// </summary>
        public string GetPnlColorDefination(double data)
        {
            if (data == 0) return "#FFFFFF";
            if (data > 0) return "#3dde38";
            return "#ff615c";
        }

        /// <summary>
        /// Lower is better here. Under 50 is green, 50 through 80 inclusive is amber, and anything
        /// else, including NaN, is red.
        /// </summary>
        public string GetHealthColor(double data)
        {
            if (data < 50) return "color:#3dde38";
            if (data >= 50 && data <= 80) return "color:#FFCC66";
            return "color:#ff615c";
        }

        /// <summary>
        /// Gives three shades per sign, with breakpoints at 0.375 and 0.75. For example, 0.5 gives
        /// Green.Lighten1 and -0.8 gives Red.Darken4. Zero and NaN fall through to the default.
        /// </summary>
        private static string CreateColor(double data, string def)
        {
            if (data > 0)
            {
                if (data > 0.75) return Colors.Green.Darken1;
                if (data > 0.375) return Colors.Green.Lighten1;
                if (data > 0) return Colors.Green.Accent1;
            }
            else
            {
                if (data < -0.75) return Colors.Red.Darken4;
                if (data < -0.375) return Colors.Red.Lighten1;
                if (data < 0) return Colors.Red.Accent1;
            }
            return def;
        }

        /// <summary>
        /// Gives four background shades per sign in 0.25 steps, darkest for the largest size. For
        /// example, 0.6 gives Green.Darken3 and -0.3 gives Red.Darken2. Zero gets the transparent
        /// default that GetBackgroundColor passes in.
        /// </summary>
        private string CreateBGColor(double data, string def)
        {
            if (data > 0)
            {
                if (data > 0.75) return Colors.Green.Darken4;
                if (data > 0.5) return Colors.Green.Darken3;
                if (data > 0.25) return Colors.Green.Darken2;
                if (data > 0) return Colors.Green.Darken1;
            }
            else
            {
                if (data < -0.75) return "#6f0000";
                if (data < -0.5) return Colors.Red.Darken3;
                if (data < -0.25) return Colors.Red.Darken2;
                if (data < -0) return Colors.Red.Darken1;
            }
            return def;
        }
    }
}
