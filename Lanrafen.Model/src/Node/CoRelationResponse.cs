/*
 * Result of a correlation request: a message plus ADF results for 1, 3, 7 and 30 day spans and
 * their average, each starting empty.
 */
using Lanrafen.Model.App;

namespace Lanrafen.Model.Node;

public class CoRelationResponse
{
    public string Message { get; set; }

    public ADFResult[] Days1 { get; set; } = [];
    public ADFResult[] Days3 { get; set; } = [];
    public ADFResult[] Days7 { get; set; } = [];
    public ADFResult[] Days30 { get; set; } = [];
    public ADFResult[] Average { get; set; } = [];
}
