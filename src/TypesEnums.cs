/*
 * Declares enums, a clone option struct and the string skill IDs shared across the mod.
 */
using UnityEngine;

namespace TelveNia
{
    internal enum WorldKind { Rock, Fire, Ice, Chaos, Storm, Wind, Time, Moon }
    public enum ChaosPactKind { Horde3xHalfHp, Atlas2xScale }
    enum ElderPose { Rest, Stride, Raise, Cast, Kneel, Rush, Dizzy, Invoke, Recoil, Bow, Cut, Rise }

    /// <summary>
    /// When created as default, every flag is false, DamageScale and Flank are zero and CustomTint
    /// is null.
    /// </summary>
    internal struct TimeCloneOptions { internal bool HideBar, SkipRelics, Untargetable, NoOverdrive, ElderMirror; internal float DamageScale; internal int Flank; internal bool IsD4C, IsMirror, IsFourD; internal Color? CustomTint; }

    // Shared skill identifiers.
    internal static class TimeIds
    {
        // Personal Time.
        internal const string Anchor     = "PersonalTimeZeroStep";
        internal const string Borrow     = "PersonalTimeBorrow";
        internal const string Sand       = "PersonalTimeSand";
        internal const string Replay     = "PersonalTimeReplay";
        internal const string Dial       = "PersonalTimeCompass";
        internal const string Foresight  = "PersonalTimeForesightDash";
        internal const string D4C        = "PersonalTimeD4C";
        // Personal Space.
        internal const string RiftBlade  = "PersonalSpaceRiftBladeBasic";
        internal const string BorrowPos  = "PersonalSpaceBorrowPosDash";
        internal const string MirrorDomain = "PersonalSpaceMirrorDomain";
        /// <summary>
        /// When this skill hits a Player, Hit reports it under a separate self-damage skill ID
        /// instead.
        /// </summary>
        internal const string Genesis    = "PersonalSpaceGenesis";
        internal const string FoldGate   = "PersonalSpaceFoldGate";
        internal const string FourD      = "PersonalSpaceFourD";
    }
}
