/*
 * Builds a time skill's stats by delegating to TimeSkillIds.Stats.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TelveNia
{
    internal static class TimeSkillStats
    {
        internal static SkillStats Create(string id) => TimeSkillIds.Stats(id);
    }
}
