/*
 * Routes game behaviour around time clones through Harmony patches. Each patch asks TimeClone
 * whether the instance, player ID or skill category belongs to a clone, and lets the game's own
 * method run when it does not. For clones, prefixes return substitute input, stats, skills,
 * targets and wallets. EnemiesOf, Opponents and EnemySide decide sides from the clone's Hostile
 * flag and the allies and enemies lists. PlayerFrame sets TimeClone.Executing for the length of a
 * clone's Update, FixedUpdate or LateUpdate, and AutoAim and KeepPrivateInventory read it, so
 * those checks only see a clone while its frame is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TelveNia;

internal static class TimeCloneHooks
{
    /// <summary>
    /// Returns the list a player's skills should hit. A hostile clone aims at
    /// GameController.allies, while real players and non-hostile clones keep the normal enemies
    /// list. TargetLists splices this call in wherever a patched skill reads
    /// GameController.enemies.
    /// </summary>
    internal static List<GameObject> EnemiesOf(Player player)
    {
        TimeClone clone = TimeClone.For(player);
        return clone != null && clone.Hostile ? GameController.allies : GameController.enemies;
    }

    internal static bool Opponents(Entity first, Entity other)
    {
        // An entity is never its own opponent, and a missing entity has no side, so both cases
        // give false.
        if (first == null || other == null || first == other) return false;
        return EnemySide(first) != EnemySide(other);
    }

    /// <summary>
    /// True means the enemies' side. A clone's side is its Hostile flag alone. For anything else,
    /// being listed in allies outranks being an Enemy, and an entity in neither list that is not an
    /// Enemy counts as the players' side.
    /// </summary>
    private static bool EnemySide(Entity actor)
    {
        TimeClone clone = TimeClone.For(actor);
        if (clone != null) return clone.Hostile;
        if (GameController.allies.Contains(actor.gameObject)) return false;
        return actor is Enemy || GameController.enemies.Contains(actor.gameObject);
    }

    [HarmonyPatch(typeof(Player), "Start")]
    internal static class Start
    {
        /// <summary>
        /// Returning false skips Player.Start for clones, so the game's own start-up never runs on
        /// them.
        /// </summary>
        private static bool Prefix(Player __instance) => !TimeClone.IsClone(__instance);
    }

    [HarmonyPatch(typeof(Player), "OnDestroy")]
    internal static class Destroy
    {
        private static bool Prefix(Player __instance)
        {
            // Clones replace the game's OnDestroy with their own Cleanup, while real players run
            // the original.
            TimeClone clone = TimeClone.For(__instance);
            if (clone is null) return true;
            clone.Cleanup();
            return false;
        }
    }

    [HarmonyPatch(typeof(StatManager), "GetStatData")]
    internal static class SkillData
    {
        private static bool Prefix(string statID, string category, string skillID, ref StatData __result)
        {
            // Only skill stats in a clone's category are swapped for the clone's copy; every other
            // lookup reaches StatManager unchanged.
            if (statID != "Skills" || !TimeClone.TryCategory(category, out TimeClone clone)) return true;
            __result = clone.CopySkillStats(skillID);
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "GetSkill")]
    internal static class GetSkill
    {
        private static bool Prefix(Player __instance, string ID, ref Player.SkillState __result)
        {
            TimeClone clone = TimeClone.For(__instance);
            // A clone asked for a skill it lacks learns the source player's state for that ID and
            // returns it. Later calls find the skill in skillsDict and run the original.
            if (clone == null || __instance.skillsDict.ContainsKey(ID)) return true;
            __result = clone.Learn(clone.Source.GetSkill(ID));
            return false;
        }
    }

    [HarmonyPatch]
    internal static class InputVectors
    {
        private static bool Prefix(ChaosInputDevice __instance, MethodBase __originalMethod, ref Vector2 __result)
        {
            TimeClone clone = TimeClone.For(__instance.player);
            if (clone == null) return true;
            // One prefix serves both patched methods, so the original method's name picks which
            // stored vector the clone reports.
            __result = __originalMethod.Name == "GetMoveVector" ? clone.Walk : clone.Aim;
            return false;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ChaosInputDevice), "GetMoveVector");
            yield return AccessTools.Method(typeof(ChaosInputDevice), "GetAimVector");
        }
    }

    [HarmonyPatch]
    internal static class InputRange
    {
        private static bool Prefix(ChaosInputDevice __instance, MethodBase __originalMethod, ref float __result)
        {
            TimeClone clone = TimeClone.For(__instance.player);
            if (clone == null) return true;
            __result = clone.AimDistance;
            // The squared getter returns the square of the same distance, e.g. an AimDistance of 3
            // gives 9, so both getters stay consistent.
            if (__originalMethod.Name == "get_GetSqMouseDist") __result *= __result;
            return false;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.PropertyGetter(typeof(ChaosInputDevice), "GetMouseDist");
            yield return AccessTools.PropertyGetter(typeof(ChaosInputDevice), "GetSqMouseDist");
        }
    }

    [HarmonyPatch]
    internal static class Buttons
    {
        private static bool Prefix(ChaosInputDevice __instance, MethodBase __originalMethod,
            string buttonName, ref bool __result)
        {
            TimeClone clone = TimeClone.For(__instance.player);
            if (clone == null) return true;
            // GetButtonUp answers from the clone's released buttons and GetButton from its casting
            // buttons; real players read the device.
            __result = __originalMethod.Name == "GetButtonUp"
                ? clone.ReleasedButton(buttonName)
                : clone.CastingButton(buttonName);
            return false;
        }

        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ChaosInputDevice), "GetButtonUp");
            yield return AccessTools.Method(typeof(ChaosInputDevice), "GetButton");
        }
    }

    [HarmonyPatch(typeof(AttackInfo), "GetInfoFromData")]
    internal static class Attacker
    {
        private static void Prefix(ref Entity givenEnt, StatData givenData)
        {
            // Runs before the AttackInfo is built, so attacks made from a clone's stat data name
            // the clone's Actor as their entity.
            if (givenData != null && TimeClone.TryCategory(givenData.category, out TimeClone clone))
                givenEnt = clone.Actor;
        }
    }

    [HarmonyPatch(typeof(Health), "TakeDamage")]
    internal static class FriendlyFire
    {
        /// <summary>
        /// Holds, per player ID, the Time.time until which a further hit from an ElderMirror clone
        /// is dropped.
        /// </summary>
        private static readonly Dictionary<int, float> windows = new Dictionary<int, float>();

        /// <summary>
        /// Runs first among TakeDamage prefixes, so any later prefix sees the rewritten attacker
        /// and the copied AttackInfo.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(Health __instance,
            ref AttackInfo givenAttackInfo,
            ref Entity attackEntity)
        {
            if (givenAttackInfo == null) return true;
            // An explicit attackEntity wins over the entity stored in the attack info.
            Entity actualAttacker = attackEntity ?? givenAttackInfo.entity;
            // An attack whose skill category belongs to a clone is credited to that clone. The
            // AttackInfo is copied before its entity changes, so the caller's instance is left as
            // it was.
            if (TimeClone.TryCategory(givenAttackInfo.skillCategory, out TimeClone attackerClone))
            {
                actualAttacker = attackerClone.Actor;
                attackEntity = actualAttacker;
                givenAttackInfo = new AttackInfo(givenAttackInfo);
                givenAttackInfo.entity = actualAttacker;
            }
            else
            {
                // Otherwise the attacker itself may be a clone. Its info is still copied because
                // the damage and overdrive edits below must not touch the caller's object.
                attackerClone = TimeClone.For(actualAttacker);
                if (attackerClone != null)
                    givenAttackInfo = new AttackInfo(givenAttackInfo);
            }

            Entity target = __instance.entityScript;
            TimeClone targetClone = TimeClone.For(target);
            // An untargetable clone takes no damage at all, whatever side the attacker is on.
            if (targetClone != null && targetClone.Untargetable) return false;
            if (attackerClone != null)
            {
                // Positive ElderMirror hits on a real player are rate-limited per player. A hit at
                // time 10.0 opens a window to 10.22, any hit before then is dropped, and the hit
                // that lands is capped at 19 damage.
                if (attackerClone.ElderMirror && targetClone == null && target is Player player
                    && givenAttackInfo.damage > 0)
                {
                    if (windows.TryGetValue(player.playerID, out float until) && Time.time < until)
                        return false;
                    windows[player.playerID] = Time.time + 0.22f;
                    givenAttackInfo.damage = Mathf.Min(19, givenAttackInfo.damage);
                }
                // Zeroing both fields keeps the hit from advancing overdrive.
                if (attackerClone.NoOverdrive || ArcanaExecutionGuard.IsOverdriveSuppressed)
                {
                    givenAttackInfo.odSingleIncrease = false;
                    givenAttackInfo.odProgMultiplier = 0f;
                }
            }
            // When neither side is a clone, the game decides. Otherwise damage goes through only
            // for self hits, missing entities, destructibles, or a pairing of opposite sides. So a
            // friendly clone cannot hurt players, and a hostile one cannot hurt enemies.
            return attackerClone != null || targetClone != null
                ? actualAttacker == null || target == null || actualAttacker == target
                  || actualAttacker is Destructible || target is Destructible
                  || Opponents(actualAttacker, target)
                : true;
        }
    }

    [HarmonyPatch(typeof(ChaosReturnOrb), "IsEnemy")]
    internal static class OrbTarget
    {
        private static bool Prefix(Player owner, Entity candidate, ref bool __result)
        {
            // Takes over only when the owner or the candidate is a clone. The replacement test
            // requires an active, living candidate on the opposite side.
            if (!TimeClone.IsClone(owner) && !TimeClone.IsClone(candidate)) return true;
            __result = candidate != null && candidate.gameObject.activeInHierarchy
                && candidate.health != null && candidate.health.CurrentHealthValue > 0
                && Opponents(owner, candidate);
            return false;
        }
    }

    [HarmonyPatch(typeof(ChronoCrushHoming), "Eligible")]
    internal static class CrushTarget
    {
        private static bool Prefix(Player ___owner, Entity entity, ref bool __result)
        {
            TimeClone clone = TimeClone.For(___owner);
            // Friendly clones keep the game's own eligibility test. Hostile ones check health,
            // invulnerability, an enabled hurtbox and sides.
            if (clone == null || !clone.Hostile) return true;
            __result = entity != null && entity.health != null
                && !entity.health.invulnerable
                && entity.health.CurrentHealthValue > 0
                && entity.hurtBoxCollider != null
                && entity.hurtBoxCollider.isActiveAndEnabled
                && Opponents(___owner, entity);
            return false;
        }
    }

    [HarmonyPatch]
    internal static class TargetLists
    {
        /// <summary>
        /// Each listed method gets its reads of GameController.enemies rewritten by the transpiler
        /// below.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(ChronoCrushHoming), "FindTarget");
            yield return AccessTools.Method(typeof(BloodRitual), "Siphon");
            yield return AccessTools.Method(typeof(BloodLaser), "Fire");
            yield return AccessTools.Method(typeof(ChaosReturnOrb), "FindEnemy");
            yield return AccessTools.Method(typeof(ZeroStepAnchor), "Update");
            yield return AccessTools.Method(typeof(Player.SummonIceWaveState), "ExecuteSkill");
            yield return AccessTools.Method(typeof(Player.TeleStrikeState), "GetTargetPosition");
            yield return AccessTools.Method(typeof(Player.UseAquaDragon), "CreateAquaDragon");
            yield return AccessTools.Method(typeof(Player.UseDragonGrade), "CreateSurge");
            yield return AccessTools.Method(typeof(Player.UseElectricAura), "OnSkillUse");
            yield return AccessTools.Method(typeof(Player.UseGraspingEarth), "GetTargets");
            yield return AccessTools.Method(typeof(Player.UseWaterBounce), "ExecuteSkill");
            yield return AccessTools.Method(typeof(Player.VinePullDash), "OnEnter");
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var enemies = AccessTools.Field(typeof(GameController), "enemies");
            var sideOf = AccessTools.Method(typeof(TimeCloneHooks), nameof(EnemiesOf));
            foreach (CodeInstruction instruction in instructions)
            {
                // Each load of the enemies field becomes a call to EnemiesOf with the casting
                // player. The field load's labels move to the first new instruction, so branches
                // into it still land.
                if (instruction.LoadsField(enemies))
                {
                    var loadPlayer = new CodeInstruction(OpCodes.Ldarg_0);
                    loadPlayer.labels.AddRange(instruction.labels);
                    yield return loadPlayer;
                    // In a static method, argument 0 is passed as the player itself. In an
                    // instance method it is this, and the player is read from its parent field on
                    // skill states or from its owner field otherwise.
                    if (!__originalMethod.IsStatic)
                    {
                        string owner = typeof(Player.SkillState)
                            .IsAssignableFrom(__originalMethod.DeclaringType)
                            ? "parent"
                            : "owner";
                        yield return new CodeInstruction(OpCodes.Ldfld,
                            AccessTools.Field(__originalMethod.DeclaringType, owner));
                    }
                    yield return new CodeInstruction(OpCodes.Call, sideOf);
                }
                else yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Entity), "GetClosestTarget")]
    internal static class AutoAim
    {
        private static void Prefix(ref List<GameObject> targetList)
        {
            // Relies on Executing, which PlayerFrame sets only while a clone's frame runs, so
            // auto-aim from a hostile clone picks from allies instead of enemies.
            if (TimeClone.Executing != null && TimeClone.Executing.Hostile
                && targetList == GameController.enemies)
                targetList = GameController.allies;
        }
    }

    [HarmonyPatch(typeof(BasicMinion), "SetAffiliation")]
    internal static class SummonSide
    {
        private static void Prefix(BasicMinion __instance)
        {
            // Minions summoned with a clone's skill category join the clone's side before the game
            // sets their affiliation.
            if (TimeClone.TryCategory(__instance.skillCategory, out TimeClone clone))
                __instance.isEnemy = clone.Hostile;
        }
    }

    [HarmonyPatch(typeof(Seeker), "SetAffiliation")]
    internal static class SeekerSide
    {
        private static void Prefix(Seeker __instance, Transform ___parentTrans)
        {
            // The owning clone is found by walking up from the parent transform to a Player; with
            // no parent transform nothing changes.
            TimeClone clone = ___parentTrans == null
                ? null : TimeClone.For(___parentTrans.GetComponentInParent<Player>());
            if (clone != null) __instance.isEnemy = clone.Hostile;
        }
    }

    [HarmonyPatch(typeof(Turret), "InitAlignment")]
    internal static class TurretSide
    {
        /// <summary>
        /// __state carries the turret's skillID to the postfix only for hostile clones; a null
        /// __state makes the postfix do nothing.
        /// </summary>
        private static void Prefix(Turret __instance, out string __state)
        {
            TimeClone clone = TimeClone.For(__instance.parentPlayer);
            __state = null;
            if (clone == null || !clone.Hostile) return;
            __state = __instance.skillID;
            __instance.isEnemy = true;
        }

        private static void Postfix(Turret __instance, string __state)
        {
            if (__state == null) return;
            // Puts back the skillID recorded before InitAlignment ran and gives the turret the
            // parent player's skill category.
            __instance.skillCategory = __instance.parentPlayer.skillCategory;
            __instance.skillID = __state;
        }
    }

    [HarmonyPatch(typeof(Projectile), "Start")]
    internal static class ProjectileSide
    {
        private static void Postfix(Projectile __instance)
        {
            TimeClone clone = TimeClone.For(__instance.parentEntity);
            if (clone != null && clone.ElderMirror)
            {
                // An existing EchoShotEdge is reused, so a projectile never gets a second one.
                var edge = __instance.GetComponent<EchoShotEdge>()
                    ?? __instance.gameObject.AddComponent<EchoShotEdge>();
                edge.Bind(__instance);
            }
            // Only projectiles aimed at the enemies list are redirected; other target groups are
            // kept.
            if (clone != null && clone.Hostile && __instance.targetGroup == GameController.enemies)
                __instance.targetGroup = GameController.allies;
        }
    }

    [HarmonyPatch(typeof(Player), "ToggleEnemyFloorCollisions")]
    internal static class FloorCollision
    {
        private static bool Prefix(Player __instance, bool status)
        {
            TimeClone clone = TimeClone.For(__instance);
            if (clone == null || !clone.Hostile) return true;
            // A hostile clone uses the enemy floor-contact layers instead of the players' ones.
            __instance.floorContact.layer = LayerMask.NameToLayer(
                status ? "EnemyFloorContact" : "IgnoreAllyEnemyFloorContact");
            return false;
        }
    }

    [HarmonyPatch]
    internal static class PlayerFrame
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Player), "Update");
            yield return AccessTools.Method(typeof(Player), "FixedUpdate");
            yield return AccessTools.Method(typeof(Entity), "LateUpdate");
        }

        private static bool Prefix(Entity __instance, out TimeClone __state)
        {
            // The previous Executing value is saved, so nested entity updates restore it instead
            // of clearing it.
            __state = TimeClone.Executing;
            TimeClone clone = TimeClone.For(__instance);
            // Non-clones run unless ChaosTimeStop holds them. A clone is also skipped while it
            // holds its own time stop.
            if (clone == null)
                return !ChaosTimeStop.HeldActor(__instance);
            if (clone.HoldTimeStop() || ChaosTimeStop.HeldActor(clone.Actor)) return false;
            TimeClone.Executing = clone;
            return true;
        }

        /// <summary>
        /// A finalizer runs even when the original throws, so Executing never stays pointing at a
        /// clone after its frame.
        /// </summary>
        private static void Finalizer(TimeClone __state) => TimeClone.Executing = __state;
    }

    [HarmonyPatch(typeof(GameData), "GetPlayerData")]
    internal static class PlayerDataSnapshot
    {
        private static bool Prefix(int playerID, ref PlayerData __result)
        {
            // Clone IDs are answered from the clone Actor's own playerData rather than from the
            // game data store.
            if (!TimeClone.TryId(playerID, out TimeClone clone)) return true;
            __result = clone.Actor.playerData;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class KeepPrivateInventory
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(GameDataManager), "Save");
            yield return AccessTools.Method(typeof(GameDataManager), "SaveGameVars");
            yield return AccessTools.Method(typeof(GameDataManager), "SaveSettings");
        }

        private static bool Prefix()
        {
            // Saving is skipped while items are being given to a clone or while a clone's frame
            // runs.
            return TimeClone.GivingItems == null && TimeClone.Executing == null;
        }
    }

    [HarmonyPatch]
    internal static class DuplicateAcquisition
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Every public static void LootManager method whose name starts with Drop is patched,
            // so all such drops are suppressed while GivingItems is set.
            foreach (MethodInfo method in typeof(LootManager).GetMethods(
                BindingFlags.Public | BindingFlags.Static))
            {
                if (method.Name.StartsWith("Drop", StringComparison.Ordinal)
                    && method.ReturnType == typeof(void)) yield return method;
            }
        }

        private static bool Prefix() => TimeClone.GivingItems == null;
    }

    [HarmonyPatch(typeof(Inventory), "AddItem",
        new Type[] { typeof(Item), typeof(bool), typeof(bool) })]
    internal static class AddRelic
    {
        private static bool Prefix(Inventory __instance, Entity ___parentEntity, ref int ___count,
            Item givenItem, ref bool __result)
        {
            TimeClone clone = TimeClone.For(___parentEntity);
            if (clone == null) return true;
            // SkipRelics refuses every item. A null item or an ID already held returns false
            // without setting __result.
            if (clone.SkipRelics)
            {
                __result = false;
                return false;
            }
            if (givenItem == null || __instance.itemDict.ContainsKey(givenItem.ID))
                return false;
            // The item is bound to the clone Actor before activation, so its parent and skill
            // category point at the clone.
            givenItem.parentEntity = clone.Actor;
            givenItem.parentPlayer = clone.Actor;
            givenItem.SetParentSkillCategory();
            __instance.itemDict.Add(givenItem.ID, givenItem);
            // The private count is kept equal to the size of itemDict, since this prefix replaces
            // the original add.
            ___count = __instance.itemDict.Count;
            givenItem.Activate();
            __result = true;
            return false;
        }
    }

    [HarmonyPatch]
    internal static class HumanHUD
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CameraHurtEffect), "FlashRed");
            yield return AccessTools.Method(typeof(ItemStatusBar), "UpdateItem");
            yield return AccessTools.Method(typeof(ItemStatusBar), "RemoveItem");
        }

        /// <summary>
        /// Each patched method takes a playerID; clone IDs skip the hurt flash and the item status
        /// bar updates.
        /// </summary>
        private static bool Prefix(int playerID)
        {
            return !TimeClone.TryId(playerID, out _);
        }
    }

    [HarmonyPatch]
    internal static class RelicParty
    {
        /// <summary>
        /// Maps each static wallet or party field to a getter that takes the item. Relic code then
        /// reads the owning clone's wallet or party, and falls back to the shared static when the
        /// item has no clone owner.
        /// </summary>
        private static readonly Dictionary<FieldInfo, MethodInfo> replacements =
            new Dictionary<FieldInfo, MethodInfo>
            {
                [AccessTools.Field(typeof(Player), "goldWallet")] =
                    AccessTools.Method(typeof(RelicParty), nameof(Gold)),
                [AccessTools.Field(typeof(Player), "platWallet")] =
                    AccessTools.Method(typeof(RelicParty), nameof(Gems)),
                [AccessTools.Field(typeof(Player), "goldDebtWallet")] =
                    AccessTools.Method(typeof(RelicParty), nameof(Debt)),
                [AccessTools.Field(typeof(GameController), "activePlayers")] =
                    AccessTools.Method(typeof(RelicParty), nameof(Party))
            };

        private static TimeClone Owner(Item item) => TimeClone.For(item.parentEntity);
        private static GoldWallet Gold(Item item) => Owner(item)?.Gold ?? Player.goldWallet;
        private static GoldWallet Debt(Item item) => Owner(item)?.Debt ?? Player.goldDebtWallet;
        private static PlatWallet Gems(Item item) => Owner(item)?.Gems ?? Player.platWallet;
        private static Player[] Party(Item item) => Owner(item)?.Party ?? GameController.activePlayers;

        private static IEnumerable<MethodBase> TargetMethods()
        {
            // Methods are chosen by scanning raw IL for an ldsfld whose four-byte token matches
            // one of the mapped fields. The loop stops four bytes early so the token read stays in
            // range.
            HashSet<int> tokens = new HashSet<int>();
            foreach (FieldInfo field in replacements.Keys) tokens.Add(field.MetadataToken);
            foreach (Type type in typeof(Item).Assembly.GetTypes())
            {
                // Only instance methods declared on Item and its subclasses are scanned, because
                // the replacement loads argument 0 as the item.
                if (!typeof(Item).IsAssignableFrom(type)) continue;
                foreach (MethodInfo method in type.GetMethods(
                    BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    if (method.IsAbstract || method.ContainsGenericParameters) continue;
                    byte[] il = method.GetMethodBody()?.GetILAsByteArray();
                    if (il == null) continue;
                    for (int i = 0; i < il.Length - 4; i++)
                    {
                        if (il[i] == OpCodes.Ldsfld.Value
                            && tokens.Contains(BitConverter.ToInt32(il, i + 1)))
                        {
                            yield return method;
                            break;
                        }
                    }
                }
            }
        }

        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.opcode == OpCodes.Ldsfld
                    && instruction.operand is FieldInfo field
                    && replacements.TryGetValue(field, out MethodInfo replacement))
                {
                    // The ldsfld is rewritten in place, keeping its labels, into a load of this
                    // followed by a call to the matching getter.
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                    continue;
                }
                yield return instruction;
            }
        }
    }

    [HarmonyPatch(typeof(Player), "SetPlayerOutfitColor")]
    internal static class Portrait
    {
        /// <summary>
        /// Clones keep whatever outfit colour they have; the game's recolour is skipped.
        /// </summary>
        private static bool Prefix(Player __instance) => !TimeClone.IsClone(__instance);
    }

    [HarmonyPatch(typeof(BloodGrowth), "Increase")]
    internal static class GrowthSave
    {
        private static bool Prefix(Player ___owner)
        {
            if (!TimeClone.IsClone(___owner)) return true;
            var max = ___owner.health.healthStat;
            // Instead of the original, a clone's growth raises its max health base by 2 percent,
            // rounded up. For example, 10 becomes 11 and 120 becomes 123.
            max.SetInitialBaseValue(Mathf.CeilToInt(max.BaseValue * 1.02f));
            return false;
        }
    }
}
