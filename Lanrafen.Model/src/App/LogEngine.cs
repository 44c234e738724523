/*
 * Buffers timestamped log lines in memory, keyed by target file path, and writes them to disk only
 * when Flush is called. Instances route Error and Info lines into per-day files under Logs, then
 * the instance folder, then Error or Info, below the local app path. The static Admin helpers
 * share one instance for the Admin folder, and QuickLogWrite writes to a QuickLog subfolder named
 * by source. GetFiles and GetLog let callers list and read the stored files. Without a local
 * config, Error and LogAdmin throw instead of logging and Info does nothing.
 */
using Lanrafen.Model.Node;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Lanrafen.Model.App
{
    public class LogEngine
    {
        /// <summary>
        /// Shared across all instances: there is one queue per full file path, so lines for the
        /// same file from any instance end up together.
        /// </summary>
        private static readonly ConcurrentDictionary<string, ConcurrentQueue<string>> _logs = new();

        private readonly string _errorFolder = null!;
        private readonly string _infoFolder = null!;

        public LogEngine(string folder) 
        {
            // With no local config the folders stay unset; Error then throws and Info returns
            // before the folders are used.
            if (AppConstants.LocalConfig == null)
                return;

            _errorFolder = Path.Combine(AppConstants.LocalConfig.LocalAppPath, "Logs", folder, "Error");
            _infoFolder = Path.Combine(AppConstants.LocalConfig.LocalAppPath, "Logs", folder, "Info");

            Directory.CreateDirectory(_errorFolder);
            Directory.CreateDirectory(_infoFolder);
        }

        /// <summary>
        /// Created once during type initialization, so its folders depend on whether LocalConfig
        /// was set at that moment.
        /// </summary>
        private static LogEngine AdminLog { get; } = new LogEngine("Admin");

        public void Error(string source, Exception ex)
        {
            // this is used to break at exceptions
            if (AppConstants.LocalConfig == null)
                throw ex;

            string line = $"{DateTime.UtcNow.ToString("HH:mm:ss.fff")}: {source}=> {ex}";
            // The file name is computed on each call from the UTC date, so lines written after UTC
            // midnight go to a new file and a new queue.
            string file = $"{DateTime.UtcNow.ToString("dd_MM_yyyy")}.log";
            WriteLog(Path.Combine(_errorFolder, file), line);
        }

        public void Error(string source, string message)
        {
            // this is used to break at exceptions
            if (AppConstants.LocalConfig == null)
                throw new Exception(message);

            var line = $"{DateTime.UtcNow.ToString("HH:mm:ss.fff")}: {source}=> {message}";
            string file = $"{DateTime.UtcNow.ToString("dd_MM_yyyy")}.log";
            WriteLog(Path.Combine(_errorFolder, file), line);
        }

        public void Info(string source, string message)
        {
            // facilitates logging within tests
            if (AppConstants.LocalConfig == null)
                return; 
                     
            string line = $"{DateTime.UtcNow.ToString("HH:mm:ss.fff")}: {source}=> {message}";
            string file = $"{DateTime.UtcNow.ToString("dd_MM_yyyy")}.log";
            WriteLog(Path.Combine(_infoFolder, file), line);
        }

        // >>>>>>>>> -------- ADMIN ERROR LOGGING -------
        // persist admin logs in a separate file as it allows quick access to this info
        public static void LogAdmin(string source, string message, [CallerMemberName] string name = "")
        {
            // this is used to break at exceptions
            if (AppConstants.LocalConfig == null)
                throw new Exception(message);

            AdminLog.Error(source, name + "=>" + message);
        }
        public static void LogAdminInfo(string source, string message, [CallerMemberName] string name = "")
        {
            AdminLog.Info(source, name + "=>" + message);
        }

        public static LogData[] GetAdminLogs(bool error)
        {
            // GetFiles takes an info flag, so the error flag is negated: true reads the Error
            // folder.
            return AdminLog.GetFiles(!error);
        }
        // <<<<<<<<< -------- ADMIN ERROR LOGGING -------

        public LogData[] GetFiles(bool isInfo)
        {
            List<LogData> files = new List<LogData>();
            var paths = Directory.GetFiles(isInfo ? _infoFolder : _errorFolder);      
            
            foreach(var path in paths)
            {
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(path);
                // Only files whose names parse exactly as dd_MM_yyyy are listed; anything else in
                // the folder is skipped.
                if (DateTime.TryParseExact(fileNameWithoutExtension, "dd_MM_yyyy", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time))
                {
                    var lData = new LogData
                    {
                        Info = isInfo,
                        DateTime = time,
                        FileName = fileNameWithoutExtension,
                        NodeName = AppConstants.LocalConfig.NodeName,
                        Path = path
                    };

                    files.Add(lData);
                }
            }

            return files.ToArray();
        }

        private static void WriteLog(string path, string line)
        {
            if (!_logs.TryGetValue(path, out var value))
            {
                value = new ConcurrentQueue<string>();
                _ = _logs.TryAdd(path, value);
            }

            value.Enqueue(line);
        }

        public static async Task Flush()
        {
            var filesPath = _logs.Keys.ToArray();
            foreach (var file in filesPath)
            {
                // Removing the queue before draining it means later writes for this path start a
                // fresh queue, which the next Flush handles.
                if (_logs.TryRemove(file, out var value))
                {
                    var list = new List<string>();
                    while(value.TryDequeue(out var message))
                        list.Add(message);

                    // Files are only appended to, never truncated, and an empty queue causes no
                    // write.
                    if (list.Count > 0)
                        await File.AppendAllLinesAsync(file, list);
                }
            }
        }


        public static async Task<string[]> GetLog(LogData log)
        {
            if (File.Exists(log.Path))
                return await File.ReadAllLinesAsync(log.Path);

            return Array.Empty<string>();
        }

        public static void QuickLogWrite(string source, string subData)
        {
            // The source string becomes a subfolder name, and the folder is created on every call
            // because no instance holds it.
            var path = Path.Combine(AppConstants.LocalConfig.LocalAppPath, "Logs", "QuickLog", source);
            Directory.CreateDirectory(path);

            var line = $"{DateTime.UtcNow.ToString("HH:mm:ss.fff")}: {subData}";
            string file = $"{DateTime.UtcNow.ToString("dd_MM_yyyy")}.log";

            WriteLog(Path.Combine(path, file), line);
        }
    }
}
