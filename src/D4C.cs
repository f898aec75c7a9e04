/*
 * A time spell state that, with overdrive charged, has a per-player controller summon four
 * short-lived, tinted helper copies around the caster. The controller allows one summon per floor
 * and none while a squad is alive. It resets that count and despawns the squad on scene changes
 * and run start or reset. It also despawns them when the owner dies or goes inactive, or the
 * component is disabled or destroyed. Each frame it calls Recall on copies that stray too far or
 * into another room.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using System.Collections.Generic;

namespace TelveNia
{
    // Chaos 子元素 Signature：复制施法者在身边短暂协助战斗。
    public sealed class D4CState : ChaosStandardState
    {
        public D4CState(FSM fsm, Player player) : base("PersonalTimeD4C", fsm, player)
        { isSummonSkill = true; hasSignatureVariant = true; signatureUnlocked = true; }

        internal static SkillStats CreateStats()
        {
            SkillStats stats = new SkillStats();
            stats.ID = new string[] { "PersonalTimeD4C" };
            stats.elementType = new string[] { "时间" };
            stats.subElementType = new string[] { "Chaos" };
            stats.targetNames = new string[] { Globals.enemyHBStr };
            stats.cooldown = new float[] { 20f, 16f };
            stats.duration = new float[] { 0f };
            stats.damage = new int[] { 0 };
            return stats;
        }

        /// <summary>
        /// Clones can never summon; otherwise the state must be the signature, overdrive must be
        /// ready, at 100 progress, or the state ultimate, and the floor limit must allow it.
        /// </summary>
        private bool CanSummonNow()
        {
            if (parent == null || parent.IsDead || TimeClone.IsClone(parent)) return false;
            if (!isSignature || (!parent.overdriveReady && parent.OverdriveProgress < 100f && !isUltimate)) return false;
            D4CController controller = D4CController.For(parent);
            return controller != null && controller.CanCastOnCurrentFloor;
        }

        public override bool IsReady()
        {
            return CanSummonNow() && base.IsReady();
        }

        /// <summary>
        /// Skips base.IsReady, so overdrive readiness depends only on the summon gates.
        /// </summary>
        public override bool IsOverdriveReady()
        {
            return CanSummonNow();
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (skillExecuted == false)
            {
                ExecuteSkill();
            }
        }

        protected override void Cast()
        {
            if (!CanSummonNow()) return;
            D4CController controller = D4CController.For(parent);
            if (controller == null) return;
            // Overdrive is spent before the squad spawns, so one charge yields one summon.
            parent.ForceOverdriveExpire();
            parent.OverdriveProgress = 0f;
            controller.SummonSquad(IsEmpowered);
        }
    }
    internal sealed class D4CController : MonoBehaviour
    {
        private Player owner; private readonly List<TimeClone> squad = new List<TimeClone>(); private int usesThisFloor; private Scene activeScene;
        internal IEnumerable<TimeClone> Companions { get { return squad; } }
        /// <summary>
        /// After one summon usesThisFloor is 1, so this stays false until a scene change or run
        /// reset sets it back to 0.
        /// </summary>
        internal bool CanCastOnCurrentFloor { get { return usesThisFloor < TimeSpaceConfig.D4CUsesPerFloor && squad.Count == 0; } }
        internal static D4CController For(Player player)
        {
            // Clones never receive a controller; any other player gets one added on first request,
            // and owner is refreshed on every call.
            if (player == null || TimeClone.IsClone(player)) return null;
            D4CController controller = player.GetComponent<D4CController>() ?? player.gameObject.AddComponent<D4CController>();
            controller.owner = player; return controller;
        }

        private void Awake()
        {
            activeScene = SceneManager.GetActiveScene();
            // These are static event subscriptions, so OnDestroy must remove them or the delegates
            // would keep calling into a destroyed component.
            SceneManager.activeSceneChanged += OnSceneChanged;
            RunData.runResetEventHandlers += ResetFloorUsage;
            RunData.runStartEventHandlers += ResetFloorUsage;
        }
        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            RunData.runResetEventHandlers -= ResetFloorUsage;
            RunData.runStartEventHandlers -= ResetFloorUsage;
            ReclaimSquad();
        }
        private void OnDisable() { ReclaimSquad(); }
        private void OnSceneChanged(Scene oldScene, Scene newScene) { activeScene = newScene; ReclaimSquad(); usesThisFloor = 0; }
        private void ResetFloorUsage() { ReclaimSquad(); usesThisFloor = 0; }

        internal void SummonSquad(bool empowered)
        {
            // Any existing squad is despawned first, so a player never has two; the use is counted
            // even if some copies fail to spawn.
            ReclaimSquad(); if (owner == null || owner.IsDead) return;
            usesThisFloor++; activeScene = SceneManager.GetActiveScene();
            Vector2 source = owner.transform.position; float scale = empowered ? TimeSpaceConfig.D4CDamageScaleEmpowered : TimeSpaceConfig.D4CDamageScaleNormal;
            Color[] colors = { new Color(0.55f, 0.85f, 1f, 0.68f), new Color(0.75f, 0.65f, 1f, 0.68f), new Color(0.52f, 0.95f, 0.82f, 0.68f), new Color(0.95f, 0.68f, 0.96f, 0.68f) };
            Vector2[] offsets = { new Vector2(-1.2f,0.8f), new Vector2(1.2f,0.8f), new Vector2(-1.2f,-0.8f), new Vector2(1.2f,-0.8f) };
            for (int i = 0; i < TimeSpaceConfig.D4CCloneCount; i++)
            {
                // Copies go to the four diagonal corners 1.2 units sideways and 0.8 up or down; a
                // corner that isn't walkable floor is swapped for a spot found from the owner's
                // position and copy index.
                Vector2 p = source + offsets[i % offsets.Length];
                if (!ChaosPlazaElders.IsWalkableFloor(p, null))
                    p = ChaosPlazaElders.FindValidEnemyFloorSpot(source, i);
                TimeCloneOptions options = new TimeCloneOptions { SkipRelics = true, Untargetable = true, NoOverdrive = true, DamageScale = scale, IsD4C = true, CustomTint = colors[i % colors.Length] };
                // Each copy gets a quarter of the owner's modified health stat, at least 1: 200
                // gives 50, while 2 gives 0.5, which rounds to 0 and is raised to 1.
                TimeClone clone = TimeClone.SpawnConfigured(owner, p, false, Mathf.Max(1, Mathf.RoundToInt(owner.health.healthStat.ModifiedValue * 0.25f)), options);
                if (clone != null) { squad.Add(clone); ChaosBurst.Spawn(p + Vector2.up * 0.4f, 5); }
            }
            SoundManager.PlayWithDistAndSPR("ChaosBeamStart", source, 0.7f); CameraController.ShakeCamera(0.16f, false);
        }

        private void Update()
        {
            if (squad.Count == 0) return;
            // The whole squad is reclaimed if the owner dies, is deactivated, or the active scene
            // is no longer the one it was summoned in.
            if (owner == null || owner.IsDead || !owner.gameObject.activeInHierarchy || SceneManager.GetActiveScene() != activeScene) { ReclaimSquad(); return; }
            const float maxControl = TimeSpaceConfig.D4CMaxLeashDist; const float maxControlSqr = maxControl * maxControl;
            Vector2 ownerPosition = owner.transform.position;
            object ownerRoom = GenesisSupernovaField.ResolveRoomStub(ownerPosition);
            for (int i = squad.Count - 1; i >= 0; i--)
            {
                TimeClone clone = squad[i];
                if (clone == null || clone.Actor == null) { squad.RemoveAt(i); continue; }
                Vector2 position = clone.transform.position;
                object cloneRoom = ownerRoom != null ? GenesisSupernovaField.ResolveRoomStub(position) : null;
                // A copy is recalled when it is in a different room from the owner or more than 7
                // units away (squared distance over 49); if the owner's room can't be resolved,
                // only distance counts.
                if ((ownerRoom != null && !ReferenceEquals(ownerRoom, cloneRoom)) || (position - ownerPosition).sqrMagnitude > maxControlSqr)
                    clone.Recall();
            }
        }

        internal void ReclaimSquad()
        {
            for (int i = 0; i < squad.Count; i++)
                if (squad[i] != null) squad[i].Despawn();
            squad.Clear();
        }
    }
}
