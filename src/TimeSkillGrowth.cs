/*
 * Gives every player a TimeSkillGrowth component, which listens to the player's skill events and
 * to run and scene events. Run-long counters feed capped bonuses that other skills read. Latest
 * and Previous hold the last two recorded casts. A scene change drops the records and locks but
 * keeps the counters, while a run start or reset also zeroes the counters. A Harmony prefix on
 * SkillState.Transition reads DashLock to refuse dash transitions until that time has passed.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace TelveNia;

/// <summary>Per-player growth counters, dash lock, and skill recording filter.</summary>
internal sealed class TimeSkillGrowth : MonoBehaviour
{
    /// <summary>
    /// Each bonus grows linearly up to a cap: AnchorBonus reaches 1.5 at 10 Returns (10 × .15),
    /// RadiusBonus reaches 1.5 at 25 Trapped, and ReplayBonus reaches .6 at 20 Repeats.
    /// </summary>
    internal float AnchorBonus { get { return Mathf.Min(1.5f, Returns * .15f); } }
    internal float RadiusBonus { get { return Mathf.Min(1.5f, Trapped * .06f); } }
    internal float ReplayBonus { get { return Mathf.Min(.6f, Repeats * .03f); } }

    internal int HalfOrbRemainder, Returns, Caught, Trapped, Repeats, Ticks, ArcanaKills;
    internal float DashLock, Debt;
    internal TimeRecord Latest, Previous;
    internal Player.SkillState RecordedState, BuffReplay;
    internal bool IgnoreCast;
    private Player owner;

    internal static TimeSkillGrowth For(Player player)
    {
        var component = player.GetComponent<TimeSkillGrowth>();
        // Unity's overloaded null comparison treats a destroyed component as missing, so a new one
        // is added; otherwise repeated calls return the same instance.
        return component != null ? component : player.gameObject.AddComponent<TimeSkillGrowth>();
    }

    private void Awake()
    {
        owner = GetComponent<Player>();
        owner.skillEnterEventHandlers += Enter;
        owner.skillExecEventHandlers += Execute;
        owner.skillExitEventHandlers += Exit;
        RunData.runResetEventHandlers += ResetRun;
        RunData.runStartEventHandlers += ResetRun;
        SceneManager.activeSceneChanged += SceneChanged;
    }
    private void OnDestroy()
    {
        if (owner != null)
        {
            owner.skillEnterEventHandlers -= Enter;
            owner.skillExecEventHandlers -= Execute;
            owner.skillExitEventHandlers -= Exit;
        }
        RunData.runResetEventHandlers -= ResetRun;
        RunData.runStartEventHandlers -= ResetRun;
        SceneManager.activeSceneChanged -= SceneChanged;
    }
    private void SceneChanged(Scene a, Scene b)
    {
        Latest = Previous = null;
        RecordedState = BuffReplay = null;
        DashLock = Debt = 0f;
    }
    private void ResetRun()
    {
        HalfOrbRemainder = Returns = Caught = Trapped = Repeats = Ticks = ArcanaKills = 0;
        Latest = Previous = null;
        DashLock = Debt = 0f;
    }
    private void Update()
    {
        // A pending Debt becomes an absolute lock time only while ChaosTimeStop is inactive. For
        // example, Debt 2 at Time.time 10 gives DashLock 12.
        if (Debt > 0f && !ChaosTimeStop.Active) { DashLock = Time.time + Debt; Debt = 0f; }
    }
    /// <summary>
    /// Clearing RecordedState on entry lets Execute record this skill once per entry, because later
    /// Execute calls in the same entry match RecordedState and are skipped.
    /// </summary>
    private void Enter(Player.SkillState skill) { RecordedState = null; }
    private void Exit(Player.SkillState skill) { if (BuffReplay == skill) BuffReplay = null; }
    private void Execute(Player.SkillState skill)
    {
        if (ArcanaExecutionGuard.ShouldSkipReplayRecording(owner, skill))
            return;

        var replica = TimeClone.For(owner);
        // Basic and dash skills, the replay skill itself, the buff being replayed, and any cast
        // while the player's TimeClone reports one of its copy flags are never recorded.
        if (skill == BuffReplay || skill == RecordedState || skill.isBasic || skill.isDash ||
            skill.skillID == "PersonalTimeReplay" || ArcanaExecutionGuard.IsNonRecursiveForbiddenSkill(skill.skillID) ||
            (replica != null && (replica.IsReplay || replica.IsMirror || replica.IsFourD || replica.IsD4C))) return;
        var origin = owner.GetComponent<TimeReplayOrigin>(); if (origin != null && origin.Original != null && origin.Original.Id == skill.skillID) origin.Until = 0f;
        // Shifting Latest into Previous keeps a two-deep history of the newest recorded casts.
        RecordedState = skill; Previous = Latest; Latest = new TimeRecord(skill, owner);
    }
}

[HarmonyPatch(typeof(Player), "Start")]
internal static class TimeSkillObserve { private static void Postfix(Player __instance) { TimeSkillGrowth.For(__instance); } }

/// <summary>Blocks dash transitions while the player's dash lock is active.</summary>
[HarmonyPatch(typeof(Player.SkillState), "Transition")]
internal static class TimeDashDebt
{
    private static bool Prefix(Player.SkillState __instance)
    {
        if (!__instance.isDash)
            return true;
        var growth = __instance.parent.GetComponent<TimeSkillGrowth>();
        // Returning false skips the original Transition, so a dash cannot start until Time.time
        // reaches DashLock. Non-dash skills and players without the component pass through.
        return growth == null || Time.time >= growth.DashLock;
    }
}
