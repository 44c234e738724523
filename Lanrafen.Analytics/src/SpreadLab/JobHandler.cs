using Lanrafen.Model.Interfaces;

namespace Lanrafen.Analytics.SpreadLab;

/// <summary>
/// One SpreadLab job: Key is a HandlerKey, Parameters its JSON input, Result its JSON output.
/// Status holds a JobStatus value; Error the message of a failed run.
/// </summary>
public class JobConfig
{
    public string Key { get; set; }
    public string Parameters { get; set; }
    public int Progress { get; set; }
    public string Status { get; set; } = JobStatus.Pending;
    public string Result { get; set; }
    public string Error { get; set; }
}

/// <summary>
/// Base of the SpreadLab jobs. Run starts the job once and keeps its status, progress and result
/// in Config; the caller hands in the history the job reads its price buckets from.
/// </summary>
public abstract class JobHandler(JobConfig config, IHistoryService history)
{
    public JobConfig Config { get; } = config;
    protected IHistoryService History { get; } = history;

    protected abstract Task Start(CancellationToken token);

    public static JobHandler Create(JobConfig config, IHistoryService history) => config.Key switch
    {
        HandlerKey.Johansen => new JohansonJob(config, history),
        HandlerKey.ADF => new ADFJob(config, history),
        HandlerKey.JohansenSearch => new JohansonSearchJob(config, history),
        HandlerKey.Correlation => new CorrelationJob(config, history),
        HandlerKey.Kalman => new KalmanJob(config, history),
        HandlerKey.KalmanSingle => new KalmanSingleJob(config, history),
        HandlerKey.AdfSpreadSeries => new AdfSpreadSeriesJob(config, history),
        HandlerKey.JohansenSpreadSeries => new JohansenSpreadSeriesJob(config, history),
        _ => throw new ArgumentException($"Unknown job '{config.Key}'.")
    };

    public async Task Run(CancellationToken token)
    {
        if (Config.Status == JobStatus.Running)
        {
            Config.Status = JobStatus.Busy;
            return;
        }

        Config.Status = JobStatus.Running;
        Config.Progress = 0;
        try
        {
            await Start(token);
            Config.Progress = 100;
            Config.Status = JobStatus.Complete;
        }
        catch (OperationCanceledException)
        {
            Config.Status = JobStatus.Cancelled;
        }
        catch (Exception ex)
        {
            Config.Error = ex.Message;
            Config.Status = JobStatus.Failed;
        }
    }
}
