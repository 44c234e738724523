/*
 * A concrete engine that GetEngines finds even though it is internal; it names numpy as its
 * library and defaults parameter b to 5 and a to 4.
 */
using Lanrafen.Model.Configs;

namespace Lanrafen.Analytics.PythonEngines
{
    internal class SimpleMathEngine : BasePythonEngine
    {
        public override string[] DependentLib { get; set; } = ["numpy"];
        public override string Name { get; set; } = typeof(SimpleMathEngine).Name;
        public override Dictionary<string, double> Parameters { get; set; } = new()
        {
            {"b", 5 },
            {"a", 4 }
        };
    }
}
