namespace EvvoDex.Services.KkmApi;

/// <summary>
/// Outcome of a single next-task poll. Callers branch off the value rather than
/// off "did it return a task", because «no task» and «not bound yet» are valid steady states that
/// shouldn't be treated the same as networking errors.
/// </summary>
public enum KkmNextTaskStatus
{
    /// <summary>A task was returned.</summary>
    HasTask,
    /// <summary>No tasks assigned for this KKT right now.</summary>
    NoTask,
    /// <summary>Token rejected.</summary>
    Unauthorized,
    /// <summary>KKT hasn't bound to a host yet, or has been unbound by the server.</summary>
    NotBound,
    /// <summary>Server intentionally skipped this KKT. Not an error.</summary>
    Disabled,
    /// <summary>Transport / server / parse failure.</summary>
    Error,
}
