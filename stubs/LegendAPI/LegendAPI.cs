// Stand-in for LegendAPI (another mod, not on this machine): a small working replacement written from the plug-in's calls.
// Registration keeps each entry in its catalog and puts it into the game stand-in's own tables, where the game finds it by id.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LegendAPI
{
    public class SkillInfo
    {
        public string ID, displayName, description; public Type stateType; public int tier; public Sprite icon;
        public Func<bool> unlockCondition; public SkillStats skillStats;
    }
    public class ItemInfo
    {
        public Item item; public string name; public Sprite icon; public int tier; public Func<bool> unlockCondition;
        public TextManager.ItemInfo text;
    }
    public class OutfitInfo { public string name; public Outfit outfit; public Func<bool, OutfitModStat, string> customDesc; }
    public class ElementInfo { public string name; public Color color; public Sprite icon, iconInk; }

    public static class Skills
    {
        public static readonly Dictionary<string, SkillInfo> SkillCatalog = new Dictionary<string, SkillInfo>();
        public static void Register(SkillInfo info)
        {
            SkillCatalog[info.ID] = info;
            Player.skillStateTypes[info.ID] = info.stateType; StatManager.skillStatsDict[info.ID] = info.skillStats;
            TextManager.skillNameDict[info.ID] = info.displayName; TextManager.skillDescDict[info.ID] = info.description;
            IconManager.skillIconDict[info.ID] = info.icon;
        }
    }
    public static class Items
    {
        public static readonly Dictionary<string, ItemInfo> ItemCatalog = new Dictionary<string, ItemInfo>();
        public static void Register(ItemInfo info)
        {
            ItemCatalog[info.item.ID] = info;
            LootManager.itemDict[info.item.ID] = info.item; IconManager.itemIconDict[info.item.ID] = info.icon;
            if (info.text != null) TextManager.itemInfoDict[info.item.ID] = info.text;
        }
    }
    public static class Outfits
    {
        public static readonly OutfitModType CustomModType = (OutfitModType)1000;
        public static readonly Dictionary<string, OutfitInfo> OutfitCatalog = new Dictionary<string, OutfitInfo>();
        public static void Register(OutfitInfo info)
        {
            OutfitCatalog[info.outfit.outfitID] = info;
            Outfit.outfitDict[info.outfit.outfitID] = info.outfit; TextManager.outfitNameDict[info.outfit.outfitID] = info.name;
        }
    }
    public static class Elements
    {
        public static readonly Dictionary<ElementType, ElementInfo> ElementCatalog = new Dictionary<ElementType, ElementInfo>();
        public static ElementType Register(ElementInfo info)
        {
            var element = (ElementType)(Enum.GetValues(typeof(ElementType)).Length + ElementCatalog.Count);
            ElementCatalog[element] = info; SpellBookUI.elementDict[info.name] = element;
            return element;
        }
    }
}
