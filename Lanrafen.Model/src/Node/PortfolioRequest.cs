/*
 * Names a portfolio by id and title and lists its strategy names.
 */
using Lanrafen.Model.Configs;

namespace Lanrafen.Model.Node;

public class PortfolioRequest
{
    public string Id { get; set; }
    public string Title { get; set; }
    public string[] StrategyNames { get; set; }
}
