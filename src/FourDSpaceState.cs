/*
 * Skill state for PersonalSpaceFourD plus the record it fills. Cast turns away clones, casts while
 * a FourD, Mirror or Yesterday effect is active and casts growth says to ignore, then asks
 * FourDController for the player's controller and starts recording with a wave list chosen by
 * tier. FourDTimeline holds one recording: origin, duration, wave list, and time-offset samples of
 * moves and actions.
 */
using System.Collections.Generic;
using LegendAPI;
using UnityEngine;

namespace TelveNia
{
    public sealed class FourDSpaceState : ChaosStandardState
    {
        public FourDSpaceState(FSM fsm, Player player) : base("PersonalSpaceFourD", fsm, player)
        {
            isBuffSkill = true;
            hasSignatureVariant = true;
            signatureUnlocked = true;
        }

        internal static SkillStats CreateStats() => new SkillStats
        {
            ID = new[] { "PersonalSpaceFourD" }, elementType = new[] { "Chaos" },
            subElementType = new[] { "Chaos" }, targetNames = new[] { Globals.enemyHBStr },
            cooldown = new[] { TimeSpaceConfig.FourDCooldown, TimeSpaceConfig.FourDCooldown }, duration = new[] { TimeSpaceConfig.FourDRecordDuration }, damage = new[] { 0 }
        };

        /// Wave potency sequence per tier: the base tier uses the configured
        /// TimeSpaceConfig table; empowered or signature use a 50% first wave
        /// then 25% for the rest; the signature ultimate extends to eight waves.
        /// The array length sets the number of waves.
        internal static float[] Waves(bool empowered, bool signature, bool ultimate)
        {
            // Checked first, so signature ultimate wins over empowered; its eight waves total 2.25
            // potency.
            if (signature && ultimate)
                return new[] { 0.50f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f, 0.25f };
            // Base tier defers to TimeSpaceConfig; a signature that is not ultimate gets the
            // four-wave list even when unempowered.
            if (!empowered && !signature) return TimeSpaceConfig.FourDDamageMultipliers;
            return new[] { 0.50f, 0.25f, 0.25f, 0.25f };
        }

        /// <summary>
        /// Overdrive is offered only for the signature and only while the player's controller is
        /// not busy.
        /// </summary>
        public override bool IsOverdriveReady() => isSignature && !FourDController.IsBusy(parent);

        public override void OnEnter()
        {
            base.OnEnter();
            if (!skillExecuted) ExecuteSkill();
        }

        protected override void Cast()
        {
            if (parent == null || parent.IsDead || TimeClone.IsClone(parent)) return;
            if (ArcanaExecutionGuard.IsFourDActive || ArcanaExecutionGuard.IsMirrorActive || ArcanaExecutionGuard.IsYesterdayActive) return;
            var growth = parent.GetComponent<TimeSkillGrowth>();
            if (growth != null && growth.IgnoreCast) return;
            var controller = FourDController.For(parent);
            // When no controller is returned, nothing records.
            controller?.BeginRecording(Waves(IsEmpowered, isSignature, isUltimate));
        }
    }

    internal sealed class FourDTimeline
    {
        /// <summary>
        /// Samples store offsets from the recording start, not absolute times.
        /// </summary>
        internal struct MoveSample { internal float TimeOffset; internal Vector2 Position; internal bool FlipX; internal Sprite Pose; }
        internal struct ActionSample
        {
            internal float TimeOffset;
            internal string SkillId;
            internal Vector2 Position;
            internal Vector2 Aim;
            internal float AimDistance;
            internal bool Empowered;
            internal bool IsDash;
            internal bool Ultimate;
        }

        internal Vector2 Origin;
        internal float Duration;
        internal float[] Waves;
        internal readonly List<MoveSample> Moves = new List<MoveSample>();
        internal readonly List<ActionSample> Actions = new List<ActionSample>();
    }
}
