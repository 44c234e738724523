/*
 * Drives the research page's tabs through bunit. Each test signs in a newly accepted user, renders
 * the page and usually selects the XSTO group so that its three instruments are active. It then
 * sets the tab's dates, starts a run and polls the tab's markup or the snackbar until the expected
 * result text appears. Open must come first, because it logs in and waits for the source groups
 * that every tab reads; Dates and Run are the shared steps after it. The class is in the "Python"
 * collection, so xUnit never runs its tests in parallel with other tests of that collection.
 */
using Bunit;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Lanrafen.Tests.Server;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using SeldaTia.Component.Interfaces;
using SeldaTia.Component.Pages.DockApp.StrategyEdits;
using SeldaTia.Component.Pages.Tests;
using SeldaTia.Component.Pages.Tests.Cointegration;

namespace Lanrafen.Tests.Ui;

/// <summary>
/// The /spread_lab tabs on the stand-in's bars (AAA and BBB cointegrated, CCC and BTCUSDT walking
/// alone): a new user opens the page, picks the XSTO group (AAA, BBB, CCC) and runs a tab.
/// </summary>
[Collection("Python")]
public class ResearchTests(NodeServerFixture server) : UiContext(server)
{
    /// <summary>
    /// Shared by all instances and raised with Interlocked.Increment, so each Open call seeds its
    /// Random with a different value (101, then 102, and so on), even when calls overlap.
    /// </summary>
    private static int _userSeed = 100;

    private async Task<IRenderedComponent<CointegrationTestPage>> Open(bool pickGroup = true)
    {
        var email = await Server.AcceptedUser(new Random(Interlocked.Increment(ref _userSeed)));
        // The login only succeeds if the accepted user's password is "pw-" plus its email, so a
        // user created any other way fails here and not later in the tab.
        Assert.True((await Services.GetRequiredService<IUserEngine>().Login(new LoginRequest { Email = email, Password = "pw-" + email })).Success);
        // The layout's popover provider, which the tabs' selects and pickers need.
        Render<MudPopoverProvider>();
        var page = Render<CointegrationTestPage>();
        // Waits, up to Wait, until at least one source group is loaded; looking up XSTO before
        // that would leave Single with nothing to match, and it would throw.
        page.WaitForAssertion(() => Assert.True(page.FindComponent<TestPageInstrumentComponent>().Instance.SourceGroups.Length > 0), Wait);
        if (pickGroup)
        {
            var list = page.FindComponent<MudList<InstrumentGroup>>();
            var xsto = page.FindComponent<TestPageInstrumentComponent>().Instance.SourceGroups.Single(x => x.Name == "XSTO");
            // The selection goes through the list's SelectedValueChanged callback on the
            // renderer's dispatcher, as a click on the list would.
            await page.InvokeAsync(() => list.Instance.SelectedValueChanged.InvokeAsync(xsto));
            // SelectedConfigs is read once and then polled, so the wait only ends if this same
            // collection ends up with three active entries, one for each of AAA, BBB and CCC.
            var configs = page.FindComponent<TestPageInstrumentComponent>().Instance.SelectedConfigs;
            await Until(() => configs.Count(x => x.IsActive) == 3);
        }
        return page;
    }

    /// <summary>Picks the sample's days (the node replays them up to today) in the tab's own date pickers (the first two).</summary>
    private static async Task Dates<T>(IRenderedComponent<T> tab) where T : class, IComponent
    {
        // The first two pickers are taken as the tab's start and end. The range runs from six days
        // ago to tomorrow (UTC): on the 10th it is the 4th to the 11th, so today's bars fall
        // inside it.
        var pickers = tab.FindComponents<MudDatePicker>();
        await tab.InvokeAsync(() => pickers[0].Instance.DateChanged.InvokeAsync(DateTime.UtcNow.Date.AddDays(-6)));
        await tab.InvokeAsync(() => pickers[1].Instance.DateChanged.InvokeAsync(DateTime.UtcNow.Date.AddDays(1)));
    }

    private static async Task Run<T>(IRenderedComponent<T> tab, Func<string, bool> done) where T : class, IComponent
    {
        await Dates(tab);
        // The tab's floating action button starts its run; the click returns before the results
        // arrive.
        tab.FindComponent<MudFab>().Find("button").Click();
        // done is given the tab's full markup on each poll and decides when the run has finished.
        await Until(() => done(tab.Markup));
    }

    /// <summary>
    /// Looks through every snackbar shown so far in this test context, so a message left by an
    /// earlier step would also match.
    /// </summary>
    private bool Snack(string text) => Services.GetRequiredService<ISnackbar>().ShownSnackbars.Any(x => x.Message.Contains(text));

    [Fact]
    public async Task CointegrationTab_AdfRanksTheCointegratedPairFirstAndJohansenFindsOneRelation()
    {
        var page = await Open();
        var tab = page.FindComponent<CointegrationComponent>();
        await Dates(tab);

        var adf = tab.FindComponent<ADFComponent>();
        // Each sub-tab has its own Run button; the first one whose trimmed text is exactly "Run"
        // is clicked.
        adf.FindAll("button").First(x => x.TextContent.Trim() == "Run").Click();
        await Until(() => adf.Markup.Contains("Top Pairs"));
        // The first mini card is the top-ranked pair, and it must be the cointegrated AAA / BBB
        // rather than a pair with CCC.
        Assert.Contains("AAA / BBB", adf.FindAll(".adf-mini-card")[0].TextContent);

        var johansen = tab.FindComponent<JohansonComponent>();
        johansen.FindAll("button").First(x => x.TextContent.Trim() == "Run").Click();
        // Over the three active instruments, Johansen must report exactly one cointegrating
        // relation.
        await Until(() => johansen.Markup.Contains("Rank: 1"));
    }

    [Fact]
    public async Task PairSearch_PlusOpensTheEditorWithEveryLegOfTheRowAndSavesIt()
    {
        var page = await Open();
        var dialogs = Render<MudDialogProvider>();
        var tab = page.FindComponent<CointegrationComponent>();
        var length = tab.FindComponents<MudNumericField<int>>().Single(x => x.Instance.Label == "No of symbols in pair");
        // A pair length of 3 makes the search return baskets of three, so one row can list the
        // whole group, "AAA, BBB, CCC".
        await tab.InvokeAsync(() => length.Instance.ValueChanged.InvokeAsync(3));
        await Dates(tab);
        var search = tab.FindComponent<JohansonSearchComponent>();
        search.FindComponent<MudFab>().Find("button").Click();
        await Until(() => search.Markup.Contains("AAA, BBB, CCC"));

        // The row's first button opens the strategy editor inside the dialog provider rendered
        // above, and the editor must already hold all three legs in that order.
        search.FindAll("tbody tr").Single(x => x.TextContent.Contains("AAA, BBB, CCC")).QuerySelector("button")!.Click();
        var editor = dialogs.WaitForComponent<EditStrategyPage>(Wait);
        Assert.Equal(["AAA", "BBB", "CCC"], editor.Instance.StrategyConfig.Legs.Select(x => x.Symbol));
        // WaitForAssertion repeats the lookup and the change until the dialog has rendered the
        // name field.
        dialogs.WaitForAssertion(() => dialogs.FindComponents<MudTextField<string>>().Single(x => x.Instance.Label == "Strategy Name").Find("input").Change("Johansen XSTO"), Wait);
        dialogs.WaitForAssertion(() => dialogs.FindAll("button").Last(x => x.TextContent.Trim() == "Save").Click(), Wait);
        await Until(() => Snack("New strategy registered Johansen XSTO"));
    }

    [Fact]
    public async Task JohansenTab_RefusesARunWithNoInstrumentChosen()
    {
        // No group is picked, so no instrument is active and the run must be refused with the
        // snackbar below.
        var page = await Open(pickGroup: false);
        var johansen = page.FindComponent<JohansonComponent>();
        johansen.FindAll("button").First(x => x.TextContent.Trim() == "Run").Click();

        await Until(() => Snack("Select at least 2 active instruments."));
    }

    [Fact]
    public async Task ClusterMap_GroupsThePairApartFromTheLoneWalk()
    {
        var page = await Open();
        var tab = page.FindComponent<ClusterComponent>();
        await Dates(tab);
        var method = tab.FindComponent<MudSelect<ClusterComponent.TestMethod>>();
        // KMeans with 2 clusters is expected to put AAA and BBB together, apart from CCC.
        await tab.InvokeAsync(() => method.Instance.ValueChanged.InvokeAsync(ClusterComponent.TestMethod.KMeans));
        var clusters = tab.FindComponents<MudNumericField<int>>().Single(x => x.Instance.Label == "Number of Clusters");
        await tab.InvokeAsync(() => clusters.Instance.ValueChanged.InvokeAsync(2));
        tab.FindAll("button").First(x => x.TextContent.Contains("Run")).Click();

        await Until(() => tab.Markup.Contains("Completed KMeans. Clusters: 2."));
        Assert.Contains("AAA, BBB", tab.Markup);
    }

    [Fact]
    public async Task CoMove_ShowsTheCorrelationsOfThePair()
    {
        var page = await Open();
        var tab = page.FindComponent<CoRelationComponent>();
        // This tab is run without Dates, so it works on whatever range its pickers start with.
        tab.FindComponent<MudFab>().Find("button").Click();

        await Until(() => tab.Markup.Contains("Pinned Pair: AAA / BBB"));
    }

    [Fact]
    public async Task HedgeFit_KeepsTheBasketsThatImproveTheScore()
    {
        var page = await Open();
        var tab = page.FindComponent<GreedySearch>();
        await Run(tab, m => m.Contains("Best basket"));

        Assert.NotEmpty(tab.FindAll("tbody tr"));
    }

    [Fact]
    public async Task KalmanBeta_TracksTheHedgeRatioOfThePair()
    {
        var page = await Open();
        var tab = page.FindComponent<KFComponent>();
        await Run(tab, m => m.Contains("Pairs AAA / BBB"));

        var beta = tab.FindAll("tr").Single(x => x.TextContent.StartsWith("Beta"));
        // The value in the second cell of the "Beta" row is parsed with the current culture and
        // must lie between 0.5 and 2.
        Assert.InRange(double.Parse(beta.Children[1].TextContent), 0.5, 2);
    }

    [Fact]
    public async Task KalmanBeta_ASwitchOfModeOpensTheNewModesCharts()
    {
        var page = await Open();
        var tab = page.FindComponent<KFComponent>();
        await Run(tab, m => m.Contains("Pairs AAA / BBB"));
        var mode = tab.FindComponent<MudSelect<KalmanRunMode>>();
        await tab.InvokeAsync(() => mode.Instance.ValueChanged.InvokeAsync(KalmanRunMode.Single));
        // The tab is run a second time, now in Single mode, and the wait ends once it reports on
        // AAA alone.
        await Run(tab, m => m.Contains("Single AAA"));

        // The check covers every createChart call made in the test, so across both runs exactly
        // these four ids, in this order, may have been sent.
        Assert.Equal(["kf-beta", "kf-residual", "kf-prices", "kf-innovation"], Calls("researchCharts.createChart").Select(x => (string)x.Arguments[0]));
    }

    [Fact]
    public async Task SignalLab_WeighsTheChosenInstruments()
    {
        var page = await Open();
        var tab = page.FindComponent<DataProcessingComponent>();
        await Run(tab, m => m.Contains("PCA weights of 3 instruments"));

        // One table row for each of the three active instruments.
        Assert.Equal(3, tab.FindAll("tbody tr").Count);
    }

    [Fact]
    public async Task PairScan_RanksTheCointegratedPairFirst()
    {
        var page = await Open();
        var tab = page.FindComponent<CandidateFiltering>();
        var turnover = tab.FindComponents<MudNumericField<double>>().First(x => x.Instance.Label == "Min Turnover");
        // Min Turnover is set before the run, so the liquidity gate the run reports on uses a
        // threshold of 1000.
        await tab.InvokeAsync(() => turnover.Instance.ValueChanged.InvokeAsync(1000));
        await Run(tab, m => m.Contains("passed the liquidity gate"));

        Assert.Contains("AAA / BBB", tab.FindAll("tbody tr")[0].TextContent);
    }

    [Fact]
    public async Task MlSignals_ShowsTheScriptsNumbers()
    {
        var page = await Open(pickGroup: false);
        var tab = page.FindComponent<MlProcessingComponent>();
        var select = tab.FindComponent<MudSelect<Lanrafen.Analytics.PythonEngines.BasePythonEngine>>();
        // The engine is the single entry named "SimpleMathEngine" in the static engine list; no
        // group is needed because this run takes no instruments.
        await tab.InvokeAsync(() => select.Instance.ValueChanged.InvokeAsync(Lanrafen.Analytics.PythonEngines.BasePythonEngine.GetEngines().Single(x => x.Name == "SimpleMathEngine")));
        tab.FindComponent<MudFab>().Find("button").Click();

        tab.WaitForAssertion(() => Assert.True(tab.FindAll("tr").Any(x => x.TextContent.Contains("product"))), Wait);
        // Spaces are removed before the comparison, so the row's name cell and value cell must
        // read "product" and "20".
        Assert.Contains(tab.FindAll("tr"), x => x.TextContent.Replace(" ", "") == "product20");
    }
}
