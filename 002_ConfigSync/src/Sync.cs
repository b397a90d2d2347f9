namespace ConfigSync;

/// <summary>How strongly the host's value of a shared setting applies on its clients.</summary>
public enum Sync
{
    /// <summary>The host's value applies on every client while connected.</summary>
    HostEnforced,
    /// <summary>The host's value applies on clients that follow host recommendations.</summary>
    HostRecommended,
}
