/*
 * Hooks Health.TakeDamage by saving health before the call and comparing it afterwards, so only
 * hits that actually lowered health go further. Health lost by a real player feeds the mending
 * watch and the refund tracker. Damage dealt by a non-clone player to enemies or hostile clones
 * feeds the bloodlust robe, and a killing blow from one of that player's own skills adds an Arcana
 * kill.
 */
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    [HarmonyPatch(typeof(Health), "TakeDamage")]
    static class TimeCombatProgress
    {
        static void Prefix(Health __instance, out int __state) { __state = __instance.CurrentHealthValue; }

        static void Postfix(Health __instance, AttackInfo __0, Entity __1, int __state, AttackInfo ___currentAtkInfo)
        {
            // A target already at zero before the hit, or a call without attack info, is ignored.
            if (__state <= 0 || __0 == null) return;
            int after = __instance.CurrentHealthValue;
            if (after >= __state) return;

            Entity target = __instance.entityScript;
            Player wounded = target as Player;
            if (wounded != null && !TimeClone.IsClone(wounded))
            {
                int lost = __state - after;
                // Mending needs the player to survive a hit that someone other than themselves
                // dealt; the refund tracker records the loss either way.
                if (after > 0 && __1 != wounded && TimeRelics.Has(wounded, "TimeMendingWatch"))
                    TimeRelicEffect.For(wounded).MendHit(lost);
                BorrowedTimeRefundTracker playerRefund = wounded.GetComponent<BorrowedTimeRefundTracker>();
                if (playerRefund != null) playerRefund.RecordActualHpLoss(lost, __0);
            }
            if (!(target is Enemy) && !(TimeClone.For(target)?.Hostile ?? false)) return;
            if (ArcanaExecutionGuard.IsMirrorActive || ArcanaExecutionGuard.IsFourDActive) return;

            Player aggressor = ReplayAttribution.Caster(__0, __1);
            if (aggressor == null || TimeClone.IsClone(aggressor)) return;

            if (aggressor.outfitID == "PersonalBloodlustRobe")
                BloodRobe.For(aggressor).OnHit(__state - after, ___currentAtkInfo != null && ___currentAtkInfo.isCritical, after <= 0);
            if (after > 0 || string.IsNullOrEmpty(__0.skillID)) return;
            bool own = aggressor.skillsDict.ContainsKey(__0.skillID);
            if (!own && aggressor.assignedSkills != null)
                foreach (Player.SkillState assigned in aggressor.assignedSkills)
                    if (assigned != null && __0.skillID.StartsWith(assigned.skillID, System.StringComparison.Ordinal))
                    {
                        own = true;
                        break;
                    }
            if (own) TimeSkillGrowth.For(aggressor).ArcanaKills++;
        }
    }
}
