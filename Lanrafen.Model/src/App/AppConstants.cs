using Lanrafen.Model.Interfaces;

namespace Lanrafen.Model.App;

/// <summary>
/// Shared constants and process-wide static settings.
/// </summary>
public class AppConstants
{
    public static readonly string[] Packages = ["Basic", "Delux", "Premium"];

    /// <summary>
    /// Bucket label to length in seconds, for example "4H" = 4 * 3600 = 14400.
    /// </summary>
    public static readonly Dictionary<string, int> Buckets = new()
    {
        { "10s", 10 },
        { "30s", 30 },
        { "1m", 60 },
        { "5m", 300 },
        { "15m", 900 },
        { "30m", 1800 },
        { "1H", 3600 },
        { "4H", 14400 },
        { "1D", 86400 }
    };

    public const string AppDisplayName = "AutoLanrafen";
    public const string DesktopAppName = "QuataNiaDesktop";

    //this should be set elsewhere. it will not work in a DLL
    //should be done by some dependency injection likely.
    public static bool DesktopApp = false;

    //this one is used in models and MVC parts of the project. it is not referencable by the service
    public const string WebAppSite = "https://quatania.example";

    public const int DefaultValue = -1;
    /// <summary>
    /// Order state codes kept as short text values.
    /// </summary>
    public const string OrderDeleted = "DELETED";
    public const string OrderOnMarket = "ON_MARKET";
    public const string OrderInsertPending = "INS_PEND";
    public const string OrderInsertFailed = "INS_FAIL";
    public const string OrderLocal = "LOCAL";
    public const string OrderDelPending = "DEL_PEND";
    public const string OrderModPending = "MOD_PEND";

    /// <summary>
    /// Key names for stop activation price settings.
    /// </summary>
    public const string STOP_ACTPRICE = "STOP_ACTPRICE";
    public const string STOP_ACTPRICE_PERC = "STOP_ACTPRICE_PERC";
    public const string OCO_STOP_ACTPRICE = "OCO_STOP_ACTPRICE";

    public const string AdminRole = "Admin";
    public const string UserRole = "User";
    public const string NodeRole = "Node";

    /// <summary>
    /// A mutable static, unlike AppDisplayName, so it can be changed at run time.
    /// </summary>
    public static string AppName = "AutoLanrafen";
    /// <summary>
    /// These stay null until assigned at startup.
    /// </summary>
    public static IColorService ColorService { get; set; }
    public static LocalConfig LocalConfig { get; set; }

    public static string DBPassword { get; set; }

    /// <summary>
    /// Colours as hex RGB strings.
    /// </summary>
    public const string RedColor = "#ff615c";
    public const string GreenColor = "#3dde38";
    public const string YellowColor = "#FFFF00";
    public const string CyanColor = "#97fcd8";
    public const string WhiteColor = "#FFFFFF";
    public const string Orange = "#FFCC66";
    public const string Pink = "#FFC0CB";
    public const string DefaultPanelState = "#808080";

    //as we can have several border script in the same thread. we are going to have a pretty high que/ thread number
    public const int MaxWorkerQue = 5000;

    /// <summary>
    ///     Delay when starting connection
    /// </summary>
    public const int SocketDelay = 10;

    /// <summary>
    ///     How many days to load for startup.
    /// </summary>
    public const int MinWeight = 5;

    public const int MaxOrderbookLevelSave = 20;

    public const string TakePftOrder = "Take Pft Close";

    /// <summary>
    /// Same strings as the entries in Packages, so both must change together.
    /// </summary>
    public const string Basic = "Basic";
    public const string Premium = "Premium";
    public const string Delux = "Delux";
    public const string WebApp = "SeldaTia.zip";
    public const string SpreadServiceFolder = "Lanrafen.Spread.Service";
    public const string WindowsApp = "QuataNia_Win64.zip";
    public const string WindowsAppInstaller = "Lanrafen.Windows.exe";
    public const string MacApp64 = "QuataNia_Mac64.zip";
    public const string MacAppArm64 = "QuataNia_Mac_arm64.zip";

    /// <summary>
    /// Source names for market data origins.
    /// </summary>
    public const string NordnetSource = "Nordnet";
    public const string PolyMarketSource = "PolyMarket";

    public const string GoogleCaptchaSiteKey = "YOUR_RECAPTCHA_SITE_KEY";
}
