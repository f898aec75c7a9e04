/*
 * Runs two time effects for players: a recorder that replays the caster's recent movement and
 * skills as phantom copies, and a star or black-hole field cast by the PersonalSpaceGenesis skill.
 * The recorder samples the owner's position and sprite for 3.2 seconds and logs dash and non-dash
 * skill casts. One second in, it starts one phantom per wave multiplier, 0.55 seconds apart, and
 * each phantom walks the shared timeline and re-casts its actions at a scaled damage.
 * GenesisState's cast places a GenesisSupernovaField a short way ahead of the caster, in the form
 * the tracker has armed. The field then pulls or captures foes, deals damage on periodic ticks and
 * expires after 10 seconds. Owner death, a scene change or a run reset stops both effects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    /// <summary>
    /// One controller lives on each non-clone player. Recording state and live phantoms share its
    /// lists, so StopAllAndClean can tear both down in one call.
    /// </summary>
    internal sealed class FourDController : MonoBehaviour
    {
        /// <summary>
        /// Phantoms still replaying. While this list is non-empty, IsBusy reports true even after
        /// recording has ended.
        /// </summary>
        readonly List<TimeClone> activePhantoms = new List<TimeClone>();
        /// <summary>
        /// Handles for SpawnWaves and for every ReplaySinglePhantom, kept so that StopAllAndClean
        /// can stop them together.
        /// </summary>
        readonly List<Coroutine> activeRoutines = new List<Coroutine>();
        Player owner;
        /// <summary>
        /// subscribed stops the skill handlers from being added twice. streamStarted makes
        /// SpawnWaves start only once per recording.
        /// </summary>
        bool recording, subscribed, streamStarted;
        /// <summary>
        /// recordElapsed counts unpaused seconds since BeginRecording. nextSampleAt is the
        /// recording time at which the next movement sample is due.
        /// </summary>
        float recordElapsed, nextSampleAt;
        FourDTimeline currentTimeline;
        /// <summary>
        /// The scene the recording belongs to. Any mismatch with the active scene aborts recording
        /// and replay.
        /// </summary>
        Scene activeScene;

        /// <summary>
        /// Returns false for a null player or a player with no controller. Otherwise it is true
        /// while recording or while any phantom is alive.
        /// </summary>
        internal static bool IsBusy(Player player)
        {
            if (player == null) { return false; }
            FourDController controller = player.GetComponent<FourDController>();
            return controller != null && (controller.recording || controller.activePhantoms.Count > 0);
        }

        /// <summary>
        /// Clones get null, so a phantom can never start its own recording. Otherwise the existing
        /// component is reused or a new one is added, and owner is rebound on every call.
        /// </summary>
        internal static FourDController For(Player player)
        {
            if (player == null || TimeClone.IsClone(player)) { return null; }
            FourDController controller = player.GetComponent<FourDController>() ?? player.gameObject.AddComponent<FourDController>();
            controller.owner = player;
            return controller;
        }

        /// <summary>
        /// Hooks scene changes and run start or reset, so phantoms and recordings never outlive the
        /// run or scene they began in.
        /// </summary>
        void Awake()
        {
            activeScene = SceneManager.GetActiveScene();
            SceneManager.activeSceneChanged += OnSceneChanged;
            RunData.runResetEventHandlers += StopAllAndClean;
            RunData.runStartEventHandlers += StopAllAndClean;
        }

        /// <summary>
        /// Removes the same static handlers, so the events no longer reach a destroyed component,
        /// then clears whatever is left.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            RunData.runResetEventHandlers -= StopAllAndClean;
            RunData.runStartEventHandlers -= StopAllAndClean;
            StopAllAndClean();
        }

        /// <summary>
        /// Disabling the player ends recording and despawns phantoms instead of leaving them
        /// mid-replay.
        /// </summary>
        void OnDisable() { StopAllAndClean(); }

        void OnSceneChanged(Scene oldScene, Scene newScene)
        {
            activeScene = newScene;
            StopAllAndClean();
        }

        /// <summary>
        /// Prefers the physics position, falling back to the transform when the owner has no
        /// rigidbody.
        /// </summary>
        Vector2 OwnerPosition() { return owner.rigidbody2D != null ? owner.rigidbody2D.position : (Vector2)owner.transform.position; }

        /// <summary>
        /// Ignored while already recording. Otherwise any earlier phantoms are cleared first, so a
        /// new cast replaces an unfinished replay. Each element of waves becomes one phantom with
        /// that damage scale.
        /// </summary>
        internal void BeginRecording(float[] waves)
        {
            if (owner == null || owner.IsDead || recording) { return; }
            StopAllAndClean();
            activeScene = SceneManager.GetActiveScene();
            recording = true;
            streamStarted = false;
            recordElapsed = 0f;
            nextSampleAt = 0f;
            currentTimeline = new FourDTimeline { Origin = OwnerPosition(), Waves = waves, Duration = TimeSpaceConfig.FourDRecordDuration };
            // Seeds a sample at offset 0, so the replay always has at least one move to read.
            currentTimeline.Moves.Add(new FourDTimeline.MoveSample
            {
                Position = currentTimeline.Origin,
                TimeOffset = 0f,
                Pose = owner.spriteRenderer == null ? null : owner.spriteRenderer.sprite,
                FlipX = owner.spriteRenderer != null && owner.spriteRenderer.flipX
            });
            if (!subscribed)
            {
                owner.skillExecEventHandlers += OnSkillExecuted;
                owner.skillEnterEventHandlers += OnSkillEntered;
                subscribed = true;
            }
            // The burst is drawn 0.4 units above the recording origin.
            ChaosBurst.Spawn(currentTimeline.Origin + Vector2.up * 0.4f, 6);
            SoundManager.PlayWithDistAndSPR("ChaosBeamStart", currentTimeline.Origin, 0.55f);
        }

        /// <summary>
        /// Dashes are logged when entered and other skills when executed. The two handlers filter
        /// isDash in opposite ways, so each skill is logged once.
        /// </summary>
        void OnSkillEntered(Player.SkillState skill)
        {
            if (!recording || skill == null || !skill.isDash) { return; }
            RecordAction(skill, true);
        }

        void OnSkillExecuted(Player.SkillState skill)
        {
            if (!recording || skill == null || skill.isDash) { return; }
            RecordAction(skill, false);
        }

        /// <summary>
        /// Skips logging while ArcanaExecutionGuard reports a 4D or mirror execution, and skips
        /// summon skills and forbidden non-recursive skills.
        /// </summary>
        void RecordAction(Player.SkillState skill, bool isDash)
        {
            if (owner == null || currentTimeline == null) { return; }
            if (ArcanaExecutionGuard.IsFourDActive || ArcanaExecutionGuard.IsMirrorActive) { return; }
            if (skill.isSummonSkill || ArcanaExecutionGuard.IsNonRecursiveForbiddenSkill(skill.skillID)) { return; }
            Vector2 position = OwnerPosition();
            // With near-zero input (sqrMagnitude 0.001 is a length of about 0.03), the aim comes
            // from BorrowPositionState instead.
            Vector2 aim = skill.inputVector.sqrMagnitude > 0.001f ? skill.inputVector.normalized : BorrowPositionState.ResolveAimVector(owner, Vector2.zero);
            // The default distance is 5. Mouse aim replaces it with the cursor distance clamped to
            // 0.75–12, so a cursor 20 units away records 12.
            float aimDistance = 5f;
            if (owner.inputDevice != null && owner.inputDevice.IsMouseAim && Camera.main != null)
            {
                Vector2 mouse = Camera.main.ScreenToWorldPoint(Input.mousePosition);
                aimDistance = Mathf.Clamp(Vector2.Distance(position, mouse), 0.75f, 12f);
            }
            currentTimeline.Actions.Add(new FourDTimeline.ActionSample
            {
                TimeOffset = recordElapsed,
                SkillId = skill.skillID,
                Position = position,
                Aim = aim,
                AimDistance = aimDistance,
                Empowered = skill.IsEmpowered,
                Ultimate = skill.isUltimate,
                IsDash = isDash
            });
        }

        /// <summary>
        /// Time stops while ChaosTimeStop is active, so recorded offsets exclude frozen time and
        /// the phantoms replay with that pause removed.
        /// </summary>
        void Update()
        {
            if (!recording) { return; }
            if (owner == null || owner.IsDead || SceneManager.GetActiveScene() != activeScene)
            {
                StopAllAndClean(); return;
            }
            if (ChaosTimeStop.Active) { return; }
            recordElapsed += Time.deltaTime;
            // Clamping to Duration makes the last sample land exactly at 3.2 even after a long
            // frame.
            float t = Mathf.Min(recordElapsed, currentTimeline.Duration);
            if (t >= nextSampleAt || t >= currentTimeline.Duration)
            {
                // Samples at most once per frame and at least 0.04 s apart. A single 0.1 s frame
                // still adds only one sample.
                nextSampleAt = t + TimeSpaceConfig.FourDSampleInterval;
                currentTimeline.Moves.Add(new FourDTimeline.MoveSample
                {
                    TimeOffset = t,
                    Position = OwnerPosition(),
                    Pose = owner.spriteRenderer == null ? null : owner.spriteRenderer.sprite,
                    FlipX = owner.spriteRenderer != null && owner.spriteRenderer.flipX
                });
            }
            // Phantoms hold the same timeline object, so samples added later are still read. The
            // first phantom trails the live recording by about one second.
            if (!streamStarted && t >= 1f)
            {
                streamStarted = true;
                activeRoutines.Add(StartCoroutine(SpawnWaves(currentTimeline)));
            }
            // Recording ends here, but the running coroutines still hold the timeline.
            if (t >= currentTimeline.Duration) { FinishRecording(); }
        }

        /// <summary>
        /// Only the controller's reference is dropped. The replays keep their own reference to the
        /// timeline and keep going.
        /// </summary>
        void FinishRecording()
        {
            recording = false;
            Unsubscribe();
            currentTimeline = null;
        }

        /// <summary>
        /// The same abort conditions that Update uses, checked by the coroutines every frame.
        /// </summary>
        bool Interrupted() { return owner == null || owner.IsDead || SceneManager.GetActiveScene() != activeScene; }

        /// <summary>
        /// Starts one phantom per multiplier, waiting 0.55 s of unpaused time between them. Tints
        /// cycle every four waves, so a fifth wave reuses the first tint.
        /// </summary>
        IEnumerator SpawnWaves(FourDTimeline timeline)
        {
            float[] mults = timeline.Waves;
            Color[] tints =
            {
                new Color(0.32f, 0.92f, 0.98f, 0.62f),
                new Color(0.35f, 0.95f, 0.62f, 0.56f),
                new Color(0.45f, 0.68f, 1f, 0.5f),
                new Color(0.78f, 0.48f, 1f, 0.44f)
            };
            for (int wave = 0; wave < mults.Length; wave++)
            {
                if (Interrupted()) { yield break; }
                activeRoutines.Add(StartCoroutine(ReplaySinglePhantom(timeline, mults[wave], tints[wave % tints.Length])));
                // No wait is added after the last wave.
                if (wave < mults.Length - 1)
                {
                    float wait = TimeSpaceConfig.FourDWaveStagger;
                    while (wait > 0f)
                    {
                        if (Interrupted()) { yield break; }
                        if (!ChaosTimeStop.Active) { wait -= Time.deltaTime; }
                        yield return null;
                    }
                }
            }
        }

        /// <summary>
        /// The phantom's health is the owner's health stat rounded, with a floor of 1. The options
        /// make it untargetable and stop it using relics or overdrive.
        /// </summary>
        IEnumerator ReplaySinglePhantom(FourDTimeline timeline, float damageScale, Color tint)
        {
            TimeCloneOptions options = new TimeCloneOptions { SkipRelics = true, Untargetable = true, NoOverdrive = true, DamageScale = damageScale, IsFourD = true, CustomTint = tint };
            TimeClone phantom = TimeClone.SpawnConfigured(owner, timeline.Origin, false, Mathf.Max(1, Mathf.RoundToInt(owner.health.healthStat.ModifiedValue)), options, null);
            // If the spawn fails, this replay ends with nothing to clean up.
            if (phantom == null) { yield break; }
            activePhantoms.Add(phantom);
            try
            {
                // Waits one frame after spawning before the phantom starts moving.
                yield return null;
                float elapsed = 0f;
                int moveIdx = 0, actionIdx = 0;
                // Each frame's step is capped at 0.05 s, so a hitch slows the replay instead of
                // jumping it. A 0.2 s frame advances it only 0.05 s.
                while (elapsed <= timeline.Duration)
                {
                    if (Interrupted() || phantom == null || phantom.Actor == null) { yield break; }
                    if (!ChaosTimeStop.Active)
                    {
                        elapsed += Mathf.Min(Time.deltaTime, 0.05f);
                        // Moves to the last sample at or before elapsed. The lists only grow, so
                        // the index only moves forward.
                        while (moveIdx + 1 < timeline.Moves.Count && timeline.Moves[moveIdx + 1].TimeOffset <= elapsed) { moveIdx++; }
                        Vector2 position = timeline.Moves[moveIdx].Position;
                        if (moveIdx + 1 < timeline.Moves.Count)
                        {
                            FourDTimeline.MoveSample from = timeline.Moves[moveIdx], to = timeline.Moves[moveIdx + 1];
                            float span = Mathf.Max(0.001f, to.TimeOffset - from.TimeOffset);
                            // Interpolates between neighbouring samples. With a sample at 0.40 s
                            // at (0,0), the next at 0.44 s at (2,0) and elapsed 0.43, the fraction
                            // is 0.75 and the position is (1.5,0). The 0.001 floor keeps equal
                            // offsets from dividing by zero.
                            position = Vector2.Lerp(from.Position, to.Position, Mathf.Clamp01((elapsed - from.TimeOffset) / span));
                        }
                        // SwapOffset is added to both the body and each cast origin, so the
                        // phantom and its casts shift together.
                        position += phantom.SwapOffset;
                        phantom.transform.position = position;
                        if (phantom.Actor.rigidbody2D != null) { phantom.Actor.rigidbody2D.position = position; }
                        if (phantom.Actor.spriteRenderer != null) { phantom.Pose(timeline.Moves[moveIdx].Pose, timeline.Moves[moveIdx].FlipX); }
                        // Fires, in recorded order, every action whose offset has passed. Several
                        // can fire in one frame.
                        while (actionIdx < timeline.Actions.Count && timeline.Actions[actionIdx].TimeOffset <= elapsed)
                        {
                            FourDTimeline.ActionSample action = timeline.Actions[actionIdx++];
                            // Both depth counters are raised around each cast and lowered in
                            // finally, so a throwing cast does not leave them raised.
                            ArcanaExecutionGuard.FourDDepth++;
                            ArcanaExecutionGuard.SuppressOverdriveDepth++;
                            try { phantom.ExecuteMirroredCast(action.SkillId, action.Position + phantom.SwapOffset, action.Aim, action.AimDistance, action.Empowered, action.Ultimate); }
                            finally
                            {
                                ArcanaExecutionGuard.SuppressOverdriveDepth--;
                                ArcanaExecutionGuard.FourDDepth--;
                            }
                        }
                    }
                    yield return null;
                }
            }
            finally
            {
                // Runs when the loop finishes or breaks out. It removes the phantom from the list
                // and despawns it.
                if (phantom != null)
                {
                    activePhantoms.Remove(phantom);
                    phantom.Despawn();
                }
            }
        }

        /// <summary>
        /// Handlers are detached only while the owner still exists, but the flag is reset either
        /// way so the next recording subscribes again.
        /// </summary>
        void Unsubscribe()
        {
            if (subscribed && owner != null)
            {
                owner.skillExecEventHandlers -= OnSkillExecuted;
                owner.skillEnterEventHandlers -= OnSkillEntered;
            }
            subscribed = false;
        }

        /// <summary>
        /// Can be called repeatedly. Each call stops recording, detaches the handlers, stops every
        /// coroutine, despawns every phantom and empties both lists.
        /// </summary>
        internal void StopAllAndClean()
        {
            recording = false;
            currentTimeline = null;
            Unsubscribe();
            for (int i = 0; i < activeRoutines.Count; i++) { if (activeRoutines[i] != null) { StopCoroutine(activeRoutines[i]); } }
            activeRoutines.Clear();
            for (int i = 0; i < activePhantoms.Count; i++) { if (activePhantoms[i] != null) { activePhantoms[i].Despawn(); } }
            activePhantoms.Clear();
        }
    }

    /// <summary>
    /// Only the signature variant does anything: Cast and IsReady both require isSignature.
    /// </summary>
    public sealed class GenesisState : ChaosStandardState
    {
        internal const string SelfDamageSkillId = "PersonalSpaceGenesis.SelfDamage";

        /// <summary>
        /// Readiness needs the signature variant plus the base checks. Overdrive readiness needs
        /// only the signature.
        /// </summary>
        public override bool IsReady() { return isSignature && base.IsReady(); }
        public override bool IsOverdriveReady() { return isSignature; }
        internal Player Caster { get { return parent; } }

        public GenesisState(FSM fsm, Player p) : base("PersonalSpaceGenesis", fsm, p)
        {
            isProjectileSkill = true;
            hasSignatureVariant = true;
            signatureUnlocked = true;
        }

        internal static SkillStats CreateStats()
        {
            SkillStats s = new SkillStats();
            s.ID = new[] { "PersonalSpaceGenesis" };
            s.elementType = new[] { "时间" };
            s.targetNames = new[] { Globals.enemyHBStr };
            s.cooldown = new[] { 18f, 18f };
            s.duration = new[] { 10f };
            s.damage = new[] { 12, 15 };
            return s;
        }

        /// <summary>
        /// The direction comes from input, falling back to facing. The tracker's armed form is read
        /// before Toggle, so this cast uses the value from before the toggle.
        /// </summary>
        protected override void Cast()
        {
            if (!isSignature) { return; }
            GenesisTracker tracker = GenesisTracker.For(parent);
            if (tracker == null) { return; }
            Vector2 dir = inputVector.sqrMagnitude > 0.01f ? inputVector.normalized : Entity.GetFacingDirectionVector(parent.facingDirection);
            Vector2 from = parent.transform.position;
            // Casts a line up to 3.8 units toward upper walls, then steps 0.18 units back toward
            // the caster from the result.
            Vector2 center = Globals.GetLinecastVector(from, from + dir * 3.8f, ChaosCollisions.layerUpperWall) - dir * 0.18f;
            GenesisSupernovaField.Spawn(parent, center, tracker.BlackHoleArmed, IsEmpowered, isUltimate);
            tracker.Toggle();
        }
    }

    /// <summary>
    /// Lives for 10 s of unpaused time in either form. The star form blasts once at 9 s, and the
    /// black form captures anything close to its core.
    /// </summary>
    internal sealed class GenesisSupernovaField : MonoBehaviour
    {
        /// <summary>
        /// Scenery found in the latest scan. It is cleared and refilled every scan.
        /// </summary>
        readonly List<Entity> scenery = new List<Entity>();
        /// <summary>
        /// Per-player fractions of self-damage carried from one tick to the next.
        /// </summary>
        readonly Dictionary<Player, float> selfRemainders = new Dictionary<Player, float>();
        readonly List<SingularityCapture> captures = new List<SingularityCapture>();
        readonly List<Entity> actors = new List<Entity>();
        Player owner;
        /// <summary>
        /// exploded is set once, when the star blast fires. sanctuary comes from the TimeStarVeil
        /// relic: it doubles the radius, halves damage and exempts non-clone players from damage.
        /// </summary>
        bool black, enhanced, ultimate, exploded, sanctuary;
        /// <summary>
        /// The nearest uncaptured foe in the same room. It is chosen and chased only by ultimate
        /// casts.
        /// </summary>
        Entity pursuit;
        StellarOrbits planets;
        Evaporation evaporation;
        HorizonShots horizon;
        /// <summary>
        /// age is the lifetime. pulse counts down to the next damage tick, and scan counts down to
        /// the next target search.
        /// </summary>
        float age, pulse, scan;
        /// <summary>
        /// The Room at the spawn point, or null, which turns off all room limits.
        /// </summary>
        object room;
        Scene scene;
        internal bool Veiled { get { return sanctuary; } }
        /// <summary>
        /// True only for an enabled black-form field under 10 s old whose owner is alive.
        /// </summary>
        internal bool HoldingCore { get { return black && isActiveAndEnabled && age < 10f && owner != null && !owner.IsDead; } }
        int flareHits;
        /// <summary>
        /// A star reaches 8.25 and a black hole 9.3. Sanctuary doubles these to 16.5 and 18.6.
        /// </summary>
        float Radius { get { return (black ? 9.3f : 8.25f) * (sanctuary ? 2f : 1f); } }

        internal static void Spawn(Player p, UnityEngine.Vector2 center, bool black, bool enhanced, bool ultimate)
        {
            var gameObject = new GameObject(black ? "Event horizon" : "Stellar evolution");
            gameObject.transform.position = center;
            var f = gameObject.AddComponent<GenesisSupernovaField>();
            f.sanctuary = TimeRelics.Has(p, "TimeStarVeil");
            f.owner = p;
            f.black = black;
            f.enhanced = enhanced;
            f.ultimate = ultimate;
            f.room = ResolveRoomStub(center);
            f.scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // Only the black form gets the Evaporation child and HorizonShots.
            if (black)
            {
                var g = new GameObject("Evaporation");
                g.transform.SetParent(gameObject.transform, false);
                f.evaporation = g.AddComponent<Evaporation>();
                f.horizon = gameObject.AddComponent<HorizonShots>();
                f.horizon.Init(p);
            }
            // sanctuary and black must already be set here, because Radius depends on both.
            f.planets = new StellarOrbits(gameObject.transform, f.Radius, p, enhanced, ultimate, f.sanctuary, black);
            string prefix = black ? "Horizon" : "Sun";
            var core = TimeSkillIds.Art(prefix, center, TrialFrames.First(prefix, 240),
                Color.white, black ? 4.6f : 6.7599993f);
            core.transform.SetParent(gameObject.transform, true);
            core.sortingLayerName = "Overlay";
            core.sortingOrder = black ? 11 : 3;
            TrialFrames.Play(core, prefix, 240, 10f, false, false);
            string reachPrefix = black ? "GravityReach" : "SolarReach";
            var aura = TimeSkillIds.Art(reachPrefix, center, TrialFrames.First(reachPrefix, 24),
                new Color(1f, 1f, 1f, 0.6f), f.Radius * 96f / 45f);
            aura.transform.SetParent(gameObject.transform, true);
            aura.sortingLayerName = "FloorDoodad2"; aura.sortingOrder = 18;
            TrialFrames.Play(aura, reachPrefix, 24, black ? 1.6f : 3f, true, false);
            SoundManager.PlayWithDistAndSPR("ChaosBeamStart", center, 0.55f);
        }

        /// <summary>
        /// Returns the Room whose grid section holds the tile. It returns null when the grid is
        /// missing, the tile is out of bounds, the tile has no roomStub, or no section contains it.
        /// </summary>
        internal static object ResolveRoomStub(Vector2 pos)
        {
            if (Level.tileGrid == null || Level.GridRoomTupleList == null) { return null; }
            int r, c; ChaosPlazaElders.WorldToTile(pos, out r, out c);
            if (r < 0 || c < 0 || r >= Level.tileGrid.RowCount || c >= Level.tileGrid.ColCount) { return null; }
            Tile center = Level.tileGrid[r, c]; if (center == null || center.roomStub == null) { return null; }
            foreach (Tuple<TileGridSection, Room> tuple in Level.GridRoomTupleList)
            {
                TileGridSection s = tuple.First;
                if (r >= s.rowOffset && r < s.rowOffset + s.RowCount && c >= s.colOffset && c < s.colOffset + s.ColCount) { return tuple.Second; }
            }
            return null;
        }

        /// <summary>
        /// Destroys itself when the owner is gone or dead or the scene has changed. Everything
        /// freezes during ChaosTimeStop.
        /// </summary>
        void Update()
        {
            if (owner == null || owner.IsDead || scene != UnityEngine.SceneManagement.SceneManager.GetActiveScene())
            {
                Destroy(gameObject); return;
            }
            if (ChaosTimeStop.Active) { return; }
            float dt = Time.deltaTime; age += dt; pulse -= dt; scan -= dt;
            Vector2 center = transform.position;
            // Rescans every 0.15 s, and every frame from 9 s until a star form explodes. Actors
            // are gathered 11 units wider near the blast (8.25 + 11 = 19.25 for a plain star), and
            // an ultimate field otherwise gathers them 5 units wider.
            if (scan <= 0f || (!black && age >= 9f && !exploded))
            {
                TrialCombat.CollectNearby(actors, owner, center, Radius + (!black && age >= 9f ? 11f : (ultimate ? 5f : 0f)));
                scan = 0.15f;
                scenery.Clear(); SceneryHits.Collect(scenery, center, Radius + (!black && age >= 9f ? 11f : 0f));
                // The pursuit target skips captured foes and foes in another room.
                if (ultimate)
                {
                    pursuit = null;
                    float nearest = float.MaxValue;
                    foreach (Entity e in actors)
                    {
                        if (e.GetComponent<SingularityCapture>() != null || OutsideRoom(e.transform.position)) { continue; }
                        float d = ((Vector2)e.transform.position - center).sqrMagnitude;
                        if (d < nearest) { nearest = d; pursuit = e; }
                    }
                }
            }
            // After 0.5 s, an ultimate field drifts 0.52 units per second toward its target. It
            // moves only if the line is clear and it stays in its room, and captives follow the
            // new centre.
            if (ultimate && pursuit != null && !exploded && age > 0.5f)
            {
                Vector2 next = Vector2.MoveTowards(center, pursuit.transform.position, 0.52f * dt);
                if (Globals.CheckLine(center, next, ChaosCollisions.layerUpperWall) && !OutsideRoom(next))
                {
                    transform.position = center = next;
                    foreach (SingularityCapture i in captures) { if (i != null) { i.FollowCenter(next); } }
                }
            }
            // In star form this is true for exactly one frame: the first frame at or after 9 s.
            bool blastDue = !black && age >= 9f && !exploded;
            if (black) { evaporation.Advance(age, dt); horizon.Advance(age, dt); }
            planets.Advance(center, age, dt, actors, scenery, blastDue, null);
            // Damage ticks come every 0.5 s for a black hole and every 1 s for a star. The blast
            // frame forces a tick.
            bool tick = pulse <= 0f || blastDue;
            if (tick) { pulse = black ? 0.5f : 1f; }
            foreach (Entity e in actors) { if (TrialCombat.Target(owner, e)) { Affect(e, dt, tick, blastDue); } }
            // The owner and living non-clone allies are passed through Affect too, unless the
            // owner is itself a clone.
            if (!TimeClone.IsClone(owner)) { Affect(owner, dt, tick, blastDue); if (GameController.activePlayers != null) { foreach (Player ally in GameController.activePlayers) { if (ally != null && ally != owner && !ally.IsDead && !TimeClone.IsClone(ally)) { Affect(ally, dt, tick, blastDue); } } } }
            // On ticks, scenery within Radius and in line of sight is hit, scaled by closeness.
            // The black form keeps hitting it; the star form stops after exploding.
            if (tick && (black || !exploded)) { foreach (Entity e in scenery) { if (!SceneryHits.Valid(e)) { continue; } Vector2 p = e.hurtBoxCollider.bounds.center; float d = Vector2.Distance(p, center); if (d <= Radius && Globals.CheckLine(center, p, ChaosCollisions.layerUpperWall)) { SceneryHits.Hit(owner, e, center, "PersonalSpaceGenesis", enhanced ? 2 : 1, Damage(1f - d / Radius, blastDue)); } } }
            if (blastDue)
            {
                exploded = true;
                CameraController.ShakeCamera(0.28f, false);
                SoundManager.PlayWithDistAndSPR("ImpactChaos", center, 0.9f);
                var shock = TimeSkillIds.Art("Burn front", center, TrialFrames.First("Firewave", 12), Color.white, Radius * 2f);
                shock.sortingLayerName = "FloorDoodad2"; shock.sortingOrder = 28; TrialFrames.Play(shock, "Firewave", 12, 0.48f, false, true);
            }
            // At 10 s a black hole releases its captives as expired, finishes evaporation and
            // scatters its horizon shots. Either form then destroys itself.
            if (age >= 10f) { if (black) { ReleaseCaptives(true); evaporation.Finish(null); horizon.Scatter(); SoundManager.PlayWithDistAndSPR("Teleport", center, 0.65f); } Destroy(gameObject); }
        }

        /// <summary>
        /// True only when the point resolves to a different room. A field with no room, or a point
        /// that does not resolve, counts as inside.
        /// </summary>
        bool OutsideRoom(Vector2 point)
        {
            if (room == null) { return false; }
            object target = ResolveRoomStub(point);
            return target != null && room != target;
        }

        /// <summary>
        /// Ranges from 3 at the edge to 10 at the centre.
        /// </summary>
        internal static float HorizonPower(float heat) { return 3f + heat * 7f; }
        /// <summary>
        /// A black hole deals 3–10, a star blast 12–18, and a star tick 1 + heat, halved before 6
        /// s. For example, an ultimate star blast at heat 0.5 gives 15 × 1.35 = 20.25, which rounds
        /// to 20.
        /// </summary>
        int Damage(float heat, bool blast) { return Mathf.RoundToInt((black ? HorizonPower(heat) : blast ? 12f + heat * 6f : ((age < 6f ? 0.5f : 1f) * (1f + heat)))
            * (sanctuary ? .5f : 1f) * (enhanced ? 1.25f : 1f) * (ultimate ? 1.35f : 1f)); }
        /// <summary>
        /// Captives are released as not expired when the field is disabled.
        /// </summary>
        void OnDisable() { ReleaseCaptives(false); }
        void ReleaseCaptives(bool expired) { foreach (SingularityCapture c in captures) { if (c != null) { c.Release(expired); } } captures.Clear(); }

        /// <summary>
        /// In order, the checks reject targets outside Radius or the room, ClockElderActor, blocked
        /// line of sight, bosses in a protected phase and anything captured by another field.
        /// </summary>
        void Affect(Entity e, float dt, bool tick, bool blast)
        {
            Vector2 p = e.transform.position; Vector2 c = transform.position; float d = Vector2.Distance(p, c); if (d > Radius || OutsideRoom(p)) { return; }
            if (e.GetComponent<ClockElderActor>() != null) { return; }
            if (!Globals.CheckLine(p, c, ChaosCollisions.layerUpperWall)) { return; }
            if (BossSafetyHelper.IsBossOrMiniBoss(e) && BossSafetyHelper.IsInProtectedPhaseOrState(e)) { return; }
            SingularityCapture capture = e.GetComponent<SingularityCapture>();
            if (capture != null && capture.Host != this) { return; }
            if (capture == null)
            {
                // The black form waits 0.5 s before pulling or capturing, and the star form stops
                // pulling at 9 s. Pull strength eases from 6 to 3 for a black hole and from 0.68
                // to 0.32 for a star, and the blast pushes from 5 at the centre down to 1 at the
                // edge.
                if (!black || age >= .5f)
                {
                    // Captures start within 1.45 units before 9.9 s, except on targets that carry
                    // a RiftAssault.
                    if (black && d <= 1.45f && age < 9.9f && e.GetComponent<RiftAssault>() == null)
                    {
                        capture = SingularityCapture.Begin(this, e, c);
                        // Only captures whose Host is this field are tracked for release.
                        if (capture != null && capture.Host == this) { captures.Add(capture); }
                    }
                    else if (blast) { GravityPullUtility.TryPushDisplacement(e, c, Mathf.Lerp(5f, 1f, d / Radius)); }
                    else if (black || age < 9f) { GravityPullUtility.TryPullStep(e, c, black ? Mathf.Lerp(6f, 3f, d / Radius) : Mathf.Lerp(.68f, .32f, d / Radius), dt, true); }
                }
            }
            // Captured players are held but never damaged by the field.
            if (capture != null && e is Player) { return; }
            if (!tick || (!black && exploded)) { return; }
            // heat is 1 at the centre and 0 at the edge.
            float heat = 1f - d / Radius; int damage = Damage(heat, blast);
            bool self = e is Player && !TimeClone.IsClone((Player)e);
            // Non-clone players take a third of the damage, carrying the fraction. Two ticks of 4
            // deal 1 and then 1, leaving a carry of about 0.67. The result is capped at current
            // health minus 1, so the field is never lethal to them.
            if (self)
            {
                if (sanctuary) { return; }
                Player player = (Player)e;
                float carry;
                selfRemainders.TryGetValue(player, out carry);
                carry += damage / 3f; damage = Mathf.FloorToInt(carry);
                selfRemainders[player] = carry - damage;
                damage = Mathf.Min(damage, player.health.CurrentHealthValue - 1);
            }
            if (damage <= 0) { return; }
            // Health is read beforehand to tell whether the hit actually landed.
            int before = e.health.CurrentHealthValue;
            TrialCombat.Hit(owner, e, "PersonalSpaceGenesis", damage, c, enhanced);
            // Only the third blast hit on a non-player target that lowers its health heals the
            // owner by 8, and only with the TimeStellarCinder relic.
            if (blast && !self && e.health.CurrentHealthValue < before && ++flareHits == 3 && TimeRelics.Has(owner, "TimeStellarCinder")) { BloodLink.Heal(owner, 8); }
        }
    }
}
