/*
 * Spawns and runs echo copies of a player. Create instantiates the player prefab and registers the
 * new actor three ways: by its Player, by a unique skill category and by a free player ID.
 * Initialize then rebuilds the prefab's state machine, skills, wallets, stat modifiers, relics and
 * team wiring from the source player. Each frame, Update despawns the echo if its source is gone,
 * holds it during freezes and time stops, plays a single replayed cast, or chases the closest
 * opposing entity and casts its next ready skill in a rotation. The static Executing and
 * GivingItems fields name the echo that is casting or activating relics while those calls run, and
 * each is restored afterwards. Despawn is reached from death, a room change or replay expiry; it
 * pulls the echo out of the game's ally and enemy lists and destroys its object.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TelveNia
{
    /// <summary>
    /// A negative execution order runs this component's Update and LateUpdate before scripts at the
    /// default order of zero. Walk, Aim and the held-button window are therefore already set when
    /// those scripts run in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-500)]
    sealed partial class TimeClone : MonoBehaviour
    {
        /// <summary>
        /// Maps each echo's own Player to its controller. For and IsClone look up through this map,
        /// so a Player that Create did not spawn yields null.
        /// </summary>
        static readonly Dictionary<Player, TimeClone> actors = new Dictionary<Player, TimeClone>();
        /// <summary>
        /// Keyed by the unique skillCategory built in Create, such as "PlayerTimeEcho3X";
        /// TryCategory reads it.
        /// </summary>
        static readonly Dictionary<string, TimeClone> categories = new Dictionary<string, TimeClone>();
        /// <summary>
        /// Keyed by the playerID handed out in Create. IDs start at GameController.maxPlayerCount
        /// and step past any ID already in this map.
        /// </summary>
        static readonly Dictionary<int, TimeClone> ids = new Dictionary<int, TimeClone>();
        /// <summary>
        /// MemberwiseClone is protected, so it is fetched by reflection. It makes shallow copies of
        /// stat modifiers and StatData records.
        /// </summary>
        static readonly MethodInfo duplicate = typeof(object).GetMethod("MemberwiseClone",
            BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// Only elder mirrors use enraged and rhythm. Enraged raises the cast chain limit, shortens
        /// pauses and cast gaps, and speeds up the animator.
        /// </summary>
        bool elderMirror, enraged; KeeperRhythm rhythm;
        /// <summary>
        /// chain counts successful elder casts since the last pause, and pause is the recovery time
        /// left. lastCast drives the crest bob; starting at -10 makes the crest's t clamp to 1, so
        /// it begins settled.
        /// </summary>
        int chain; float pause, lastCast = -10f; SpriteRenderer crest; Color crestTint;
        /// <summary>
        /// A flank of 0 means the echo follows the source directly, and its sign picks the side in
        /// Formation. A heldSlot of -1 means no skill button is held. serial rises once per spawn.
        /// </summary>
        int flank; int heldSlot = -1; static int serial; internal static TimeClone GivingItems;
        /// <summary>
        /// Set only for the duration of Cast, so code reached from a skill transition can tell
        /// which echo is casting.
        /// </summary>
        internal static TimeClone Executing;
        /// <summary>
        /// Cleared by Despawn, so OnDeath can invoke it at most once.
        /// </summary>
        Action<TimeClone> defeated;
        /// <summary>
        /// room is the scene active at spawn. ready becomes true only after Initialize succeeds,
        /// and closing blocks all further work once Despawn starts.
        /// </summary>
        Scene room; bool ready, closing, replayCast;
        /// <summary>
        /// releaseButton, nextAction, started and replayExpires are all absolute Time.time values.
        /// </summary>
        int nextSlot; float releaseButton, nextAction, started, replayExpires;
        string replayId; bool replayUltimate;
        Color? customTint;
        HealthBar bar; Entity victim;
        /// <summary>
        /// The wallets are seeded either from the source echo's wallets or from the global player
        /// wallets. Party holds only this echo's actor.
        /// </summary>
        internal GoldWallet Gold, Debt; internal PlatWallet Gems; internal Player[] Party;
        /// <summary>
        /// These values are captured when a time stop begins and written back when it ends.
        /// </summary>
        bool heldByStop; float previousAnimSpeed; RigidbodyConstraints2D previousConstraints; Vector2 previousVelocity;
        internal Player Actor { get; private set; }
        internal Health Health { get { return Actor.health; } }
        internal bool Hostile { get; private set; }
        internal bool IsReplay { get; private set; }
        internal bool SkipRelics { get; private set; }
        internal bool Untargetable { get; private set; }
        internal bool NoOverdrive { get; private set; }
        internal float DamageScale { get; private set; }
        /// <summary>
        /// Elder-mirror recovery, used by Update. After 4 successful casts (5 when enraged), once
        /// the actor is idle or running, the echo pauses for 0.6 seconds (0.48 when enraged), drops
        /// rhythm protection and stops moving. While the pause lasts it returns true, which stops
        /// targeting. If rhythm.Advance reports true, the pause is cut to 0.03 seconds. Protection
        /// is turned back on in the frame the pause runs out, and that frame still returns true.
        /// </summary>
        bool Recovering()
        {
            bool idle = Actor.fsm.currentStateName == "Idle" || Actor.fsm.currentStateName == "Run";
            if (chain >= (enraged ? 5 : 4) && idle && pause <= 0f) { pause = enraged ? 0.48f : 0.6f; chain = 0; rhythm.Protect(Actor, false); Walk = Vector2.zero; Actor.movement.EndMovement(); if (Actor.fsm.currentStateName == "Run") Actor.fsm.ChangeState("Idle"); }
            if (pause <= 0f) return false;
            Walk = Vector2.zero; if (rhythm.Advance(Actor, Time.deltaTime, .96f)) pause = .03f; else pause -= Time.deltaTime;
            if (pause <= 0) rhythm.Protect(Actor, true); return true;
        }
        internal bool ElderMirror { get { return elderMirror; } }
        /// <summary>
        /// Works once, and only for an elder mirror. It adds a +0.5 additive move-speed modifier
        /// and sets the next action to 0.18 seconds from now.
        /// </summary>
        internal void Enrage()
        {
            if (enraged || Actor == null || !elderMirror) return; enraged = true;
            Actor.movement.moveSpeedStat.AddMod(new NumVarStatMod("Elder.Frenzy", .5f, 10, VarStatModType.Additive, false));
            nextAction = Time.time + .18f;
        }
        internal bool IsD4C { get; private set; }
        internal bool IsMirror { get; private set; }
        internal bool IsFourD { get; private set; }
        /// <summary>
        /// Mirror and FourD echoes skip all of Update's decision-making. In LateUpdate they take
        /// their sprite from Pose.
        /// </summary>
        internal bool IsExternallyControlled { get { return IsMirror || IsFourD; } }
        internal Player Source { get; private set; }
        internal Vector2 SwapOffset { get; set; }
        internal Vector2 Aim { get; private set; }
        internal Vector2 Walk { get; private set; }
        internal float AimDistance { get; private set; }
        /// <summary>
        /// The button named "Skill" plus heldSlot reads as pressed until releaseButton. For
        /// example, Cast on slot 2 at t=10 with a skill other than ChronoCrush holds "Skill2" until
        /// t=10.18, and ReleasedButton is true from then on.
        /// </summary>
        internal bool CastingButton(string button) { return button == "Skill" + heldSlot && Time.time < releaseButton; }
        internal bool ReleasedButton(string button) { return button == "Skill" + heldSlot && Time.time >= releaseButton; }
        /// <summary>
        /// Returns null for non-Player entities and for players not registered by Create.
        /// </summary>
        internal static TimeClone For(Entity ent)
        {
            Player player = ent as Player; TimeClone clone;
            return player != null && actors.TryGetValue(player, out clone) ? clone : null;
        }
        internal static bool IsClone(Entity ent) { return For(ent) != null; }
        /// <summary>
        /// A null category returns false before the lookup, since Dictionary rejects null keys.
        /// </summary>
        internal static bool TryCategory(string category, out TimeClone clone)
        {
            clone = null; return category != null && categories.TryGetValue(category, out clone);
        }
        internal static bool TryId(int id, out TimeClone clone) { return ids.TryGetValue(id, out clone); }

        /// <summary>
        /// Uses default options with no replay skill or aim.
        /// </summary>
        internal static TimeClone Spawn(Player source, Vector2 position, bool hostile, int maxHealth,
            Action<TimeClone> onDefeated = null)
        { return Create(source, position, hostile, maxHealth, onDefeated, null, Vector2.zero, false,
            default(TimeCloneOptions)); }
        internal static TimeClone SpawnConfigured(Player source, Vector2 position, bool hostile,
            int maxHealth, TimeCloneOptions options, Action<TimeClone> onDefeated = null)
        { return Create(source, position, hostile, maxHealth, onDefeated, null, Vector2.zero, false, options); }
        /// <summary>
        /// Returns null if the source lacks the skill. The replay copies the hostility of the echo
        /// the source belongs to, if any. Its health is the source's modified max health rounded
        /// up, for example 97.2 becomes 98.
        /// </summary>
        internal static TimeClone Replay(Player source, Vector2 position, Vector2 aim, string skillId,
            bool ultimate)
        {
            if (source == null || source.GetSkill(skillId) == null) return null;
            TimeClone active = For(source);
            return Create(source, position, active != null && active.Hostile, Mathf.CeilToInt(source.health.healthStat.ModifiedValue), null, skillId, aim, ultimate, default(TimeCloneOptions));
        }
        static TimeClone Create(Player source, Vector2 position, bool hostile, int hp,
            Action<TimeClone> onDefeated, string replay, Vector2 aim, bool ultimate,
            TimeCloneOptions options)
        {
            // For(source) is non-null only when the source is itself an echo.
            TimeClone active = For(source);
            // Spawning from an echo is refused, with one exception: a replay may be made from a
            // non-replay echo.
            if (source == null || active != null && (replay == null || active.IsReplay)) return null;
            GameObject go = UnityEngine.Object.Instantiate(Player.PlayerPrefab, position,
                Quaternion.identity);
            TimeClone clone = go.AddComponent<TimeClone>();
            clone.Actor = go.GetComponent<Player>();
            clone.Source = source; clone.Hostile = hostile; clone.replayId = replay;
            clone.IsReplay = replay != null; clone.replayUltimate = ultimate;
            clone.SkipRelics = options.SkipRelics;
            clone.Untargetable = options.Untargetable || clone.IsReplay;
            clone.NoOverdrive = options.NoOverdrive;
            clone.DamageScale = options.DamageScale > 0 ? options.DamageScale : 1;
            // With this outfit, D4C, FourD and mirror echoes deal more damage. Default options
            // give a DamageScale of 1, which becomes 1.2, or 1.35 when the outfit is enhanced.
            if (source.outfitID == "PersonalEchoWeaverRobe")
                if (options.IsD4C || options.IsFourD || options.IsMirror)
                    clone.DamageScale *= source.outfitEnhanced ? 1.35f : 1.2f;
            clone.IsD4C = options.IsD4C; clone.elderMirror = options.ElderMirror; clone.flank = options.Flank;
            clone.IsMirror = options.IsMirror; clone.IsFourD = options.IsFourD; clone.customTint = options.CustomTint;
            clone.defeated = onDefeated;
            // A zero aim falls back to the source's facing direction. The starting aim distance is
            // 6.
            clone.Aim = aim == Vector2.zero ? Entity.GetFacingDirectionVector(source.facingDirection)
                : aim.normalized; clone.AimDistance = 6;
            clone.room = SceneManager.GetActiveScene(); Player actor = clone.Actor; int id = GameController.maxPlayerCount;
            while (ids.ContainsKey(id)) id++;
            // The placebo status array is grown so that index id is valid before it is written.
            if (DoctorPlacebo.placeboStatus.Length <= id)
            {
                Array.Resize(ref DoctorPlacebo.placeboStatus, id + 1);
            }
            DoctorPlacebo.placeboStatus[id] = false;
            // serial is incremented first, so the first friendly echo gets "PlayerTimeEcho1X".
            // Registering before Initialize lets lookups by the new Player succeed during setup.
            actor.playerID = id; actor.skillCategory = (hostile ? "EnemyTimeEcho" : "PlayerTimeEcho") + (++serial) + "X";
            go.name = actor.skillCategory; actors.Add(actor, clone); ids.Add(id, clone);
            categories.Add(actor.skillCategory, clone);
            try
            {
                // Health is at least 1.
                clone.Initialize(Mathf.Max(1, hp), options.HideBar); clone.ready = true; clone.started = Time.time;
                // Replays and externally controlled echoes act immediately. Elder mirrors left of
                // x=0 wait 0.24 seconds and the rest 0.48, which staggers a pair. Other echoes
                // wait a random 0.22 to 0.54 seconds.
                clone.nextAction = Time.time + ((clone.IsReplay || clone.IsExternallyControlled) ? 0 : clone.elderMirror ? (position.x < 0 ? .24f : .48f) : UnityEngine.Random.Range(.22f, .54f));
                // Odd serials start the rotation at slot 2 and even ones at slot 0, so consecutive
                // echoes open with different skills.
                clone.nextSlot = clone.IsReplay ? 0 : serial % 2 == 0 ? 0 : 2;
                SceneManager.activeSceneChanged += clone.OnRoomChanged;
                return clone;
            }
            catch { clone.Despawn(); throw; }
        }
        /// <summary>
        /// Turns the bare prefab into a working copy of the source. It wires child transforms and
        /// effects, rebuilds the state machine, picks skills by mode, sets team layers, then copies
        /// relics and modifiers. Any child missing by name throws here, which Create turns into a
        /// despawn.
        /// </summary>
        void Initialize(int hp, bool hideBar)
        {
            Player actor = Actor;
            TimeClone active = For(Source);
            Gold = new GoldWallet(active != null ? active.Gold.balance : Player.goldWallet.balance);
            Debt = new GoldWallet(active != null ? active.Debt.balance : Player.goldDebtWallet.balance);
            Gems = new PlatWallet(active != null ? active.Gems.balance : Player.platWallet.balance);
            Party = new[] { actor };
            if (actor.movement.rigidbody2D == null) actor.movement.rigidbody2D = actor.GetComponent<Rigidbody2D>();
            actor.inputDevice = new ChaosInputDevice((Rewired.Player)null, actor);
            // The skills array is copied, so edits to the echo's list do not touch the source's
            // array.
            actor.playerData = new PlayerData { name = Source.playerData.name, skills = (string[])Source.playerData.skills.Clone(), signatureSkillIndex = Source.playerData.signatureSkillIndex, outfitName = Source.outfitID };
            actor.stats = new PlayerEndStats(); actor.spawnGhostOnDeath = false;
            actor.lineOfSightLayerMask = ChaosCollisions.layerAllWall;
            actor.cameraLockTransform = transform.Find("CameraLockPosition");
            actor.hurtBoxObj = transform.Find("AllyHurtBox").gameObject;
            actor.attackOriginTrans = transform.Find("PlayerAttackOrigin");
            actor.targetLine = transform.Find("TargetLine").GetComponent<TargetLine>();
            actor.leftHandTransform = transform.Find("LeftHand"); actor.rightHandTransform = transform.Find("RightHand");
            actor.dashTrails = transform.Find("DashTrails").gameObject;
            actor.hud = UnityEngine.Object.Instantiate(Player.PlayerHUDPrefab, actor.playerObjTrans).GetComponent<PlayerHUD>();
            actor.hud.parentPlayer = actor.gameObject; actor.fall.playerHUD = actor.hud;
            actor.deathMenu = actor.hud.transform.Find("PlayerDeathMenu").gameObject; actor.deathMenu.SetActive(false);
            actor.throwScript.spriteTrans = actor.spriteRenderer.transform; actor.throwScript.floorContact = actor.floorContact;
            actor.overheadPrompt = Globals.ChaosInst<OverheadPrompt>(OverheadPrompt.Prefab, actor.playerObjTrans);
            actor.overheadPrompt.Initialize(transform, actor.inputDevice.inputScheme, 2.75f, 0);
            actor.newItemNoticeUI = Globals.ChaosInst<NewItemNoticeUI>(NewItemNoticeUI.Prefab, actor.playerObjTrans);
            actor.newItemNoticeUI.parentTrans = transform;
            actor.outfitID = Source.outfitID; actor.equippedOutfit = Source.equippedOutfit;
            actor.spriteRenderer.sharedMaterial = Source.spriteRenderer.sharedMaterial;
            // Reading .material gives this renderer its own material instance, so setting the
            // palette index below does not recolor the source.
            actor.spriteMaterial = actor.spriteRenderer.material;
            actor.anim.runtimeAnimatorController = Source.anim.runtimeAnimatorController;
            // AlwaysAnimate keeps the echo animating when it is off-screen.
            actor.anim.enabled = true; actor.anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            actor.spriteRenderer.gameObject.SetActive(true);
            actor.spriteRenderer.gameObject.layer = Source.spriteRenderer.gameObject.layer;
            actor.spriteRenderer.sortingLayerID = Source.spriteRenderer.sortingLayerID;
            // One sorting order above the source, so the echo draws in front when they overlap.
            actor.spriteRenderer.sortingOrder = Source.spriteRenderer.sortingOrder + 1;
            actor.spriteRenderer.sprite = Source.spriteRenderer.sprite;
            // Elder mirrors use palette index 0 and a red cape; other echoes use index 23 and a
            // purple cape.
            actor.spriteRenderer.color = Color.white; actor.outfitColorIndex = elderMirror ? 0 : 23;
            actor.spriteMaterial.SetFloat("_PaletteIndex", actor.outfitColorIndex);
            actor.capeColor = elderMirror ? new Color(.96f, .19f, .14f) : new Color(.64f, .31f, .93f);
            actor.overdriveEffects = Globals.ChaosInst<OverdriveEffects>(OverdriveEffects.Prefab, actor.playerObjTrans);
            actor.overdriveEffects.Initialize(actor.capeColor, transform, actor.spriteMaterial);
            DustEmitter effect = Globals.ChaosInst<DustEmitter>(DustEmitter.Prefab, actor.playerObjTrans);
            // The dust emitter and sprite trail fields are not public, so they are set through
            // reflection.
            effect.Initialize(transform); AccessTools.Field(typeof(Player), "dustEmitter").SetValue(actor, effect);
            SpriteTrail trail = Globals.ChaosInst<SpriteTrail>(SpriteTrail.Prefab, actor.playerObjTrans);
            trail.InitRenderers(actor.spriteRenderer); trail.Toggle(false);
            AccessTools.Field(typeof(Player), "spriteTrail").SetValue(actor, trail);
            actor.health.showDamageNumbers = !Untargetable; actor.health.ignorePlayerEndStats = true;
            // Provisional values; the health stat is based again after modifiers are copied.
            actor.health.healthStat.SetInitialBaseValue(hp); actor.health.CurrentHealthValue = hp;
            actor.lastCheckpoint = transform.position;
            // A fresh, empty skill stat table under the echo's own category, which CopySkillStats
            // fills on demand.
            StatManager.data["Skills"][actor.skillCategory] = new Dictionary<string, StatData>();
            // "Fall" and "Dead" both map to EndState, which turns falling or dying into a recall
            // or a despawn.
            actor.fsm = new FSM { defaultStateName = "Idle" };
            actor.fsm.AddState(new Player.IdleState("Idle", actor.fsm, actor));
            actor.fsm.AddState(new Player.RunState("Run", actor.fsm, actor));
            actor.fsm.AddState(new Player.PlayerHurtState("Hurt", actor.fsm, actor));
            actor.fsm.AddState(new Player.PlayerFrozenState("Frozen", actor.fsm, actor));
            actor.fsm.AddState(new Player.SlideState(actor.fsm, actor));
            actor.fsm.AddState(new Player.ParryState(actor.fsm, actor));
            actor.fsm.AddState(new Player.PausedState("Paused", actor.fsm, actor));
            actor.fsm.AddState(new Player.PlayerTeleToLocState("TeleToLoc", actor.fsm, actor));
            actor.fsm.AddState(new EndState("Fall", actor.fsm, actor)); actor.fsm.AddState(new EndState("Dead", actor.fsm, actor));
            // Six slots. Slot 5 is also where replayed and mirrored casts go.
            actor.assignedSkills = new Player.SkillState[6];
            // D4C and elder echoes copy the source's loadout, and elder ones add core skills to
            // any empty slots. Other echoes get a fixed set of five. Externally controlled echoes
            // start with none and learn skills one cast at a time.
            if (IsD4C || elderMirror)
            {
                PopulateD4CSkills(actor);
                if (elderMirror)
                {
                    foreach (string core in new[] { "PersonalTimeCompass", "UseChaosBall",
                        "UseChaosLunge", "PersonalChaosChronoCrushBasic" })
                    {
                        // A core skill is skipped when all six slots are full or it is already
                        // learned.
                        int empty = Array.IndexOf(actor.assignedSkills, null);
                        if (empty >= 0 && !actor.skillsDict.ContainsKey(core))
                        {
                            Player.SkillState clone = Learn(Source.GetSkill(core));
                            if (clone != null)
                            {
                                clone.isSignature = false;
                                clone.skillSlot = empty;
                                actor.assignedSkills[empty] = clone;
                            }
                        }
                    }
                }
            }
            else if (!IsExternallyControlled)
            {
                string[] skills = {"PersonalChaosChronoCrushBasic", "PersonalTimeZeroStep",
                    "PersonalTimeSand", "PersonalTimeCompass", "PersonalTimeBorrow"};
                // The slot index equals the position in the list; a skill the source lacks leaves
                // its slot null.
                for (int i = 0; i < skills.Length; i++)
                {
                    Player.SkillState source = Source.GetSkill(skills[i]);
                    if (source != null)
                    {
                        Player.SkillState clone = Learn(source);
                        clone.isSignature = false;
                        clone.skillSlot = i;
                        actor.assignedSkills[i] = clone;
                    }
                }
            }
            // Puts the replayed skill in slot 5 when the echo has learned it, so Update can cast
            // it.
            if (IsReplay && actor.GetSkill(replayId) != null)
            {
                Player.SkillState learned = actor.GetSkill(replayId);
                actor.assignedSkills[5] = learned;
                learned.skillSlot = 5;
            }
            // These arrays are snapshots; skills that Learn adds later are not in them.
            actor.skillIDs = new List<string>(actor.skillsDict.Keys).ToArray();
            actor.skillStates = new List<Player.SkillState>(actor.skillsDict.Values).ToArray();
            actor.fsm.ChangeState("Idle");
            actor.health.parentFSM = actor.fsm; actor.health.entityScript = actor; actor.health.deathEventHandlers += OnDeath;
            // A hostile echo wears enemy hurt-box and floor-contact names and layers, and a
            // friendly one wears ally ones. Opposing attacks and Closest pick their targets by
            // these.
            actor.hurtBoxObj.name = Hostile ? Globals.enemyHBStr : Globals.allyHBStr;
            actor.hurtBoxObj.tag = Hostile ? "Untagged" : "Ally";
            actor.hurtBoxObj.layer = LayerMask.NameToLayer(Hostile ? "Enemy" : "Player");
            actor.floorContact.name = Hostile ? Globals.enemyFCStr : "TimeCloneFloorContact";
            actor.floorContact.layer = LayerMask.NameToLayer(Hostile ? "EnemyFloorContact" : "AllyFloorContact");
            actor.floorContact.tag = "Untagged"; actor.gameObject.tag = "Untagged"; actor.floorContact.SetActive(true);
            // Untargetable echoes lose their hurt box and get a translucent tint by default.
            // Replays, externally controlled echoes and D4C echoes also lose floor contact.
            if (Untargetable)
            {
                actor.hurtBoxObj.SetActive(false);
                if (IsReplay || IsExternallyControlled || IsD4C) actor.floorContact.SetActive(false);
                actor.spriteRenderer.color = customTint != null ? customTint.Value
                    : new Color(.8f, .7f, 1, .48f);
            }
            else
            {
                (Hostile ? GameController.enemies : GameController.allies).Add(actor.gameObject);
                // Elder mirrors get a crest instead of a health bar.
                if (!elderMirror && !hideBar)
                {
                    bar = Globals.ChaosInst<HealthBar>(HealthBar.Prefab, actor.playerObjTrans);
                    bar.parentHealth = actor.health; bar.parentTrans = actor.transform;
                    bar.SetBarDimensions(.425f, .575f, .68f, .705f);
                    bar.SetBarColor(Hostile ? new Color(.85f, .22f, .55f) : new Color(.3f, .78f, .73f));
                }
                if (elderMirror) { crest = ElderContrast.Mark(transform);
                    // The crest turns pink when the custom tint's blue channel is above 0.8;
                    // otherwise it is pale yellow.
                    crestTint = customTint != null && customTint.Value.b > .8f ? new Color(1, .58f, 1f) : new Color(1, .96f, .76f); }
                if (customTint != null) actor.spriteRenderer.color = customTint.Value;
            }
            if (!SkipRelics) CopyRelics();
            // Copied after relics are activated, so modifiers the relics added are kept and not
            // duplicated.
            CopyModifiers(Source, actor); CopyModifiers(Source.movement, actor.movement);
            CopyModifiers(Source.health, actor.health);
            actor.OverdriveProgress = NoOverdrive ? 0 : Source.OverdriveProgress;
            // Re-based after the copy, so the echo starts at full modified health.
            actor.health.healthStat.SetInitialBaseValue(hp);
            actor.health.CurrentHealthValue = (int)actor.health.healthStat.ModifiedValue;
            // Elder mirrors move faster from the start and begin under rhythm protection.
            if (elderMirror) { actor.movement.moveSpeedStat.AddMod(new NumVarStatMod("Elder.Haste", .2f, 10, VarStatModType.Additive, false));
                rhythm = new KeeperRhythm(); rhythm.Protect(actor, true); }
            actor.spriteRenderer.enabled = true; actor.shadowSprite.enabled = true;
            // The light is shown only for targetable echoes, and the player marker is always
            // hidden.
            actor.playerLight.enabled = !Untargetable; actor.playerMarker.gameObject.SetActive(false);
            // Targetable echoes get a floor decal colored by team, and a burst effect at the spawn
            // point.
            if (!Untargetable)
            {
                SpriteRenderer shine = new GameObject("混沌分身足印").AddComponent<SpriteRenderer>();
                shine.transform.SetParent(transform, false);
                shine.sprite = TimeArt.Sprite("face");
                shine.transform.localScale = new Vector3(1.35f, .64f, 1);
                shine.sortingLayerName = "FloorDoodad2"; shine.sortingOrder = 30;
                shine.color = Hostile ? new Color(1, .28f, .48f) : new Color(.45f, .83f, 1);
                ChaosBurst.Spawn(transform.position, 9);
            }
        }

        /// <summary>
        /// Compacts the source's accepted skills into consecutive slots, skipping nulls, field
        /// skills, summons, buffs and forbidden skills. For D4C echoes, dashes become the rift
        /// dash. If nothing qualifies, the basic attack goes in slot 0. Example: for a D4C echo,
        /// source slots [dash, null, TimeSand, ChronoCrush] give slot 0 RiftDash and slot 1
        /// ChronoCrush.
        /// </summary>
        void PopulateD4CSkills(Player actor)
        {
            int count = 0;
            if (Source.assignedSkills != null) for (int i = 0; i < Source.assignedSkills.Length && count < actor.assignedSkills.Length; i++)
            {
                Player.SkillState source = Source.assignedSkills[i];
                if (source == null || RejectField(source.skillID) || source.isSummonSkill || source.isBuffSkill || ArcanaExecutionGuard.IsNonRecursiveForbiddenSkill(source.skillID)) continue;
                Player.SkillState clone = Learn(source.isDash && !elderMirror
                    ? Source.GetSkill("PersonalChaosRiftDash") : source);
                if (clone == null) continue;
                clone.isSignature = false; clone.skillSlot = count; actor.assignedSkills[count++] = clone;
            }
            if (count == 0) { Player.SkillState basic = Source.GetSkill("PersonalChaosChronoCrushBasic"); if (basic != null) { Player.SkillState clone = Learn(basic); if (clone != null) { clone.isSignature = false; clone.skillSlot = 0; actor.assignedSkills[0] = clone; } } }
        }
        /// <summary>
        /// D4C and elder echoes never learn or cast these two skills; Learn and Cast both check
        /// this.
        /// </summary>
        bool RejectField(string id) { return (IsD4C || elderMirror) && (id == "PersonalTimeSand" || id == "PersonalTimeBorrow"); }
        internal static bool NoFields(Player player) { TimeClone clone = For(player); return clone != null && (clone.IsD4C || clone.elderMirror); }
        /// <summary>
        /// Returns the echo's own instance of a source skill, reusing an already learned one by
        /// skillID. A new instance is built from the same runtime type through an (FSM, Player)
        /// constructor, or else a (string, FSM, Player) one, and registered in the echo's state
        /// machine. Flags, empowerment and level (at least 1) are copied over. It never assigns a
        /// slot; callers do that.
        /// </summary>
        internal Player.SkillState Learn(Player.SkillState learned)
        {
            if (learned == null || RejectField(learned.skillID)) return null;
            Player.SkillState existing;
            if (Actor.skillsDict.TryGetValue(learned.skillID, out existing)) return existing;
            Type type = learned.GetType();
            ConstructorInfo ctor = type.GetConstructor(new[] { typeof(FSM), typeof(Player) });
            existing = (Player.SkillState)(ctor != null
                ? ctor.Invoke(new object[] { Actor.fsm, Actor })
                : Activator.CreateInstance(type, learned.skillID, Actor.fsm, Actor));
            Player.NegMeleeState neg = existing as Player.NegMeleeState;
            // Melee-negation skills learned by an echo skip their cast bar.
            if (neg != null) neg.useCastBar = false;
            Actor.fsm.AddState(existing); existing.isSignature = learned.isSignature;
            existing.signatureUnlocked = learned.signatureUnlocked; existing.isUnlocked = true;
            existing.SetEmpowered(learned.IsEmpowered, EmpowerStatMods.DefaultEmpowerMod);
            existing.SetSkillLevel(Mathf.Max(1, learned.currentLevel));
            return existing;
        }
        /// <summary>
        /// Casts one skill from a given position and aim and returns whether it started. Three dash
        /// IDs and forbidden skills are refused. Other dashes only play a portal effect and report
        /// success. Summons and buffs are refused. Any other skill teleports the echo to worldPos
        /// and casts from slot 5 with no start cooldown.
        /// </summary>
        internal bool ExecuteMirroredCast(string skillId, Vector2 worldPos,
            Vector2 aimDir, float aimDistance, bool empowered, bool ultimate = false)
        {
            if (!ready || closing || Actor == null || Source == null || string.IsNullOrEmpty(skillId)) return false;
            if (skillId == "PersonalTimeForesightDash" || skillId == "PersonalSpaceBorrowPosDash" || skillId == "PersonalTimeZeroStep" || ArcanaExecutionGuard.IsNonRecursiveForbiddenSkill(skillId)) return false;
            Player.SkillState source = Source.GetSkill(skillId);
            if (source != null && source.isDash) { AnimEffect portal = PoolManager.GetPoolItem<AnimEffect>("ChaosPortal");
                if (portal != null) portal.Play(worldPos, "Depart"); return true; }
            if (source == null || source.isSummonSkill || source.isBuffSkill) return false;
            Player.SkillState clone = Learn(source);
            if (clone == null) return false;
            transform.position = worldPos;
            if (Actor.rigidbody2D != null) Actor.rigidbody2D.position = worldPos;
            // A near-zero aim such as (0.005, 0), with a squared length of 0.000025, falls back to
            // Vector2.right.
            Aim = aimDir.sqrMagnitude > .0001f ? aimDir.normalized : Vector2.right;
            // The aim distance never drops below 0.5.
            AimDistance = Mathf.Max(.5f, aimDistance);
            Walk = Vector2.zero;
            // Ultimate casts are always signature. Otherwise a cast counts as signature only when
            // SignatureCards.Only allows it and the source skill is signature.
            clone.isSignature = ultimate || (SignatureCards.Only(skillId) && source.isSignature);
            clone.isUltimate = ultimate; clone.disableStartCooldown = true; clone.skillSlot = 5;
            clone.SetEmpowered(empowered, EmpowerStatMods.DefaultEmpowerMod);
            return Cast(clone, ultimate);
        }
        /// <summary>
        /// Walks public instance fields by reflection and merges numeric and boolean stat modifiers
        /// from source to destination. Health and shield are skipped, so the echo's max health
        /// comes only from its hp argument.
        /// </summary>
        static void CopyModifiers(object source, object destination)
        {
            foreach (FieldInfo field in source.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                if (field.Name == "healthStat" || field.Name == "shieldStat") continue;
                if (typeof(NumVarStat).IsAssignableFrom(field.FieldType))
                    CopyMissing((NumVarStat)field.GetValue(source), (NumVarStat)field.GetValue(destination));
                else if (typeof(BoolVarStat).IsAssignableFrom(field.FieldType))
                    CopyMissing((BoolVarStat)field.GetValue(source), (BoolVarStat)field.GetValue(destination));
            }
        }
        /// <summary>
        /// Adds a shallow copy of each modifier whose ID the destination lacks, so repeated calls
        /// do not stack duplicates.
        /// </summary>
        static void CopyMissing<T>(VarStat<T> source, VarStat<T> destination)
        {
            if (source == null || destination == null || source.modifiers == null) return;
            foreach (VarStatMod<T> mod in source.modifiers)
                if (destination.GetModIndex(mod.ID) < 0)
                    destination.AddMod((VarStatMod<T>)duplicate.Invoke(mod, null));
        }
        /// <summary>
        /// Returns this echo's own copy of the source's stat data for a skill, cached under the
        /// echo's category. Lists are copied into new lists of the same type, and synced and
        /// boolean stats are rebuilt from their base values plus copied modifiers, so changes to
        /// the echo's data leave the source's alone. Returns null when the source has no data.
        /// </summary>
        internal StatData CopySkillStats(string skillId)
        {
            Dictionary<string, StatData> target = StatManager.data["Skills"][Actor.skillCategory];
            StatData copy; if (target.TryGetValue(skillId, out copy)) return copy;
            StatData source = StatManager.GetSkillData(Source.skillCategory, skillId);
            if (source == null) return null;
            copy = (StatData)duplicate.Invoke(source, null); copy.category = Actor.skillCategory;
            copy.statDict = new Dictionary<string, object>();
            foreach (KeyValuePair<string, object> pair in source.statDict)
            {
                IList list = pair.Value as IList;
                // For example, a List<string> value becomes a new List<string> built from the old
                // one's items.
                copy.statDict[pair.Key] = list == null ? pair.Value : Activator.CreateInstance(list.GetType(), list);
            }
            copy.numVarStatDict = new Dictionary<string, SyncedNumVarStat>();
            foreach (KeyValuePair<string, SyncedNumVarStat> pair in source.numVarStatDict)
            {
                SyncedNumVarStat stat = new SyncedNumVarStat(pair.Value.BaseValue);
                CopyMissing(pair.Value, stat);
                copy.numVarStatDict.Add(pair.Key, stat);
            }
            copy.boolVarStatDict = new Dictionary<string, BoolVarStat>();
            foreach (KeyValuePair<string, BoolVarStat> pair in source.boolVarStatDict)
            {
                BoolVarStat stat = new BoolVarStat(pair.Value.BaseValue);
                CopyMissing(pair.Value, stat);
                copy.boolVarStatDict.Add(pair.Key, stat);
            }
            // A hostile echo copied from a non-hostile-echo source aims its skills at allies.
            // Enemy hurt-box and floor-contact targets are rewritten to their ally counterparts.
            if (Hostile && (For(Source) == null || !For(Source).Hostile))
            {
                List<string> targets = (List<string>)copy.statDict[StatData.targetStr];
                for (int i = 0; i < targets.Count; i++)
                    if (targets[i] == Globals.enemyHBStr) targets[i] = Globals.allyHBStr;
                    else if (targets[i] == Globals.enemyFCStr) targets[i] = Globals.allyFCStr;
            }
            target.Add(skillId, copy); return copy;
        }

        /// <summary>
        /// Builds a new instance of each source item type the echo does not yet hold, carrying over
        /// ChronoBeads pieces. An item that fails to build is logged and skipped. The item count is
        /// then synced by reflection, and every item is activated with GivingItems pointing to this
        /// echo. GivingItems is restored afterwards even if activation throws.
        /// </summary>
        void CopyRelics()
        {
            Inventory inventory = Actor.inventory;
            foreach (Item source in Source.inventory.itemDict.Values)
            {
                if (source == null || string.IsNullOrEmpty(source.ID) || inventory.itemDict.ContainsKey(source.ID)) continue;
                try
                {
                    Item copy = (Item)Activator.CreateInstance(source.GetType()); copy.ID = source.ID;
                    ChronoBeads clockStack = copy as ChronoBeads; ChronoBeads sourceStack = source as ChronoBeads;
                    if (clockStack != null && sourceStack != null) clockStack.Pieces = sourceStack.Pieces;
                    copy.parentEntity = Actor; copy.parentPlayer = Actor; copy.SetParentSkillCategory();
                    inventory.itemDict.Add(copy.ID, copy);
                }
                catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Echo relic skipped " + source.ID + ": " + e.GetBaseException().Message); }
            }
            AccessTools.Field(typeof(Inventory), "count").SetValue(inventory, inventory.itemDict.Count);
            TimeClone previous = GivingItems; GivingItems = this;
            try
            {
                // The loop iterates over a copy, so items added to the inventory during activation
                // do not break it.
                foreach (Item item in new List<Item>(inventory.itemDict.Values))
                {
                    try { item.Activate(); }
                    catch (Exception e) { TelveNiaPlugin.Log.LogWarning("Echo relic " + item.ID + ": " + e.GetBaseException().Message); }
                }
            } finally { GivingItems = previous; }
        }

        /// <summary>
        /// Runs in this order: death, losing the source or a loading screen, a zero time step,
        /// freezes and time stops, external control, replay, elder recovery, then movement and the
        /// skill rotation.
        /// </summary>
        void Update()
        {
            if (!ready || closing) return;
            // Untargetable echoes are never despawned by health here.
            if (!Untargetable && Health.CurrentHealthValue <= 0) { OnDeath(Actor); return; }
            if (Source == null || !Source.gameObject.activeInHierarchy || Source.health.CurrentHealthValue <= 0 ||
                LoadingScreen.loading) { Despawn(); return; }
            if (Time.deltaTime <= 0) return;
            if (PlayerCoreFreeze.IsFrozen(Actor) || HoldTimeStop() || ChaosTimeStop.HeldActor(Actor)) return;
            if (IsExternallyControlled) return;
            if (IsReplay)
            {
                // Casts once with a 16-second lifetime. After half a second, once the actor is
                // back in Idle, the sprite is hidden; the echo despawns when the lifetime runs
                // out.
                if (!replayCast) { replayCast = true; Cast(Actor.GetSkill(replayId), replayUltimate); replayExpires = Time.time + 16; }
                else if (Time.time > started + .5f && Actor.fsm.currentStateName == "Idle")
                { Actor.spriteRenderer.enabled = false; Walk = Vector2.zero; }
                if (Time.time > replayExpires) Despawn();
                return;
            }
            if (elderMirror && Recovering()) return;
            if (elderMirror && Actor.anim != null) Actor.anim.speed = enraged ? 1.8f : 1.2f;
            victim = Closest(); Vector2 goal;
            if (victim == null)
            {
                // Without a target the echo heads back to its formation point. The thresholds are
                // squared distances: flank echoes stop within 0.4 units, D4C echoes within 3.2,
                // and others within about 2.65. Hostile echoes without flank do not walk back.
                goal = Formation() - (Vector2)transform.position;
                if (flank != 0 && goal.sqrMagnitude < .16f) Walk = Vector2.zero;
                else { float distance = flank != 0 ? .16f
                        : IsD4C ? TimeSpaceConfig.D4CFollowStartDist * TimeSpaceConfig.D4CFollowStartDist : 7; Walk = !Hostile && goal.sqrMagnitude > distance ? goal.normalized : Vector2.zero; }
                // A D4C echo that must move but has no clear line to its source is recalled.
                if (IsD4C && Walk != Vector2.zero && !Globals.CheckLine(transform.position,
                        Source.transform.position, ChaosCollisions.layerUpperWall)) Recall(); return;
            }
            // Aims from the attack origin at the victim's center and closes in beyond 2.15 units
            // for elder mirrors, or 3 units for others.
            goal = ChaosReturnOrb.Center(victim) - (Vector2)Actor.attackOriginTrans.position;
            AimDistance = goal.magnitude; Aim = goal.normalized;
            Walk = AimDistance > (elderMirror ? 2.15f : 3f) ? Aim : Vector2.zero;
            // Flank echoes hold formation instead of chasing, and are recalled when more than 7
            // units (49 squared) from their spot.
            if (flank != 0)
            {
                Vector2 destination = Formation() - (Vector2)transform.position;
                Walk = destination.sqrMagnitude > .16f ? destination.normalized : Vector2.zero;
                if (destination.sqrMagnitude > 49) Recall();
            }
            if (Time.time < nextAction || Actor.fsm.currentStateName != "Idle" &&
                Actor.fsm.currentStateName != "Run") return;
            // Scans all six slots starting at nextSlot. It skips empty and unready skills, dashes
            // for flank echoes, dashes closer than 3 units and other skills farther than 13.
            // Example: with nextSlot 4, slot 4 empty, slot 5 not ready and slot 0 cast, nextSlot
            // becomes 1.
            for (int i = 0; i < Actor.assignedSkills.Length; i++)
            {
                Player.SkillState skill = Actor.assignedSkills[(nextSlot + i) % Actor.assignedSkills.Length];
                if (skill == null || flank != 0 && skill.isDash || skill.isDash && AimDistance < 3 || !skill.isDash && AimDistance > 13 || !skill.IsReady()) continue;
                // A signature skill fires as an ultimate once overdrive reaches 99, unless
                // overdrive is disabled.
                bool ultimate = !NoOverdrive && skill.isSignature && Actor.OverdriveProgress >= 99;
                if (Cast(skill, ultimate))
                {
                    nextSlot = (skill.skillSlot + 1) % Actor.assignedSkills.Length;
                    nextAction = Time.time + ((elderMirror) ? (enraged ? .0667f : .1f) : UnityEngine.Random.Range(.42f, .7f));
                    break;
                }
            }
        }
        /// <summary>
        /// Reads the time stop's current instance and caster through reflection; true only when
        /// this echo started the active stop.
        /// </summary>
        internal bool IsTimeCaster()
        {
            ChaosTimeStop stop = (ChaosTimeStop)AccessTools.Field(typeof(ChaosTimeStop), "current").GetValue(null);
            return stop != null && (Player)AccessTools.Field(typeof(ChaosTimeStop), "caster").GetValue(stop) == Actor;
        }
        /// <summary>
        /// After a time stop ends, this restores every echo still marked as held. The check skips
        /// echoes without an animator or body, which HoldTimeStop would need.
        /// </summary>
        internal static void ReleaseGlobalHolds()
        {
            foreach (TimeClone clone in actors.Values)
            {
                if (clone == null || !clone.heldByStop || clone.Actor == null ||
                    clone.Actor.anim == null || clone.Actor.rigidbody2D == null) continue;
                clone.HoldTimeStop(); // Now inactive, unfreeze animation/movement atomically.
            }
        }
        /// <summary>
        /// Returns whether the echo is held this frame; replays and the caster of the stop are
        /// never held. On entering a stop it saves animator speed, constraints and velocity, then
        /// freezes everything. On leaving it writes them back. Frames in between change nothing.
        /// </summary>
        internal bool HoldTimeStop()
        {
            bool now = ChaosTimeStop.Active && !IsReplay && !IsTimeCaster();
            if (now && !heldByStop)
            {
                heldByStop = true; previousAnimSpeed = Actor.anim.speed; previousConstraints = Actor.rigidbody2D.constraints;
                previousVelocity = Actor.rigidbody2D.velocity; Actor.anim.speed = 0;
                Actor.rigidbody2D.velocity = Vector2.zero; Actor.rigidbody2D.constraints = RigidbodyConstraints2D.FreezeAll;
            }
            else if (!now && heldByStop)
            {
                heldByStop = false; Actor.anim.speed = previousAnimSpeed;
                Actor.rigidbody2D.constraints = previousConstraints; Actor.rigidbody2D.velocity = previousVelocity;
            }
            return now;
        }
        /// <summary>
        /// Finds the nearest living opposing entity with an active hurt box by squared distance.
        /// For D4C echoes the candidate must also be inside the main camera's view and have a clear
        /// line from the source, not from the echo.
        /// </summary>
        Entity Closest()
        {
            List<GameObject> candidates = Hostile ? GameController.allies : GameController.enemies;
            Entity result = null; float best = float.MaxValue;
            Camera camera = IsD4C ? Camera.main : null;
            foreach (GameObject item in candidates)
            {
                Entity entity = item == null ? null : Entity.GetEntityFromObject(item);
                if (entity == null || entity == Actor || entity.health == null ||
                    entity.health.CurrentHealthValue <= 0 || entity.hurtBoxCollider == null ||
                    !entity.hurtBoxCollider.isActiveAndEnabled) continue;
                if (IsD4C)
                {
                    if (camera != null)
                    {
                        Vector3 viewport = camera.WorldToViewportPoint(item.transform.position);
                        if (viewport.z <= 0 || viewport.x < 0 || viewport.y < 0 ||
                            viewport.x > 1 || viewport.y > 1) continue;
                    }
                    if (!Globals.CheckLine(Source.transform.position, item.transform.position,
                            ChaosCollisions.layerUpperWall)) continue;
                }
                float distance = (item.transform.position - transform.position).sqrMagnitude;
                if (distance < best) { result = entity; best = distance; }
            }
            return result;
        }
        /// <summary>
        /// Sets the held-button window (0.08 seconds for ChronoCrush, 0.18 for others) and faces
        /// the aim. An ultimate empties overdrive. Executing and the overdrive suppression depth
        /// are set around the transition and undone in finally, even if it throws. A successful
        /// elder cast bumps chain and lastCast.
        /// </summary>
        bool Cast(Player.SkillState skill, bool ultimate)
        {
            if (skill == null || RejectField(skill.skillID)) return false;
            heldSlot = skill.skillSlot;
            releaseButton = Time.time + (skill is ChronoCrushState ? .08f : .18f);
            skill.isUltimate = ultimate; if (ultimate) Actor.OverdriveProgress = 0;
            Actor.FaceTarget((Vector2)transform.position + Aim, Entity.FrankDirection.None, false);
            TimeClone previous = Executing; Executing = this;
            if (NoOverdrive) ArcanaExecutionGuard.SuppressOverdriveDepth++;
            try { bool cast = skill.Transition(); if (cast && elderMirror) { lastCast = Time.time; chain++; } return cast; }
            finally { if (NoOverdrive) ArcanaExecutionGuard.SuppressOverdriveDepth--; Executing = previous; }
        }
        /// <summary>
        /// With a flank of 0 this is the source's position. Otherwise it tries a side spot of (1.25
        /// × flank, 0.48), then a vertical one of (0, 1.16 × flank), and falls back to 0.2 × flank
        /// to the right. Each spot must be walkable and in clear line of the source. Example: flank
        /// -1 tries (-1.25, 0.48) first.
        /// </summary>
        Vector2 Formation()
        {
            Vector2 owner = Source.transform.position; if (flank == 0) return owner;
            Vector2 goal = owner + new Vector2(1.25f * flank, .48f);
            if (ChaosPlazaElders.IsWalkableFloor(goal) && Globals.CheckLine(owner, goal,
                    ChaosCollisions.layerUpperWall)) return goal;
            goal = owner + new Vector2(0, 1.16f * flank);
            return ChaosPlazaElders.IsWalkableFloor(goal) && Globals.CheckLine(owner, goal,
                ChaosCollisions.layerUpperWall) ? goal : owner + Vector2.right * .2f * flank;
        }
        /// <summary>
        /// Teleports the echo to its formation point, stops it and resets it to Idle.
        /// </summary>
        internal void Recall()
        {
            if (Source == null || Actor == null) return; Vector2 goal = Formation();
            Actor.rigidbody2D.position = goal; transform.position = goal;
            Actor.rigidbody2D.velocity = Vector2.zero; Actor.fsm.ChangeState("Idle"); Walk = Vector2.zero;
        }
        Sprite recordedPose; bool recordedFlip;
        /// <summary>
        /// Stores a pose for an externally controlled echo to show in LateUpdate.
        /// </summary>
        internal void Pose(Sprite sprite, bool flip) { recordedPose = sprite; recordedFlip = flip; }
        Vector2 lastPosePosition;
        /// <summary>
        /// Runs after animation updates, so the sprites written here override the animator.
        /// </summary>
        void LateUpdate()
        {
            if (!ready || Actor == null || Actor.spriteRenderer == null || ChaosTimeStop.Active) return;
            // The crest lifts 0.1 units right after a cast and settles over 0.29 seconds. Example:
            // 0.145 seconds after a cast, t=0.5 gives an extra 0.05 and a green factor of 0.88.
            // The height follows the sprite top, clamped to 1.45–2.25. The crest hides with the
            // sprite.
            if (crest != null) { float t = Mathf.Clamp01((Time.time - lastCast) / .29f);
                Bounds body = Actor.spriteRenderer.bounds; Vector3 self = transform.position;
                float height = Mathf.Clamp(body.max.y - self.y, 1.45f, 2.25f);
                crest.transform.position = self + Vector3.up * (height + .28f + .1f * (1 - t));
                crest.color = crestTint * new Color(1, .76f + .24f * t, 1,
                    Actor.spriteRenderer.enabled ? 1 : 0); }
            if (IsExternallyControlled && recordedPose != null)
            {
                Actor.spriteRenderer.sprite = recordedPose;
                Actor.spriteRenderer.flipX = recordedFlip;
            }
            else if (!IsExternallyControlled && Actor.fsm != null)
            {
                Vector2 current = transform.position;
                // Switches Idle to Run when the echo actually moved and wants to walk, so its
                // animation matches its motion.
                if ((current - lastPosePosition).sqrMagnitude > .00001f && Actor.fsm.currentStateName == "Idle")
                { if (Walk.sqrMagnitude > .01f) Actor.fsm.ChangeState("Run"); }
                lastPosePosition = current;
            }
        }
        void OnDeath(Entity ignored)
        { if (closing) return; Action<TimeClone> callback = defeated; Despawn(); if (callback != null) callback(this); }
        /// <summary>
        /// Any switch to a scene other than the spawn scene despawns the echo.
        /// </summary>
        void OnRoomChanged(Scene previous, Scene next) { if (!room.Equals(next)) Despawn(); }
        /// <summary>
        /// Runs only once. It removes the echo from the ally and enemy lists, switches off its
        /// colliders and Player component at once, then destroys the object.
        /// </summary>
        internal void Despawn()
        {
            if (closing) return; closing = true; defeated = null;
            if (Actor != null)
            {
                GameController.enemies.Remove(gameObject); GameController.allies.Remove(gameObject);
                if (Actor.hurtBoxObj != null) Actor.hurtBoxObj.SetActive(false);
                if (Actor.floorContact != null) Actor.floorContact.SetActive(false);
                Actor.enabled = false;
            }
            UnityEngine.Object.Destroy(gameObject);
        }
        sealed class EndState : State<Player>
        {
            internal EndState(string name, FSM fsm, Player player) : base(name, fsm, player) { }
            /// <summary>
            /// A D4C echo that falls is recalled to formation; any other fall, and every death,
            /// runs OnDeath.
            /// </summary>
            public override void OnEnter()
            { TimeClone clone = TimeClone.For(parent); if (clone != null) { if (clone.IsD4C && parent.fsm.currentStateName == "Fall") clone.Recall(); else clone.OnDeath(parent); } }
        }
    }
}
