/*
 * A log entry is a date string and text that can grow over several lines. LogData describes one
 * log file on a node.
 */
using System;

namespace Lanrafen.Model.Node;

public class LogLine
{

    public LogLine()
    {

    }

    public LogLine(string date, string logLine)
    {
        Date = date;
        Data = logLine;
    }

    public string Date { get; set; }
    public string Data { get; set; }

    public void Append(string line)
    {
        // Lines are joined with the platform newline; if Data is null, the result starts with a
        // newline.
        Data += Environment.NewLine + line;
    }
}
public class LogData
{
    public DateTime DateTime { get; set; }
    public string Path { get; set; }
    public string NodeName { get; set; }
    public string FileName { get; set; }
    public bool Info { get; set; }
}
