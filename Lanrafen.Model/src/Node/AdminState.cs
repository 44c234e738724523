/*
 * Runtime status of a node for an admin view: resource usage, version, connection and feed
 * counters, sync totals and worker info. Push appends CPU samples to a rolling chart list.
 * SyncUpdate folds each sync run into per-day conflict totals and the longest duration seen.
 */
using System;
using System.Collections.Generic;
using Lanrafen.Model.App;

namespace Lanrafen.Model.Node;

public class AdminState
{
    public string CpuUsage { get; set; }
    public string MemoryUsage { get; set; }

    public int TotalThreades { get; set; }

    public string CurrentVersion { get; set; }

    public DateTime StartTime { get; set; }

    public string NodeName { get; set; }
    public string ReminingSpace { get; set; }
    public bool BuildApp { get; set; }
    public string BuildMessage { get; set; }
    public int ActiveConnection { get; set; }
    public int LastSpeedCounter { get; set; }
    public int PriceCount { get; set; }

    public int MillistreamLastSpeedCounter { get; set; }
    public DateTime MillistreamStart { get; set; }

    public List<ChartContent> ChartContents { get; set; } = new();

    public Dictionary<string, double> ConnectionPool { get; set; }

    public int TotalLocalChange { get; set; }
    public int TotalRemoteChange { get; set; }
    public int TotalLocalConflict { get; set; }
    public int TotalRemoteConflict { get; set; }
    public TimeSpan MaxDuration { get; set; }
    public DateTime LastSyncUpdate { get; set; }
    public string WorkerInfo { get; set; }
    public DateTime LastWorker { get; set; }
    public int CurrentOrderbookCounter { get; set; }
    public string SubWorker { get; set; }

    public void Push(double cpuUsageTotal)
    {
        ChartContents.Add(new ChartContent("CPU", cpuUsageTotal));
        // Only the newest 240 samples are kept by dropping from the front, so with 240 already
        // held, adding one removes the oldest.
        while (ChartContents.Count > 240)
        {
            ChartContents.RemoveAt(0);
        }
    }

    public void SyncUpdate(int localChanges, int remoteChanges, int localConflict, int remoteConflict,
        TimeSpan duration)
    {
        // On the first sync of a new UTC day, the conflict totals and max duration restart.
        // Because LastSyncUpdate starts at its default date, the very first call also resets them.
        if (LastSyncUpdate.Date != DateTime.UtcNow.Date)
        {
            TotalLocalConflict = 0;
            TotalRemoteConflict = 0;
            MaxDuration = TimeSpan.Zero;
        }

        LastSyncUpdate = DateTime.UtcNow;

        // Change counts hold only the latest run's values, while conflict counts accumulate over
        // the day.
        TotalLocalChange = localChanges;
        TotalRemoteChange = remoteChanges;
        TotalLocalConflict += localConflict;
        TotalRemoteConflict += remoteConflict;
        // For example, a 3 s run after a 5 s run keeps 5 s as the maximum.
        MaxDuration = duration > MaxDuration ? duration : MaxDuration;
    }
}
