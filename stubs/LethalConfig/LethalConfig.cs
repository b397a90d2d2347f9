// Stand-in for LethalConfig, the in-game config menu: on first opening it generates a page for each
// loaded plugin with an item per config entry. An item holds a pending (current) value and the
// entry's (original) value; an edit goes through when its CanModifyCallback allows it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using LethalConfig.MonoBehaviours.Components;
using UnityEngine;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        internal static Dictionary<string, Mod> Mods { get; } = new();

        internal static void AutoGenerateMissingConfigsIfNeeded()
        {
            foreach (var (guid, info) in Chainloader.PluginInfos)
                if (!Mods.ContainsKey(guid))
                    Mods[guid] = new Mod(info.Metadata.Name, info.Instance.Config.Select(e => new BaseConfigItem(e)).ToList());
        }

        /// <summary>Opens the menu: every page with each item's value, whether it may be edited, and its tooltip.</summary>
        public static string Show()
        {
            AutoGenerateMissingConfigsIfNeeded();
            var text = new StringBuilder();
            foreach (var mod in Mods.Values)
            {
                text.Append(mod.Name).Append('\n');
                foreach (var item in mod.ConfigItems)
                {
                    var controller = new GameObject("controller").AddComponent<ModConfigController>();
                    controller.BaseConfigItem = item;
                    controller.UpdateAppearance();
                    var can = item.CanModify();
                    text.Append($"  {item.Path} = {item.CurrentBoxedValue}{(can.Result ? "" : " (locked: " + can.Reason + ")")}\n    tooltip: {controller.tooltipTrigger.tooltipText.Replace("\n", " ")}\n");
                    UnityEngine.Object.Destroy(controller.gameObject);
                }
            }
            return text.ToString();
        }

        /// <summary>Edits one item and applies it, unless its callback refuses.</summary>
        public static string Edit(string mod, string path, string value)
        {
            AutoGenerateMissingConfigsIfNeeded();
            var item = Mods.Values.Where(m => m.Name == mod).SelectMany(m => m.ConfigItems).FirstOrDefault(i => i.Path == path);
            if (item == null) return $"No setting {path} in {mod}";
            var can = item.CanModify();
            if (!can.Result) return "Can't change it: " + can.Reason;
            try { item.CurrentBoxedValue = TomlTypeConverter.ConvertToValue(value, item.BaseConfigEntry.SettingType); }
            catch (Exception) { return $"{value} isn't a value for {path}"; }
            item.ApplyChanges();
            return $"{mod}: {path} = {item.BaseConfigEntry.BoxedValue}";
        }
    }

    internal sealed class Mod(string name, List<BaseConfigItem> items)
    {
        public readonly string Name = name;
        internal List<BaseConfigItem> ConfigItems = items;
    }
}

namespace LethalConfig.ConfigItems
{
    public class BaseConfigItem
    {
        internal BaseConfigItem(ConfigEntryBase entry)
        {
            BaseConfigEntry = entry;
            CurrentBoxedValue = OriginalBoxedValue;
        }

        internal ConfigEntryBase BaseConfigEntry { get; }
        internal object CurrentBoxedValue { get; set; }
        internal object OriginalBoxedValue => BaseConfigEntry.BoxedValue;
        internal BaseOptions Options { get; } = new();
        internal string Path => BaseConfigEntry.Definition.Section + "/" + BaseConfigEntry.Definition.Key;

        internal CanModifyResult CanModify() => Options.CanModifyCallback?.Invoke() ?? CanModifyResult.True();

        internal void ApplyChanges() => BaseConfigEntry.BoxedValue = CurrentBoxedValue;
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public delegate CanModifyResult CanModifyDelegate();

    public class BaseOptions
    {
        public CanModifyDelegate CanModifyCallback { get; set; }
    }

    public struct CanModifyResult
    {
        public bool Result;
        public string Reason;
        public static CanModifyResult True() => new() { Result = true };
        public static CanModifyResult False(string reason) => new() { Reason = reason };
    }
}

namespace LethalConfig.MonoBehaviours.Components
{
    public class TooltipTrigger
    {
        public string tooltipText;
    }

    public class ModConfigController : MonoBehaviour
    {
        internal BaseConfigItem BaseConfigItem;
        internal TooltipTrigger tooltipTrigger = new();

        internal void UpdateAppearance()
            => tooltipTrigger.tooltipText = "<b>Description:</b>\n" + BaseConfigItem.BaseConfigEntry.Description.Description;
    }
}
