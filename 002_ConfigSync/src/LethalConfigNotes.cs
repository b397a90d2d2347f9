/*
 * Puts the host's settings into LethalConfig's menus through reflection and MonoMod hooks. Attach
 * looks up LethalConfig's manager and config item members by name and stops if any is missing.
 * Otherwise it hooks the item's original-value getter, the page generation and the controller's
 * appearance update. After the pages are built, and again each time SyncedConfig raises
 * StateChanged, shared items have their current value overwritten with the hooked original value.
 * The members that Attach looks up are kept in static fields and used by every hook.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using MonoMod.RuntimeDetour;

namespace ConfigSync;

/// <summary>Explains entries the host sets, in LethalConfig's own words.</summary>
/// <remarks>
/// LethalConfig asks an entry's CanModifyCallback whether it may be edited. After LethalConfig builds its pages, ConfigSync sets that callback for each shared entry and keeps the items on the host's value. A callback a mod already set for the same entry is left alone.
/// </remarks>
internal static class LethalConfigNotes
{
    /// <summary>
    /// Matches members of any access, instance or static, because LethalConfig's internals are
    /// found by name.
    /// </summary>
    private const BindingFlags AnyMember = BindingFlags.Instance
        | BindingFlags.NonPublic
        | BindingFlags.Public
        | BindingFlags.Static;

    /// <summary>
    /// The hooks are kept in fields for the rest of the session, and nothing here disposes them.
    /// </summary>
    private static Hook generateHook;
    private static Hook originalValueHook;
    private static Hook appearanceHook;
    /// <summary>
    /// Set only after every required member has been found, so Push does nothing until Attach has
    /// succeeded.
    /// </summary>
    private static Type managerType;

    // LethalConfig's controller for one entry: its config item and its tooltip.
    private static FieldInfo controllerItemField;
    private static FieldInfo tooltipField;

    /// <summary>
    /// The config item's BepInEx entry and its boxed current and original values.
    /// </summary>
    private static PropertyInfo entryProperty;
    private static PropertyInfo currentValueProperty;
    private static PropertyInfo originalValueProperty;

    public static void Attach()
    {
        // Type.GetType returns null when LethalConfig isn't loaded, so every lookup uses ?. and
        // the check below stops on any null.
        var manager = Type.GetType("LethalConfig.LethalConfigManager, LethalConfig");
        var generate = manager?.GetMethod("AutoGenerateMissingConfigsIfNeeded", AnyMember);
        var item = Type.GetType("LethalConfig.ConfigItems.BaseConfigItem, LethalConfig");
        entryProperty = item?.GetProperty("BaseConfigEntry", AnyMember);
        currentValueProperty = item?.GetProperty("CurrentBoxedValue", AnyMember);
        originalValueProperty = item?.GetProperty("OriginalBoxedValue", AnyMember);
        // Only the original value's getter is needed, because it is the one method hooked here;
        // the current value is only ever set.
        if (manager == null || generate == null || entryProperty == null
            || currentValueProperty == null || originalValueProperty?.GetMethod == null) return;
        managerType = manager;
        HookTooltips();
        SyncedConfig.StateChanged += Push;
        // While the host sets an entry, LethalConfig's item reports the host's value as its original one.
        originalValueHook = new Hook(
            originalValueProperty.GetMethod,
            new Func<Func<object, object>, object, object>((orig, self) =>
            {
                // HostValue is null unless the host decides the entry. If Find returns null or the
                // host value is null, the item reports LethalConfig's own original value.
                var entry = entryProperty.GetValue(self) as ConfigEntryBase;
                return (entry != null ? SyncedConfig.Find(entry)?.HostValue : null) ?? orig(self);
            }));
        // LethalConfig builds its pages in the hooked method, so marking runs after orig. A
        // failure is only logged, so it doesn't propagate into LethalConfig.
        generateHook = new Hook(generate, new Action<Action>(orig =>
        {
            orig();
            try
            { Mark(manager); }
            catch (Exception e)
            { Log.Source?.LogWarning("Couldn't mark shared settings in LethalConfig: " + e.Message); }
        }));
    }

    private static void Mark(Type manager)
    {
        foreach (var (item, entry) in SharedItems(manager))
        {
            // Copying the hooked original value into the current one makes the item show the
            // host's value in place of any unsaved edit.
            currentValueProperty.SetValue(item, originalValueProperty.GetValue(item));
            var options = item.GetType().GetProperty("Options", AnyMember)?.GetValue(item);
            var callback = options?.GetType().GetProperty("CanModifyCallback");
            // The Note is compiled to the property's own delegate type, which is declared in
            // LethalConfig and can't be named here.
            if (callback != null && callback.GetValue(options) == null)
                callback.SetValue(options, new Note(entry).For(callback.PropertyType));
        }
    }

    private static IEnumerable<(object, ISyncedEntry)> SharedItems(Type manager)
    {
        // Mods is read as a static dictionary of pages. A missing Mods or ConfigItems member skips
        // that source instead of throwing.
        var mods = manager.GetProperty("Mods", AnyMember)?.GetValue(null) as IDictionary;
        if (mods == null) yield break;
        foreach (var page in mods.Values)
        {
            var items = page.GetType().GetField("ConfigItems", AnyMember)?.GetValue(page) as IEnumerable;
            if (items == null) continue;
            foreach (var item in items)
            {
                if (entryProperty.GetValue(item) is not ConfigEntryBase entry) continue;
                var shared = SyncedConfig.Find(entry);
                // Find scans every registered entry for each item, so the cost grows with the
                // number of items times the number of shared entries.
                if (shared != null) yield return (item, shared);
            }
        }
    }

    /// <summary>
    /// Handles StateChanged by repeating Mark's value copy for only the items that belong to the
    /// changed entry.
    /// </summary>
    private static void Push(ISyncedEntry changed)
    {
        if (managerType == null) return;
        try
        {
            foreach (var (item, entry) in SharedItems(managerType))
                if (entry == changed)
                    currentValueProperty.SetValue(item, originalValueProperty.GetValue(item));
        }
        catch (Exception e)
        { Log.Source?.LogWarning("Couldn't update LethalConfig with the host's value: " + e.Message); }
    }

    /// <summary>Shows the host's note in the tooltip of an entry the host sets.</summary>
    private static void HookTooltips()
    {
        // The tooltip hook is optional; if any of its members is missing, it returns without
        // affecting the value hooks.
        var controller = Type.GetType("LethalConfig.MonoBehaviours.Components.ModConfigController, LethalConfig");
        controllerItemField = controller?.GetField("BaseConfigItem", AnyMember);
        tooltipField = controller?.GetField("tooltipTrigger", AnyMember);
        var appearance = controller?.GetMethod("UpdateAppearance", AnyMember);
        if (controllerItemField == null || tooltipField?.FieldType.GetField("tooltipText", AnyMember) == null
            || appearance == null) return;
        appearanceHook = new Hook(appearance, new Action<Action<object>, object>((orig, self) =>
        {
            // Runs after orig so the host's note replaces the tooltip text that LethalConfig has
            // just set.
            orig(self);
            try
            {
                if (controllerItemField.GetValue(self) is not { } item) return;
                if (entryProperty.GetValue(item) is not ConfigEntryBase entry) return;
                // HostNote is null while the entry is free, so free entries keep LethalConfig's
                // own tooltip.
                if (SyncedConfig.Find(entry)?.HostNote is not { } reason) return;
                if (tooltipField.GetValue(self) is { } tooltip)
                    tooltip.GetType().GetField("tooltipText", AnyMember).SetValue(tooltip,
                        "<b>Modifying this entry is currently disabled:</b>\n<b>" + reason + "</b>");
            }
            catch (Exception e)
            { Log.Source?.LogWarning("Couldn't update a LethalConfig tooltip: " + e.Message); }
        }));
    }

    /// <summary>Builds the callback LethalConfig asks before an entry is edited: its result type's <c>True()</c> while the host doesn't set the entry, otherwise <c>False(reason)</c> with the host's note.</summary>
    private sealed class Note(ISyncedEntry shared)
    {
        /// <summary>
        /// Null means the entry is free, which the compiled callback maps to True().
        /// </summary>
        public string Reason() => shared.HostNote;

        public Delegate For(Type delegateType)
        {
            // The result type comes from the delegate's Invoke, and its static True() and
            // False(string) are called by name, so that type must offer both.
            var returns = delegateType.GetMethod("Invoke").ReturnType;
            var reason = Expression.Variable(typeof(string), "reason");
            // The lambda calls Reason on this Note each time it runs, so the answer follows the
            // entry's current state. For example, a null note gives True(), and "The host sets
            // this to 5 while you're connected." gives False with that text.
            return Expression.Lambda(
                delegateType,
                Expression.Block(returns,
                [reason],
                Expression.Assign(reason,
                    Expression.Call(
                        Expression.Constant(this),
                        nameof(Reason), null)),
                Expression.Condition(
                    Expression.Equal(
                        reason, Expression.Constant(null, typeof(string))),
                    Expression.Call(
                        returns, "True", null),
                    Expression.Call(
                        returns, "False", null, reason)))).Compile();
        }
    }
}
