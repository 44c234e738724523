// Stand-in for the Python.Included package (not usable here: it downloads an embedded Windows
// Python and reaches PyPI). It points PyEngine at Debian's python3 (libpython3.11, python3-numpy
// from apt) and only checks that a module is importable, since no package index is reachable.
using System.Diagnostics;

namespace Python.Included;

public static class Installer
{
    private const string Python = "/usr/bin/python3";

    /// <summary>Folder holding the Python shared library under the name PyEngine looks for.</summary>
    public static string EmbeddedPythonHome { get; } = Path.Combine(Path.GetTempPath(), "lanrafen-python");

    /// <summary>
    /// Links the shared library into EmbeddedPythonHome as python312.so: PYTHONNET_PYDLL when set,
    /// else the library of Debian's python3, whose prefix also becomes PYTHONHOME.
    /// </summary>
    public static async Task SetupPython(bool force)
    {
        var library = Environment.GetEnvironmentVariable("PYTHONNET_PYDLL");
        if (string.IsNullOrEmpty(library))
        {
            var lines = (await RunPython("import sys, sysconfig; print(sysconfig.get_config_var('LIBDIR')); print(sysconfig.get_config_var('LDLIBRARY')); print(sys.prefix)")).Split('\n');
            library = Path.Combine(lines[0].Trim(), lines[1].Trim());
            Environment.SetEnvironmentVariable("PYTHONHOME", lines[2].Trim());
        }
        if (!File.Exists(library))
            throw new FileNotFoundException($"Python shared library {library} is missing: install libpython3.11 with apt.");

        Directory.CreateDirectory(EmbeddedPythonHome);
        var link = Path.Combine(EmbeddedPythonHome, "python312.so");
        if (force || !File.Exists(link))
        {
            File.Delete(link);
            File.CreateSymbolicLink(link, library);
        }
    }

    /// <summary>pip can reach no index here; this only reports whether Debian's python has it.</summary>
    public static async Task<bool> TryInstallPip(bool force) => await IsInstalled("pip");

    /// <summary>Succeeds when the module is importable, and fails with the apt package to install otherwise.</summary>
    public static async Task PipInstallModule(string module, string version, bool force)
    {
        if (!await IsInstalled(module))
            throw new InvalidOperationException(
                $"Python module '{module}' is not installed and no package index can be reached here; install python3-{module} with apt if Debian has it.");
    }

    private static async Task<bool> IsInstalled(string module)
    {
        var output = await RunPython($"import importlib.util; print(importlib.util.find_spec('{module}') is not None)");
        return output.Trim() == "True";
    }

    private static async Task<string> RunPython(string code)
    {
        var start = new ProcessStartInfo(Python) { RedirectStandardOutput = true, UseShellExecute = false };
        start.ArgumentList.Add("-c");
        start.ArgumentList.Add(code);
        start.Environment.Remove("PYTHONHOME");
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return output;
    }
}
