/*
 * Runs a three-phase boss duel on top of the native final boss room. Begin attaches it to the room
 * handler, disables the native boss and NPC, and lines up the players. Greeting then hands control
 * to Update: phase 1 is a heart behind four seals and sweeping hands, phase 2 is two mirrored
 * echoes, and phase 3 runs page-based move combos with sun and black-hole skies. Each phase ends
 * through BeginTransition and LastSeconds, which freeze players, take or return cards, and chain
 * into SplitHour, Rewind, Finish or Dismiss. Static members let damage hooks elsewhere read the
 * live duel and clamp damage through Room, ProtectThreshold and LimitHealth.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace TelveNia { internal sealed class ClockElderTrial : MonoBehaviour { private Vector2 center; private LoopNpc elder; private Animator animationDriver; private SpriteRenderer dial; private ElderGauge gauge; private bool returned, quickened; private ElderMotion motion; private ClockElderActor shell; private GameObject nativeAura; private SpriteRenderer fury; private TimeClone survivor; private bool lone; private Transform nativeGlass; private float exposed, echoDue; private Entity echoSource; private const float Flinch = .22f; private int lastHp; private float stagger; private static Enemy keeper;
 /// <summary>
 /// Opening is how long the heart stays exposed after all seals break; the first RecoilTime of that
 /// window is drawn as recoil. sealRound counts how many times the seals were bound, which decides
 /// whether broken seals drop health or platinum.
 /// </summary>
 private const float Opening = 2.6f, RecoilTime = .22f; private int sealRound, phase; private bool sealedGlass, active; private float age, turn; private Enemy heart; private float trialIntro; private SpriteRenderer hub; private GameObject arenaRoot, torchRoot;
 /// <summary>
 /// During the phase-3 Rift, thrust is the travelling blade and marked is the first player it
 /// touched. That player then takes cuts at cutDue intervals. mirrors is the root of the current
 /// three-node mirror domain and mirrorStrike counts how many of its edges have struck.
 /// </summary>
 private Vector2 thrustDir, origin; private float travel; private SpriteRenderer thrust; private Player marked; private int cuts; private float cutDue; private Transform mirrors; private float mirrorAge; private int mirrorStrike; private ChaosTimeStop interlude;
 /// <summary>
 /// page and cursor index into Pages. edge counts the cuts already made by the current page move.
 /// reflected collects damage the heart takes during a Reversal windup, and it becomes that move's
 /// strike damage.
 /// </summary>
 private int page, cursor, edge, reflected; private float restTick; private bool interrupted; private float trailTime; private int trailCount; private string eraserCategory;
 /// <summary>
 /// duel is the single live instance that the static hooks read. allowance is how much damage the
 /// heart can still take in the current unguarded window before the gathering check forces the next
 /// step. pendingHorizon queues the black-hole sky for the next suitable moment.
 /// </summary>
 private SpriteRenderer entrance, exit, ward; private Vector2 inPoint, outPoint, entryDir, exitDir; private float gatesLeft, wardLeft; private static ClockElderTrial duel; private int allowance; private bool pendingHorizon, restoringTwins, returningHome;
 /// <summary>
 /// Falling worlds start every FallInterval seconds of sky time, and each one takes Descent seconds
 /// to spiral into the core.
 /// </summary>
 private float nextFall; private int fallIndex; private const float Descent = 4.6f, FallInterval = .74666667f; private int healed; private Transform drainAnchor;
 /// <summary>
 /// A move is cast, then beat counts up: it fires at wind, and the next move starts after wind plus
 /// recovery. start, aim and landing are snapshots taken at cast time. anchor holds the position
 /// that Return goes back to.
 /// </summary>
 private Move move; private int sequence; private float comboTime; private bool fired, eclipse, guarded, facing; private float beat, wind, recovery; private Vector2 start, aim, landing, anchor; private SpriteRenderer guide, miniDial, star, limit; private float clockAge, skyAge; private bool black; private GameObject sky; private StellarOrbits orbits; private Evaporation radiation; private Sprite[] starFrames, edgeFrames; private Action<int, Vector2, Vector2, float> planetHit; private float corona; private KeeperRhythm rhythm; private bool portalStep; private int steps;
 /// <summary>
 /// nextHit holds each player's next allowed hit time, and Damage and ImpactWorld both use it. A
 /// player hit by a hand is briefly safe from planets as well.
 /// </summary>
 private readonly List<Entity> actors = new List<Entity>(); private readonly List<SpriteRenderer> hands = new List<SpriteRenderer>(); private readonly Dictionary<Player, float> nextHit = new Dictionary<Player, float>(); private readonly List<EmberBed> beds = new List<EmberBed>();
 /// <summary>
 /// nodes and shades are the three corners and figures of the mirror domain. caught and pinned are
 /// parallel lists: the same index gives a frozen player and the position that player is held at.
 /// </summary>
 private readonly Vector2[] nodes = new Vector2[3]; private readonly SpriteRenderer[] shades = new SpriteRenderer[3]; private readonly List<Player> caught = new List<Player>(); private readonly List<Vector2> pinned = new List<Vector2>();
 /// <summary>
 /// cue, origins and ends are parallel slots for up to four preview lines, written by Warn and
 /// consumed by Edge. trail keeps five past target positions, newest first.
 /// </summary>
 private readonly SpriteRenderer[] cue = new SpriteRenderer[4]; private readonly Vector2[] origins = new Vector2[4], ends = new Vector2[4]; private readonly Vector2[] trail = new Vector2[5]; private readonly List<ChaosEraser> finales = new List<ChaosEraser>();
 /// <summary>
 /// guardScan is a fixed 64-slot buffer for the ward's overlap query, so colliders beyond the first
 /// 64 found are not examined in that frame.
 /// </summary>
 private readonly List<Bolt> volley = new List<Bolt>(12); private readonly Collider2D[] guardScan = new Collider2D[64]; private readonly List<FallingWorld> falling = new List<FallingWorld>(7);
 /// <summary>
 /// Index 0 and 1 match actors[0] and actors[1] in phase 2. echoFeet holds each twin's last living
 /// position for reward drops, maximum their starting health, and resting and visible the power-up
 /// overlay and the sprite visibility it hid.
 /// </summary>
 private readonly Vector2[] echoFeet = new Vector2[2]; private readonly int[] maximum = new int[2]; private readonly SpriteRenderer[] resting = new SpriteRenderer[2]; private readonly bool[] visible = new bool[2]; private Sprite[] powerFrames = new Sprite[0];
 private readonly List<Effect> effects = new List<Effect>(); private readonly List<Stop> stops = new List<Stop>(); private readonly List<RepeatHit> repeats = new List<RepeatHit>(); private readonly SpriteRenderer[] spokes = new SpriteRenderer[3];
 /// <summary>
 /// captured lists players currently held by the black hole. ejected stores the sky time at which a
 /// player was thrown out, which grants one second free of pull and capture. solarContact stores
 /// each player's next allowed sun-contact hit time.
 /// </summary>
 private readonly List<SingularityCapture> captured = new List<SingularityCapture>(); private readonly Dictionary<Player, float> ejected = new Dictionary<Player, float>(); private readonly Dictionary<Player, float> solarContact = new Dictionary<Player, float>();
 /// <summary>
 /// Index 0 is the hour hand and index 1 the minute hand in phase 1. Rates are degrees per unit of
 /// turn, and their negative values make the hands rotate clockwise. HandDamage belongs to the
 /// three compass spokes.
 /// </summary>
 private static readonly float[] Lengths = { 7.7f, 11.6f }; private static readonly float[] Rates = { -23, -37 }; private static readonly int[] HandDamage = { 30, 22, 14 };
 /// <summary>
 /// There is one multiplier per entry of Pages, and TickPattern multiplies it by a further 1.08 for
 /// most phase-3 moves.
 /// </summary>
 private static readonly float[] Tempo = { 1.04f, 1, 1.13f, .95f, 1.18f, 1.08f, 1.14f, 1.02f, 1.11f };
 /// <summary>
 /// Spin is degrees per second and Span is the length of each of the three compass spokes.
 /// </summary>
 private static readonly float[] Spin = { 30, 86, 184 }; private static readonly float[] Span = { 1.74f, 2.56f, 3.12f };
 /// <summary>
 /// These sun radii are sampled every 8 animation frames and interpolated between neighbours. The
 /// sun frame never goes past 185, so frame/8 + 1 is at most 24, the last valid index.
 /// </summary>
 private static readonly float[] solarRadius = { 7, 9, 9, 10, 13, 14, 14, 16, 17, 19, 19, 20, 21, 21, 21, 21, 23, 24, 24, 26, 28, 28, 28, 29, 29 };
 /// <summary>
 /// The phase-1 loop, which is read as First[sequence % 21] each time a move finishes.
 /// </summary>
 private static readonly Move[] First = { Move.Fold, Move.Step, Move.Rift, Move.Return, Move.Rest, Move.Ward, Move.Volley, Move.Step, Move.Sweep, Move.Rest, Move.Mirrors, Move.Step, Move.Rift, Move.Sand, Move.Return, Move.Rest, Move.Fold, Move.Sand, Move.Step, Move.Volley, Move.Rest };
 /// <summary>
 /// The phase-3 combo pages. Each page ends with Rest, and AdvanceCombo only lets that Rest play
 /// once enough combo time has passed.
 /// </summary>
 private static readonly Move[][] Pages = {
  new[] { Move.Step, Move.Rift, Move.Lunge, Move.Sweep, Move.Return, Move.Compass, Move.Lunge, Move.Rest },
  new[] { Move.Step, Move.Scythe, Move.Lunge, Move.Pendulum, Move.Lunge, Move.Scythe, Move.Rest },
  new[] { Move.Ward, Move.GateCut, Move.Step, Move.Mirrors, Move.Return, Move.RewindCut, Move.Lunge, Move.Sweep, Move.Rest },
  new[] { Move.Reversal, Move.Step, Move.Cross, Move.Lunge, Move.Rift, Move.Return, Move.Scythe, Move.Rest },
  new[] { Move.Sand, Move.Step, Move.Lunge, Move.Bellfall, Move.Step, Move.Sweep, Move.Return, Move.Lunge, Move.Rest },
  new[] { Move.Mirrors, Move.Step, Move.Scythe, Move.GateCut, Move.Lunge, Move.Rift, Move.Step, Move.Sweep, Move.Rest },
  new[] { Move.Compass, Move.Bellfall, Move.Step, Move.Cross, Move.Lunge, Move.Scythe, Move.Pendulum, Move.Rest },
  new[] { Move.GateCut, Move.Sand, Move.Step, Move.RewindCut, Move.Return, Move.Bellfall, Move.Lunge, Move.Scythe, Move.Rest },
  new[] { Move.Reversal, Move.Step, Move.Pendulum, Move.GateCut, Move.Lunge, Move.Scythe, Move.Rift, Move.Rest } };
 /// <summary>
 /// Compares through object so that a destroyed keeper still matches by identity and is not hidden
 /// by Unity's overloaded equality.
 /// </summary>
 internal static bool IsKeeper(Entity e) { return (object)e != null && (object)e == (object)keeper; }
 /// <summary>
 /// True only when e is the current keeper and it is either invulnerable or has its ignore-hurt
 /// stat set, for example while guarded.
 /// </summary>
 internal static bool Protected(MonoBehaviour e) { return (object)e == (object)keeper && keeper != null && keeper.health != null && (keeper.health.invulnerable || keeper.health.ignoreHurtVarStat.CurrentValue); }
 /// <summary>
 /// Phase-3 heart health: 800 in the first fight and 1200 after the return. It also caps
 /// HealAtRest, sets the eclipse threshold at half, and sizes the guard allowance.
 /// </summary>
 private int FinalHealth { get { return returned ? 1200 : 800; } }
 /// <summary>
 /// Set by BeginTransition and cleared when SplitHour or Rewind finishes, or when LastSeconds finds
 /// no living player. LateUpdate uses it to hold the hourglass in place.
 /// </summary>
 internal static bool Rewinding { get; private set; }
 /// <summary>
 /// Returns false and changes nothing if the handler, native boss or arena is missing, if a duel is
 /// already attached, or if there are no players. Otherwise it records the native eraser category,
 /// enters practice mode and reads the spawn point from a private field.
 /// </summary>
 internal static bool Begin(LoopNpc npc) { var handler = FindObjectOfType<FinalBossRoomEventHandler>(); var native = FindObjectOfType<FinalBoss>(); var arena = GameObject.Find("FinalBossArena"); if (handler == null || native == null || arena == null || handler.GetComponent<ClockElderTrial>() != null || GameController.activePlayers == null || GameController.activePlayers.Length == 0) return false; var duel = handler.gameObject.AddComponent<ClockElderTrial>(); ClockElderTrial.duel = duel; duel.eraserCategory = native.skillCategory; duel.elder = npc; duel.animationDriver = npc.GetComponentInChildren<Animator>(); ElderRun.Enter(ClockElderVisit.Practice); duel.center = (Vector2)(Vector3)AccessTools.Field(typeof(BossRoomEventHandler), "bossSpawnPosition").GetValue(handler);
  // The native script stops and its colliders are disabled.
  handler.StopAllCoroutines(); handler.enabled = false; foreach (var nativeCollider in handler.GetComponents<Collider2D>()) nativeCollider.enabled = false;
  // The aura and hourglass are read through reflection before the native boss is deactivated;
  // either can come back null, and later code checks for that. NPC colliders are switched off so
  // the hidden elder cannot be touched.
  duel.nativeAura = AccessTools.Field(typeof(FinalBoss), "superAuraObj")?.GetValue(native) as GameObject; duel.nativeGlass = AccessTools.Field(typeof(LoopNpc), "hourglassTrans")?.GetValue(npc) as Transform; duel.PreloadMusic(); native.gameObject.SetActive(false); duel.arenaRoot = arena; duel.torchRoot = GameObject.Find("FinalBossStage/Lights") ?? GameObject.Find("Lights"); npc.enabled = false; foreach (var collider in npc.GetComponentsInChildren<Collider2D>()) collider.enabled = false;
  // The NPC is parked at the center and hidden, and ElderMotion draws the elder from the NPC's
  // sprite from here on.
  npc.transform.position = duel.center; duel.motion = new ElderMotion(duel.transform, duel.center, npc.sprite); npc.gameObject.SetActive(false); duel.motion.Draw(duel.center, false, ElderPose.Rest, 0, 0, false, false);
  duel.gauge = handler.gameObject.AddComponent<ElderGauge>();
  // Living players are spread 1.6 units apart, 3.4 below the center. With three players the
  // offsets are -1.6, 0 and 1.6. If the teleport fails, the position is written directly to the
  // transform and the rigidbody.
  var placed = 0; foreach (var player in GameController.activePlayers) { if (player == null || player.IsDead) continue; var place = duel.center + new Vector2((placed++ - (GameController.activePlayers.Length - 1) * .5f) * 1.6f, -3.4f); if (!player.TeleportToArea(place, false, false, false)) { player.transform.position = place; player.rigidbody2D.position = place; } }
  // The dial stays hidden until RaiseArena fades it in. Greeting continues the opening as a
  // coroutine, so Begin returns at once.
  var dialView = ClockElderArt.Place(duel.transform, "Thirteenth hour", ClockElderArt.Dial, duel.center, 26.4f, true, 12); dialView.enabled = false; duel.dial = dialView; duel.StartCoroutine(duel.Greeting()); return true; }
 /// <summary>
 /// Builds the arena first, then keeps the elder posed until AdvanceGreeting reports that the
 /// greeting is finished. The elder bows for the first 0.72 seconds and rests after that.
 /// </summary>
 private IEnumerator Greeting() { yield return StartCoroutine(RaiseArena());
  while (!ClockElderChoice.AdvanceGreeting()) { trialIntro += Time.deltaTime; motion.Draw(center, false, trialIntro < .72f ? ElderPose.Bow : ElderPose.Rest, trialIntro < .72f ? Mathf.Sin(trialIntro * 4.36f) : Mathf.Repeat(trialIntro * .75f, 1), 0, false, false); yield return null; }
  StartPhase(1); StartCoroutine(StartDuelMusic()); }
 /// <summary>
 /// Every spawned actor is appended to actors. The order is a rule: the heart is index 0 and the
 /// four seals are 1 to 4, and CheckGlass and the seal check in Update rely on that order.
 /// </summary>
 private Enemy Actor(string prefab, Vector2 pos, int hp, Sprite skin, bool fixedActor) { var enemy = Enemy.Spawn(prefab, pos, null, false, true, false, false, true);
  enemy.gameObject.SetActive(true); enemy.gameObject.AddComponent<ClockElderActor>().Configure(enemy, hp, skin, fixedActor); actors.Add(enemy); return enemy; }
 /// <summary>
 /// Does nothing if the animator is missing, disabled, has no controller, or lacks the state on
 /// layer 0. Otherwise the state restarts from time 0.
 /// </summary>
 private void Animate(string state) { if (animationDriver == null || !animationDriver.isActiveAndEnabled || animationDriver.runtimeAnimatorController == null || animationDriver.layerCount == 0) return; var hash = Animator.StringToHash(state); if (animationDriver.HasState(0, hash)) animationDriver.Play(hash, 0, 0); }
 /// <summary>
 /// Removes the phase-1 hands and pivot and every running move effect. The native aura is hidden
 /// only if the lone-survivor step had turned it on.
 /// </summary>
 private void ClearAttacks() { foreach (var hand in hands) if (hand != null) Destroy(hand.gameObject); if (hub != null) Destroy(hub.gameObject); hands.Clear(); ClearSequence(); motion?.Hide(); if (fury != null) Destroy(fury.gameObject); if (nativeAura != null && lone) nativeAura.SetActive(false); }
 /// <summary>
 /// Resets the per-phase timers and hit cooldowns and hides the NPC again, because Rewind shows it.
 /// </summary>
 private void StartPhase(int next) { ClearAttacks(); actors.Clear(); nextHit.Clear(); phase = next; age = turn = exposed = 0; active = true; elder.gameObject.SetActive(false);
  // The dial is clearly visible in phase 1 (alpha 0.52) and nearly transparent in later phases.
  dial.color = new Color(.85f, .75f, .92f, next == 1 ? .52f : .095f);
  // Phase 2 spawns exactly one actor per side, a clone or a fallback duelist, so TrackEchoes can
  // read actors[0] and actors[1]. The other phases spawn the heart at index 0 with 600 health in
  // phase 1 or FinalHealth in phase 3, and quickened carries over whether the fight was returned.
  echoSource = null; if (next == 2) { echoDue = 2.65f; SpawnEcho(-1); SpawnEcho(1); TrackEchoes(); }
  else { heart = Actor("Knight", center, next == 1 ? 600 : FinalHealth, null, true); rhythm = new KeeperRhythm(); steps = 0; keeper = heart; lastHp = heart.health.CurrentHealthValue; stagger = 0; shell = heart.GetComponent<ClockElderActor>(); if (next == 1) { sealRound = 0; BindSeals(); } else quickened = returned; ResetPattern(); }
  gauge.Show(actors, next, returned); }
 /// <summary>
 /// Cuts actors back to the heart alone, bumps the round and clears the drop bitmask. Seals sit at
 /// (∓4.35, ∓2.92) in the order bottom-left, bottom-right, top-left, top-right, and CheckGlass
 /// repeats the same order. Each seal has 31 health.
 /// </summary>
 private void BindSeals() { if (actors.Count > 1) actors.RemoveRange(1, actors.Count - 1); sealRound++; droppedGlass = 0; heart.health.invulnerable = sealedGlass = true; for (int i = 0; i < 4; i++) { var place = center + new Vector2((i % 2 == 0 ? -1 : 1) * 4.35f, (i < 2 ? -1 : 1) * 2.92f); Actor("Knight", place, 31, KeeperRig.Glass, true); Flash(place, 3, 2.2f, .5f, 0, false); }
  // Hand 0 uses the hour sprite and hand 1 the minute sprite. Each hand is thickened on y so its
  // visible width fits the strike radius that Update uses.
  hub = ClockElderArt.Place(transform, "Brass pivot", ClockElderArt.Hub, center, 1.36f, true, 19); for (int i = 0; i < 2; i++) { var h = ClockElderArt.Place(transform, "Clock hand", i == 0 ? ClockElderArt.Hour : ClockElderArt.Hand, center, Lengths[i], true, 15 + i); var scale = h.transform.localScale; scale.y = i == 0 ? 6.2f : 7.35f; h.transform.localScale = scale; hands.Add(h); } }
 /// <summary>
 /// Hands speed up as the heart weakens: 450 health or more gives 1, 300 to 449 gives 1.25, 180 to
 /// 299 gives 1.35, and below 180 gives 1.5. A heart at 320 health turns its hands at 1.25.
 /// </summary>
 private static float HandTempo(int hp) { return hp >= 180 ? hp >= 300 ? hp >= 450 ? 1 : 1.25f : 1.35f : 1.5f; }

 /// <summary>
 /// A negative side picks the first living player and any other side the last. With a single player
 /// both echoes copy the same player.
 /// </summary>
 private static Player EchoSource(int side) { var players = GameController.activePlayers; return side < 0 ? Array.Find(players, p => p != null && !p.IsDead) : Array.FindLast(players, p => p != null && !p.IsDead); }
 /// <summary>
 /// The two echoes stand 2.8 units left and right of the center.
 /// </summary>
 private void SpawnEcho(int side) { var source = EchoSource(side); var place = center + Vector2.right * (side * 2.8f);
  var options = new TimeCloneOptions { DamageScale = 1.03f, NoOverdrive = true, ElderMirror = true, CustomTint = side < 0 ? new Color(1, .8f, .72f) : new Color(1, .67f, .92f) };
  // Echo health is two thirds of the source's maximum health raised by 2%, and never below 3. A
  // maximum of 100 gives ceil(102) = 102, then 102 × 2 / 3 = 68. With no source it is 333.
  int hp = source == null ? 333 : Mathf.Max(3, Mathf.RoundToInt(Mathf.CeilToInt(source.health.healthStat.ModifiedValue * 1.02f) * 2 / 3f));
  // Any exception from the clone spawn is logged, and the fallback duelist is used instead.
  TimeClone clone = null; try { if (source != null) clone = TimeClone.SpawnConfigured(source, place, true, hp, options); } catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Mirror kit unavailable: " + e.GetBaseException().Message); }
  if (clone != null) { actors.Add(clone.Actor); return; }
  TelveNiaPlugin.Log.LogWarning("Clock elder: using a duelist for a loadout that could not be mirrored.");
  Actor("Contestant", place, hp, null, false); }
 /// <summary>
 /// An actor counts as alive only when it has positive health and its object is active in the
 /// hierarchy.
 /// </summary>
 private static bool Alive(Entity e) { return e != null && e.health != null && e.health.CurrentHealthValue > 0 && e.gameObject.activeInHierarchy; }
 /// <summary>
 /// Multiplies game time for the boss: 1.35 in phase 1 and 1.2 in phase 2. In phase 3 it is 1.07 at
 /// first, 1.31 once quickened, and 1.57 after the return.
 /// </summary>
 private float Pace { get { return phase == 1 ? 1.35f : phase == 2 ? 1.2f : returned ? 1.57f : quickened ? 1.31f : 1.07f; } }
 /// <summary>
 /// A 0.4 second grace period keeps the new echoes from being judged before they settle. After
 /// that, no living echo ends the phase, and a started recovery skips the rest of the frame.
 /// </summary>
 private void TickTwins(float dt) { Entity last = null; int alive = 0; foreach (var e in actors) if (Alive(e)) { alive++; last = e; } if (age < .4f) return;
  // The last living echo becomes echoSource, so Damage credits hazard hits to an echo that is
  // still present.
  if (alive == 0) { BeginTransition(LastSeconds()); return; } if (CheckRecovery()) return; echoSource = last;
  // A mirror domain is cast on the first living player every 5.7 seconds, or every 4.45 seconds
  // once one echo remains.
  if (age >= echoDue) { var target = System.Array.Find(GameController.activePlayers, p => p != null && !p.IsDead); if (target != null) MirrorAttack(target.transform.position); echoDue = age + (alive == 1 ? 4.45f : 5.7f); }
  TickArts(); if (alive != 1) return;
  // Runs once, when the second-to-last echo falls. The survivor's clone is enraged, the native
  // aura is moved under this object and shown, and a mantle effect is created that follows the
  // survivor.
  if (!lone) { lone = true; survivor = TimeClone.For(last); survivor?.Enrage();
    if (nativeAura != null) { nativeAura.transform.SetParent(transform, true); nativeAura.SetActive(true); }
    fury = ElderArt.Part(transform, "Chaos mantle", ElderArt.Fx(0, 0), last.transform.position, 3.5f, 7, false); SoundManager.PlayAudio("CrestSpinUp"); ChaosBurst.Spawn(last.transform.position, 12); }
  if (nativeAura != null) nativeAura.transform.position = last.transform.position;
  fury.transform.position = last.transform.position + Vector3.up * .91f; fury.sprite = ElderArt.Fx(0, Mathf.Repeat(age * 1.6f, 1)); fury.color = new Color(1, .87f, 1, .62f); }
 /// <summary>
 /// Skipped while a time stop is running or the game is paused, because a deltaTime of zero means
 /// no boss time passes.
 /// </summary>
 private void Update() { if (!active || ChaosTimeStop.Active || Time.deltaTime <= 0) return; var players = GameController.activePlayers; if (players == null) return;
  // When every player is down, the duel shuts itself off and hands the run state back through
  // ElderRun.
  var target = System.Array.Find(players, p => p != null && !p.IsDead); if (target == null) { active = false; EndDuelMusic(); ClearAttacks(); gauge.Clear(); ElderRun.Restore(); ElderRun.RestoreCards(); return; }
  // Frame time is capped at 0.1 and then scaled by Pace. A 0.2 second frame after the return
  // becomes 0.1 × 1.57 = 0.157. Phase 2 is handled entirely by TickTwins.
  var dt = Mathf.Min(Time.deltaTime, .1f) * Pace; if (phase == 2) { age += dt; TickTwins(dt); return; } if (phase == 1 && sealedGlass) CheckGlass();
  // A dead heart clears keeper so the static checks stop matching it, then starts the end-of-phase
  // sequence.
  if (!Alive(heart)) { keeper = null; BeginTransition(LastSeconds()); return; }
  // At half of FinalHealth (400, or 600 after the return) phase 3 turns quickened once: the
  // current sky closes and the black hole is queued.
  if (phase == 3 && !eclipse && heart.health.CurrentHealthValue <= FinalHealth / 2) { eclipse = quickened = true; EndSky(); pendingHorizon = true; }
  // A fresh hit while unguarded starts a short recoil.
  if (!guarded && stagger <= 0 && lastHp > heart.health.CurrentHealthValue) stagger = Flinch; lastHp = heart.health.CurrentHealthValue; stagger = Mathf.Max(0, stagger - dt);
  // gathering means the heart is unguarded and its damage allowance is spent. In phase 3 that cuts
  // the current rest short.
  age += dt; var gathering = !guarded && allowance <= 0; if (gathering && phase == 3) interrupted = true;
  var readyNow = !gathering && rhythm.Advance(heart, Time.deltaTime, phase == 1 ? 1.15f : 1.35f);
  // When the rhythm reports ready in phase 3, the move pattern is frozen for this frame; only the
  // idle or recoil pose is drawn and running effects continue.
  if (readyNow && phase == 3) { interrupted = true; motion.Draw(heart.transform.position, facing, stagger > 0 ? ElderPose.Recoil : ElderPose.Rest, stagger > 0 ? 1 - stagger / Flinch : Mathf.Repeat(age * 1.4f, 1), age, false, true); TickEffects(dt); return; }
  // When all four seals are down the heart opens. Guard(false) grants the phase-1 allowance of 210
  // because the heart was guarded while sealed.
  if (phase == 1) { if (sealedGlass && !Alive(actors[1]) && !Alive(actors[2]) && !Alive(actors[3]) && !Alive(actors[4])) { ClearAttacks(); sealedGlass = heart.health.invulnerable = false; exposed = Opening; Guard(false); Flash(heart.transform.position, 5, 3.5f, .45f, 0, false); SoundManager.PlayWithDistAndSPR("ImpactChaos", center, .8f); } if (!sealedGlass) {
  // Exposure counts down in unscaled time from 2.6. The heart is drawn recoiling while more than
  // 2.38 remains. The seals are rebound when the allowance is spent, or when exposure runs out and
  // the rhythm is not ready.
  exposed -= Time.deltaTime; TickEffects(dt); motion.Draw(heart.transform.position, false, stagger > 0 || exposed > Opening - RecoilTime ? ElderPose.Recoil : ElderPose.Rest, stagger > 0 ? 1 - stagger / Flinch : exposed > Opening - RecoilTime ? (Opening - exposed) / RecoilTime : Mathf.Repeat(age * 1.4f, 1), age); if (gathering || (exposed <= 0 && !readyNow)) { shell.Move(center); BindSeals(); ResetPattern(); turn = 0; } return; }
   // turn advances faster as the heart loses health. Hand i sits at turn × Rates[i] + 120i
   // degrees, so the hands start 120 degrees apart.
   turn += dt * HandTempo(heart.health.CurrentHealthValue); for (int i = 0; i < hands.Count; i++) { var hand = hands[i];
    // Hands deal damage only after turn reaches 1.1, which gives players time to move. centerSafe
    // spares anyone within 0.6 of the pivot. The hour hand deals 100 and the minute hand 50 before
    // the phase-1 factor in Damage.
    if (hand.enabled) { hand.transform.rotation = Quaternion.Euler(0, 0, turn * Rates[i] + 120 * i); if (turn >= 1.1f) StrikeLine(center, center + (Vector2)hand.transform.right * Lengths[i], i == 0 ? .34f : .27f, i == 0 ? 100 : 50, true); } } }
  else if (pendingHorizon && move != Move.Rest && marked == null && thrust == null) { pendingHorizon = false; CastNow(Move.Horizon, target); }
  // Runs in phase 1 while the seals hold and in phase 3. The move runs first, then the effects it
  // spawned.
  TickPattern(target, dt); TickEffects(dt); }
 /// <summary>
 /// Runs after physics and animation, so pinned players cannot drift. During a rewind the native
 /// hourglass is held 2.5 units above the center unless the elder is walking home.
 /// </summary>
 private void LateUpdate() { PinCaught(); if (Rewinding && !returningHome && nativeGlass != null && nativeGlass.gameObject.activeInHierarchy) nativeGlass.position = center + Vector2.up * 2.5f; }

 // Control is removed for every player immediately; the closing sequence runs afterwards.
 private void BeginTransition(IEnumerator sequence) { active = false; if (phase == 3 && returned) EndDuelMusic(); ClearAttacks(); gauge.Clear(); Rewinding = true; GameController.PauseAllPlayers(true); StartCoroutine(sequence); }
 /// <summary>
 /// Replaces the heart with the visible NPC and plays its hourglass animations while the dial spins
 /// back.
 /// </summary>
 private IEnumerator Rewind(bool second) { if (heart != null) Destroy(heart.gameObject);
  elder.gameObject.SetActive(true); elder.transform.position = center; if (animationDriver != null) animationDriver.speed = 1; Animate("Hourglass"); SoundManager.PlayAudio("CrestSpinUp");
  yield return new WaitForSeconds(.65f); Animate("HourglassSpin"); var rewindFace = ClockElderArt.Place(transform, "Reversal", ClockElderArt.Dial, center, 15, true, 24); var ghostHand = ClockElderArt.Place(transform, "Reverse seconds", ClockElderArt.Hand, center, 7, true, 25); ghostHand.transform.localScale = new Vector3(7, 6, 1);
  // Over 1.35 seconds the dial makes one full turn and the glow peaks in the middle. At t = 0.5
  // the smoothed value is 0.5, the dial has turned 180 degrees, and the sine glow is 1.
  for (float elapsed = 0; elapsed < 1.35f;) { elapsed += Time.deltaTime; var t = Mathf.Clamp01(elapsed / 1.35f); var eased = Mathf.SmoothStep(0, 1, t); var glow = Mathf.Sin(t * Mathf.PI); dial.transform.rotation = Quaternion.Euler(0, 0, 360 * eased); dial.color = new Color(.86f, .67f, 1, .36f + .54f * glow); rewindFace.transform.localScale = Vector3.one * Mathf.Lerp(18, 1.5f, eased); rewindFace.transform.rotation = Quaternion.Euler(0, 0, 180 * eased); ghostHand.transform.localScale = new Vector3(8.5f - 8 * eased, 6 * (1 - eased), 1); ghostHand.transform.rotation = Quaternion.Euler(0, 0, 90 + 720 * eased); rewindFace.color = ghostHand.color = new Color(.9f, .73f, 1, glow); yield return null; }
  Destroy(rewindFace.gameObject); Destroy(ghostHand.gameObject);
  { int placed = 0; foreach (var player in GameController.activePlayers) { if (player == null || player.IsDead) continue; var place = center + new Vector2(placed++ * 1.3f, -2.65f); player.rigidbody2D.position = place; player.transform.position = place; ChaosBurst.Spawn(place, 10); } }
  // The second rewind marks the fight as returned and restores the run, while the first only
  // rewinds it. Players are released and phase 3 starts either way.
  if (second) { returned = true; ElderRun.Restore(); } else ElderRun.Rewind(); Animate("Rest"); GameController.PauseAllPlayers(false); Rewinding = false; StartPhase(3); }
 /// <summary>
 /// The elder bows for 0.85 seconds, then waits for the farewell choice before recording the
 /// victory and ending the run.
 /// </summary>
 private IEnumerator Finish() { for (float elapsed = 0; elapsed < .85f; elapsed += Time.deltaTime) { motion.Draw(center, false, ElderPose.Bow, elapsed / .85f, elapsed); yield return null; } while (!ClockElderChoice.Farewell()) yield return null; ElderRun.Victory(); RunData.EndRun(); phase = 4; GameUI.deathSummary.Activate(.25f); }
 /// <summary>
 /// Statics are cleared only if this instance is still the live duel. Music is left alone during a
 /// loading screen so a scene change does not cut into the next track.
 /// </summary>
 private void OnDestroy() { Rewinding = false; if ((object)duel == (object)this) { duel = null; keeper = null; } ReleasePlayers(); EndCounter(); EndSky(); ClearRecovery(); if (!LoadingScreen.loading) EndDuelMusic(); if (gauge != null) gauge.Clear(); }
 /// <summary>
 /// Credits the hit to the living echo in phase 2 and to the heart otherwise. Players held by a
 /// singularity are skipped. Non-pulse hits share a per-player cooldown of 0.48 seconds (0.44 in
 /// phase 3). Phase 1 multiplies damage by 1.5, and phase-3 non-pulse hits by 1.1, so 14 becomes
 /// 15.
 /// </summary>
 private void Damage(Player p, int value, bool pulse = false, bool burn = false) { var source = phase == 2 ? echoSource : heart; if (source == null || p.health == null || value <= 0 || p.IsDead || p.GetComponent<SingularityCapture>() != null || (!pulse && nextHit.TryGetValue(p, out var next) && Time.time < next)) return; if (!pulse) nextHit[p] = Time.time + (phase == 3 ? .44f : .48f); var hit = new AttackInfo { entity = source, gameObject = source.gameObject, skillCategory = source.skillCategory, skillID = "ClockElderHazard", damage = phase == 1 ? Mathf.RoundToInt(value * 1.5f) : phase == 3 && !pulse ? Mathf.RoundToInt(value * 1.1f) : value, burnChance = burn ? 1 : 0, burnLevel = 1, isDamageOverride = true, elementType = ElementType.Chaos, attackerPosition = center, targetPosition = p.transform.position, canHitStun = false }; p.health.TakeDamage(hit, source, true); }
 /// <summary>
 /// Players stay paused through the whole arena build.
 /// </summary>
 private IEnumerator RaiseArena() { GameController.PauseAllPlayers(true);
  // All torches are turned off and recoloured blue before they are relit.
  if (torchRoot != null) { var torches = torchRoot.GetComponentsInChildren<Torch>(true);
   foreach (var torch in torches) { torch.Toggle(false); torch.torchColor = Torch.TorchColor.Blue; torch.SetColor(); }
   foreach (var banner in torchRoot.GetComponentsInChildren<SpriteRenderer>(true)) if (banner.name == "ChaosBannerLarge") banner.enabled = false;
   SoundManager.PlayAudio("WindHowl"); var interval = new WaitForSeconds(.07f);
   // Torch rows light from the back to the front, one group every 0.07 seconds, each with a fire
   // sound.
   foreach (var wanted in new[] { "TorchRow5", "TorchRow4", "TorchRow3", "TorchRow2", "TorchRow1", "TorchCorner", "WallTorch" }) { foreach (var torch in torches) if (torch.name.StartsWith(wanted)) torch.Toggle(true); SoundManager.PlayWithDistAndSPR("MageFireballRelease", center, .28f); yield return interval; }
   yield return new WaitForSeconds(.32f);
   // The first torch named TorchRow1L supplies the flame frames and material for the phase-1 fire
   // beds.
   foreach (var torch in torches) if (torch.name == "TorchRow1L") { foreach (var bulb in torch.GetComponentsInChildren<SpriteRenderer>()) if (bulb.name == "TorchSprite") LoadFire(bulb); }
   // The whole torch group is hidden after sampling, leaving only the trial's own visuals.
   torchRoot.SetActive(false); }
  foreach (Transform child in arenaRoot.transform) child.gameObject.SetActive(true);
  // The normal stage and the walk-up stairs are hidden so that only the arena remains visible.
  var normalArena = GameObject.Find("FinalBossStageObjects"); if (normalArena != null) normalArena.SetActive(false); var stairs = GameObject.Find("FinalBossWalkup"); if (stairs != null) foreach (var step in stairs.GetComponentsInChildren<SpriteRenderer>(true)) step.enabled = false;
  // Arena pieces are dimmed. Every piece except the wall also gets a soft outline.
  foreach (var part in arenaRoot.GetComponentsInChildren<SpriteRenderer>()) if (part != null && part.sprite != null && part.name.StartsWith("FinalBossArena")) { part.color = new Color(.65f, .6f, .73f, 1); if (part.name == "FinalBossArenaWall") continue;
    // Four faint copies are offset by 0.72 pixels in each direction; the offset is divided by
    // pixelsPerUnit so it stays the same in pixels whatever the sprite scale.
    foreach (var offset in new[] { Vector3.left, Vector3.right, Vector3.up, Vector3.down }) { var glow = new GameObject("Soft background").AddComponent<SpriteRenderer>(); glow.transform.SetParent(part.transform, false); glow.transform.localPosition = offset * (.72f / part.sprite.pixelsPerUnit); glow.sprite = part.sprite; glow.sharedMaterial = part.sharedMaterial; glow.sortingLayerID = part.sortingLayerID; glow.sortingOrder = part.sortingOrder; glow.color = new Color(.51f, .48f, .57f, .155f); } }
  // The dial fades from transparent to alpha 0.52 over 0.35 seconds.
  dial.enabled = true; SoundManager.PlayWithDistAndSPR("ChaosLightningCrackle", center, .52f); ChaosBurst.Spawn(center, 14); for (float elapsed = 0; elapsed < .35f; elapsed += Time.deltaTime) { dial.color = new Color(.85f, .75f, .92f, .52f * elapsed / .35f); yield return null; } }
/// <summary>
/// flames is static and shared by every instance once it has been built, while firePalette is taken
/// again per instance.
/// </summary>
static Sprite[] flames; Material firePalette;
 /// <summary>
 /// For every sprite named Torch plus a number that uses the same texture and is at least 24 pixels
 /// tall, the top 12 pixels are cut out as a bottom-pivoted flame. The frames are sorted by name
 /// with ordinal comparison. The search is skipped if flames already exist.
 /// </summary>
 void LoadFire(SpriteRenderer torch) { if (torch.sprite == null) return; firePalette = torch.sharedMaterial; if (flames != null && flames.Length > 0 && flames[0] != null) return; var found = new List<Sprite>(); foreach (var sprite in Resources.FindObjectsOfTypeAll<Sprite>()) { int index; if (!sprite.name.StartsWith("Torch") || !int.TryParse(sprite.name.Substring(5), out index) || sprite.texture != torch.sprite.texture || sprite.rect.height < 24) continue; var flame = sprite.rect; flame.y += flame.height - 12; flame.height = 12; var part = Sprite.Create(sprite.texture, flame, new Vector2(.5f, 0), sprite.pixelsPerUnit, 0, SpriteMeshType.FullRect); part.name = sprite.name; found.Add(part); } found.Sort((a, b) => string.CompareOrdinal(a.name, b.name)); flames = found.ToArray(); }
 bool NativeFlame { get { return firePalette != null && flames != null && flames.Length > 0; } }
 /// <summary>
 /// A phase-1 fire bed. Its first damage pulse comes at 0.23 seconds, then one every 0.55 seconds
 /// until age 4, and it is removed at 4.15.
 /// </summary>
 private void BurnCircle(Vector2 point, float radius) { var bed = new EmberBed { center = point, radius = radius, pulse = .23f };
  // The 17 plumes follow a spiral: angle i × 2.4 radians, distance 0.84r × √(i/16). Plume 16 sits
  // at 0.84r and plume 0 at the center. The native flame sprites are used when they were found,
  // with a generic effect as fallback.
  bed.root = ElderArt.Part(transform, "Chaos fire", ClockElderArt.Ring, point, radius * 2 * 1.04f, 20, true).transform; for (int i = 0; i < bed.plumes.Length; i++) { var angle = i * 2.4f; var offset = point + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (radius * .84f * Mathf.Sqrt(i / 16f)); var flame = bed.plumes[i] = ElderArt.Part(bed.root, "Flame", NativeFlame ? flames[0] : ElderArt.Fx(0, 0), offset + Vector2.up * (NativeFlame ? -.12f : .38f), (NativeFlame ? .8f + (i % 3) * .13f : 1.45f), 22, true); if (NativeFlame) flame.sharedMaterial = firePalette; } beds.Add(bed); SoundManager.PlayWithDistAndSPR("MageFireballRelease", point, .6f); }
 /// <summary>
 /// Neighbouring plumes are offset by 3 frames so the bed does not flicker in sync. The fade
 /// reaches zero at 4.15 seconds.
 /// </summary>
 private void TickFire(float dt) { for (int i = beds.Count - 1; i >= 0; i--) { var bed = beds[i]; bed.age += dt; for (int n = 0; n < bed.plumes.Length; n++) { var flame = bed.plumes[n]; flame.sprite = NativeFlame ? flames[((int)(bed.age * 13) + n * 3) % flames.Length] : ElderArt.Fx(0, Mathf.Repeat(bed.age * 1.48f + n * .31f, 1)); flame.color = new Color(1.65f, 1.1f, 1.75f, Mathf.Clamp01((4.15f - bed.age) * 3.6f) * .97f); }
   // Every living player inside the radius takes 7 damage with a guaranteed burn. The per-player
   // cooldown in Damage still applies.
   if (bed.age >= bed.pulse && bed.age < 4) { bed.pulse += .55f; foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead && Vector2.Distance(player.transform.position, bed.center) < bed.radius) Damage(player, 7, false, true); }
   if (bed.age >= 4.15f) { Destroy(bed.root.gameObject); beds.RemoveAt(i); } } }
 /// <summary>
 /// Shows the windup guide for the phase-3 Rift thrust; LaunchThrust replaces it when the move
 /// fires.
 /// </summary>
 private void PrepareThrust(Vector2 dir) { thrustDir = dir; guide = ElderArt.Part(transform, "Minute windup", ClockElderArt.Hand, start, 3.15f, 24, true); guide.transform.right = dir; guide.transform.localScale = new Vector3(3.15f, 5.4f, 1); }
 private void LaunchThrust() { origin = start; travel = 0; thrust = ElderArt.Part(transform, "Minute thrust", ClockElderArt.Hand, start, 3.35f, 12); thrust.transform.right = thrustDir; thrust.transform.localScale = new Vector3(3.35f, 5.8f, 1); }
 /// <summary>
 /// The thrust moves 24 units per second. Hits are tested against the segment travelled this frame
 /// with radius 0.42, so even a fast blade cannot skip past a player.
 /// </summary>
 private void TickThrust(float dt) { if (thrust != null) { var before = origin + thrustDir * travel; travel += dt * 24; var after = origin + thrustDir * travel; thrust.transform.position = after - thrustDir * 3.35f;
   // The first exposed player the thrust touches is marked. Invulnerable, hurtbox-less or frozen
   // players are skipped.
   foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead && !player.health.invulnerable && player.hurtBoxCollider != null && player.hurtBoxCollider.enabled && !PlayerCoreFreeze.IsFrozen(player) && TimeSkillIds.SegmentDistance(player.transform.position, before, after) <= .42f) { marked = player; cuts = 0; cutDue = 0; break; }
   // The blade vanishes once it marks someone or reaches 19 units.
   if (marked != null || travel >= 19) { Destroy(thrust.gameObject); thrust = null; } }
  // The marked player takes HealTicks (10) pulse hits of 5 damage, 0.086 seconds apart. Each arc
  // turns 113 degrees further. The while loop catches up on slow frames, and a player who dies
  // drops the mark.
  if (marked == null) return; if (marked.IsDead) { marked = null; return; } cutDue -= dt; while (cutDue <= 0 && cuts < HealTicks) { var at = (Vector2)marked.transform.position + Vector2.up * .82f; var dir = (Vector2)(Quaternion.Euler(0, 0, 29 + cuts * 113) * Vector2.right); RiftBladeState.SpawnSlashArc(at, dir, 6.4f + (cuts % 3) * .6f, Color.white); if (cuts % 3 == 0) SoundManager.PlayWithDistAndSPR("ImpactChaos", at, .36f); Damage(marked, 5, true); cuts++; cutDue += .086f; }
  if (cuts == HealTicks) marked = null; }
 /// <summary>
 /// Replaces any running domain.
 /// </summary>
 private void MirrorAttack(Vector2 point) { if (mirrors != null) Destroy(mirrors.gameObject); mirrors = new GameObject("Elder mirror domain").transform; mirrors.SetParent(transform, true); mirrorAge = 0; mirrorStrike = 0;
  // Three nodes sit on a circle of radius about 2.16 around the clamped point, at 90, 210 and 330
  // degrees, with a past-self figure on each that faces the point.
  for (int i = 0; i < 3; i++) { var angle = 1.571f + i * 2.0944f; var node = nodes[i] = ClampArena(point) + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 2.1578457f; var seal = ElderArt.Part(mirrors, "Echo seal", TrialFrames.First("Seal", 12), node, 6.5f, 15, true); seal.color = new Color(.92f, .62f, 1, .78f); TrialFrames.Play(seal, "Seal", 12, 2.4f, true, false); shades[i] = ElderArt.Part(mirrors, "Yesterday", KeeperRig.Stand, node, .75f, 6); shades[i].flipX = node.x < point.x; }
  SoundManager.PlayWithDistAndSPR("ChaosBeamStart", point, .45f); }
 /// <summary>
 /// Driven by real frame time (capped), so fire beds, the thrust and mirrors run at the same speed
 /// whatever Pace is.
 /// </summary>
 private void TickArts() { var dt = Mathf.Min(.1f, Time.deltaTime); TickFire(dt); TickThrust(dt); if (mirrors == null) return; mirrorAge += dt;
  // A figure glows fully during the 0.34 seconds before its strike, dims to 0.23 after the strike,
  // and sits at 0.57 before that window.
  for (int i = 0; i < 3; i++) { var wait = .7f + .39f * i - mirrorAge; shades[i].color = new Color(1, .64f, 1, wait < 0 ? .23f : wait < .34f ? 1 : .57f); }
  // Edges strike at 0.7, 1.09 and 1.48 seconds: node 0 to 1, then 1 to 2, then 2 to 0. Each deals
  // 12 in phase 2 and 16 otherwise.
  if (mirrorStrike < 3 && mirrorAge >= .7f + .39f * mirrorStrike) { var a = nodes[mirrorStrike]; var b = nodes[(mirrorStrike + 1) % 3]; RiftBladeState.SpawnSlashArc((a + b) / 2 + Vector2.up * .35f, (b - a).normalized, 6.5f, new Color(1, .71f, .9f)); StrikeLine(a, b, .78f, phase == 2 ? 12 : 16, false); SoundManager.PlayWithDistAndSPR("ImpactChaos", a, .4f); mirrorStrike++; }
  // The domain is removed 1.93 seconds after it was cast.
  if (mirrorAge > 1.93f) { Destroy(mirrors.gameObject); mirrors = null; } }
 /// <summary>
 /// Removes every fire bed, mirror domain and thrust, and drops the marked player so no further
 /// cuts land.
 /// </summary>
 private void EndArts() { foreach (var bed in beds) if (bed.root != null) Destroy(bed.root.gameObject); beds.Clear(); if (mirrors != null) Destroy(mirrors.gameObject); if (thrust != null) Destroy(thrust.gameObject); mirrors = null; thrust = null; marked = null; }

 // Players caught by the stop stay pinned where they were caught.
 private void PinCaught() { for (int i = 0; i < caught.Count; i++) { var player = caught[i]; if (player == null || player.IsDead) continue; player.rigidbody2D.position = pinned[i]; player.transform.position = pinned[i]; if (player.anim != null) player.anim.speed = 0; } }
 /// <summary>
 /// Releases only the holds placed under this component's instance ID and ends the interlude if one
 /// is open.
 /// </summary>
 private void EndCounter() { foreach (var player in caught) if (player != null) PlayerCoreFreeze.Release(player, GetInstanceID()); caught.Clear(); pinned.Clear(); if (interlude != null) interlude.ReleaseInterlude(); interlude = null; }
 /// <summary>
 /// Opens a time-stop interlude around focus and holds every living player at the position they
 /// have now.
 /// </summary>
 private void StopScene(Player focus) { interlude = ChaosTimeStop.BeginInterlude(focus); foreach (var player in GameController.activePlayers) { if (player == null || player.IsDead) continue; PlayerCoreFreeze.Hold(player, GetInstanceID()); caught.Add(player); pinned.Add(player.transform.position); } SoundManager.PlayAudio("CrestSpinUp"); }
 /// <summary>
 /// The closing sequence for every phase. If no player is alive, it undoes the freeze and the pause
 /// and stops.
 /// </summary>
 private IEnumerator LastSeconds() { var victim = Array.Find(GameController.activePlayers, p => p != null && !p.IsDead); if (victim == null) { EndCounter(); Rewinding = false; GameController.PauseAllPlayers(false); yield break; }
  // The elder reappears 1.32 units from the victim on the side facing the center. In phase 2 there
  // is no elder body, so the portal leaves from the center.
  var point = (Vector2)victim.transform.position; var near = point + Vector2.right * (point.x > center.x ? -1.32f : 1.32f); var at = phase == 2 ? center : motion.Feet; var left = point.x < near.x; SpriteRenderer face = null, needle = null;
  try { StopScene(victim); face = ElderArt.Part(transform, "Rewind dial", ClockElderArt.Dial, point, 6.3f, 22, true); needle = ElderArt.Part(transform, "Last minute", ClockElderArt.Hand, point, 2.9f, 23, true); needle.transform.localScale = new Vector3(2.9f, 3.9f, 1);
    // The needle makes one and a half turns while the dial fades in over 0.72 seconds.
    for (float t = 0; t < .72f; t += Time.deltaTime) { var k = t / .72f; needle.transform.rotation = Quaternion.Euler(0, 0, 90 + 540 * k); face.color = new Color(.84f, .66f, .96f, .75f * k); motion.Draw(at, point.x < at.x, ElderPose.Invoke, k, t, false, false, k); yield return null; }
    // The elder leaves through one portal and arrives beside the victim 0.22 seconds later.
    Portal(at, true); motion.Hide(); yield return new WaitForSeconds(.22f); Portal(near, false);
    for (float t = 0; t < .29f; t += Time.deltaTime) { motion.Draw(near, left, ElderPose.Raise, t / .29f, t); yield return null; }
    // After phases 1 and 2 each frozen player loses their last card to the elder. Phase 2 then
    // drops the twins' rewards. After the first phase-3 fight the confiscated cards fly back and
    // spells are returned; after the returned fight a 200-platinum gem rain falls instead.
    if (phase < 3) { foreach (var player in caught) if (player != null && !player.IsDead) { var taken = ElderRun.TakeLast(player); if (taken != null) yield return StartCoroutine(DevourCard(player, taken, near, left)); }
     if (phase == 2) yield return StartCoroutine(TwinSpoils(victim)); }
    else if (!returned) { foreach (var player in caught) if (player != null && !player.IsDead) foreach (var id in ElderRun.Confiscated(player)) yield return StartCoroutine(DevourCard(player, id, near, left, true)); ElderRun.ReturnSpells(); }
    else if (returned) yield return StartCoroutine(GemRain(near + Vector2.up * 1.55f, victim, 200));
    // The dial and needle fade out over 0.32 seconds while the elder bows. The finally block that
    // follows frees players even if the coroutine is stopped early.
    for (float t = 0; t < .32f; t += Time.deltaTime) { face.color = needle.color = new Color(.84f, .66f, .96f, 1 - t / .32f); motion.Draw(near, left, ElderPose.Bow, t / .32f, t); yield return null; } }
  finally { EndCounter(); if (face != null) Destroy(face.gameObject); if (needle != null) Destroy(needle.gameObject); }
  // Except after the returned fight, the elder waits for the between-phase choice and then pauses
  // players again for the next sequence.
  if (phase < 3 || !returned) { for (float t = 0; !ClockElderChoice.Between(phase);) { t += Time.deltaTime; motion.Draw(near, left, ElderPose.Rest, Mathf.Repeat(t * .75f, 1), t); yield return null; } GameController.PauseAllPlayers(true); }
  // Phase 1 leads to SplitHour and phase 2, and phase 2 leads to the first rewind and phase 3. The
  // first phase-3 fight leads to the second rewind and the returned fight. The returned fight ends
  // in Finish if Qualified, otherwise in Dismiss.
  if (phase == 1) yield return StartCoroutine(SplitHour()); else if (phase == 2) { motion.Hide(); yield return StartCoroutine(Rewind(false)); } else if (!returned) { motion.Hide(); yield return StartCoroutine(Rewind(true)); } else yield return StartCoroutine(Qualified() ? Finish() : Dismiss()); }
 /// <summary>
 /// Flies a skill icon from the player to the elder's mouth, or back again when giveBack is set.
 /// </summary>
 private IEnumerator DevourCard(Player p, string id, Vector2 near, bool left, bool giveBack = false) { var start = (Vector2)p.transform.position + Vector2.up * 1.18f; var mouth = near + new Vector2(left ? -.33f : .33f, 1.62f);
  var icon = ElderArt.Part(transform, "Seized arcana", IconManager.GetSkillIcon(id) ?? KeeperRig.Glass, start, .91f, 28); var scale = icon.transform.localScale; SoundManager.PlayWithDistAndSPR("Teleport", start, .5f);
  // Taking lasts 0.94 seconds, with the motion starting after 0.19; giving back takes 0.46 seconds
  // and runs the curve in reverse. The icon arcs up to 0.84 units, shrinks by k² and spins up to
  // 144 degrees.
  for (float duration = giveBack ? .46f : .94f, t = 0; t < duration; t += Time.deltaTime) { var k = giveBack ? 1 - Mathf.SmoothStep(0, 1, t / duration) : Mathf.SmoothStep(0, 1, (t - .19f) / .75f); icon.transform.position = Vector2.Lerp(start, mouth, k) + Vector2.up * (.84f * Mathf.Sin(Mathf.PI * k)); icon.transform.localScale = scale * (1 - k * k); icon.transform.rotation = Quaternion.Euler(0, 0, (left ? -1 : 1) * k * k * 144); motion.Draw(near, left, ElderPose.Raise, 1 - k, t); yield return null; }
  ChaosBurst.Spawn(giveBack ? start : mouth, 7); Destroy(icon.gameObject); }
 /// <summary>
 /// Clears all four preview slots, including ones already used by Edge.
 /// </summary>
 private void ClearCue() { for (int i = 0; i < cue.Length; i++) { if (cue[i] != null) Destroy(cue[i].gameObject); cue[i] = null; } }

 /// <summary>
 /// Position is worked out again each frame from the cast position, not added up over frames. The
 /// distance moves toward 5.4 at 0.43 per second of rest, and the angle sways by 42 × released /
 /// max(4, distance) degrees, direction set by page parity. From 3 units out after 2 seconds:
 /// distance 3.86, sway 21 degrees.
 /// </summary>
 private void DriftAtRest(float dt) { var from = start - center; if (from.sqrMagnitude < .01f) from = Vector2.down; var released = Mathf.Min(beat + dt, wind); var length = Mathf.MoveTowards((start - center).magnitude, 5.4f, .43f * released); var sway = (page % 2 == 0 ? 1 : -1) * released * 42 / Mathf.Max(4, from.magnitude); var point = center + Rotate(from.normalized, sway) * length; if (Mathf.Abs(aim.x - point.x) > .25f) facing = aim.x < point.x; shell.Move(point); }
 /// <summary>
 /// Heals 5 health per 0.5 seconds of rest, capped at FinalHealth. The tick only counts rest time
 /// still left before wind. The 0.49999 threshold absorbs float error so a full half second is not
 /// missed.
 /// </summary>
 private void HealAtRest(float dt) { restTick += Mathf.Min(dt, Mathf.Max(0, wind - beat)); while (restTick >= .49999f) { restTick -= .5f; var now = heart.health.CurrentHealthValue; var gain = Mathf.Min(5, FinalHealth - now); if (gain > 0) { heart.health.CurrentHealthValue = now + gain; Number(heart, "+" + gain, new Color(.43f, 1, .72f), 1.82f); } } }
 /// <summary>
 /// A preview of zero length is stretched to 2 units pointing toward the center, so Edge always has
 /// a direction.
 /// </summary>
 private void Warn(int i, Vector2 from, Vector2 to) { origins[i] = from; ends[i] = to; if ((to - from).sqrMagnitude < .01f) to = from + (center - from).normalized * 2; ends[i] = to; var delta = to - from; var line = cue[i] = ElderArt.Part(transform, "Cut preview", ClockElderArt.Hand, from, delta.magnitude, 20, true); line.transform.right = delta.normalized; line.transform.localScale = new Vector3(delta.magnitude, 3.7f, 1); line.color = new Color(.85f, .55f, 1, .49f); }
 /// <summary>
 /// Stores the target's position every 0.28 seconds, with trail[0] the newest. Nothing is stored
 /// while the target is held by a singularity.
 /// </summary>
 private void RecordTrail(Player target, float dt) { if (target == null || target.GetComponent<SingularityCapture>() != null) return; trailTime -= dt; if (trailTime > 0) return; trailTime = .28f;
  for (int n = trail.Length - 1; n > 0; n--) trail[n] = trail[n - 1]; trail[0] = target.transform.position; trailCount = Mathf.Min(trailCount + 1, trail.Length); }
 /// <summary>
 /// Sets the timings and preview lines of a page move; edge restarts at 0 for its follow-up cuts.
 /// </summary>
 private void PreparePage(Vector2 dir) { edge = 0;
  switch (move) {
  // Three 6.5-unit cuts, turned 0, 60 and 120 degrees, pass through the current aim and the
  // positions from about 0.56 and 1.12 seconds ago. The current aim is used while the trail is too
  // short.
  case Move.RewindCut: wind = .88f; recovery = .76f; for (int i = 0; i < 3; i++) { var node = i == 0 || trailCount <= 2 * i ? aim : trail[2 * i]; var offset = Rotate(dir, 60 * i) * 3.25f; Warn(i, ClampArena(node - offset), ClampArena(node + offset)); } break;
  // Two lines perpendicular to the approach sit 0.71 units in front of and behind the aim. The
  // second is drawn the other way so the two sweeps cross.
  case Move.Pendulum: wind = .59f; recovery = .71f; var draw = Rotate(dir, 90) * 3.75f; for (int i = 0; i < 2; i++) { var node = aim + dir * (i == 0 ? .71f : -.71f); Warn(i, ClampArena(node - draw), ClampArena(node + draw)); draw = -draw; } break;
  // The lunge lands 1.18 units past the aim but never more than 7.5 from the start.
  case Move.Lunge: wind = .24f; recovery = .29f; landing = ClampArena(start + dir * Mathf.Min(7.5f, Vector2.Distance(start, aim) + 1.18f)); Warn(0, start, landing); break;
  case Move.Scythe: wind = .25f; recovery = .55f; GuideDisk(start, ArcRadius); break;
  // Two 9.4-unit lines cross at the aim, at -44 and +46 degrees from the approach.
  case Move.Cross: wind = .68f; recovery = .43f; for (int i = 0; i < 2; i++) { var offset = Rotate(dir, i == 0 ? -44 : 46) * 4.7f; Warn(i, ClampArena(aim - offset), ClampArena(aim + offset)); } break;
  // Four parallel 9-unit lines along the approach, 1.53 apart, at offsets ±0.765 and ±2.295 from
  // the aim.
  case Move.Bellfall: wind = 1.06f; recovery = .68f; for (int i = 0; i < 4; i++) { var offset = Rotate(dir, 90) * ((i - 1.5f) * 1.53f); Warn(i, ClampArena(aim + offset - dir * 4.5f), ClampArena(aim + offset + dir * 4.5f)); } break;
  // The gate cut previews an 8-unit line from the exit gate along its exit direction.
  case Move.GateCut: wind = .82f; recovery = .35f; OpenFold(dir); Warn(0, outPoint, ClampArena(outPoint + exitDir * 8)); break;
  // Reversal shows a guard ring on the elder and a mark on the target. Damage taken before it
  // fires is stored in reflected.
  case Move.Reversal: reflected = 0; wind = 1.12f; recovery = .29f; guide = ElderArt.Part(transform, "Reversal guard", ClockElderArt.Ring, start, 3.16f, 20, true); cue[0] = ElderArt.Part(transform, "Reversal mark", ClockElderArt.Ring, aim, 3.12f, 19, true); SoundManager.PlayWithDistAndSPR("CrestSpinUp", start, .4f); break;
  } }
 /// <summary>
 /// Each slot is used once: its preview is destroyed and its saved line strikes.
 /// </summary>
 private void Edge(int index, int damage) { var origin = origins[index]; var target = ends[index]; var delta = target - origin; if (cue[index] != null) Destroy(cue[index].gameObject); cue[index] = null;
  RiftBladeState.SpawnSlashArc((origin + target) * .5f + Vector2.up * .52f, delta.normalized, delta.magnitude + .63f, new Color(.91f, .75f, 1)); StrikeLine(origin, target, .49f, damage, false); SoundManager.PlayWithDistAndSPR("ImpactChaos", origin, .44f); }
 /// <summary>
 /// Three swings at -32, +48 and -6 degrees from the aim direction, each hitting a 2.56-unit circle
 /// around the start for 19.
 /// </summary>
 private void ScytheCut() { var swing = Rotate((aim - start).sqrMagnitude >= .01f ? (aim - start).normalized : Vector2.right, edge == 0 ? -32 : edge == 1 ? 48 : -6); RiftBladeState.SpawnSlashArc(start + Vector2.up * .59f + swing * .47f, edge == 1 ? -swing : swing, 5.35f, Color.white); StrikeLine(start, start, ArcRadius, 19); edge++; SoundManager.PlayWithDistAndSPR("ImpactChaos", start, .44f); }
 /// <summary>
 /// Before firing, previews brighten as the windup fills and the Reversal guard pulses and spins.
 /// </summary>
 private void PageMotion(float t) { if (!fired) { for (int i = 0; i < cue.Length; i++) if (cue[i] != null) cue[i].color = new Color(1, .83f, .93f, .54f + t * .44f); if (move == Move.Reversal && guide != null) { guide.color = new Color(1, .62f, .28f, .7f + Mathf.Sin(t * 12) * .2f); guide.transform.Rotate(0, 0, -Time.deltaTime * 180); } return; }
  // After firing, follow-up cuts come on a schedule of time since firing. Scythe swings at 0, 0.15
  // and 0.3 seconds. Rewind cuts come 0.27 apart, pendulum cuts 0.52 apart (22 damage), and cross
  // and bellfall cuts 0.16 apart (17 damage). The first cut of each is made in FirePage.
  if (move == Move.Scythe) while (edge < CutSteps && beat - wind >= edge * CutDelay) ScytheCut();
  else if (move == Move.RewindCut || move == Move.Pendulum) { var reversed = move == Move.Pendulum; while (edge < (reversed ? 2 : 3) && beat - wind >= edge * (reversed ? .52f : .27f)) Edge(edge++, reversed ? 22 : 17); }
  else if (move == Move.Cross || move == Move.Bellfall) { var steps = move == Move.Cross ? 2 : 4; while (edge < steps && beat - wind >= edge * .16f) Edge(edge++, 17); } }
 /// <summary>
 /// Makes the first hit of every page move; PageMotion makes the rest.
 /// </summary>
 private void FirePage() { switch (move) { case Move.Reversal:
    ClearCue(); if (reflected > 0) { var mark = aim + Vector2.up * .64f; var dir = aim - start; RiftBladeState.SpawnSlashArc(mark, dir.normalized, 3.9f, new Color(1, .65f, .41f)); StrikeLine(aim, aim, 1.56f, reflected); }
    break;
   case Move.Scythe: ScytheCut(); break;
   // The elder steps through the fold to the exit, cuts from there, and the gates close 0.24
   // seconds later.
   case Move.GateCut: Portal(start, true); Portal(outPoint, false); shell.Move(outPoint); gatesLeft = .24f; Edge(0, 23); break;
   case Move.Pendulum: Edge(edge++, 22); break;
   case Move.Cross: case Move.Bellfall: case Move.RewindCut: Edge(edge++, 17); break;
   case Move.Lunge: Edge(0, 21); break; } }
 /// <summary>
 /// Spawns a native eraser owned by the heart, tagged with the native category so the phase-1
 /// damage boost in ProtectThreshold can recognise it. Finished erasers are pruned before the new
 /// one is tracked.
 /// </summary>
 private void Finale(Vector2 at, Vector2 dir) { var eraser = (ChaosEraser)Projectile.CreateProjectile(heart, ChaosEraser.Prefab, at); eraser.attackBox.SetAttackInfo(eraserCategory, "FinalBossSuperEraser", 1, true); eraser.moveVector = dir; eraser.useAltStart = true; eraser.useDmgOverride = true; eraser.gameObject.AddComponent<ElderChargeCleanup>(); finales.RemoveAll(x => x == null || !x.isActiveAndEnabled); finales.Add(eraser); }
 /// <summary>
 /// Retires only live erasers still owned by the current heart.
 /// </summary>
 private void ClearFinales() { foreach (var eraser in finales) if (eraser != null && eraser.isActiveAndEnabled && eraser.parentEntity == heart) { eraser.gameObject.SetActive(false); BorrowedProjectileCleanup.Retire(eraser); } finales.Clear(); }
 /// <summary>
 /// Turns counter-clockwise by the given degrees.
 /// </summary>
 private static Vector2 Rotate(Vector2 v, float degrees) { return (Vector2)(Quaternion.Euler(0, 0, degrees) * v); }
 /// <summary>
 /// The orb sprite is built once and shared.
 /// </summary>
 static Sprite core; private static Sprite Sphere() { if (core == null) core = FlameArt.MakeOrb(); return core; }
 /// <summary>
 /// The entrance sits 1.35 units ahead of the elder. The exit is 4.5 to one side of the aim, the
 /// side alternating with sequence. It moves to the other side if it would land within about 2.83
 /// of the aim or 2.24 of the entrance.
 /// </summary>
 private void OpenFold(Vector2 dir) { CloseFold(); entryDir = dir; inPoint = start + dir * 1.35f; var side = Rotate(dir, sequence % 2 == 0 ? 90 : -90);
  outPoint = ClampArena(aim + side * 4.5f); if ((outPoint - aim).sqrMagnitude < 8 || (outPoint - inPoint).sqrMagnitude < 5) outPoint = ClampArena(aim - side * 4.5f);
  // Bolts leave the exit aimed back at the target. If the exit sits on the aim they travel
  // opposite the approach.
  exitDir = (aim - outPoint).normalized; if (exitDir.sqrMagnitude < .01f) exitDir = -dir;
  entrance = FoldGatePair.CreateGateVisual(transform, "Inward fold", inPoint, dir, new Color(.62f, .67f, .94f, .91f));
  exit = FoldGatePair.CreateGateVisual(transform, "Outward fold", outPoint, exitDir, new Color(.95f, .56f, .86f, .96f));
  // The gates last 2.25 seconds unless a bolt passing through shortens them.
  gatesLeft = 2.25f; SoundManager.PlayWithDistAndSPR("Teleport", outPoint, .49f); }
 private void CloseFold() { if (entrance != null) Destroy(entrance.gameObject); if (exit != null) Destroy(exit.gameObject); entrance = exit = null; gatesLeft = 0; }
 /// <summary>
 /// Every bolt lives 2.25 seconds. An entering bolt only matters when it meets the entrance gate.
 /// </summary>
 private void AddBolt(Vector2 at, Vector2 dir, float speed, bool entering) { var art = ElderArt.Part(transform, "Chaos bead", Sphere(), at, .63f, 23); art.color = new Color(1, .77f, .9f); volley.Add(new Bolt { art = art, pos = at, velocity = dir * speed, life = 2.25f, entering = entering }); }
 /// <summary>
 /// Phase 1 fires three native erasers at -21, 0 and 21 degrees. Other phases fire five bolts at
 /// 9.3 units per second. Folded fans narrow the spacing to 15 degrees.
 /// </summary>
 private void Fan(Vector2 at, Vector2 dir, bool folded) { int count = phase == 1 ? 3 : 5; for (int i = 0; i < count; i++) { var angle = (i - (count - 1) * .5f) * (folded ? 15 : 21); if (phase == 1) Finale(at, Rotate(dir, angle)); else AddBolt(at, Rotate(dir, angle), 9.3f, false); } SoundManager.PlayWithDistAndSPR("ChaosBeamStart", at, .41f); }
 /// <summary>
 /// The ward lasts 1.05 seconds and follows the heart.
 /// </summary>
 private void OpenWard() { if (ward != null) Destroy(ward.gameObject); ward = ElderArt.Part(transform, "Refracting hour", ClockElderArt.Ring, start, 3.45f, 25, true); wardLeft = 1.05f; SoundManager.PlayWithDistAndSPR("CrestSpinUp", start, .43f); }
 /// <summary>
 /// The ward also ends at once if the heart loses its guard or no longer exists.
 /// </summary>
 private void TickWard(float dt) { if (ward == null) return; if ((wardLeft -= dt) <= 0 || !guarded || heart == null) { Destroy(ward.gameObject); ward = null; return; }
  var point = (Vector2)heart.transform.position; ward.transform.position = point; ward.color = new Color(.66f, .79f, 1, Mathf.Min(1, wardLeft * 4));
  // Player projectiles within 1.7 units are switched off and retired. Projectiles from hostile
  // mirror clones are ignored. Buffer slots are cleared as they are read so stale colliders are
  // never reused.
  int count = Physics2D.OverlapCircleNonAlloc(point, 1.7f, guardScan); for (int i = 0; i < count; i++) { var shape = guardScan[i]; guardScan[i] = null; if (shape == null) continue; var projectile = shape.GetComponentInParent<Projectile>(); if (projectile == null || !projectile.isActiveAndEnabled || projectile.attackBox == null) continue; var owner = projectile.parentEntity as Player ?? projectile.attackBox.atkInfo?.entity as Player; if (owner == null) continue; var clone = TimeClone.For(owner); if (clone != null && clone.Hostile) continue; Flash(projectile.transform.position, 3, .81f, .18f); projectile.gameObject.SetActive(false); BorrowedProjectileCleanup.Retire(projectile); } }
 /// <summary>
 /// The fold closes when its timer runs out. Bolts are checked from the back of the list so they
 /// can be removed while iterating.
 /// </summary>
 private void TickBolts(float dt) { TickWard(dt); if (entrance != null && (gatesLeft -= dt) <= 0) CloseFold();
  for (int i = volley.Count - 1; i >= 0; i--) { var bolt = volley[i]; var next = bolt.pos + bolt.velocity * dt; bolt.life -= dt;
   // A beam is measured from its actual travel this frame, preventing a fast projectile
   // from stepping through the gate between two updates.
   if (bolt.entering) { if (entrance == null) bolt.life = 0; else if (TimeSkillIds.SegmentDistance(inPoint, bolt.pos, next) < .16f) { Fan(outPoint, exitDir, true); gatesLeft = .28f; bolt.life = 0; } }
   else foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead && player.hurtBoxCollider && player.hurtBoxCollider.enabled && TimeSkillIds.SegmentDistance(player.transform.position, bolt.pos, next) <= .43f) { Damage(player, phase == 1 ? 11 : 14); Flash(next, 3, .85f, .18f, 0, false); bolt.life = 0; break; }
   // A bolt is removed when its life is used up or it flies more than 13 units from the center
   // (169 = 13²).
   if (bolt.life <= 0 || (next - center).sqrMagnitude > 169) { Destroy(bolt.art.gameObject); volley.RemoveAt(i); }
   else { bolt.pos = next; bolt.art.transform.position = next; bolt.art.transform.Rotate(0, 0, dt * 240); } } }
 /// <summary>
 /// Removes gates, ward and every bolt in flight.
 /// </summary>
 private void EndFold() { CloseFold(); if (ward != null) Destroy(ward.gameObject); ward = null; foreach (var bolt in volley) if (bolt.art != null) Destroy(bolt.art.gameObject); volley.Clear(); }
 /// <summary>
 /// Final qualifying check supplied from outside; while it is null no player qualifies.
 /// </summary>
 static internal Func<Player, bool> FinalState { get; set; }
 /// <summary>
 /// True if any living player holds all ten TimeSet relics, has all six Spells assigned, and passes
 /// FinalState.
 /// </summary>
 private static bool Qualified() { foreach (var p in GameController.activePlayers) if (p != null && !p.IsDead && FinalState != null && Array.TrueForAll(TimeSet, id => TimeRelics.Has(p, id)) && Array.TrueForAll(Spells, id => Array.Exists(p.assignedSkills, s => s != null && s.skillID == id)) && FinalState(p)) return true; return false; }
 /// <summary>
 /// Only during an unfired phase-3 Reversal: each hit on the heart adds its damage, clamped to
 /// 0–22, and the total never passes 22.
 /// </summary>
 internal static void Attempt(Health target, AttackInfo hit) { var duel = ClockElderTrial.duel; if (duel == null || !duel.active || duel.phase != 3 || duel.move != Move.Reversal || duel.fired || duel.heart == null || target != duel.heart.health || hit == null) return; duel.reflected = Mathf.Min(22, duel.reflected + Mathf.Clamp(hit.damage, 0, 22)); }

 /// <summary>
 /// How much damage target may take right now; int.MaxValue means no limit.
 /// </summary>
 int Room(Health target) {
  // In phase 2 a twin cannot go below half its maximum before the first recovery, or below a fifth
  // before the second. After two recoveries there is no floor, and during a recovery it takes
  // nothing. A twin with 300 maximum at 200 health has room for 50.
  if (phase == 2) { if (!restoringTwins && healed >= 2) return int.MaxValue; for (int i = 0; i < 2; i++) if (actors.Count > i && actors[i] != null && actors[i].health == target && maximum[i] > 0) { int limit = Mathf.Max(1, maximum[i] / (healed == 0 ? 2 : 5)); return restoringTwins ? 0 : Mathf.Max(0, target.CurrentHealthValue - limit); } }
  else if (heart != null && target == heart.health) return guarded ? 0 : allowance;
  return int.MaxValue; }
 /// <summary>
 /// Outside phase 2, non-burst hits on the heart are reduced to 92% if Chaos and 80% if the trial's
 /// time element, never below 1. In phase 1 the heart's own eraser deals 150% to the heart. Every
 /// hit is then capped by Room. Chaos damage 50 becomes 46.
 /// </summary>
 internal static void ProtectThreshold(Health target, AttackInfo hit, Entity source, bool burst) { var duel = ClockElderTrial.duel; if (duel == null || !duel.active || hit == null || hit.damage <= 0) return; if (!burst && duel.phase != 2 && duel.heart != null) { if (target == duel.heart.health && (hit.elementType == ElementType.Chaos || hit.elementType == TimeBook.Element)) hit.damage = Mathf.Max(1, Mathf.RoundToInt(hit.damage * (hit.elementType == ElementType.Chaos ? .92f : .8f))); if (duel.phase == 1 && (source == duel.heart || hit.entity == duel.heart || hit.skillCategory == duel.eraserCategory) && hit.skillID == "FinalBossSuperEraser") hit.damage = Mathf.RoundToInt(hit.damage * 1.5f); } hit.damage = Mathf.Min(hit.damage, duel.Room(target)); }
 /// <summary>
 /// A health drop is clamped so it never removes more than Room allows. Outside phase 2 the
 /// allowance shrinks by the amount removed: 800 set to 700 with 210 allowance leaves 110.
 /// Increases and targets already at 0 pass through unchanged.
 /// </summary>
 internal static void LimitHealth(Health target, ref int value) { var duel = ClockElderTrial.duel; if (duel == null || !duel.active) return; var limit = duel.Room(target); if (limit == int.MaxValue) return; int before = target.CurrentHealthValue; if (value >= before || before <= 0) return; value = Mathf.Max(value, before - limit); if (duel.phase != 2) duel.allowance -= before - Mathf.Max(0, value); }
 /// <summary>
 /// Lets other code tell that the NPC is walking home, so its own loop can be left alone.
 /// </summary>
 internal static bool GoingHome(LoopNpc npc) { return duel != null && duel.returningHome && (object)npc == duel.elder; }

 /// <summary>
 /// Plays the NPC's own InitiateLoop coroutine by hand for at most 14 seconds. It returns quietly
 /// if a required piece is missing, or as soon as the sequence completes.
 /// </summary>
 private IEnumerator HomeReversal(Vector2 at) { if (elder == null || animationDriver == null || nativeGlass == null || GameController.overlayEffects == null) yield break; returningHome = true; try { motion.Hide(); elder.transform.position = at; elder.gameObject.SetActive(true); animationDriver.speed = 1; animationDriver.Rebind();
  // Each step runs inside try so an exception in the native sequence is logged and ends the loop
  // instead of the duel.
  var sequence = AccessTools.Method(typeof(LoopNpc), "InitiateLoop")?.Invoke(elder, null) as IEnumerator; float elapsed = 0; while (sequence != null && elapsed < 14) { bool step; try { step = sequence.MoveNext(); } catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Elder return animation: " + e.GetBaseException().Message); break; } if (!step) yield break; elapsed += Time.deltaTime; yield return sequence.Current; }
  // Reached only on timeout or error. returningHome is reset in every case.
  TelveNiaPlugin.Log.LogWarning("Elder return animation incomplete. Returning to the player room."); } finally { returningHome = false; } }
 /// <summary>
 /// Falling worlds come in at 22.5 + 135 × (index % 8) + 17 × (index / 8) degrees: index 0 at 22.5,
 /// index 1 at 157.5, index 8 at 39.5. They start at least 15 units out, or 1.7 beyond the edge of
 /// an orthographic camera in that direction. Kinds cycle through seven.
 /// </summary>
 private void StartFall() { int index = fallIndex++, id = index % 7; float angle = 22.5f + 135 * (index % 8) + 17 * (index / 8); var dir = Rotate(Vector2.right, angle); Camera camera = Camera.main; float outer = 15; if (camera != null && camera.orthographic) { float halfHeight = camera.orthographicSize, halfWidth = halfHeight * camera.aspect; Vector2 offset = (Vector2)camera.transform.position - center; float roomX = (halfWidth + Mathf.Sign(dir.x) * offset.x) / Mathf.Max(.01f, Mathf.Abs(dir.x)); float roomY = (halfHeight + Mathf.Sign(dir.y) * offset.y) / Mathf.Max(.01f, Mathf.Abs(dir.y)); outer = Mathf.Max(outer, Mathf.Min(roomX, roomY) + 1.7f); }
  // Sizes cycle 1.27, 1.66, 1.53, 1.4 for indices 0 to 3.
  var point = center + dir * outer; float size = 1.27f + .13f * ((index * 3) % 4);
  var body = ElderArt.Part(sky.transform, "Falling " + (WorldKind)id, PlanetAtlas.Frame((WorldKind)id, 0), point, size * 48 / 26f, 13);
  falling.Add(new FallingWorld { id = id, angle = angle, outer = outer, diameter = size, previous = point, body = body }); }
 private void TickInfall(float dt) {
  // If the sky fell behind schedule, the next fall is pushed forward instead of spawning several
  // at once.
  if (skyAge >= nextFall) { nextFall += FallInterval; if (nextFall < skyAge) nextFall = skyAge + FallInterval; StartFall(); }
  // Each world spends the first 28% of its descent closing from its start distance to 11.9, then
  // spirals down to 0.42.
  for (int i = falling.Count - 1; i >= 0; i--) { var world = falling[i]; world.age += dt; float normalized = Mathf.Clamp01(world.age / Descent);
   float orbit = normalized < .28f ? Mathf.Lerp(world.outer, 11.9f, normalized / .28f) : Mathf.Lerp(11.9f, .42f, (normalized - .28f) / .72f);
   // Worlds are drawn at full size beyond 2.6 units and shrink as they near the core.
   float materialised = world.diameter * Mathf.SmoothStep(.15f, 1, Mathf.InverseLerp(.45f, 2.6f, orbit));
   // The angle winds back by 24n + 151n³ degrees, so worlds whip around faster near the end.
   var point = center + Rotate(Vector2.right, world.angle - 24 * normalized - 151 * normalized * normalized * normalized) * orbit;
   var body = world.body; body.transform.position = point; body.transform.localScale = Vector3.one * (materialised * 48 / 26f); body.sprite = PlanetAtlas.Frame((WorldKind)world.id, world.age / 2.35f);
   // Collisions are tested along the path moved this frame, only while the world is farther than
   // 1.35 from the core. A hit removes the world.
   bool finished = orbit > 1.35f && ImpactWorld(world.id, world.previous, point, materialised * .5f + .25f); world.previous = point;
   if (finished || normalized >= 1) { if (finished) { Flash(point, 3, 1.47f, .21f, 0, false); SoundManager.PlayWithDistAndSPR("ImpactChaos", point, .38f); } Destroy(body.gameObject); falling.RemoveAt(i); } } }

 /// <summary>
 /// True while the black-hole sky is up and the duel is running.
 /// </summary>
 internal bool HoldingCore { get { return sky != null && black && active && isActiveAndEnabled; } }
 /// <summary>
 /// Gives the player one second free of pull and capture, measured in sky time.
 /// </summary>
 internal void Ejected(Player p) { ejected[p] = skyAge; }
 /// <summary>
 /// Replaces any compass. Spoke scales are divided by the dial's 6.64 size because they are
 /// parented to it.
 /// </summary>
 private void LayClock(Vector2 pos) { EndClock(); clockAge = 0; miniDial = ElderArt.Part(transform, "Time compass", ClockElderArt.Dial, pos, 6.64f, 14, true);
  for (int i = 0; i < 3; i++) { var spoke = spokes[i] = ElderArt.Part(miniDial.transform, "Needle", ClockElderArt.Hand, pos, Span[i], 15 + i, true); spoke.transform.localScale = new Vector3(Span[i], 4.85f - i * .88f, 1) / 6.64f; spoke.color = i == 1 ? new Color(.8f, .6f, 1) : Color.white; } }
 /// <summary>
 /// Spokes start at 90, -30 and -150 degrees and turn at their own Spin rates. They deal damage
 /// after 0.32 seconds, and the compass is removed at 4.6.
 /// </summary>
 private void TickClock(float dt) { if (miniDial == null) return; clockAge += dt; for (int i = 0; i < 3; i++) { var spoke = spokes[i]; spoke.transform.rotation = Quaternion.Euler(0, 0, 90 - 120 * i + Spin[i] * clockAge); var pivot = (Vector2)miniDial.transform.position; if (clockAge > .32f) StrikeLine(pivot, pivot + (Vector2)spoke.transform.right * Span[i], .27f, HandDamage[i], false); } if (clockAge >= 4.6f) EndClock(); }
 private void EndClock() { if (miniDial != null) Destroy(miniDial.gameObject); miniDial = null; }
 /// <summary>
 /// collapse selects the black hole, otherwise the sun. The first world falls at 0.35 seconds.
 /// </summary>
 private void OpenSky(bool collapse) { EndSky(); black = collapse; skyAge = 0; nextFall = .35f; fallIndex = 0; sky = new GameObject(collapse ? "Last horizon" : "First light");
  sky.transform.position = center; sky.transform.SetParent(transform, true); starFrames = ArcanaPixels.Frames(collapse ? "Trial_Horizon" : "Trial_Sun", 240); edgeFrames = ArcanaPixels.Frames(collapse ? "Trial_GravityReach" : "Trial_SolarReach", 24);
  star = ElderArt.Part(sky.transform, "Core", starFrames[0], center, collapse ? 7.8f : 8.6f, 21, true); limit = ElderArt.Part(sky.transform, "Outer limit", edgeFrames[0], center, 28.8f, 14, true);
  // Only the black hole gets the evaporation mist; only the sun gets orbiting planets, which hit
  // through PlanetStrike.
  if (collapse) { var mist = new GameObject("Radiation"); mist.transform.position = center; mist.transform.SetParent(sky.transform, true); radiation = mist.AddComponent<Evaporation>(); }
  else { orbits = new StellarOrbits(sky.transform, 12.8f, null, false, false, false, false); orbits.RotationRate = 1.426f; if (planetHit == null) planetHit = PlanetStrike; }
  SoundManager.PlayWithDistAndSPR("ChaosBeamStart", center, .6f); }
 /// <summary>
 /// A player inside the corona is hit at most every 0.2 seconds. If the scheduled time was missed
 /// by more than 0.09, the schedule restarts from now. The inner 64% of the corona deals 10, the
 /// rest 7.
 /// </summary>
 private void SunContact(Player p, float distance) { if (distance > corona || p.health.invulnerable || p.hurtBoxCollider == null || !p.hurtBoxCollider.enabled) return; float next; if (solarContact.TryGetValue(p, out next) && skyAge < next) return; solarContact[p] = (skyAge - next > .09f ? skyAge : next) + .2f; var hit = SkyHit(p, distance <= corona * .64f ? 10 : 7, ElementType.Normal); p.health.TakeDamage(hit, heart, true); Flash(p.transform.position, 0, 1.04f, .18f); }
 /// <summary>
 /// Builds a hazard hit from the heart, with the element also set as the sub-element and no hit
 /// stun.
 /// </summary>
 private AttackInfo SkyHit(Player p, int damage, ElementType kind) { return new AttackInfo { entity = heart, gameObject = heart.gameObject, skillCategory = heart.skillCategory, skillID = "ClockElderHazard", damage = damage, attackerPosition = center, targetPosition = p.transform.position, isDamageOverride = true, elementType = kind, subElementType = kind, canHitStun = false }; }
 private void PlanetStrike(int id, Vector2 a, Vector2 b, float radius) { ImpactWorld(id, a, b, radius); }
 /// <summary>
 /// Every player within radius of the swept segment can be hit, sharing the same hit cooldown as
 /// other hazards. Black-hole worlds deal 50 and sun planets 30, with a status effect matching the
 /// world's kind.
 /// </summary>
 private bool ImpactWorld(int id, Vector2 a, Vector2 b, float radius) { bool hit = false; foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead && TimeSkillIds.SegmentDistance(player.transform.position, a, b) <= radius) {
   float next; if (nextHit.TryGetValue(player, out next) && Time.time < next) continue; if (player.health.invulnerable || PlayerCoreFreeze.IsFrozen(player) || !player.hurtBoxCollider.enabled) continue; var kind = (WorldKind)id; var attack = SkyHit(player, black ? 50 : 30, StellarOrbits.ElementFor(kind)); attack.attackerPosition = a;
   switch (kind) { case WorldKind.Fire: attack.burnChance = 1; attack.burnLevel = 1; break; case WorldKind.Ice: attack.freezeChance = 1; attack.freezeDuration = black ? 1 : 1.5f; break; case WorldKind.Storm: attack.shockChance = 1; attack.shockLevel = 1; break; case WorldKind.Chaos: attack.chaosChance = 1; attack.chaosLevel = 1; break; }
   nextHit[player] = Time.time + .44f; int hp = player.health.CurrentHealthValue, shield = player.health.CurrentShieldValue;
   // SolarAilment.Target is set only for the duration of this one damage call and restored even if
   // the call throws.
   var saved = SolarAilment.Target;
   try {
    SolarAilment.Target = black ? null : player.dotManager;
    player.health.TakeDamage(attack, heart, true);
   } finally { SolarAilment.Target = saved; }
   // Knockback, suspension and push apply only if the hit changed health or shield and the player
   // lived.
   if (!player.IsDead && (hp != player.health.CurrentHealthValue || shield != player.health.CurrentShieldValue)) {
    hit = true; if (kind == WorldKind.Wind) OrbitalGale.Apply(player, black ? 2 : 3); if (kind == WorldKind.Time) Suspend(player, black ? 1 : 1.5f); if (kind == WorldKind.Rock) GravityPullUtility.TryPushDisplacement(player, center, 1.8f); } }
  return hit; }
 /// <summary>
 /// Edge frames loop at 13 per second. The black-hole star plays frames 0 to 205, then loops 96 to
 /// 205. The sun plays to frame 160 and then ping-pongs through the next 25, and corona
 /// interpolates the radius table at that frame.
 /// </summary>
 private void TickSky(float dt) { if (sky == null) return; skyAge += dt; limit.sprite = edgeFrames[(int)(skyAge * 13) % 24]; if (black) {
   var frame = (int)(skyAge * 24); star.sprite = starFrames[frame < 206 ? frame : 96 + (frame - 206) % 110]; captured.RemoveAll(x => x == null || !x.Holding); TickInfall(dt); }
  else { var frame = (int)(skyAge * 24); if (frame >= 160) frame = 160 + (int)Mathf.PingPong(frame - 160, 25); star.sprite = starFrames[frame]; corona = .22f + .08958334f * Mathf.Lerp(solarRadius[frame / 8], solarRadius[frame / 8 + 1], frame % 8 / 8f); orbits.Advance(center, skyAge, dt, null, null, false, planetHit); }
  // Only players within 12.8 units who are not already captured are affected. The sun burns on
  // contact. The black hole waits 0.5 seconds before pulling, and skips players ejected in the
  // last second.
  foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead) { float distance = Vector2.Distance(player.transform.position, center); if (distance > 12.8f || player.GetComponent<SingularityCapture>() != null) continue; if (!black) { SunContact(player, distance); continue; } if (skyAge < PullDelay) continue; float ejectedAt; if (ejected.TryGetValue(player, out ejectedAt)) { if (skyAge - ejectedAt < 1) continue; ejected.Remove(player); }
    // A player within 1.45 of the core is captured unless invulnerable or mid rift assault.
    if (distance <= 1.45f && !player.health.invulnerable && player.GetComponent<RiftAssault>() == null) { var capture = SingularityCapture.Begin(null, player, center, this); if (capture != null) { captured.Add(capture); continue; } }
    // Pull strength falls from 6 at the core to 3 at the edge.
    if (!PlayerCoreFreeze.IsFrozen(player)) GravityPullUtility.TryPullStep(player, center, Mathf.Lerp(6, 3, distance / 12.8f), dt, true); } }
 /// <summary>
 /// Releases all captured players and resets every per-sky table.
 /// </summary>
 private void EndSky() { ClearFinales(); foreach (var capture in captured) if (capture != null) capture.Release(false); captured.Clear(); solarContact.Clear(); falling.Clear(); ejected.Clear();
  // If the black hole ends because the heart died, only the star stays visible and plays its
  // collapse; otherwise the sky is destroyed at once.
  if (sky != null) { if (black && phase == 3 && !Alive(heart) && isActiveAndEnabled && !LoadingScreen.loading) { limit.enabled = false; foreach (var part in sky.GetComponentsInChildren<SpriteRenderer>()) if (part != star) part.enabled = false; StartCoroutine(Collapse(sky, star, starFrames, radiation)); } else Destroy(sky); }
  sky = null; orbits = null; radiation = null; }
 /// <summary>
 /// Over 0.73 seconds the core plays frames 207 to 238 while the mist widens from 8.625 to 10. The
 /// routine stops if the sky was destroyed meanwhile.
 /// </summary>
 private IEnumerator Collapse(GameObject root, SpriteRenderer core, Sprite[] frames, Evaporation mist) { for (float age = 0; age < .73f && root != null; age += Time.deltaTime) { var k = age / .73f; core.sprite = frames[207 + (int)(32 * k)]; mist.Advance(Mathf.Lerp(8.625f, 10, k), Time.deltaTime); yield return null; } if (root == null) yield break; mist.Finish(null); Destroy(root); }
 private static void Portal(Vector2 point, bool enter) { PoolManager.GetPoolItem<AnimEffect>("ChaosPortal")?.Play(point, enter ? "Depart" : "Spawn"); SoundManager.PlayWithDistAndSPR("Teleport", point, .43f); }
 /// <summary>
 /// A walking step slides smoothly. A portal step leaves the elder hidden and untouchable from t
 /// 0.26 to 0.69 and returns true so nothing is drawn, then shows it at the landing once.
 /// </summary>
 private bool TravelStep(float t) { if (!portalStep) { shell.Move(Vector2.Lerp(start, landing, Mathf.SmoothStep(0, 1, t))); return false; } if (t < .26f) return false; if (t < .69f) { motion.Hide(); if (heart.hurtBoxCollider != null) heart.hurtBoxCollider.enabled = false; return true; } if (heart.hurtBoxCollider != null) heart.hurtBoxCollider.enabled = true; shell.Move(landing); if (portalStep) { Portal(landing, false); portalStep = false; start = landing; } return false; }
 private const float ArcRadius = 2.56f; private const int HealTicks = 10;
 private const int CutSteps = 3; private const float CutDelay = .15f; private const float PullDelay = .5f;
 const string DuelTrack = "FinalBoss";
 /// <summary>
 /// Requested means a preload was made; started means the duel track is actually playing and must
 /// be stopped.
 /// </summary>
 bool musicRequested, musicStarted;
 void PreloadMusic() { if (SoundManager.bgmTrack == BGMTrackType.Off) return; try { ChaosBundle.LoadBGM(DuelTrack); musicRequested = true; } catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Elder music preload: " + e.GetBaseException().Message); } }
 /// <summary>
 /// Waits up to 8 real seconds for loading and any fade. The track only starts if it was requested,
 /// is the last one loaded, and music is not switched off.
 /// </summary>
 IEnumerator StartDuelMusic() { float timeout = Time.realtimeSinceStartup + 8f; while (musicRequested && (ChaosBundle.bgmLoadInProgress || SoundManager.BGMTransitionInProgress) && Time.realtimeSinceStartup < timeout) yield return null; if (!musicRequested || musicStarted || ChaosBundle.lastBGM != DuelTrack) yield break; if (ChaosBundle.bgmLoadInProgress) { TelveNiaPlugin.Log.LogWarning("Elder music load timed out. Continuing the encounter."); yield break; } if (SoundManager.bgmTrack == BGMTrackType.Off) yield break; try { PlayOriginal(DuelTrack); musicStarted = true; } catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Elder battle track: " + e.GetBaseException().Message); } }
 /// <summary>
 /// Stops the track only if this duel started it and it is still the current one.
 /// </summary>
 void EndDuelMusic() { musicRequested = false; if (!musicStarted) return; musicStarted = false; if (ChaosBundle.lastBGM != DuelTrack) return; try { PlayOriginal(string.Empty); } catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Elder battle outro: " + e.GetBaseException().Message); } }
 /// <summary>
 /// Forces the track setting to Default just for the call, restoring the player's setting
 /// afterwards.
 /// </summary>
 static void PlayOriginal(string name) { var saved = SoundManager.bgmTrack; try { SoundManager.bgmTrack = BGMTrackType.Default; SoundManager.PlayBGM(name); } finally { SoundManager.bgmTrack = saved; } }

 // OverheadNumberPool renders the existing ordinary numbers, colours, size and lifetime.
 internal static void Number(Entity target, string label, Color tint, float height) { if (target == null || OverheadNumberPool.damageNumberList == null) return; var point = target.transform.position + Vector3.up * height; OverheadNumberPool.DisplayOverheadNumber(label, point, tint, OverheadNumber.defaultBorderColor, point, target.transform); }

 /// <summary>
 /// Shows the number lost, anchored 3.85 units right of and 0.18 above the given center.
 /// </summary>
 internal void CoreNumber(Vector2 center, int lost) { if (OverheadNumberPool.damageNumberList == null) return; var topLeft = center + new Vector2(3.85f, .18f);
  if (drainAnchor == null) { drainAnchor = new GameObject("Horizon numbers").transform; drainAnchor.SetParent(transform, false); }
  drainAnchor.position = topLeft; OverheadNumberPool.DisplayOverheadNumber(lost.ToString(), center, new Color(1, .65f, .8f), OverheadNumber.defaultBorderColor, topLeft, drainAnchor, 1.32f); }
 /// <summary>
 /// Every relic listed here is required by Qualified.
 /// </summary>
 private static readonly string[] TimeSet = { "TimeChippedGear", "TimePendulumBuckle", "TimeReverseSpring", "TimeTwinNeck", "TimeDawnDebt", "TimeBackwardHand", "TimeLeakyGlass", "TimeMendingWatch", "TimeChronoBeads", "TimeNeedlelessCompass" };
 private static readonly string[] Spells = { "PersonalChaosChronoCrushBasic", "PersonalTimeZeroStep", "PersonalTimeSand", "PersonalTimeBorrow", "PersonalTimeCompass", "PersonalTimeReplay" };
 /// <summary>
 /// The bitmask makes each seal drop its reward once per round, even though Alive stays false every
 /// frame after it breaks.
 /// </summary>
 void CheckGlass() { for (int i = 0; i < 4; i++) {
   // Seal i is actors[i + 1] and sits in the same corner BindSeals placed it.
   if ((droppedGlass & (1 << i)) != 0 || Alive(actors[i + 1])) continue; droppedGlass |= 1 << i; var drop = center + new Vector2(i % 2 == 0 ? -4.35f : 4.35f, i < 2 ? -2.92f : 2.92f);
   // The first seal round drops health; later rounds drop platinum.
   if (sealRound == 1) LootManager.DropHealth(drop, 1); else LootManager.DropPlat(drop, 5); } }
 /// <summary>
 /// Resets the recovery count, caches the power pose from the first echo if it is a player, and
 /// records both twins' starting maximum health.
 /// </summary>
 void TrackEchoes() { healed = 0; if (actors[0] is Player) CacheRest((Player)actors[0]); for (int i = 0; i < 2; i++) { echoFeet[i] = actors[i].transform.position; maximum[i] = Mathf.RoundToInt(actors[i].health.healthStat.ModifiedValue); } }
 /// <summary>
 /// A twin counts as due at or below half (then a fifth) of its maximum. The check gives up while
 /// either twin is held by a singularity. Two recoveries at most.
 /// </summary>
 bool CheckRecovery() { int alive = 0; bool due = false; for (int i = 0; i < 2; i++) { var actor = actors[i]; if (!Alive(actor)) continue; echoFeet[i] = actor.transform.position; alive |= 1 << i; if (healed >= 2) continue; if (actor.GetComponent<SingularityCapture>() != null) return false; if (actor.health.CurrentHealthValue <= Mathf.Max(1, maximum[i] / (healed == 0 ? 2 : 5))) due = true; }
  // The bitmask of living twins tells Respite which ones to pull aside.
  if (!due || restoringTwins) return false; healed++; StartCoroutine(Respite(alive)); return true; }
 /// <summary>
 /// Gives each twin back the sprite visibility it had before the overlay hid it.
 /// </summary>
 void ClearRecovery() { for (int i = 0; i < 2; i++) { if (resting[i] == null) continue; if (actors.Count > i && actors[i] != null && actors[i].spriteRenderer != null) actors[i].spriteRenderer.enabled = visible[i]; Destroy(resting[i].gameObject); resting[i] = null; } }
 /// <summary>
 /// Runs at most once per duel because powerFrames stays filled after the first success.
 /// </summary>
 void CacheRest(Player boss) { var animator = boss.anim; if (animator == null || animator.runtimeAnimatorController == null || powerFrames.Length > 0) return;
  foreach (var clip in animator.runtimeAnimatorController.animationClips) if (clip != null && clip.name.IndexOf("ChargeDown", StringComparison.OrdinalIgnoreCase) >= 0) {
   // A copy of the bone path from the animator to the sprite is built, so the clip's curves bind
   // to a matching renderer.
   var stage = new GameObject("Power pose sampler"); var path = new Stack<string>(); var bone = boss.spriteRenderer.transform; while (bone != null && bone != animator.transform) { path.Push(bone.name); bone = bone.parent; } var parent = stage.transform; while (path.Count > 0) { var child = new GameObject(path.Pop()).transform; child.SetParent(parent, false); parent = child; }
   var pose = parent.gameObject.AddComponent<SpriteRenderer>(); var sampler = stage.AddComponent<Animator>(); sampler.runtimeAnimatorController = animator.runtimeAnimatorController; sampler.cullingMode = AnimatorCullingMode.AlwaysAnimate; sampler.Rebind(); var frames = new List<Sprite>();
   // Samples the clip at 12 frames per second; if the animator step leaves the sprite empty,
   // SampleAnimation is tried instead.
   for (int i = 0; i < Mathf.CeilToInt(clip.length * 12); i++) { sampler.Play("ChargeDown", 0, i / 12f / clip.length); sampler.Update(0); if (pose.sprite == null) clip.SampleAnimation(stage, i / 12f); if (pose.sprite != null) frames.Add(pose.sprite); }
   powerFrames = frames.ToArray(); stage.SetActive(false); Destroy(stage); return; } }
 /// <summary>
 /// Each twin's last position drops 2 health and a 50-platinum gem rain.
 /// </summary>
 IEnumerator TwinSpoils(Player focus) { for (int i = 0; i < 2; i++) { LootManager.DropHealth(echoFeet[i], 2); yield return StartCoroutine(GemRain(echoFeet[i], focus, 50)); } }
 /// <summary>
 /// 20 glints for the 200 reward and 9 otherwise. The hub sprite, tinted, is used if no Platinum
 /// sprite exists.
 /// </summary>
 IEnumerator GemRain(Vector2 origin, Player p, int amount) { var platinum = Array.Find(Resources.FindObjectsOfTypeAll<Sprite>(), x => x.name == "Platinum"); var rays = new SpriteRenderer[amount == 200 ? 20 : 9]; for (int i = 0; i < rays.Length; i++) { var glint = rays[i] = ElderArt.Part(transform, "Returning gem", platinum ?? ClockElderArt.Hub, origin, .36f, 32); glint.sortingLayerName = "Overlay"; if (platinum == null) glint.color = new Color(.72f, .52f, 1); }
  // Glints spread at 137.5-degree steps, start up to 0.19 seconds apart, and arc toward the
  // player's chest.
  for (float age = 0; age < .94f; age += Time.deltaTime) { for (int i = 0; i < rays.Length; i++) { float narrowed = Mathf.Clamp01((age - .19f * i / rays.Length) / .75f); var ray = Rotate(Vector2.up, i * 137.5f) * (.6f + .25f * (i % 3)); rays[i].transform.position = Vector2.Lerp(origin, (Vector2)p.transform.position + Vector2.up, narrowed * narrowed) + (ray + Vector2.up * .7f) * Mathf.Sin(Mathf.PI * narrowed); } yield return null; }
  // The number shows how much the balance actually changed.
  foreach (var glint in rays) Destroy(glint.gameObject); int before = Player.platWallet.balance; Player.platWallet.Deposit(amount); Number(p, "+" + (Player.platWallet.balance - before), new Color(.83f, .63f, 1), 2.5f); SoundManager.PlayAudio("Gem"); }
 /// <summary>
 /// Guarding makes the heart invulnerable. Dropping the guard grants a fresh allowance: 210 in
 /// phase 1, 35% of FinalHealth in phase 3 (280, or 420 after the return).
 /// </summary>
 void Guard(bool state) {
  if (phase != 2 && heart != null && heart.health != null) { heart.health.invulnerable = state; if (!state && guarded) allowance = phase == 1 ? 210 : FinalHealth * 35 / 100; }
  // Guarding releases time-stop areas on the heart, and the rhythm is told of the new state.
  if (guarded == state && state) return; guarded = state; if (heart == null || heart.health == null) return; if (state) ChaosTimeStop.ReleaseAllAreas(heart); rhythm?.Protect(heart, state); }
 /// <summary>
 /// Phase 3 opens with the sun and phase 1 with the fire circle.
 /// </summary>
 void ResetPattern() { comboTime = 0; sequence = page = cursor = 0; eclipse = pendingHorizon = false; anchor = heart.transform.position; var target = System.Array.Find(GameController.activePlayers, p => p != null && !p.IsDead); CastNow(phase == 3 ? Move.Sun : Move.Sand, target); }
 /// <summary>
 /// Points are kept within 9.4 units of the center.
 /// </summary>
 private Vector2 ClampArena(Vector2 point) { return center + Vector2.ClampMagnitude(point - center, 9.4f); }
 /// <summary>
 /// Ignored while inactive, in phase 2, or with a dead heart. A phase-3 rest under the sky while
 /// within 3.55 of the center first teleports the elder 3.9 units out toward the player.
 /// </summary>
 void CastNow(Move next, Player player) { if (!active || phase == 2 || !Alive(heart)) return; if (guide != null) Destroy(guide.gameObject); ClearCue(); move = next; beat = 0; fired = false; if (next == Move.Rest && phase == 3 && sky != null && Vector2.Distance(heart.transform.position, center) < 3.55f) { var outward = player == null ? Vector2.down : (Vector2)player.transform.position - center; if (outward.sqrMagnitude < .1f) outward = Vector2.down; Portal(heart.transform.position, true); shell.Move(center + outward.normalized * 3.9f); Portal(heart.transform.position, false); }
   // Start and aim are fixed at cast time; later motion works from them.
   start = heart.transform.position; landing = start; aim = player == null ? center : (Vector2)player.transform.position; facing = aim.x < start.x; var towards = (aim - start).normalized; if (towards.sqrMagnitude < .1f) towards = Vector2.right;
   // A portal step cut short by a new cast must not leave the heart untouchable.
   if (portalStep && heart.hurtBoxCollider != null) heart.hurtBoxCollider.enabled = true; portalStep = false;
   // Every move but Rest is guarded, and in phase 1 rest stays guarded too while the seals hold.
   Guard(next != Move.Rest || (phase == 1 && sealedGlass));
   wind = .53f; recovery = .19f; switch (move) {
   case Move.Reversal: case Move.Scythe: case Move.Lunge: case Move.Cross: case Move.Bellfall: case Move.GateCut: case Move.RewindCut: case Move.Pendulum: PreparePage(towards); break;
   case Move.Fold: wind = .86f; recovery = .32f; OpenFold(towards); break;
   case Move.Volley: wind = .59f; recovery = .26f; guide = ElderArt.Part(transform, "Held chaos", Sphere(), start + towards * .65f, .72f, 24); break;
   case Move.Ward: wind = .31f; recovery = .19f; break;
   case Move.Mirrors: wind = .61f; recovery = .28f; break;
   case Move.Sun: case Move.Horizon: wind = 1.32f; recovery = .32f; SoundManager.PlayAudio("CrestSpinUp"); break;
   case Move.Compass: wind = .87f; recovery = .35f; GuideDisk(aim, 3.25f); break;
   case Move.Sand: wind = .48f; recovery = .2f; GuideDisk(aim, phase == 1 ? 2.05f : 1.13f); break;
   // Step sidesteps perpendicular to the approach, 1.55 units in phase 3 and 3.4 otherwise,
   // alternating sides.
   case Move.Step: anchor = start; float side = phase == 3 ? 1.55f : 3.4f; landing = ClampArena(aim + new Vector2(-towards.y, towards.x) * (sequence % 2 == 0 ? side : -side));
    // Every second step, or any step longer than about 5.66 units, goes through a portal.
    portalStep = (++steps) % 2 == 0 || (landing - start).sqrMagnitude > 32; if (portalStep) Portal(start, true); wind = portalStep ? .55f : .44f; recovery = .12f; break;
   case Move.Rift:
    // Rift lands 1.3 units past the aim; in phase 3 it becomes the thrust instead of a dash.
    landing = ClampArena(aim + towards * 1.3f); wind = .55f; recovery = .21f;
    if (phase == 3) { wind = .73f; recovery = .62f; PrepareThrust(towards); }
    else GuideDisk(landing, .72f);
    break;
   // Return goes back to the anchor, except in phase 3 when that is over 3 units from the target,
   // in which case it lands 1.6 short of the target.
   case Move.Return: landing = ClampArena(anchor); if (phase == 3 && Vector2.Distance(landing, aim) > 3) landing = ClampArena(aim - towards * 1.6f); wind = .48f; recovery = .2f; GuideDisk(landing, .72f); break;
   case Move.Sweep: wind = .46f; recovery = .27f; GuideDisk(start, 2.5f); break;
   // A phase-3 rest lasts 2.5 seconds and heals; elsewhere it is a short bow.
   case Move.Rest: wind = phase == 3 ? 2.5f : .48f; recovery = 0; restTick = 0; interrupted = false; break; } }
 /// <summary>
 /// The ring sprite is scaled by 2.08 times the radius.
 /// </summary>
 void GuideDisk(Vector2 at, float radius) { guide = ElderArt.Part(transform, "Cast circle", ClockElderArt.Ring, at, 2.08f * radius, 21, true); }
 /// <summary>
 /// In phase 3 the trail is recorded and combo time counts real time spent outside Rest, Sun and
 /// Horizon.
 /// </summary>
 void TickPattern(Player player, float dt) { if (phase == 3) { RecordTrail(player, dt); if (move != Move.Rest && move != Move.Sun && move != Move.Horizon) comboTime += Mathf.Min(Time.deltaTime, .1f);
   // Rest runs on real time and ends at once if interrupted. Page 1's lunges and scythes also run
   // on real time. Everything else is scaled by the page tempo × 1.08, so page 4 runs at 1.2744.
   if (move == Move.Rest) { dt = Time.deltaTime; if (interrupted) beat = wind; else { DriftAtRest(dt); HealAtRest(dt); } } else if (page == 1 && (move == Move.Lunge || move == Move.Scythe)) dt = Time.deltaTime; else dt *= Tempo[page] * 1.08f; }
  // t is windup progress from 0 to 1 and also drives the guide's fade-in.
  beat += dt; float t = Mathf.Clamp01(beat / wind); if (guide != null) guide.color = new Color(1, .78f, 1, .36f + .55f * t);
  if (phase == 3) PageMotion(t);
  // fired makes the move's effect happen exactly once.
  if (!fired && beat >= wind) { fired = true; if (guide != null) Destroy(guide.gameObject); Fire(); }
  float release = Mathf.Clamp01((beat - wind) / Mathf.Max(.001f, recovery));
  // A spin of -1 means no spinning glass; the invoking moves show their windup progress
  // instead.
  var pose = ElderPose.Raise; float spin = phase == 3 && !fired && (move == Move.Sun || move == Move.Horizon || move == Move.Bellfall || move == Move.RewindCut) ? t : -1;
  // Frames where the portal step hides the elder skip drawing entirely.
  if (move == Move.Step) { pose = ElderPose.Stride; spin = -1; if (TravelStep(t)) return; }
  else if (move == Move.Rest) { spin = -1; pose = phase == 3 ? ElderPose.Rest : ElderPose.Bow; t = phase == 3 ? Mathf.Repeat(beat * .85f, 1) : Mathf.Clamp01(beat / .19f); }
  else if (!fired) { if (move == Move.Compass || move == Move.Lunge || move == Move.Reversal) pose = ElderPose.Kneel; if (move == Move.Sun || move == Move.Horizon || move == Move.RewindCut) pose = ElderPose.Invoke; }
  else { t = release; pose = ElderPose.Cast; if (move == Move.Compass) pose = ElderPose.Rise; if (move == Move.Pendulum || move == Move.Sweep || move == Move.Scythe || move == Move.GateCut || move == Move.Cross) pose = ElderPose.Cut;
   // The lunge dash takes 0.15 seconds after firing.
   if (move == Move.Lunge) { pose = ElderPose.Rush; shell.Move(Vector2.Lerp(start, landing, Mathf.Clamp01((beat - wind) / .15f))); }
   if ((move == Move.Rift && phase != 3) || move == Move.Return) { pose = ElderPose.Rush; shell.Move(Vector2.Lerp(start, landing, Mathf.SmoothStep(0, 1, t))); } }
  // Recoil overrides any move pose while unguarded.
  if (!guarded && stagger > 0) { pose = ElderPose.Recoil; t = 1 - stagger / Flinch; }
  motion.Draw(heart.transform.position, facing, pose, t, age, guarded, phase == 3, spin);
  if (phase == 3 && move == Move.Rest && !interrupted) motion.ShowBreak(heart.transform.position, beat);
  // The next move starts once recovery ends. A phase-3 rift waits until its thrust and cuts have
  // finished.
  if (beat >= wind + recovery && (move != Move.Rift || phase != 3 || (thrust == null && marked == null))) { if (phase == 1) CastNow(First[sequence++ % First.Length], player); else AdvanceCombo(player); } }
 /// <summary>
 /// One bit per seal, set when its reward has dropped this round.
 /// </summary>
 private int droppedGlass;
 /// <summary>
 /// Moves forward one page normally, backward one after the return. With 9 pages, page 0 becomes 8.
 /// </summary>
 void NextPage() { page = (page + (returned ? Pages.Length - 1 : 1)) % Pages.Length; cursor = 0; }
 void AdvanceCombo(Player player) {
  // A finished rest resets combo time and turns the page; a queued horizon takes priority over the
  // page's first move.
  if (move == Move.Rest) { comboTime = 0; NextPage(); if (pendingHorizon) { pendingHorizon = false; CastNow(Move.Horizon, player); return; } }
  else if (cursor >= Pages[page].Length) NextPage();
  // A page's closing rest is skipped until combo time reaches 10 seconds (11.5 after the return).
  if (Pages[page][cursor] == Move.Rest && comboTime < (returned ? 11.5f : 10)) NextPage();
  // A sweep or scythe out of range inserts a step first without advancing the cursor, so the same
  // move is tried again next.
  sequence++; var next = Pages[page][cursor]; if (move != Move.Step && (next == Move.Sweep || next == Move.Scythe) && Vector2.Distance(heart.transform.position, player.transform.position) > 2.9f) { CastNow(Move.Step, player); return; }
  cursor++; CastNow(next, player); }
 /// <summary>
 /// Step and Rest have no effect; page, ward, fold and volley moves return before the shared sound.
 /// </summary>
 void Fire() {
  switch (move) {
  case Move.Step: case Move.Rest: return;
  case Move.Reversal: case Move.Scythe: case Move.Lunge: case Move.Cross: case Move.Bellfall: case Move.GateCut: case Move.RewindCut: case Move.Pendulum: FirePage(); return;
  case Move.Ward: OpenWard(); return;
  case Move.Fold: AddBolt(start, entryDir, 7.8f, true); return;
  case Move.Volley: Fan(start, (aim - start).sqrMagnitude > .01f ? (aim - start).normalized : Vector2.right, false); return;
  case Move.Mirrors: MirrorAttack(aim); break;
  case Move.Sun: case Move.Horizon: OpenSky(move == Move.Horizon); break;
  case Move.Compass: LayClock(aim); break;
  // Phase 1 lights a fire bed. Other phases lay three sand marks: on the aim and 2.45 units to
  // either side.
  case Move.Sand: if (phase == 1) BurnCircle(aim, 2.05f); else { Sand(aim); var towards = (aim - start).normalized; Sand(ClampArena(aim + new Vector2(towards.y, -towards.x) * 2.45f)); Sand(ClampArena(aim + new Vector2(-towards.y, towards.x) * 2.45f)); } break;
  case Move.Sweep: if (phase == 1) BurnCircle(start, 2.5f); else Slash(start, start, 2.5f, 21, true); break;
  case Move.Rift: if (phase == 3) LaunchThrust(); else Slash(start, landing, 0.5f, 16, false); break;
  default: Slash(start, landing, 0.55f, move == Move.Return ? 14 : 22, false); break; }
  // The shared cast sound: Return gets a teleport sound, everything else an impact.
  SoundManager.PlayWithDistAndSPR(move == Move.Return ? "Teleport" : "ImpactChaos", start, .55f); }
 /// <summary>
 /// In phase 3 every slash repeats four times, starting one second later and spaced 0.52 apart,
 /// with damage scaled by the configured multipliers and never below 1.
 /// </summary>
 void Slash(Vector2 from, Vector2 to, float radius, int damage, bool round) { Cut(from, to, radius, damage, round, false); if (phase != 3) return; var scales = TimeSpaceConfig.FourDDamageMultipliers; for (int i = 0; i < 4; i++) repeats.Add(new RepeatHit { at = age + 1 + i * .52f, a = from, b = to, radius = radius, round = round, damage = Mathf.Max(1, Mathf.RoundToInt(damage * scales[i])) }); }
 /// <summary>
 /// Round cuts flash three images 120 degrees apart; line cuts flash one image stretched along the
 /// line. Either way StrikeLine applies the damage.
 /// </summary>
 void Cut(Vector2 from, Vector2 to, float radius, int damage, bool round, bool echo) { if (round) for (int i = 0; i < 3; i++) Flash(from, 1, 5.5f, .29f, i * 120, echo); else { var delta = to - from; var line = Flash((from + to) * .5f, 1, delta.magnitude + .8f, .32f, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg - 90, echo); line.transform.localScale = new Vector3(1.6f, delta.magnitude * 1.18f + .3f, 1); line.transform.position -= line.transform.right * .51f; } StrikeLine(from, to, radius, damage); }
 /// <summary>
 /// Equal endpoints make a circle test; otherwise the distance to the segment is used.
 /// </summary>
 void StrikeLine(Vector2 from, Vector2 to, float radius, int damage, bool centerSafe = false) { foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead) { var point = (Vector2)player.transform.position; if (centerSafe && (point - from).sqrMagnitude < .36f) continue; float distance = from == to ? (point - from).magnitude : TimeSkillIds.SegmentDistance(point, from, to); if (distance < radius) Damage(player, damage); } }
 SpriteRenderer Flash(Vector2 at, int row, float size, float length, float angle = 0, bool echo = false) { var image = ElderArt.Part(transform, "Time pulse", ElderArt.Fx(row, 0), at, size, 8); image.transform.rotation = Quaternion.Euler(0, 0, angle); if (echo) image.color = new Color(.74f, .5f, 1, .53f); effects.Add(new Effect { image = image, row = row, length = length }); return image; }
 /// <summary>
 /// The sand mark reuses the Opening constant (2.6) as its size.
 /// </summary>
 void Sand(Vector2 point) { var mark = ElderArt.Part(transform, "Sand Inscription", TimeArt.Sprite("sandfield"), point, Opening, 20, true); mark.color = new Color(.83f, .54f, 1, .38f); effects.Add(new Effect { image = mark, length = 3.1f, sand = true }); }
 /// <summary>
 /// Skipped for dead, invincible, invulnerable or already frozen players. The hold is released by
 /// TickEffects at its end time.
 /// </summary>
 void Suspend(Player p, float seconds) { if (p == null || p.IsDead || ArcanaTestPanel.Invincible || p.health.invulnerable || PlayerCoreFreeze.IsFrozen(p)) return; PlayerCoreFreeze.Hold(p, GetInstanceID()); stops.Add(new Stop { player = p, end = Time.time + seconds }); Flash(p.transform.position, 4, 1.8f, .54f); }
 /// <summary>
 /// The sky always uses real time; the compass uses the scaled time passed in.
 /// </summary>
 void TickEffects(float dt) {
  TickSky(Mathf.Min(Time.deltaTime, .1f));
  TickClock(dt);
  TickArts();
  TickBolts(Mathf.Min(.1f, Time.deltaTime));
  // Suspensions end in real time, whatever Pace is.
  for (int i = stops.Count - 1; i >= 0; i--) if (Time.time >= stops[i].end) { PlayerCoreFreeze.Release(stops[i].player, GetInstanceID()); stops.RemoveAt(i); }
  // A faint past figure appears 0.27 seconds before each repeat lands, then the repeat cuts and
  // the figure is removed.
  for (int i = repeats.Count - 1; i >= 0; i--) { var hit = repeats[i]; if (age < hit.at - .27f) continue; if (!hit.shown) { hit.shown = true; hit.echo = ElderArt.Part(transform, "Reprise", KeeperRig.Stand, hit.a, .75f, 4); hit.echo.color = new Color(.72f, .48f, 1, .45f); hit.echo.flipX = hit.b.x >= hit.a.x; } if (age < hit.at) continue; Destroy(hit.echo.gameObject); Cut(hit.a, hit.b, hit.radius, hit.damage, hit.round, true); repeats.RemoveAt(i); }
  // A sand mark arms after 0.68 seconds. The first player within 1.04 takes 12 damage and a 0.7
  // second suspension, which ends the mark. Other effects play their animation row over their
  // length.
  for (int i = effects.Count - 1; i >= 0; i--) { var fx = effects[i]; fx.t += dt; if (fx.sand) { var place = fx.image.transform.position; fx.image.transform.rotation = Quaternion.Euler(0, 0, 40 * fx.t); fx.image.color = new Color(.82f, .45f, 1, fx.t < .68f ? .38f : .93f); if (fx.t >= .68f && fx.t < fx.length) foreach (var player in GameController.activePlayers) if (player != null && !player.IsDead && !(Vector2.Distance(place, player.transform.position) > 1.04f)) { Damage(player, 12); Suspend(player, .7f); fx.t = fx.length; break; } } else fx.image.sprite = ElderArt.Fx(fx.row, fx.t / fx.length); if (fx.t >= fx.length) { Destroy(fx.image.gameObject); effects.RemoveAt(i); } } }

 /// <summary>
 /// Releases every suspension this duel applied.
 /// </summary>
 void ReleasePlayers() { foreach (var stop in stops) PlayerCoreFreeze.Release(stop.player, GetInstanceID()); stops.Clear(); }
 void ClearSequence() {
  // Restores the heart's hurtbox and guard and releases suspended players before tearing down
  // every running effect and sky.
  if (portalStep && heart != null && heart.hurtBoxCollider != null) heart.hurtBoxCollider.enabled = true; portalStep = false; Guard(false); ReleasePlayers(); trailCount = 0; trailTime = 0;
  foreach (var fx in effects) if (fx.image != null) Destroy(fx.image.gameObject);
  foreach (var hit in repeats) if (hit.echo != null) Destroy(hit.echo.gameObject); effects.Clear(); repeats.Clear(); if (guide != null) Destroy(guide.gameObject); EndSky(); EndClock(); EndArts(); EndFold(); ClearCue(); }
 /// <summary>
 /// A 1.95 second sequence that splits the elder into two reflections of the players, then starts
 /// phase 2.
 /// </summary>
 private IEnumerator SplitHour() { var origin = motion.Feet; var blades = new SpriteRenderer[2]; var shadows = new SpriteRenderer[2]; var forms = new SpriteRenderer[2]; var traces = new SpriteRenderer[6];
  for (int i = 0; i < traces.Length; i++) { traces[i] = ElderArt.Part(transform, "Escapement", ClockElderArt.Hand, center, 10, 16, true); traces[i].enabled = false; }
  for (int i = 0; i < 2; i++) { blades[i] = ElderArt.Part(transform, "Sundered minute", ClockElderArt.Hand, center, 10, 18, true); shadows[i] = ElderArt.Part(transform, "Twin birth", ElderArt.Fx(0, 0), center, 3, 12);
   // Each reflection copies its source player's sprite and material, mirrored so the two face each
   // other; a missing source leaves that slot empty.
   var source = EchoSource(i == 0 ? -1 : 1); if (source == null || source.spriteRenderer == null) continue; var body = source.spriteRenderer; var form = forms[i] = new GameObject("Hour reflection").AddComponent<SpriteRenderer>(); form.transform.SetParent(transform, true); form.sharedMaterial = body.sharedMaterial; form.sprite = body.sprite; form.sortingLayerName = "Overlay"; form.sortingOrder = 10; var mirrored = body.transform.lossyScale; mirrored.x = (i == 0 ? 1 : -1) * Mathf.Abs(mirrored.x); form.transform.localScale = mirrored; form.enabled = false; }
  SoundManager.PlayAudio("CrestSpinUp"); var size = dial.transform.localScale; int beatIndex = 0;
  // gather runs over the first 0.86 seconds, split from 0.82 to 1.6, and settle from 1.54 to 1.95.
  for (float elapsed = 0; elapsed < 1.95f; elapsed += Time.deltaTime) { var gather = Mathf.SmoothStep(0, 1, elapsed / .86f); var split = Mathf.SmoothStep(0, 1, (elapsed - .82f) / .78f); var settle = Mathf.Clamp01((elapsed - 1.54f) / .41f);
   dial.transform.localScale = size * Mathf.Lerp(1, .29f, gather - split); dial.transform.rotation = Quaternion.Euler(0, 0, -180 * (gather + split)); dial.color = new Color(.88f, .71f, 1, .87f - .55f * split);
   for (int k = 0; k < traces.Length; k++) { var trace = traces[k]; var delay = (k % 3 + 1) * .045f; var sweep = Mathf.SmoothStep(0, 1, (elapsed - delay) / .86f); trace.enabled = elapsed > delay && elapsed < .94f; if (!trace.enabled) continue; trace.transform.rotation = Quaternion.Euler(0, 0, (k < 3 ? 180 : 0) + 270 * (1 - sweep)); trace.transform.localScale = new Vector3(10 - 7 * sweep, 4.2f, 1); trace.color = new Color(.8f, .46f, 1, (.54f - .13f * (k % 3)) * (1 - split)); }
   // The elder walks to the center in its first second, then vanishes into the split.
   if (elapsed < 1.02f) { var walk = Mathf.SmoothStep(0, 1, (elapsed - .12f) / .39f); motion.Draw(Vector2.Lerp(origin, center, walk), origin.x > center.x, elapsed < .18f ? ElderPose.Recoil : elapsed < .48f ? ElderPose.Rush : ElderPose.Raise, elapsed < .18f ? elapsed / .18f : walk, elapsed, false, false, gather); } else motion.Hide();
   if (beatIndex == 0 && elapsed >= .86f) { beatIndex++; ChaosBurst.Spawn(center, 18); SoundManager.PlayAudio("ImpactChaos"); }
   for (int v = 0; v < 2; v++) { float side = v == 0 ? -1 : 1; var blade = blades[v]; blade.transform.rotation = Quaternion.Euler(0, 0, (v == 0 ? 180 : 0) + 270 * (1 - gather)); blade.transform.localScale = new Vector3((10 - 7 * gather) * (1 - split), 5.7f * (1 - split), 1); blade.transform.position = center; blade.color = new Color(1, .87f, 1, 1 - split);
    var shadow = shadows[v]; var drift = Mathf.SmoothStep(0, 1, (elapsed - .9f) / .76f); var arc = Mathf.Sin(Mathf.PI * drift); var place = center + new Vector2(side * (2.8f * drift + .42f * arc), 1.05f * arc);
    if (forms[v] != null) { var form = forms[v]; form.enabled = drift > 0; form.transform.position = place; form.color = new Color(1, .43f, .57f, Mathf.Clamp01(3 * drift)); }
    shadow.transform.position = place + Vector2.up * .86f; shadow.sprite = ElderArt.Fx(0, Mathf.Repeat(elapsed * 1.8f, 1)); shadow.color = new Color(1, .65f, .76f, Mathf.Clamp01(split * 3) * (1 - settle * .68f)); }
   // Three beats at split progress 0.28, 0.56 and 0.84 flash pairs at ±2.8, ±5.6 and ±8.4 units.
   while (beatIndex >= 1 && beatIndex <= 3 && split >= beatIndex * .28f) { for (int s = -1; s <= 1; s += 2) Flash(center + Vector2.right * (s * beatIndex * 2.8f), 3, 2.9f, .43f, 0, false); beatIndex++; }
   // At 1.63 seconds the arrival spots ±2.8 units, where SpawnEcho places the echoes, flash.
   if (beatIndex == 4 && elapsed >= 1.63f) { beatIndex++; for (int s = -1; s <= 1; s += 2) { var spot = center + Vector2.right * (s * 2.8f); Flash(spot, 4, 2.65f, .32f, 0, false); ChaosBurst.Spawn(spot, 8); } SoundManager.PlayAudio("Teleport"); }
   TickEffects(Time.deltaTime); yield return null; }
  foreach (var form in forms) if (form != null) Destroy(form.gameObject); foreach (var trace in traces) Destroy(trace.gameObject); foreach (var blade in blades) Destroy(blade.gameObject); foreach (var shadow in shadows) Destroy(shadow.gameObject);
  // The dial is restored and players released before phase 2 begins.
  dial.transform.localScale = size; dial.transform.rotation = Quaternion.identity; GameController.PauseAllPlayers(false); Rewinding = false; StartPhase(2); }
 /// <summary>
 /// The elder retreats 3.15 units from the first living player back toward the center.
 /// </summary>
 private IEnumerator Dismiss() { var party = GameController.activePlayers; var first = Array.Find(party, p => p != null && !p.IsDead); var at = first == null ? center : (Vector2)first.transform.position; var dir = (at - center).normalized; if (dir.sqrMagnitude < .1f) dir = Vector2.down; var home = ClampArena(at - dir * 3.15f); var origin = motion.Feet;
  for (float t = 0; t < .68f; t += Time.deltaTime) { var k = Mathf.Clamp01(t / .68f); motion.Draw(Vector2.Lerp(origin, home, Mathf.SmoothStep(0, 1, k)), dir.x < 0, k < .32f ? ElderPose.Recoil : ElderPose.Stride, k < .32f ? k / .32f : (k - .32f) / .68f, t); yield return null; }
  // Waits for the homecoming choice before striking.
  motion.Draw(home, dir.x < 0, ElderPose.Rest, 0, 0); while (!ClockElderChoice.Homecoming()) yield return null;
  var end = at - dir * 1.12f; SoundManager.PlayAudio("Teleport"); bool struck = false; var struckAt = new Vector2[party.Length];
  for (float t = 0; t < 1.52f; t += Time.deltaTime) { var blow = Mathf.Clamp01((t - .67f) / .32f);
   motion.Draw(Vector2.Lerp(home, end, Mathf.SmoothStep(0, 1, t / .45f)), dir.x < 0, t < .45f ? ElderPose.Rush : t < .67f ? ElderPose.Raise : t < 1 ? ElderPose.Cut : ElderPose.Bow, t < .45f ? t / .45f : t < .67f ? (t - .45f) / .22f : t < 1 ? blow : (t - 1) / .52f, t);
   // At 0.67 seconds every living player drops to 1 health, and the amount lost is shown once.
   // Players are then knocked 4 units outward, easing out over 0.32 seconds.
   if (t >= .67f) { for (int i = 0; i < party.Length; i++) { var player = party[i]; if (player == null || player.IsDead) continue; if (!struck) { struckAt[i] = player.transform.position; var lost = Mathf.Max(0, player.health.CurrentHealthValue - 1); player.health.CurrentHealthValue = 1; if (lost > 0) Number(player, lost.ToString(), new Color(1, .35f, .25f), 1.5f); Flash(struckAt[i], 4, 3, .31f, 0, false); ChaosBurst.Spawn(struckAt[i], 12); } var place = Vector2.Lerp(struckAt[i], ClampArena(struckAt[i] + dir * 4), 1 - (1 - blow) * (1 - blow)); player.rigidbody2D.position = place; player.transform.position = place; }
    if (!struck) SoundManager.PlayAudio("ImpactChaos"); struck = true; }
   TickEffects(Time.deltaTime); yield return null; }
  // After the walk home the run ends with every player at 1 health, and the player room loads.
  GameController.PauseAllPlayers(true); yield return StartCoroutine(HomeReversal(home)); GameController.PauseAllPlayers(false); ElderRun.Victory(); foreach (var player in party) if (player != null && !player.IsDead) player.health.CurrentHealthValue = 1; RunData.EndRun(); GameController.LoadLevel("PlayerRoom"); }
 /// <summary>
 /// Living twins are pulled near the camera view, kept within 5.5 units of the center, 1.75 to
 /// either side.
 /// </summary>
 private IEnumerator Respite(int group) { var focus = Array.Find(GameController.activePlayers, p => p != null && !p.IsDead); if (focus == null) yield break; restoringTwins = true; var camera = Camera.main; var view = camera != null ? (Vector2)camera.transform.position : (Vector2)focus.transform.position; view = center + Vector2.ClampMagnitude(view - center, 5.5f); var spots = new[] { view + new Vector2(-1.75f, .35f), view + new Vector2(1.75f, .35f) }; ChronoStopEffect fronts = null;
  try { StopScene(focus);
   // Each twin's sprite is hidden behind a glowing overlay; its old visibility is saved for
   // ClearRecovery.
   for (int i = 0; i < 2; i++) { if ((group & 1 << i) == 0) continue; var actor = actors[i]; Portal(actor.transform.position, true); actor.rigidbody2D.position = spots[i]; actor.transform.position = spots[i]; Portal(spots[i], false); var glow = resting[i] = new GameObject("Echo power up").AddComponent<SpriteRenderer>(); glow.transform.SetParent(transform, false); glow.sortingLayerName = "Overlay"; glow.sortingOrder = 16; glow.color = new Color(1.38f, .5f, .46f); var ring = ElderContrast.Ring(glow.transform, 2.15f, false); ring.transform.position = spots[i]; ring.transform.localScale = new Vector3(2.15f, 1.04f, 1); glow.flipX = actor.spriteRenderer.flipX; visible[i] = actor.spriteRenderer.enabled; actor.spriteRenderer.enabled = false; }
   var left = (group & 1) == 0 ? null : actors[0] as Player; var right = (group & 2) == 0 ? null : actors[1] as Player;
   // Clock fronts appear only when at least one resting twin is a player clone.
   if (left != null || right != null) { var holder = new GameObject("Twin clock fronts"); holder.transform.SetParent(transform, false); fronts = holder.AddComponent<ChronoStopEffect>(); fronts.StartEffect(left ?? right, left == null ? null : right, true); }
   // Healing comes in HealTicks half-second steps until all ten are given.
   int given = 0; for (float elapsed = 0; given < HealTicks; elapsed += Time.deltaTime) { var due = Mathf.Min(HealTicks, Mathf.FloorToInt(elapsed * 2)); var pulse = elapsed * .5f;
    for (int i = 0; i < 2; i++) { var actor = actors[i]; var glow = resting[i]; if (glow == null || !Alive(actor)) continue; actor.rigidbody2D.position = spots[i]; actor.transform.position = spots[i]; actor.spriteRenderer.enabled = false; glow.color = new Color(1.45f, .53f + .11f * Mathf.Sin(pulse * 6.28f), .48f);
     // Uses the cached power pose when one exists, otherwise mirrors the twin's current sprite.
     if (powerFrames.Length > 0) { glow.sprite = powerFrames[(int)(pulse * 12) % powerFrames.Length]; glow.sharedMaterial = actor.spriteRenderer.sharedMaterial; glow.transform.position = actor.spriteRenderer.transform.position + Vector3.up * (.06f + .06f * Mathf.Sin(pulse * 6.28f)); glow.transform.localScale = actor.spriteRenderer.transform.lossyScale; }
     else { glow.sharedMaterial = actor.spriteRenderer.sharedMaterial; glow.sprite = actor.spriteRenderer.sprite; glow.transform.position = actor.spriteRenderer.transform.position; glow.transform.localScale = actor.spriteRenderer.transform.lossyScale; }
     // Each twin recovers a third of its maximum in total. Writing each step as share × due / 10 −
     // share × given / 10 keeps integer rounding from losing health. A maximum of 300 gives 100,
     // 10 per step.
     if (due > given) { var share = Mathf.RoundToInt(maximum[i] / 3f); var before = actor.health.CurrentHealthValue; actor.health.CurrentHealthValue = Mathf.Min(maximum[i], before + (share * due / HealTicks - share * given / HealTicks)); if (actor.health.CurrentHealthValue > before) Number(actor, "+" + (actor.health.CurrentHealthValue - before), Color.green, 2.65f); if (due == 1 || due == HealTicks) SoundManager.PlayWithDistAndSPR("Powerup", actor.transform.position, .56f); } }
    given = due; yield return null; }
   // Each twin still standing drops 2 health.
   for (int i = 0; i < 2; i++) if ((group & 1 << i) != 0 && Alive(actors[i])) LootManager.DropHealth(spots[i], 2); }
  finally { restoringTwins = false; EndCounter(); ClearRecovery(); if (fronts != null) fronts.FinishEffect(); } }
 private enum Move { Step, Rift, Sweep, Sand, Compass, Return, Sun, Horizon, Rest, Fold, Volley, Ward, Mirrors, Reversal, Scythe, Lunge, Cross, Bellfall, GateCut, RewindCut, Pendulum }
 /// <summary>
 /// pulse is the next damage time. There are 17 plumes per bed.
 /// </summary>
 private sealed class EmberBed { internal Vector2 center; internal float radius, age, pulse; internal Transform root; internal SpriteRenderer[] plumes = new SpriteRenderer[17]; }
 private sealed class Bolt { internal Vector2 pos, velocity; internal SpriteRenderer art; internal float life; internal bool entering; }
 private sealed class FallingWorld { internal int id; internal float angle, age, outer, diameter; internal Vector2 previous; internal SpriteRenderer body; }
 private sealed class Effect { internal SpriteRenderer image; internal float t, length; internal int row; internal bool sand; }
 private sealed class Stop { internal Player player; internal float end; }
 /// <summary>
 /// shown marks that the past figure was already created; at is the age at which the hit lands.
 /// </summary>
 private sealed class RepeatHit { internal float at; internal Vector2 a, b; internal int damage; internal float radius; internal bool round, shown; internal SpriteRenderer echo; }
}}
