using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrafen.Analytics.PythonEngines;
using Python.Runtime;

namespace Lanrafen.ExternalEngines.PythonHelper
{
    public static class PyEngine
    {
        /// <summary>
        /// The returned task wraps RunInternal's own task, so awaiting it yields a completed inner
        /// task, not the script's text.
        /// </summary>
        public static async Task<string> Run(BasePythonEngine basePython)
        {
            return await Task.Run(() =>
            {
                return RunInternal(basePython);
            });
        }
        private static async Task<string> RunInternal(BasePythonEngine basePython)
        {
            // An empty PythonDLL marks first use in this process; the setup below then runs only
            // once.
            if (string.IsNullOrEmpty(Runtime.PythonDLL))
            {
                await Installer.SetupPython(false);
                Runtime.PythonDLL = System.IO.Directory.GetFiles(Installer.EmbeddedPythonHome).FirstOrDefault(x => System.IO.Path.GetFileNameWithoutExtension(x).StartsWith("python312"));

                await Installer.TryInstallPip(false);

                // This initialize and shutdown pair only checks that the located python312 library
                // loads before the run below.
                PythonEngine.Initialize();
                PythonEngine.Shutdown();
            }

            PythonEngine.Initialize();

            foreach (var plugin in basePython.DependentLib)
            {
                await Installer.PipInstallModule(plugin, "", false);
            }

            string result = null;

            var pluggable = System.IO.Path.Combine(Environment.CurrentDirectory, "PythonScripts", basePython.Name);
            if (System.IO.Directory.Exists(pluggable))
            {
                using (Py.GIL())
                {
                    dynamic sys = Py.Import("sys");
                    sys.path.append(pluggable);

                    // The script folder must contain a main module exposing execute(options,
                    // parameters).
                    dynamic script = Py.Import("main");

                    // If the script folder is missing, the method returns null.
                    result = ((string)script.execute((Dictionary<string, string>)basePython.Options, (Dictionary<string, double>)basePython.Parameters)).ToString();
                }
            }

            PythonEngine.Shutdown();
            return result;
        }
    }
}
