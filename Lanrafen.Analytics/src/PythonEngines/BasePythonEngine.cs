/*
 * Defines the common shape of analysis engines and discovers them by reflection, creating one
 * instance of each subclass in this assembly and caching it; Process turns a response into table
 * rows.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using System.Reflection;
using System.Text.Json;

namespace Lanrafen.Analytics.PythonEngines
{
    public abstract class BasePythonEngine
    {
        static BasePythonEngine[] instances = [];
        public static BasePythonEngine[] GetEngines()
        {
            // The scan reruns whenever the cache is empty, so with no subclasses every call
            // repeats it.
            if (instances.Length == 0)
                instances = Assembly.GetAssembly(typeof(BasePythonEngine)).GetTypes()
                    .Where(x=>x.IsSubclassOf(typeof(BasePythonEngine)))
                    .ToArray()
                    .Select(x=>Activator.CreateInstance(x) as BasePythonEngine)
                    .ToArray();
            return instances;
        }

        public abstract string[] DependentLib { get; set; }
        public abstract string Name { get; set; }
        public virtual Dictionary<string, double> Parameters { get; set; } = [];
        public virtual Dictionary<string, string> Options { get; set; } = [];
        public virtual void Process(UIDataTable<string> mainTable, Lanrafen.Model.Configs.ActionResponse<string> data)
        {
            // A failed response yields a single Error row; success expects a JSON object of
            // numbers, e.g. {"a":4} becomes row a holding "4".
            if(!data.Success)
            {
                mainTable.Add("Error", [data.Error]);
                return;
            }

            try
            {
                // Any exception here is swallowed, leaving only the rows added before it.
                var result = JsonSerializer.Deserialize<Dictionary<string, double>>(data.Data);
                foreach(var item in result)
                {
                    mainTable.Add(item.Key, [item.Value.ToString()]);
                }
            }
            catch { }
        }
        public InstrumentConfig[] Configs { get; set; }
        public DateTime Start { get; set; } = DateTime.UtcNow.AddDays(-7);
        public DateTime End { get; set; } = DateTime.UtcNow.Date;
    }
}
