using System;

namespace Jalrivan.Entities.Teams.State;

/// <summary>
/// What one client of a user shows: its monitors counted per severity.
/// </summary>
public class ClientState
{
    public Guid ClientId { get; set; }
    public DateTime Date { get; set; }
    public bool IsFocused { get; set; }
    public MonitorCounter OkMonitor { get; set; } = new();
    public MonitorCounter InfoMonitor { get; set; } = new();
    public MonitorCounter WarningMonitor { get; set; } = new();
    public MonitorCounter CriticalMonitor { get; set; } = new();
}

public class MonitorCounter
{
    public int Total { get; set; }
    public int Acknowledged { get; set; }
    public int Investigating { get; set; }
    public int NeedsAttention { get; set; }
}
