/*
 * The global time stop and the per-actor holds. A stop lives on its own host object: Update ends
 * a timed stop on Time.time and freezes objects enabled meanwhile. Starting one plays a
 * ChronoStopEffect, reports paused coroutines and freezes every enemy, projectile, hazard and
 * summon; the caster runs on, other local players only with FreezeOtherPlayers. Hits taken during
 * the stop are deferred and dealt as one burst per target when it ends. Holds freeze one actor
 * under tokens; the actor thaws when its last token goes and the stop no longer holds it.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia
{
    internal sealed class ChaosTimeStop : MonoBehaviour
    {
        /// <summary>
        /// Seconds of a charged Chrono Crush stop before TimeWardrobe's bonus.
        /// </summary>
        private const float Seconds = 3f;

        /// <summary>
        /// The running stop, null when idle; TimeClone reads it and caster by reflection.
        /// </summary>
        private static ChaosTimeStop current;
        private Player caster;
        private float ends;
        private ChronoStopEffect effect;
        private int frozen;
        private readonly List<Player> players = new List<Player>();
        private readonly List<MonoBehaviour> queued = new List<MonoBehaviour>();
        private readonly HashSet<IEnumerator> routines = new HashSet<IEnumerator>();
        private readonly List<Burst> bursts = new List<Burst>();
        private readonly Dictionary<int, Burst> burstByTarget = new Dictionary<int, Burst>();

        /// <summary>
        /// Holds by GameObject instance ID, and the same holds by the ID of each actor that asked
        /// for them, so a destroyed actor can still be released by its ID.
        /// </summary>
        private static readonly Dictionary<int, Hold> holds = new Dictionary<int, Hold>();
        private static readonly Dictionary<int, Hold> actors = new Dictionary<int, Hold>();
        private static readonly Dictionary<System.Type, bool> roots = new Dictionary<System.Type, bool>();
        private static readonly Dictionary<System.Type, bool> summons = new Dictionary<System.Type, bool>();
        private static Burst flushing;

        /// <summary>
        /// The behaviour whose enabled flag the stop is switching right now; its own OnEnable and
        /// OnDisable are skipped meanwhile.
        /// </summary>
        internal static MonoBehaviour changingEnabled;
        internal static bool IsFlushingBurst { get; private set; }
        internal static bool Active { get { return current != null; } }
        /// <summary>
        /// An interlude never times out, so its Remaining is infinite.
        /// </summary>
        internal static float Remaining { get { return current != null ? Mathf.Max(0f, current.ends - Time.time) : 0f; } }

        internal static void Begin(Player caster) { BeginFor(caster, Seconds + TimeWardrobe.TimeStopBonus(caster)); }
        internal static void BeginFor(Player caster, float seconds) { Open(caster, seconds); }
        /// <summary>
        /// An untimed stop around focus that lasts until ReleaseInterlude.
        /// </summary>
        internal static ChaosTimeStop BeginInterlude(Player focus) { return Open(focus, float.PositiveInfinity); }
        internal void ReleaseInterlude() { End(); }

        private static ChaosTimeStop Open(Player caster, float seconds)
        {
            // A stop already running ends first, so its deferred hits still land.
            if (current != null) current.End();
            float began = Time.realtimeSinceStartup;
            ChaosTimeStop stop = new GameObject("Chaos time stop").AddComponent<ChaosTimeStop>();
            stop.caster = caster;
            stop.ends = Time.time + seconds;
            current = stop;
            stop.effect = new GameObject("Chrono stop effect").AddComponent<ChronoStopEffect>();
            stop.effect.StartEffect(caster);
            ChronoRoutine.PauseExisting();
            stop.Scan();
            if (TimeSpaceConfig.EnableTimeStopDiagnostics)
                TelveNiaPlugin.Log.LogInfo("Time stop scan: " + stop.frozen + " actors, " + stop.players.Count + " players, " +
                    stop.routines.Count + " routines in " + ((Time.realtimeSinceStartup - began) * 1000f).ToString("0.00") + " ms");
            return stop;
        }

        private void Scan()
        {
            foreach (GameObject item in GameController.enemies) if (item != null) Capture(Entity.GetEntityFromObject(item));
            foreach (GameObject item in GameController.allies) if (item != null) Capture(Entity.GetEntityFromObject(item));
            foreach (Projectile projectile in Object.FindObjectsOfType<Projectile>()) Capture(projectile);
            foreach (Hazard hazard in Object.FindObjectsOfType<Hazard>()) Capture(hazard);
            if (!TimeSpaceConfig.FreezeOtherPlayers) return;
            foreach (Player player in GameController.activePlayers)
            {
                if (player == null || player == caster || player.IsDead) continue;
                PlayerCoreFreeze.Hold(player, GetInstanceID());
                players.Add(player);
            }
        }

        /// <summary>
        /// Freezes one object for this stop. Players never are: the caster runs, other players go
        /// through PlayerCoreFreeze and echoes hold themselves. A velocity given to a frozen body
        /// is kept for later, and an object the game switched back on is switched off again.
        /// </summary>
        private void Capture(MonoBehaviour actor)
        {
            if (actor == null || actor is Player) return;
            Hold hold = Obtain(actor);
            hold.Resave();
            if (!hold.stopped) { hold.stopped = true; frozen++; }
            hold.Quiet();
        }

        private void Update()
        {
            if (current != this) return;
            if (queued.Count > 0)
            {
                MonoBehaviour[] enabled = queued.ToArray();
                queued.Clear();
                foreach (MonoBehaviour actor in enabled) Capture(actor);
            }
            if (Time.time >= ends) End();
        }

        /// <summary>
        /// A host destroyed with its scene ends its stop as well.
        /// </summary>
        private void OnDestroy() { End(); }

        /// <summary>
        /// Active is false from the first line, so echoes and damage see time running again. The
        /// effect turns to its release, echoes thaw, every freeze of this stop is undone, and then
        /// the deferred hits land.
        /// </summary>
        private void End()
        {
            if (current != this) return;
            float began = Time.realtimeSinceStartup;
            current = null;
            if (effect != null) effect.FinishEffect();
            TimeClone.ReleaseGlobalHolds();
            foreach (Player player in players) PlayerCoreFreeze.Release(player, GetInstanceID());
            players.Clear();
            queued.Clear();
            foreach (Hold hold in new List<Hold>(holds.Values))
                if (hold.stopped) { hold.stopped = false; Drop(hold); }
            int count = Flush();
            Destroy(gameObject);
            if (TimeSpaceConfig.EnableTimeStopDiagnostics)
                TelveNiaPlugin.Log.LogInfo("Time stop release: " + frozen + " actors, " + count + " bursts in " +
                    ((Time.realtimeSinceStartup - began) * 1000f).ToString("0.00") + " ms");
        }

        /// <summary>
        /// One TakeDamage per target with the summed damage of its deferred hits, built on a copy
        /// of its first hit.
        /// </summary>
        private int Flush()
        {
            int count = 0;
            IsFlushingBurst = true;
            try
            {
                foreach (Burst burst in bursts)
                {
                    if (burst.target == null || burst.damage <= 0) continue;
                    burst.attack.damage = burst.damage;
                    burst.attack.isDamageOverride = true;
                    flushing = burst;
                    burst.target.TakeDamage(burst.attack, burst.source == null ? null : burst.source);
                    count++;
                }
            }
            finally { IsFlushingBurst = false; flushing = null; }
            bursts.Clear(); burstByTarget.Clear();
            return count;
        }

        /// <summary>
        /// True once for the burst being flushed: its final damage is the sum already computed
        /// when each hit was deferred, so no rule scales it twice.
        /// </summary>
        internal static bool ApplyBurstDamage(AttackInfo attack)
        {
            if (flushing == null) return false;
            attack.damage = flushing.damage;
            flushing = null;
            return true;
        }

        /// <summary>
        /// During a stop the hit is kept for its target's burst and nothing is deducted now.
        /// </summary>
        internal static bool DeferHit(Health target, AttackInfo rawAttack, AttackInfo calcAttack, Entity source)
        {
            if (current == null) return false;
            int id = target.GetInstanceID();
            Burst burst;
            if (!current.burstByTarget.TryGetValue(id, out burst))
            {
                burst = new Burst { target = target, attack = new AttackInfo(rawAttack ?? calcAttack), source = source };
                current.burstByTarget[id] = burst;
                current.bursts.Add(burst);
            }
            burst.damage += calcAttack.damage;
            return true;
        }

        /// <summary>
        /// A hit is dropped when its attacker is frozen or it comes from a frozen object.
        /// </summary>
        internal static bool FrozenDamage(AttackInfo attack, Entity attacker)
        {
            if (current == null) return false;
            Entity source = attacker != null ? attacker : attack != null ? attack.entity : null;
            return source != null && Frozen(source) ||
                attack != null && attack.gameObject != null && HoldAbove(attack.gameObject.transform) != null;
        }

        internal static bool FrozenAttack(Attack attack)
        {
            if (current == null) return false;
            Entity source = attack.atkInfo != null ? attack.atkInfo.entity : null;
            return source != null && Frozen(source) || HoldAbove(attack.transform) != null;
        }

        /// <summary>
        /// Every entity but a player is frozen in a stop. Of the players, the caster runs, echoes
        /// other than replays are held, and other players only when this stop froze them.
        /// </summary>
        private static bool Frozen(Entity entity)
        {
            Player player = entity as Player;
            if (player == null) return true;
            if (player == current.caster) return false;
            TimeClone clone = TimeClone.For(player);
            return clone != null ? !clone.IsReplay : current.players.Contains(player);
        }

        /// <summary>
        /// The Update/FixedUpdate gate of summons, projectiles, hazards and fields: while stopped
        /// the object is frozen and its update skipped, as it is while a token holds it.
        /// </summary>
        internal static bool CaptureSummon(MonoBehaviour summon)
        {
            if (current == null) return !HeldActor(summon);
            current.Capture(summon);
            return false;
        }

        /// <summary>
        /// A projectile fired during a stop is frozen at once, keeping the velocity it was fired
        /// with for when time resumes.
        /// </summary>
        internal static void Recapture(Projectile projectile)
        {
            if (current != null) current.Capture(projectile);
        }

        /// <summary>
        /// OnEnable of every root type ends here; during a stop the object is frozen on the stop's
        /// next Update, once its spawner has set it up.
        /// </summary>
        internal static void Queue(MonoBehaviour behaviour)
        {
            if (current != null) current.queued.Add(behaviour);
        }

        /// <summary>
        /// Noted for the diagnostics: a coroutine that a stop or a hold has paused.
        /// </summary>
        internal static void HoldRoutine(IEnumerator routine)
        {
            if (current != null) current.routines.Add(routine);
        }

        /// <summary>
        /// Whether the owner's coroutines pause in a global stop: the caster's attacks run on.
        /// </summary>
        internal static bool WorldRoutine(MonoBehaviour owner)
        {
            if (current == null) return false;
            Attack attack = owner as Attack;
            if (attack != null) return FrozenAttack(attack);
            Entity entity = owner as Entity;
            return entity == null || Frozen(entity);
        }

        /// <summary>
        /// Whether a token hold pauses the owner's coroutines, or those of an attack on a held
        /// object.
        /// </summary>
        internal static bool LocallyHeld(MonoBehaviour owner)
        {
            Hold hold = Find(owner);
            if (hold == null && owner is Attack) hold = HoldAbove(owner.transform);
            return hold != null && hold.tokens.Count > 0;
        }

        /// <summary>
        /// Entities other than players, projectiles and hazards, cached because every
        /// StartCoroutine asks. Entity itself is not one, since players share it.
        /// </summary>
        internal static bool IsRoot(System.Type type)
        {
            bool root;
            if (!roots.TryGetValue(type, out root))
                roots[type] = root = type != typeof(Entity) && (typeof(Entity).IsAssignableFrom(type) && !typeof(Player).IsAssignableFrom(type)
                    || IsSummon(type));
            return root;
        }

        /// <summary>
        /// Spawned objects that keep their component on while stopped: projectiles and hazards,
        /// whose updates go through CaptureSummon.
        /// </summary>
        internal static bool IsSummon(System.Type type)
        {
            bool summon;
            if (!summons.TryGetValue(type, out summon))
                summons[type] = summon = typeof(Projectile).IsAssignableFrom(type) || typeof(Hazard).IsAssignableFrom(type);
            return summon;
        }

        /// <summary>
        /// Holds actor under token, as an area's token when area is set. Refused for an entity that
        /// BossSafetyHelper counts as protected (dead, inactive, invulnerable or in transition).
        /// </summary>
        internal static bool HoldActorIndividual(MonoBehaviour actor, int token, bool area)
        {
            if (actor == null || actor is Entity entity && BossSafetyHelper.IsInProtectedPhaseOrState(entity)) return false;
            Hold hold = Obtain(actor);
            hold.tokens.Add(token);
            if (area) hold.areas.Add(token);
            return true;
        }

        internal static void HoldArea(MonoBehaviour actor, int token) { HoldActorIndividual(actor, token, true); }

        /// <summary>
        /// Drops one token of either kind; a destroyed actor is still found by its ID.
        /// </summary>
        internal static void ReleaseArea(MonoBehaviour actor, int token)
        {
            Hold hold = Find(actor);
            if (hold == null) return;
            hold.tokens.Remove(token);
            hold.areas.Remove(token);
            Drop(hold);
        }

        internal static void ReleaseAllAreas(MonoBehaviour actor)
        {
            Hold hold = Find(actor);
            if (hold == null) return;
            foreach (int token in hold.areas) hold.tokens.Remove(token);
            hold.areas.Clear();
            Drop(hold);
        }

        /// <summary>
        /// True while a token or the running stop freezes the actor.
        /// </summary>
        internal static bool HeldActor(MonoBehaviour actor) { return Find(actor) != null; }

        private static Hold Find(MonoBehaviour actor)
        {
            Hold hold;
            return !ReferenceEquals(actor, null) && actors.TryGetValue(actor.GetInstanceID(), out hold) ? hold : null;
        }

        /// <summary>
        /// One hold per GameObject, so two actors on one object never save each other's frozen
        /// values.
        /// </summary>
        private static Hold Obtain(MonoBehaviour actor)
        {
            Hold hold = Find(actor);
            if (hold != null) return hold;
            int id = actor.gameObject.GetInstanceID();
            if (!holds.TryGetValue(id, out hold)) holds[id] = hold = new Hold(actor, id);
            hold.keys.Add(actor.GetInstanceID());
            actors[actor.GetInstanceID()] = hold;
            return hold;
        }

        private static void Drop(Hold hold)
        {
            if (hold.tokens.Count > 0 || hold.stopped) return;
            hold.Restore();
            holds.Remove(hold.id);
            foreach (int key in hold.keys) actors.Remove(key);
        }

        private static Hold HoldAbove(Transform transform)
        {
            Hold hold;
            for (; transform != null; transform = transform.parent)
                if (holds.TryGetValue(transform.gameObject.GetInstanceID(), out hold)) return hold;
            return null;
        }

        private static void Toggle(MonoBehaviour behaviour, bool on)
        {
            changingEnabled = behaviour;
            try { behaviour.enabled = on; }
            finally { changingEnabled = null; }
        }

        private sealed class Burst
        {
            internal Health target;
            internal AttackInfo attack;
            internal Entity source;
            internal int damage;
        }

        /// <summary>
        /// The frozen state of one GameObject: bodies stopped and locked, animators at speed 0,
        /// and an entity's own component switched off, except for players and bosses, whose
        /// updates PlayerFrame and LocalBossClock skip instead.
        /// </summary>
        private sealed class Hold
        {
            internal readonly int id;
            internal readonly List<int> keys = new List<int>();
            internal readonly HashSet<int> tokens = new HashSet<int>(), areas = new HashSet<int>();
            internal bool stopped;
            private readonly Entity entity;
            private bool quiet;
            private readonly Rigidbody2D[] bodies;
            private readonly Vector2[] velocities;
            private readonly RigidbodyConstraints2D[] limits;
            private readonly Animator[] animators;
            private readonly float[] speeds;

            internal Hold(MonoBehaviour actor, int id)
            {
                this.id = id;
                bodies = actor.gameObject.GetComponentsInChildren<Rigidbody2D>();
                velocities = new Vector2[bodies.Length];
                limits = new RigidbodyConstraints2D[bodies.Length];
                for (int i = 0; i < bodies.Length; i++)
                {
                    velocities[i] = bodies[i].velocity; limits[i] = bodies[i].constraints;
                    bodies[i].velocity = Vector2.zero; bodies[i].constraints = RigidbodyConstraints2D.FreezeAll;
                }
                animators = actor.gameObject.GetComponentsInChildren<Animator>();
                speeds = new float[animators.Length];
                for (int i = 0; i < animators.Length; i++) { speeds[i] = animators[i].speed; animators[i].speed = 0f; }
                entity = actor as Entity;
                Quiet();
            }

            internal void Quiet()
            {
                if (entity == null || !entity.enabled || !IsRoot(entity.GetType()) || BossSafetyHelper.IsBossOrMiniBoss(entity)) return;
                Toggle(entity, false);
                quiet = true;
            }

            /// <summary>
            /// Keeps a velocity given while frozen as the one to restore, and stops the body again.
            /// </summary>
            internal void Resave()
            {
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] == null) continue;
                    if (bodies[i].velocity != Vector2.zero) velocities[i] = bodies[i].velocity;
                    bodies[i].velocity = Vector2.zero; bodies[i].constraints = RigidbodyConstraints2D.FreezeAll;
                }
            }

            /// <summary>
            /// Parts destroyed meanwhile are skipped.
            /// </summary>
            internal void Restore()
            {
                for (int i = 0; i < bodies.Length; i++)
                    if (bodies[i] != null) { bodies[i].constraints = limits[i]; bodies[i].velocity = velocities[i]; }
                for (int i = 0; i < animators.Length; i++) if (animators[i] != null) animators[i].speed = speeds[i];
                if (quiet && entity != null && !entity.enabled) Toggle(entity, true);
            }
        }
    }
}
