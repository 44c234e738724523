/*
 * Runs two bundled Python engines through PyEngine, then hands their output to the engine's own
 * Process to fill a one-column table. The Python collection runs these tests one after another
 * with any other test in that collection.
 */
using System.Text.Json;
using Lanrafen.Analytics.PythonEngines;
using Lanrafen.ExternalEngines.PythonHelper;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;

namespace Lanrafen.Tests.Analytics;

[Collection("Python")]
public class PythonEngineTests
{
    /// <summary>
    /// Single fails the test if the name is missing or listed twice.
    /// </summary>
    private static BasePythonEngine Engine(string name) => BasePythonEngine.GetEngines().Single(x => x.Name == name);

    [Fact]
    public async Task PyEngine_RunsSimpleMathEngineTwiceWithNumpyAndItsRowsReachTheTable()
    {
        var engine = Engine("SimpleMathEngine");

        var first = JsonSerializer.Deserialize<Dictionary<string, double>>(await PyEngine.Run(engine));
        // With c set to 3 the second run's product becomes 60 and its minimum 3, the values read
        // back from the table; removing c afterwards takes the key out of the engine's parameters
        // again.
        engine.Parameters["c"] = 3;
        var second = await PyEngine.Run(engine);
        engine.Parameters.Remove("c");

        Assert.Equal((9d, 20d, 4.5), (first["sum"], first["product"], first["mean"]));
        var table = new UIDataTable<string>("Value");
        engine.Process(table, new ActionResponse<string> { Data = second, Success = true });
        Assert.Equal("60", table.DataSet.Single(r => r.Key == "product").Value[0]);
        Assert.Equal("3", table.DataSet.Single(r => r.Key == "min").Value[0]);
    }

    [Fact]
    public async Task PyEngine_EndsToranikoEngineWithAClearErrorSinceNoIndexServesToraniko()
    {
        var engine = Engine("ToranikoEngine");

        // WaitAsync caps the wait at 30 seconds, so a hung run fails the test instead of blocking
        // it.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => PyEngine.Run(engine)).WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Contains("'toraniko' is not installed", error.Message);
        var table = new UIDataTable<string>("Value");
        engine.Process(table, new ActionResponse<string>(error.Message));
        Assert.Equal(error.Message, table.DataSet.Single(r => r.Key == "Error").Value[0]);
    }
}
