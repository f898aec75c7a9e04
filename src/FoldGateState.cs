/*
 * Skill state for PersonalSpaceFoldGate: entering executes the skill once, and Cast resolves the
 * aim, then spawns a FoldGatePair from the player's position. The signature cannon is requested
 * only when the cast is both signature and ultimate.
 */
using LegendAPI;
using UnityEngine;

namespace TelveNia
{
    public sealed class FoldGateState : ChaosStandardState
    {
        public FoldGateState(FSM fsm, Player player) : base("PersonalSpaceFoldGate", fsm, player)
        {
            isProjectileSkill = true;
            hasSignatureVariant = true;
            signatureUnlocked = true;
        }

        /// <summary>
        /// Cooldown, duration and damage each hold two entries; the 7.5 and 9.5 durations equal the
        /// gate lifetimes FoldGatePair uses.
        /// </summary>
        internal static SkillStats CreateStats() => new SkillStats
        {
            ID = new[] { "PersonalSpaceFoldGate" }, elementType = new[] { "Chaos" },
            subElementType = new[] { "Chaos" }, targetNames = new[] { Globals.enemyHBStr },
            cooldown = new[] { TimeSpaceConfig.FoldGateCooldownNormal, TimeSpaceConfig.FoldGateCooldownEmpowered }, duration = new[] { TimeSpaceConfig.FoldGateDurationNormal, TimeSpaceConfig.FoldGateDurationEmpowered }, damage = new[] { 40, 55 }
        };

        public override bool IsOverdriveReady() => isSignature;

        public override void OnEnter()
        {
            base.OnEnter();
            if (!skillExecuted) ExecuteSkill();
        }

        protected override void Cast()
        {
            if (parent == null || parent.IsDead) return;
            Vector2 aim = BorrowPositionState.ResolveAimVector(parent, inputVector);
            FoldGatePair.Spawn(parent, parent.transform.position, aim, IsEmpowered, isSignature && isUltimate);
        }
    }
}
