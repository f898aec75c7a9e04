/*
 * Records skill casts as TimeRecord snapshots and replays them through YesterdayState. A replay
 * switches the caster's state machine into the recorded skill and waits until the machine leaves
 * that state. A TimeReplayOrigin component on the caster carries the record, multiplier, slot and
 * a seven-second window. TimeSkillGrowth supplies the latest and previous records and holds the
 * IgnoreCast and BuffReplay flags, which are set only while a replayed skill runs.
 */
using BepInEx.Configuration;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia
{
    // A recorded skill cast: its id, position, aim and flags.
    sealed class TimeRecord
    {
        internal readonly string Id;
        internal readonly Vector2 Position, Aim;
        internal readonly bool Ultimate, Buff;
        internal readonly HashSet<int> OriginalHits = new HashSet<int>();
        internal TimeRecord(Player.SkillState skill, Player owner)
        {
            // Aim falls back to the facing direction when input is near zero.
            Id = skill.skillID; Position = owner.rigidbody2D.position; Aim = skill.inputVector.sqrMagnitude > .001f ? skill.inputVector.normalized : Entity.GetFacingDirectionVector(owner.facingDirection);
            Ultimate = skill.isUltimate; Buff = skill.isBuffSkill;
        }
    }

    // Replays the most recently recorded skill; the signature ultimate also replays the one before it.
    public sealed class YesterdayState : ChaosStandardState
    {
        float readyAt;
        public YesterdayState(FSM fsm, Player player) : base("PersonalTimeReplay", fsm, player)
        {
            isMeleeSkill = isProjectileSkill = isSummonSkill = hasSignatureVariant = true;
            isUnlocked = signatureUnlocked = Won(player);
            TimeSkillGrowth.For(player);
        }
        static bool Won(Player player)
        {
            // Clone sources are followed until a non-clone is reached, so clones unlock along with
            // their source.
            for (TimeClone clone = TimeClone.For(player); clone != null; clone = TimeClone.For(player)) player = clone.Source;
            return player != null && TimeRewards.Available("PersonalTimeReplay");
        }
        internal bool Waiting { get { return Time.time < readyAt; } }
        /// <summary>
        /// Ready only after the private timer runs out, with at least one record and the skill
        /// unlocked.
        /// </summary>
        bool Available { get { return !Waiting && TimeSkillGrowth.For(parent).Latest != null && isUnlocked; } }
        public override bool IsReady() { return Available && base.IsReady(); }
        public override bool IsOverdriveReady() { return isSignature && Available; }
        public override void StartCooldownTimer(float overrideValue = -1, bool expendCharge = true)
        { readyAt = Time.time + 3f * TimeWardrobe.CooldownFactor(parent); base.StartCooldownTimer(3, expendCharge); }
        protected override void Cast()
        {
            TimeSkillGrowth growth = TimeSkillGrowth.For(parent); TimeRecord latest = growth.Latest;
            TimeClone clone = TimeClone.For(parent);
            // Nothing replays without a record, while a replay runs, or from a replay clone.
            if (latest == null || growth.IgnoreCast || (clone != null && clone.IsReplay)) return;
            // Only the signature ultimate also replays the previous record, which runs before the
            // latest.
            TimeRecord earlier = isSignature && isUltimate ? growth.Previous : null;
            parent.StartCoroutine(Repeat(latest, earlier));
        }
        IEnumerator Repeat(TimeRecord latest, TimeRecord earlier)
        {
            UnityEngine.SceneManagement.Scene scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            foreach (TimeRecord record in new TimeRecord[] { earlier, latest })
            {
                if (record == null) continue;
                // The TimeBackwardHand relic adds a second pass that fires in reverse.
                int passes = TimeRelics.Has(parent, "TimeBackwardHand") ? 2 : 1;
                for (int pass = 0; pass < passes; pass++)
                {
                    // The whole replay stops if the caster dies or the active scene changes.
                    if (parent == null || parent.IsDead || UnityEngine.SceneManagement.SceneManager.GetActiveScene() != scene) yield break;
                    Player.SkillState active = parent.GetSkill(record.Id);
                    // Basic attacks, dashes, this skill and forbidden recursive skills are
                    // skipped.
                    if (active == null || active == this || active.isBasic || active.isDash || ArcanaExecutionGuard.IsNonRecursiveForbiddenSkill(record.Id)) continue;
                    TimeSkillGrowth growth = TimeSkillGrowth.For(parent);
                    TimeReplayOrigin tag = parent.GetComponent<TimeReplayOrigin>(); if (tag == null) tag = parent.gameObject.AddComponent<TimeReplayOrigin>();
                    tag.Original = record;
                    // Empowered replays multiply by 1.35, plus ReplayBonus.
                    tag.Progress = growth; tag.MatchingHits.Clear(); tag.Multiplier = (IsEmpowered ? 1.35f : 1) + growth.ReplayBonus; tag.Until = Time.time + 7; tag.Button = skillSlot;
                    bool ultimate = active.isUltimate;
                    growth.IgnoreCast = true; growth.BuffReplay = active;
                    ArcanaExecutionGuard.YesterdayDepth++;
                    try
                    {
                        // The replayed skill takes the recorded ultimate state while it runs; the second pass fires backwards.
                        active.isUltimate = record.Ultimate;
                        parent.fsm.ChangeState(record.Id, true);
                        if (pass == 1) active.inputVector = -active.inputVector;
                        while (parent != null && !parent.IsDead && parent.fsm.currentState == active) yield return null;
                    }
                    finally { ArcanaExecutionGuard.YesterdayDepth--; active.isUltimate = ultimate; growth.IgnoreCast = false; growth.BuffReplay = null; }
                }
            }
        }
    }
}
