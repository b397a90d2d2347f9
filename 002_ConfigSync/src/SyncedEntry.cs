using System;
using System.Collections.Generic;
using BepInEx.Configuration;

namespace ConfigSync;

/// <summary>A shared entry as the rest of the library sees it.</summary>
internal interface ISyncedEntry
{
    Sync Level { get; }
    ConfigEntryBase LocalEntry { get; }
    /// <summary>What disables this entry while the host sets it, or null while the entry is free.</summary>
    string HostNote { get; }
    object HostValue { get; }
    string HostText { get; }
    string LocalText { get; }
    void Apply(string text);
    void Clear();
    void Refresh();
}

/// <summary>A shared entry: the plugin's own config entry and the value the host sends for it.</summary>
public sealed class SyncedEntry<T> : ISyncedEntry
{
    private string hostText;
    private T hostValue;

    internal SyncedEntry(ConfigEntry<T> local, Sync level)
    {
        Local = local;
        Level = level;
    }

    public ConfigEntry<T> Local { get; }
    public Sync Level { get; }
    public bool FromHost { get; private set; }
    /// <summary>The host's value while the host decides, otherwise the client's own entry: the value that applies this session either way.</summary>
    public T Value => FromHost ? hostValue : Local.Value;

    /// <summary>Raised when <see cref="Value"/> changes.</summary>
    public event Action Changed;

    ConfigEntryBase ISyncedEntry.LocalEntry => Local;
    object ISyncedEntry.HostValue => FromHost ? hostValue : null;
    string ISyncedEntry.HostText => hostText;
    string ISyncedEntry.HostNote => !FromHost ? null
        : Level == Sync.HostEnforced
            ? "The host sets this to " + hostText + " while you're connected."
            : "You follow the host's recommendation of " + hostText +
              " while you're connected. Turn off \"Follow host recommendations\" in ConfigSync to use your own value.";
    string ISyncedEntry.LocalText => Local.Value is string text
        ? text : TomlTypeConverter.ConvertToString(Local.Value, typeof(T));

    void ISyncedEntry.Apply(string text)
    {
        var value = typeof(T) == typeof(string) ? (T)(object)text
            : (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
        // The entry's own acceptable values are the best definable limit, and no config editor can save a value outside them.
        if (Local.Description.AcceptableValues is { } limits) value = (T)limits.Clamp(value);
        var before = Value;
        // A non-null hostText marks that the host has sent a value. Clear nulls it but keeps the
        // stale hostValue, which FromHost then hides.
        hostText = text;
        hostValue = value;
        Update(before);
    }

    void ISyncedEntry.Clear()
    {
        var before = Value;
        hostText = null;
        Update(before);
    }

    void ISyncedEntry.Refresh() => Update(Value);

    /// <summary>
    /// While the host decides, the local value isn't the one in use, so its change isn't reported.
    /// </summary>
    internal void LocalChanged() { if (!FromHost) RaiseChanged(); }

    private void Update(T before)
    {
        var wasFromHost = FromHost;
        // A recommendation applies only while the player follows recommendations. An enforced
        // setting applies regardless.
        FromHost = hostText != null && (Level == Sync.HostEnforced || SyncedConfig.FollowRecommendations);
        if (!EqualityComparer<T>.Default.Equals(before, Value)) RaiseChanged();
        // Raised on every change, including a plain host update, so LethalConfig and its tooltips
        // stay current.
        if (wasFromHost || FromHost) SyncedConfig.RaiseStateChanged(this);
    }

    private void RaiseChanged()
    {
        // A subscriber that throws is logged, so it can't abort a receive or a refresh.
        try
        { Changed?.Invoke(); }
        catch (Exception e)
        { Log.Source?.LogError($"{Local.Definition}: a Changed handler threw: {e}"); }
    }
}
