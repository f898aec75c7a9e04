/*
 * Adds a charge-based dash and the decoys it leaves behind, and uses Harmony patches to send enemy
 * attacks and projectiles that touch a decoy to that decoy. The dash state moves the player along
 * a straight line, spawns up to three decoys and then applies a speed buff. The decoys register
 * themselves in a static set, and the attack and projectile patches check that set before doing
 * any lookup. Other patches reroute timed Destroy calls in MeteorRain and skip the per-frame
 * updates of bosses held by ChaosTimeStop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Rewired;
using System.Reflection.Emit;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.Audio;
using System.Runtime.CompilerServices;
using static Globals;
using Random = System.Random;

namespace TelveNia
{
    [HarmonyPatch]
    internal static class FieldDestruction
    {
        /// <summary>
        /// Of the types in TimeFields.Types, only MeteorRain is patched. Every method it declares
        /// is included, static or instance and of any visibility, but methods without a body
        /// (abstract or extern) are skipped, because Harmony cannot transpile them.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            foreach (Type type in TimeFields.Types)
            {
                if (type == typeof(MeteorRain))
                    foreach (MethodInfo m in type.GetMethods(
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.Static |
                        BindingFlags.DeclaredOnly))
                        if (m.GetMethodBody() != null) yield return m;
            }
        }

        /// <summary>
        /// Any direct call to Object.Destroy(Object, float) becomes a call to
        /// TimeFields.DestroyAfter. The arguments already on the stack are left unchanged, so
        /// DestroyAfter receives the same object and delay.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> code)
        {
            MethodInfo unityDestroyAt = AccessTools.Method(typeof(UnityEngine.Object),
                "Destroy", new System.Type[] { typeof(UnityEngine.Object), typeof(float) });
            MethodInfo lifetimeDestroy = AccessTools.Method(typeof(TimeFields), "DestroyAfter");
            foreach (CodeInstruction instruction in code)
            {
                // Only the OpCodes.Call form is matched. Instructions that are not rewritten pass
                // through unchanged.
                if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, unityDestroyAt))
                    instruction.operand = lifetimeDestroy;
                yield return instruction;
            }
        }
    }




    // 短距瞬移：起点、中途与终点各留下一个诱饵，结束后获得短暂移速加成。
    public sealed class ForesightDashState : Player.BaseDashState
    {
        private Vector2 departure, destination;
        private float elapsed;
        private bool chargedDash, tailPlaced, midDecoySpawned;
        private RainbowTrailController visualTrail;

        public ForesightDashState(FSM fsm, Player player)
            : base("PersonalTimeForesightDash", fsm, player)
        { isUnlocked = true; showEffects = false; playSFX = false; dashDuration = TimeSpaceConfig.ForesightDashDuration; this.InitChargeSkillSettings(2, 0f, skillData, this); }

        /// <summary>
        /// The two cooldown entries sit alongside the two skill levels that SetEmpowered chooses
        /// between.
        /// </summary>
        internal static SkillStats CreateStats() => new SkillStats
        { ID = new[] { "PersonalTimeForesightDash" }, elementType = new[] { "时间" }, subElementType = new[] { "Chaos" }, targetNames = new[] { Globals.enemyHBStr }, cooldown = new[] { TimeSpaceConfig.ForesightCooldownNormal, TimeSpaceConfig.ForesightCooldownEmpowered }, duration = new[] { TimeSpaceConfig.ForesightDashDuration }, damage = new int[1] };
        public override void SetEmpowered(bool givenStatus, BoolVarStatMod givenMod) { base.SetEmpowered(givenStatus, givenMod); this.SetSkillLevel(this.IsEmpowered ? 2 : 1); }
        /// <summary>
        /// The skill is not ready while an ArmorMotion on the player reports Rooted.
        /// </summary>
        public override bool IsReady() { var armor = parent != null ? parent.GetComponent<ArmorMotion>() : null; return (armor == null || !armor.Rooted) && base.IsReady(); }

        public override void OnEnter()
        {
            // This is read before base.OnEnter, so it reflects the cooldown as it was on entry.
            // When it is false, the state behaves as the plain base dash.
            chargedDash = cooldownRef != null && cooldownRef.Ready;
            tailPlaced = false;
            base.OnEnter();
            if (!chargedDash) return;
            elapsed = 0f; midDecoySpawned = false;
            departure = parent.rigidbody2D.position;
            // Input counts only if its length is above 0.1 (squared length above .01). Otherwise
            // the dash goes in the facing direction.
            Vector2 dir = inputVector.sqrMagnitude > .01f ? inputVector.normalized : Entity.GetFacingDirectionVector(parent.facingDirection);
            destination = RiftDashState.FindDestination(departure, dir, TimeSpaceConfig.ForesightDashRange);
            // Normal movement is stopped because FixedUpdate writes the rigidbody position
            // directly each step.
            parent.movement.EndMovement();
            StopVisualTrail();
            visualTrail = RainbowTrailController.Attach(parent, .032f, .22f);
            // 起点处留下诱饵。
            ForesightDecoy.Spawn(parent, departure, new Color(.28f, .92f, .98f, .78f), IsEmpowered, "ForesightDecoy_Head");
            SoundManager.PlayWithDistAndSPR("Teleport", departure, .45f);
        }

        public override void FixedUpdate()
        {
            if (!chargedDash) { base.FixedUpdate(); return; }
            if (finishedDashing) return;
            elapsed += Time.fixedDeltaTime;
            // The player's position is interpolated by the fraction of 0.14 seconds that has
            // passed. With a 0.02 fixed step, p runs .14, .29, .43, .57 and so on, so the middle
            // decoy appears on the fourth step.
            float p = Mathf.Clamp01(elapsed / TimeSpaceConfig.ForesightDashDuration);
            parent.rigidbody2D.position = Vector2.Lerp(departure, destination, p);
            // 位移过半时在中途放一个诱饵
            if (!midDecoySpawned && p >= .5f)
            {
                midDecoySpawned = true;
                Vector2 mid = Vector2.Lerp(departure, destination, .5f);
                // The middle decoy is skipped when its point is not walkable floor, for example
                // when the path crosses a gap.
                if (ChaosPlazaElders.IsWalkableFloor(mid, null))
                    ForesightDecoy.Spawn(parent, mid, new Color(.32f, .95f, .58f, .78f), IsEmpowered, "ForesightDecoy_Mid");
            }
            if (elapsed >= TimeSpaceConfig.ForesightDashDuration) finishedDashing = true;
        }

        // 终点落定：结尾诱饵 + 移动速度buff
        public override void DashFinished()
        {
            // tailPlaced makes the tail logic run once per dash, even if DashFinished is called
            // again.
            if (!chargedDash || tailPlaced) { base.DashFinished(); return; }
            tailPlaced = true;
            // If the dash ended before its full time and the circle check at the current position
            // returns false, the player is put back at the departure point.
            if (!finishedDashing && !Globals.CheckCircle(parent.rigidbody2D.position, .25f, ChaosCollisions.layerAllWallAndObst))
                parent.rigidbody2D.position = departure;
            StopVisualTrail();
            base.DashFinished();
            Vector2 end = parent.rigidbody2D.position;
            ForesightDecoy.Spawn(parent, end, new Color(.75f, .42f, 1f, .78f), IsEmpowered, "ForesightDecoy_Tail");
            // A 30% boost lasting 1.25 seconds. Dashing again before it ends refreshes the timer
            // and does not stack.
            ForesightSpeedBuff.Apply(parent, TimeSpaceConfig.ForesightSpeedBoost, TimeSpaceConfig.ForesightSpeedDuration);
            ChaosBurst.Spawn(end + Vector2.up * .4f, 4);
        }

        public override void OnExit() { StopVisualTrail(); base.OnExit(); }
        public override void ExitTransition()
        {
            // A skill queued during the dash takes priority. Otherwise the state goes to Run if
            // there is movement input, or to the default state if there is none.
            if (parent.inputDevice != null && parent.HandleSkills(true, skillID)) return;
            bool run = parent.MovementEnabled && parent.inputDevice != null && parent.inputDevice.GetMoveVector() != Vector2.zero;
            fsm.ChangeState(run ? "Run" : fsm.defaultStateName, false);
        }
        void StopVisualTrail() { if (visualTrail != null) { visualTrail.StopAndDestroy(); visualTrail = null; } }
    }

    // 位移结束后的移速 buff，到期后自动移除
    internal sealed class ForesightSpeedBuff : MonoBehaviour
    {
        private Player owner;
        private float expiresAt;
        private bool applied;
        /// <summary>
        /// One modifier per component. Apply overwrites its value, and the applied flag keeps it
        /// from being added to the stat more than once.
        /// </summary>
        private readonly NumVarStatMod mod = new NumVarStatMod(
            "PersonalTimeForesightDash.Speed", TimeSpaceConfig.ForesightSpeedBoost, 12, VarStatModType.PercentMultiplication, false);

        internal static void Apply(Player player, float boost, float duration)
        {
            if (player == null || player.movement == null) return;
            // The component is reused if the player already has one, so only its expiry and value
            // are refreshed.
            var comp = player.GetComponent<ForesightSpeedBuff>() ?? player.gameObject.AddComponent<ForesightSpeedBuff>();
            comp.owner = player;
            comp.mod.modValue = boost;
            comp.expiresAt = Time.time + duration;
            if (!comp.applied)
            {
                player.movement.moveSpeedStat.AddMod(comp.mod);
                comp.applied = true;
            }
        }

        private void Update()
        {
            if (!applied) return;
            if (owner == null || owner.IsDead || Time.time >= expiresAt)
                Clear();
        }

        /// <summary>
        /// Clearing on disable or destroy stops the modifier from staying on the speed stat after
        /// the component stops updating.
        /// </summary>
        private void OnDisable() { Clear(); }
        private void OnDestroy() { Clear(); }

        internal void Clear()
        {
            // Clear can be called more than once. After the first call it does nothing until Apply
            // adds the modifier again.
            if (!applied) return;
            applied = false;
            if (owner != null && owner.movement != null)
                owner.movement.moveSpeedStat.RemoveMod(mod);
        }
    }

    // 位移时留下的诱饵：攻击它的敌人会被短暂定身；受击两次、到期或切换场景后消失。
    internal sealed class ForesightDecoy : MonoBehaviour
    {
        /// <summary>
        /// HasActive reads this set, which lets both hit patches return at once when no decoy
        /// exists.
        /// </summary>
        private static readonly HashSet<ForesightDecoy> ActiveDecoys = new HashSet<ForesightDecoy>();
        internal static bool HasActive => ActiveDecoys.Count > 0;
        private Player owner;
        private bool empowered;
        private float expiresAt;
        private int hitsRemaining;
        private Scene activeScene;
        private SpriteRenderer bodyRenderer;
        private SpriteRenderer markerRenderer;
        internal static ForesightDecoy Spawn(Player player, Vector2 position, Color tint, bool isEmpowered, string name)
        {
            if (player == null || player.spriteRenderer == null) return null;
            GameObject go = UnityEngine.Object.Instantiate(IceDecoy.Prefab); go.name = name;
            IceDecoy component = go.GetComponent<IceDecoy>();
            // Only the IceDecoy prefab's hurt box is used. Its own script and all its renderers
            // are switched off, and the visible body is replaced by a copy of the player's sprite.
            component.enabled = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>(true)) r.enabled = false;
            go.transform.position = position; go.layer = LayerMask.NameToLayer("Player"); go.tag = "Ally";
            var hurt = component.hurtBoxCollider;
            // Renaming and tagging the hurt box as an ally hurt box makes enemy attacks aimed at
            // allies register on the decoy.
            if (hurt != null) { hurt.gameObject.name = Globals.allyHBStr; hurt.gameObject.tag = "Ally"; hurt.gameObject.layer = go.layer; hurt.enabled = true; }
            GameObject sg = new GameObject("DecoySprite"); sg.transform.SetParent(go.transform, false);
            var sr = sg.AddComponent<SpriteRenderer>();
            sr.sprite = player.spriteRenderer.sprite;
            sr.sharedMaterial = player.spriteRenderer.sharedMaterial;
            // The sprite keeps the same offset from its root that the player's sprite has, so it
            // lines up with the player's pose at this position. It is drawn one sorting order
            // below the player.
            sr.transform.position = (Vector3)position + (player.spriteRenderer.transform.position - player.transform.position);
            sr.transform.localScale = player.spriteRenderer.transform.lossyScale;
            sr.flipX = player.spriteRenderer.flipX;
            sr.sortingLayerID = player.spriteRenderer.sortingLayerID;
            sr.sortingOrder = player.spriteRenderer.sortingOrder - 1;
            sr.color = tint;
            var marker = TimeSkillIds.Art("DecoyRing", position, TimeArt.Sprite("reticle"), new Color(tint.r, tint.g, tint.b, .72f), .9f);
            marker.transform.SetParent(go.transform, true); marker.sortingLayerName = "FloorDoodad2"; marker.sortingOrder = 16;
            var comp = go.AddComponent<ForesightDecoy>();
            // Each decoy lasts 3.2 seconds and absorbs two hits, whichever runs out first.
            comp.owner = player; comp.empowered = isEmpowered; comp.expiresAt = Time.time + TimeSpaceConfig.ForesightDecoyLifetime; comp.hitsRemaining = TimeSpaceConfig.ForesightDecoyMaxHits;
            comp.activeScene = SceneManager.GetActiveScene();
            comp.bodyRenderer = sr; comp.markerRenderer = marker;
            ActiveDecoys.Add(comp);
            if (GameController.allies != null && !GameController.allies.Contains(go)) GameController.allies.Add(go);
            return comp;
        }

        internal static void ClearAllFor(Player player)
        {
            // A copy of the set is iterated because destroying a decoy removes it from
            // ActiveDecoys in OnDestroy. A null player clears every decoy.
            var snapshot = new List<ForesightDecoy>(ActiveDecoys);
            for (int i = 0; i < snapshot.Count; i++) if (snapshot[i] != null && (player == null || snapshot[i].owner == player)) Destroy(snapshot[i].gameObject);
        }

        internal void ProjectileHit(Projectile shot)
        {
            // Projectile hits count only if the owner has the TimeParallaxLens relic.
            if (shot == null || !TimeRelics.Has(owner, "TimeParallaxLens")) return;
            // The firing entity is looked up in order: parentEntity, then an Entity above
            // parentObject, then the attack box's atkInfo.entity.
            var actor = shot.parentEntity ?? (shot.parentObject != null ? shot.parentObject.GetComponentInParent<Entity>() : null);
            if (actor == null && shot.attackBox != null && shot.attackBox.atkInfo != null) actor = shot.attackBox.atkInfo.entity;
            if (!(actor is Enemy || actor is BasicMinion) || BorrowPositionState.Friendly(owner, actor)) return;
            var contacts = shot.GetComponent<PrismContacts>() ?? shot.gameObject.AddComponent<PrismContacts>();
            // Both the Attack and the Projectile patches can report the same contact.
            // PrismContacts lets each projectile trigger a given decoy only once.
            if (contacts.First(GetInstanceID())) OnAttackedBy(actor);
        }

        internal void OnAttackedBy(Entity attacker)
        {
            if (hitsRemaining <= 0 || attacker == null || (!(attacker is Enemy) && !(attacker is BasicMinion)) || attacker == owner) return;
            // Attackers that are already dead, or that have no health component, are ignored and
            // do not use up a hit.
            if (attacker.health == null || attacker.health.CurrentHealthValue <= 0) return;
            // 攻击诱饵的敌人被短时定身
            RiftBladeStunEffect.Apply(attacker, (empowered ? 3f : 2f) + TimeWardrobe.TimeStopBonus(owner));
            ChaosBurst.Spawn(transform.position + Vector3.up * .4f, 6);
            SoundManager.PlayWithDistAndSPR("ImpactReflect", transform.position, .55f);
            hitsRemaining--;
            if (hitsRemaining <= 0) Destroy(gameObject);
        }

        private void Update()
        {
            // The decoy is removed when its owner is gone or dead, when its time is up, or when
            // the active scene is no longer the one it spawned in.
            if (owner == null || owner.IsDead || Time.time >= expiresAt || SceneManager.GetActiveScene() != activeScene) { Destroy(gameObject); return; }
            if (markerRenderer != null) markerRenderer.transform.Rotate(0f, 0f, 90f * Time.deltaTime);
        }
        /// <summary>
        /// Removing the decoy from the allies list stops it from being treated as an ally after it
        /// is destroyed.
        /// </summary>
        private void OnDestroy() { ActiveDecoys.Remove(this); if (GameController.allies != null) GameController.allies.Remove(gameObject); }
    }

    // 敌人攻击碰撞到诱饵时转交给诱饵处理，不再执行原有命中逻辑。
    [HarmonyPatch(typeof(Attack), "OnTriggerEnter2D")]
    internal static class ForesightDecoyHitPatch
    {
        private static bool Prefix(Attack __instance, Collider2D col)
        {
            // Returning true runs the original OnTriggerEnter2D, which is the normal behaviour for
            // any collider that is not a decoy.
            if (!ForesightDecoy.HasActive || __instance == null || col == null) return true;
            var decoy = col.GetComponentInParent<ForesightDecoy>();
            if (decoy == null) return true;
            var shot = __instance.GetComponentInParent<Projectile>() ?? (__instance.parentObject != null ? __instance.parentObject.GetComponentInParent<Projectile>() : null);
            // Attacks that belong to a projectile go through the relic-gated ProjectileHit path,
            // and the original hit logic is always skipped for them.
            if (shot != null) { decoy.ProjectileHit(shot); return false; }
            var info = __instance.atkInfo;
            // An attack that is not aimed at ally or player hurt boxes still has its original hit
            // skipped, so it passes through the decoy without any effect.
            if (info == null || info.targetNames == null ||
                (!info.targetNames.Contains(Globals.allyHBStr) &&
                 !info.targetNames.Contains("PlayerHurtBox"))) return false;
            // The attacker is looked up in order: entityScript, atkInfo.entity, the parent
            // projectile's owner, then an Entity above parentObject. If all of these are null,
            // OnAttackedBy receives null and ignores the hit.
            var hitter = __instance.entityScript ?? info.entity;
            if (hitter == null)
            {
                var s = __instance.GetComponentInParent<Projectile>();
                if (s != null) hitter = s.parentEntity ?? (s.parentObject != null
                    ? s.parentObject.GetComponentInParent<Entity>() : null);
            }
            if (hitter == null && __instance.parentObject != null)
                hitter = __instance.parentObject.GetComponentInParent<Entity>();
            decoy.OnAttackedBy(hitter);
            return false;
        }
    }

    // 记录投射物已接触过的诱饵，保证每个诱饵只被同一投射物触发一次
    internal sealed class PrismContacts : MonoBehaviour
    {
        private readonly HashSet<int> contacted = new HashSet<int>();
        internal bool First(int id) => contacted.Add(id);
        /// <summary>
        /// The record is cleared when the projectile is disabled, so the same object can trigger
        /// decoys again once it is enabled.
        /// </summary>
        private void OnDisable() => contacted.Clear();
    }

    [HarmonyPatch(typeof(Projectile), "OnTriggerEnter2D")]
    internal static class PrismProjectileContact
    {
        /// <summary>
        /// This is a prefix that returns void, so the original projectile collision logic always
        /// runs afterwards.
        /// </summary>
        private static void Prefix(Projectile __instance, Collider2D __0)
        {
            if (!ForesightDecoy.HasActive || __0 == null) return;
            var decoy = __0.GetComponentInParent<ForesightDecoy>();
            if (decoy != null) decoy.ProjectileHit(__instance);
        }
    }

    // 被时停定住的首领（非保护阶段）跳过Entity.Update/LateUpdate与Enemy.FixedUpdate
    [HarmonyPatch]
    internal static class LocalBossClock
    {
        private static bool Prefix(Entity __instance)
        {
            // Returning false skips the original method. That happens only for a boss or mini-boss
            // that ChaosTimeStop is holding and that is not in a protected phase or state.
            return !(BossSafetyHelper.IsBossOrMiniBoss(__instance) && ChaosTimeStop.HeldActor(__instance)
                && !BossSafetyHelper.IsInProtectedPhaseOrState(__instance));
        }

        /// <summary>
        /// The same prefix is applied to three methods. Enemy.FixedUpdate can use it because an
        /// Enemy is passed as an Entity.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(typeof(Entity), "Update");
            yield return AccessTools.DeclaredMethod(typeof(Entity), "LateUpdate");
            yield return AccessTools.DeclaredMethod(typeof(Enemy), "FixedUpdate");
        }
    }
}
