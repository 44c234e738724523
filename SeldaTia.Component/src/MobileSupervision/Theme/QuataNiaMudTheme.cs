/*
 * Defines a dark MudBlazor theme as a set of public hex colour constants plus a Build factory.
 * Build assembles layout sizes, compact typography, a 26-step shadow scale and a dark palette from
 * those constants. Several palette slots point at the same constant, so changing one constant
 * recolours every slot that uses it.
 */
using MudBlazor;

namespace SeldaTia.Component.MobileSupervision.Theme;

public static class QuataNiaMudTheme
{
    /// <summary>
    /// These are six-digit hex strings. Because they are const, their values are compiled into any
    /// assembly that references them, so changing one means rebuilding those assemblies too.
    /// </summary>
    public const string DeepGraphite = "#0B0F14";
    public const string Surface = "#121820";
    public const string SurfaceRaised = "#18202A";
    /// <summary>
    /// CyanAccent fills both Primary and Info, EmeraldAccent fills Secondary and Success, and
    /// AmberAccent fills Tertiary and Warning, so each of those pairs always renders in the same
    /// colour.
    /// </summary>
    public const string CyanAccent = "#22D3EE";
    public const string EmeraldAccent = "#2DD4BF";
    public const string AmberAccent = "#F59E0B";
    /// <summary>
    /// Within Build, NegativeRed is used only for the Error slot.
    /// </summary>
    public const string NegativeRed = "#EF4444";

    /// <summary>
    /// Returns a new MudTheme on each call, so a caller that adjusts the result, such as its
    /// z-index values, does not change the theme any other caller receives.
    /// </summary>
    public static MudTheme Build()
    {
        // Elevation index n is the shadow for a component at elevation n. Index 0 draws none, and
        // the 25 entries after it grow in offset, blur and opacity: index 1 is a 2px drop at 0.26
        // black and index 25 is a 52px drop at 0.98. Only PaletteDark is set, so these colours
        // apply when the theme provider runs in dark mode.
        return new MudTheme
        {
            LayoutProperties = new LayoutProperties
            {
                AppbarHeight = "52px",
                DefaultBorderRadius = "10px"
            },
            Typography = new Typography
            {
                Default = new DefaultTypography
                {
                    FontFamily = new[] { "'IBM Plex Sans'", "'Segoe UI'", "sans-serif" },
                    FontSize = "0.9rem",
                    LineHeight = "1.35"
                },
                H6 = new H6Typography
                {
                    FontWeight = "600",
                    FontSize = "0.95rem",
                    LetterSpacing = "0.01rem"
                },
                Subtitle2 = new Subtitle2Typography
                {
                    FontSize = "0.72rem",
                    FontWeight = "600"
                },
                Body2 = new Body2Typography
                {
                    FontSize = "0.78rem"
                }
            },
            Shadows = new Shadow
            {
                Elevation = new[]
                {
                    "none",
                    "0px 2px 8px rgba(0,0,0,0.26)",
                    "0px 5px 14px rgba(0,0,0,0.30)",
                    "0px 8px 18px rgba(0,0,0,0.33)",
                    "0px 10px 24px rgba(0,0,0,0.36)",
                    "0px 12px 26px rgba(0,0,0,0.39)",
                    "0px 14px 30px rgba(0,0,0,0.42)",
                    "0px 16px 32px rgba(0,0,0,0.45)",
                    "0px 18px 36px rgba(0,0,0,0.48)",
                    "0px 20px 40px rgba(0,0,0,0.51)",
                    "0px 22px 44px rgba(0,0,0,0.54)",
                    "0px 24px 48px rgba(0,0,0,0.57)",
                    "0px 26px 52px rgba(0,0,0,0.60)",
                    "0px 28px 56px rgba(0,0,0,0.63)",
                    "0px 30px 60px rgba(0,0,0,0.66)",
                    "0px 32px 64px rgba(0,0,0,0.69)",
                    "0px 34px 68px rgba(0,0,0,0.72)",
                    "0px 36px 72px rgba(0,0,0,0.75)",
                    "0px 38px 76px rgba(0,0,0,0.78)",
                    "0px 40px 80px rgba(0,0,0,0.81)",
                    "0px 42px 84px rgba(0,0,0,0.84)",
                    "0px 44px 88px rgba(0,0,0,0.87)",
                    "0px 46px 92px rgba(0,0,0,0.90)",
                    "0px 48px 96px rgba(0,0,0,0.93)",
                    "0px 50px 100px rgba(0,0,0,0.95)",
                    "0px 52px 104px rgba(0,0,0,0.98)"
                }
            },
            PaletteDark = new PaletteDark
            {
                Dark = DeepGraphite,
                Background = DeepGraphite,
                BackgroundGray = "#111821",
                Surface = Surface,
                AppbarBackground = "#0E131B",
                DrawerBackground = "#0E141D",
                DrawerText = "rgba(225,233,242, 1)",
                Primary = CyanAccent,
                Secondary = EmeraldAccent,
                Tertiary = AmberAccent,
                Success = EmeraldAccent,
                Error = NegativeRed,
                Warning = AmberAccent,
                Info = CyanAccent,
                TextPrimary = "rgba(234,240,248,1)",
                TextSecondary = "rgba(153,168,185,1)",
                ActionDefault = "rgba(173,189,207,0.85)",
                ActionDisabled = "rgba(112,126,142,0.45)",
                ActionDisabledBackground = "rgba(44,58,74,0.5)",
                Divider = "rgba(73,93,116,0.45)",
                TableLines = "rgba(77,95,117,0.38)",
                TableStriped = "#10161f",
                OverlayDark = "rgba(4, 8, 12, 0.62)",
                LinesInputs = "rgba(67,84,105,0.8)"
            }
        };
    }
}
