using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using Microsoft.AspNetCore.Mvc;

namespace NodeServer.Controllers;

/// <summary>
/// Handlers/HistoryEngine.cs, what the research pages (/spread_lab) call: price buckets of the
/// requested instruments, built from the bars in the data folder.
/// </summary>
public partial class HistoryController : NodeController
{
    [HttpPost]
    public ActionResponse<Bucket[]> GetPriceBuckets([FromBody] HistoryRequest request) =>
        new(State.Buckets((request.Configs ?? []).Select(x => x.Identifier), request.Start, request.End, request.Bucket).ToArray());
}
