using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Lanrafen.Analytics.PythonEngines;
using Python.Included;
using Python.Runtime;

namespace Lanrafen.ExternalEngines.PythonHelper
{
    public static class PyEngine
    {
        /// <summary>
        /// Runs the engine's script on a pool thread; the awaited result is the script's text.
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
            }

            // The served pythonnet can't initialize again after a shutdown, so the engine starts
            // once per process and lets other threads take the GIL.
            if (!PythonEngine.IsInitialized)
            {
                PythonEngine.Initialize();
                PythonEngine.BeginAllowThreads();
            }

            foreach (var module in basePython.DependentLib)
            {
                await Installer.PipInstallModule(module, "", false);
            }

            string result = null;

            var scriptFolder = System.IO.Path.Combine(Environment.CurrentDirectory, "PythonScripts", basePython.Name);
            if (System.IO.Directory.Exists(scriptFolder))
            {
                using (Py.GIL())
                {
                    dynamic sys = Py.Import("sys");
                    if (!(bool)sys.path.__contains__(scriptFolder))
                        sys.path.append(scriptFolder);

                    // The script folder must contain a main module exposing execute(options,
                    // parameters); it is loaded under the engine's name, so each engine runs its own.
                    dynamic util = Py.Import("importlib.util");
                    dynamic spec = util.spec_from_file_location(basePython.Name, System.IO.Path.Combine(scriptFolder, "main.py"));
                    dynamic script = util.module_from_spec(spec);
                    spec.loader.exec_module(script);

                    // If the script folder is missing, the method returns null.
                    result = (string)script.execute(basePython.Options, basePython.Parameters);
                }
            }

            return result;
        }
    }
}
