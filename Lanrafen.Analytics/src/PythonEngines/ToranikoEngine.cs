/*
 * Concrete engine named after its type, listing toraniko as its only library.
 */
namespace Lanrafen.Analytics.PythonEngines
{
    public class ToranikoEngine : BasePythonEngine
    {
        public override string[] DependentLib { get; set; } = ["toraniko"];
        public override string Name { get; set; } = typeof(ToranikoEngine).Name;
    }
}
