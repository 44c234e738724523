/*
 * Status of one data source on a node.
 */
namespace Lanrafen.Model.Node;

public class SourceState
{
    public string Id { get; set; }
    public string ContainerName { get; set; }
    public string Name { get; set; }
    public string FullClassName { get; set; }
    public bool HasData { get; set; }
    public bool NodeRunning { get; set; }
    public bool AllowTestAccount { get; set; }
    public string NodeName { get; set; }

    public string DefaultAccount { get; set; }

    public double Delay { get; set; }
    public bool IsBusy { get; set; }
    public bool IsActive { get; set; }
    public bool IsRunning { get; set; }
    public int TotalConnection { get; set; }

    /// <summary>
    /// Copies only the runtime fields from a newer state: busy, active, delay, node-running,
    /// running and default account. Identity, HasData, AllowTestAccount and TotalConnection keep
    /// their current values.
    /// </summary>
    public void Update(SourceState state)
    {
        IsBusy = state.IsBusy;
        IsActive = state.IsActive;
        Delay = state.Delay;
        NodeRunning = state.NodeRunning;
        IsRunning = state.IsRunning;
        DefaultAccount = state.DefaultAccount;
    }
}
