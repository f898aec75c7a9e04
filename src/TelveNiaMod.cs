/*
 * Registers a set of chaos, time and space arcana with LegendAPI once the asset bundle is ready,
 * and patches the game's text lookups so their names and descriptions come from the parallel
 * tables below in English or Chinese. ChaosStandardState is the shared base that makes these
 * skills cast on entry and start their cooldown, and each concrete state hands off to a helper in
 * Cast. Two Harmony patches tie into damage flow: one scales signature charge gains, the other
 * feeds every landed hit to the flame ward and the bloodlust link. FlameWard is a per-player
 * component that drains health during the flame, roots the player during armor windows, and turns
 * incoming damage into return orbs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    [BepInPlugin(PluginId, "Time Arcana Set 1.0", "1.10.0"), BepInDependency("xyz.yekoc.wizardoflegend.LegendAPI", "2.2.1")]
    public sealed class TelveNiaPlugin : BaseUnityPlugin
    {
        public const string PluginId = "wizardoflegend.chaosarcana";
        public const string SkillId = "PersonalChaosReversalFlame";
        public const string ArmorId = "PersonalChaosSuperArmor";
        public const string BloodId = "PersonalChaosBloodlust";
        public const string DashId = "PersonalChaosRiftDash";
        public const string BasicId = "PersonalChaosChronoCrushBasic";
        internal const string ReflectionId = "PersonalChaosReversalFlameReflect";
        internal const string ArmorReflectionId = "PersonalChaosSuperArmorReflect";
        internal const string BloodDrainId = "PersonalChaosBloodlustDrain";
        internal const string BloodLinkTickId = "PersonalChaosBloodlustLinkTick";
        internal static ManualLogSource Log;
        /// <summary>
        /// Master list of skill ids; its position is the index into ChineseNames, EnglishNames,
        /// ChineseDescriptions and EnglishDescriptions, so all five arrays must keep the same order
        /// and length (18 entries). The first five entries are the chaos skills that get generated
        /// icons in ResolveIcon.
        /// </summary>
        internal static readonly string[] SkillIds = {
            SkillId, ArmorId, BloodId, DashId, BasicId, "PersonalTimeZeroStep",
            "PersonalTimeBorrow", "PersonalTimeSand", "PersonalTimeReplay", "PersonalTimeCompass",
            "PersonalTimeForesightDash", "PersonalTimeD4C", "PersonalSpaceRiftBladeBasic",
            "PersonalSpaceBorrowPosDash", "PersonalSpaceMirrorDomain", "PersonalSpaceGenesis",
            "PersonalSpaceFoldGate", "PersonalSpaceFourD"
        };
        static readonly string[] ChineseNames = {
            "混沌逆焰", "混沌霸体", "混沌嗜血", "混沌瞬隙", "混沌时碾", "归零步",
            "借来的三秒", "砂中刻痕", "昨日重演", "时间罗盘", "预知过去", "D4C：正义群殴", "裂空刃",
            "借位", "咫尺天涯", "创世纪", "折界", "四维空间"
        };
        static readonly string[] EnglishNames = {
            "Chaos Reversal Flame", "Chaos Super Armor", "Chaos Bloodlust", "Chaos Rift Stride",
            "Chaos Chrono Crush", "Zero Step", "Three Borrowed Seconds", "Sand Inscription",
            "Yesterday Replayed", "Clockwork Compass", "Foresight of the Past", "D4C: Righteous Jump",
            "Rift Blade", "Borrow Position", "Worlds Apart", "Genesis", "Fold Gate", "Fourth Dimension"
        };
        static readonly string[] ChineseDescriptions = {
            "燃烧生命抵御僵直。每秒消耗10生命，至少保留1点。受击充能，追踪弹命中回血。",
            "原地格挡，以追踪弹反击200%伤害。解除架势后短暂免伤并加速。",
            "以光束锁住敌人，削弱并吸取其生命。攻击相连的敌人必定暴击。",
            "穿越裂隙，冲向远处。现身时短暂易伤。",
            "射出分头追敌的混沌球。按住蓄力，蓄满后停住时间。",
            "冲刺留下残影。长按冲刺键返回残影，短暂无敌。",
            "定住飞弹，再令它们追击敌人。每捕获一枚，范围便会扩大。",
            "以时砂定住阵中的敌人与飞弹。敌人停留越久，破阵时伤害越高。",
            "从当前位置重放上一次施展的标准或特殊奥术。",
            "召出三根钟针扫击敌人。以奥术击败敌人可扩大钟面。",
            "冲刺时留下残影。攻击残影的敌人会被定住。",
            "消耗一层充能，召来四名平行世界的自己并肩作战。",
            "轻点斩出裂痕。按住蓄力，松手突袭阵中敌人，定住目标后归位。",
            "与目标交换位置。伤害敌人并定住普通敌人，落坑前也能借位脱险。",
            "展开交叠的镜域，召出模仿你攻击的幻影。",
            "交替召唤七星环绕的恒星和吞噬万物的黑洞。行星螺旋坠入黑洞，消散时射出飞弹。",
            "开辟两扇相通的门，增强穿过的飞弹。满能量时射出贯穿雷炮。",
            "让未来的残影重演你的攻击。满能量时重演更多次。"
        };
        static readonly string[] EnglishDescriptions = {
            "Resist stagger at a cost of 10 HP per second, down to 1 HP. Taking damage charges your signature and fires orbs that heal you on hit.",
            "Block in place and return 200% of incoming damage as homing orbs. Gain brief protection and speed when the stance ends.",
            "Drain and weaken foes with a tethering beam. Strikes against linked foes always crit.",
            "Dash through a rift. You take extra damage just after emerging.",
            "Fire a volley of seeking orbs. Hold to charge a time stop.",
            "Dash to leave an echo. Hold dash to return to it with brief invulnerability.",
            "Suspend projectiles, then send them after foes. Each catch widens the field.",
            "Freeze foes and shots in the sands of time. The longer foes stay trapped, the harder the final burst hits.",
            "Recast your last standard or signature spell from your current position.",
            "Summon three sweeping clock hands. Arcana kills expand the dial.",
            "Dash through time, leaving echoes that freeze their attackers.",
            "Spend a charge to summon four alternate selves to fight alongside you.",
            "Tap to slash. Hold and release to ambush foes in the field, freeze them and return.",
            "Trade places with a target, hurting foes and freezing lesser enemies. Swap to escape a fall.",
            "Create overlapping mirror fields where echoes copy your attacks.",
            "Alternate between a sun with seven orbiting worlds and a black hole that draws in planets and scatters projectiles.",
            "Open linked gates that empower passing shots. At full charge, fire a piercing plasma beam.",
            "Future echoes repeat your attacks. A full charge grants more echoes."
        };
        const string SignatureChinese = "以光束吸取生命。满能量时吸取全屏敌人的生命，提升本局生命上限。";
        const string SignatureEnglish = "Drain foes with a beam. At full charge, drain all foes on screen and gain max health for this run.";
        const string ReplaySignatureChinese = "重放上一次标准或特殊奥术。满能量时依次重放最近两招。";
        const string ReplaySignatureEnglish = "Recast your last standard or signature spell. At full charge, replay the last two in order.";
        /// <summary>
        /// Space skills take precedence over the time tag in LocalizeDescription, even if TimeBook
        /// also counts them as time skills.
        /// </summary>
        static readonly HashSet<string> SpaceSkillIds = new HashSet<string>
        {
            "PersonalSpaceRiftBladeBasic",
            "PersonalSpaceBorrowPosDash",
            "PersonalSpaceMirrorDomain",
            "PersonalSpaceGenesis",
            "PersonalSpaceFoldGate",
            "PersonalSpaceFourD"
        };
        /// <summary>
        /// Returns false on null or empty ids instead of querying the set.
        /// </summary>
        internal static bool IsSpaceSkill(string id) { return !string.IsNullOrEmpty(id) && SpaceSkillIds.Contains(id); }
        /// <summary>
        /// Maps time and space skill ids to TimeArt sprite keys; ids missing here fall through to
        /// the generated or default icon in ResolveIcon.
        /// </summary>
        static readonly Dictionary<string, string> TimeArtIconKeys = new Dictionary<string, string>
        {
            { "PersonalTimeZeroStep", "anchor" }, { "PersonalTimeBorrow", "borrow" }, { "PersonalTimeSand", "sand" },
            { "PersonalTimeReplay", "replay" }, { "PersonalTimeCompass", "dial" }, { "PersonalTimeForesightDash", "foresight" }, { "PersonalTimeD4C", "d4c" },
            { "PersonalSpaceRiftBladeBasic", "rift_blade" }, { "PersonalSpaceBorrowPosDash", "borrow_pos" },
            { "PersonalSpaceMirrorDomain", "mirror_domain" }, { "PersonalSpaceGenesis", "genesis_sun" }, { "PersonalSpaceFoldGate", "fold_gate_icon" },
            { "PersonalSpaceFourD", "four_d" }
        };
        /// <summary>
        /// Fixed set of skill ids whose signature variant counts as unlocked; Bloodlust is the only
        /// chaos skill in it.
        /// </summary>
        internal static bool IsSignatureUnlockedId(string id) { return id == BloodId || id == "PersonalSpaceGenesis" || id == "PersonalTimeReplay" || id == "PersonalTimeD4C" || id == "PersonalSpaceFoldGate" || id == "PersonalSpaceFourD"; }

        /// <summary>
        /// Reads config, then either starts deferred registration or, with isolated saves enabled,
        /// boots the mod profile first and skips all registration when isolation did not take
        /// effect.
        /// </summary>
        void Awake()
        {
            Log = Logger;
            // ElderRun is attached before any config check, so it is present even when the
            // isolated-save path returns early.
            gameObject.AddComponent<ElderRun>();
            TimeSpaceConfig.EnableTimeStopDiagnostics = Config.Bind("Testing", "TimeStopTimings", false,
                "Log the scan and release times of a global stop.").Value;
            TimeSpaceConfig.FreezeOtherPlayers = Config.Bind("Time stop", "FreezeOtherLocalPlayers", false,
                "Also freeze other local human players during a global time stop.").Value;
            // When isolated saves are requested, the guard patch is installed before the profile
            // manager boots.
            if (Config.Bind("Saves", "UseIsolatedSave", false,
                "Use the legacy profile-local mod save instead of your regular game save.").Value)
            {
                SaveIsolationGuardPatch.Install();
                ModProfileManager.Boot();
                // An early return here means no Harmony patches, skills, relics or localization
                // get registered for this session.
                if (!ModProfileManager.IsIsolated) return;
            }
            else Logger.LogInfo("Using the game's active save slot.");
            StartCoroutine(InitializeWhenReady());
        }

        /// <summary>
        /// Waits until the asset bundle reports loaded, since icons and registration draw on its
        /// content, then patches and registers everything in one frame.
        /// </summary>
        IEnumerator InitializeWhenReady()
        {
            while (!ChaosBundle.bundleLoaded) yield return null;
            Harmony harmony = new Harmony(PluginId);
            // The exception is logged and rethrown, which ends this coroutine before any skill is
            // registered.
            try { harmony.PatchAll(typeof(TelveNiaPlugin).Assembly); }
            catch (Exception exception) { Logger.LogError(exception); throw; }
            // Books, robes and growth items are registered before the skills that use them.
            TimeBook.Register();
            TimeWardrobe.Register();
            BloodRobe.Register();
            BloodGrowth.Register();
            // For the simple chaos skills the two-entry cooldown and duration arrays pair with the
            // levels 1 and 2 that SetEmpowered selects, e.g. the flame lasts 8s normally and 12s
            // empowered; the last argument is the single damage value.
            Register<TelveNiaState>(SkillId, "Chaos Reversal Flame", new[] { 28f, 18f }, new[] { 8f, 12f }, 0);
            Register<ChaosArmorState>(ArmorId, "Chaos Super Armor", new[] { 7f, 5f }, new[] { 0.6f, 1f }, 0);
            Register<ChaosBloodState>(BloodId, "Chaos Bloodlust", new[] { 8f, 7f }, new[] { 4f, 4f }, 32);
            Register<RiftDashState>(DashId, "Chaos Rift Stride", new[] { 0f }, new[] { 0.075f }, 0);
            Register<ChronoCrushState>(BasicId, "Chaos Chrono Crush", ChronoCrushState.CreateStats());
            Register<ZeroStepState>("PersonalTimeZeroStep", "Zero Step", TimeSkillStats.Create("PersonalTimeZeroStep"));
            Register<BorrowedSecondsState>("PersonalTimeBorrow", "Three Borrowed Seconds", TimeSkillStats.Create("PersonalTimeBorrow"));
            Register<SandMarkState>("PersonalTimeSand", "Sand Inscription", TimeSkillStats.Create("PersonalTimeSand"));
            Register<YesterdayState>("PersonalTimeReplay", "Yesterday Replayed", TimeSkillStats.Create("PersonalTimeReplay"));
            Register<TimeDialState>("PersonalTimeCompass", "Clockwork Compass", new SkillStats { ID = new[]{"PersonalTimeCompass"}, elementType = new[]{"Chaos"}, targetNames = new[]{Globals.enemyHBStr}, damage = new[]{13,19}, cooldown = new[]{12f,10f}, duration = new[]{5f,6f}});
            Register<ForesightDashState>("PersonalTimeForesightDash", "Foresight of the Past", ForesightDashState.CreateStats());
            Register<D4CState>("PersonalTimeD4C", "D4C: Righteous Jump", D4CState.CreateStats());
            Register<RiftBladeState>("PersonalSpaceRiftBladeBasic", "Rift Blade", RiftBladeState.CreateStats());
            Register<BorrowPositionState>("PersonalSpaceBorrowPosDash", "Borrow Position", BorrowPositionState.CreateStats());
            Register<MirrorDomainState>("PersonalSpaceMirrorDomain", "Worlds Apart", MirrorDomainState.CreateStats());
            Register<GenesisState>("PersonalSpaceGenesis", "Genesis", GenesisState.CreateStats());
            Register<FoldGateState>("PersonalSpaceFoldGate", "Fold Gate", FoldGateState.CreateStats());
            Register<FourDSpaceState>("PersonalSpaceFourD", "Fourth Dimension", FourDSpaceState.CreateStats());
            // Genesis art is warmed in a separate coroutine, so registration continues without
            // waiting for it.
            StartCoroutine(ArcanaPixels.WarmGenesis());
            TimeRelics.Register();
            TimeShop.Register();
            ChaosPlazaElders.Register();
            // Localization is patched last, through its own coroutine.
            StartCoroutine(RegisterLocalization(harmony));
            ModProfileManager.EnsureAllModContentUnlocked(GameDataManager.gameData);
            Logger.LogInfo("Registered time and space arcana, relics and the Time Elder.");
        }

        /// <summary>
        /// Builds default chaos stats with one damage value and passes them to the full overload.
        /// </summary>
        static void Register<T>(string skillId, string name, float[] cooldown, float[] duration, int damage) where T : Player.SkillState
        {
            Register<T>(skillId, name, new SkillStats
            {
                ID = new[] { skillId }, elementType = new[] { "Chaos" }, subElementType = new[] { "Chaos" },
                targetNames = new[] { Globals.enemyHBStr }, damage = new[] { damage }, duration = duration, cooldown = cooldown
            });
        }

        /// <summary>
        /// Picks a TimeArt sprite when the id has a key, a generated flame icon for the first five
        /// chaos ids, and the anchor sprite for anything else.
        /// </summary>
        static Sprite ResolveIcon(string skillId)
        {
            string custom; if (TimeArtIconKeys.TryGetValue(skillId, out custom)) return TimeArt.Sprite(custom);
            int index = IndexOf(skillId); return index >= 0 && index < 5 ? FlameArt.MakeIcon(index) : TimeArt.Sprite("anchor");
        }

        /// <summary>
        /// The skill id must be in SkillIds, because its index selects the English description; an
        /// unknown id gives index -1 and the lookup throws.
        /// </summary>
        static void Register<T>(string skillId, string name, SkillStats stats) where T : Player.SkillState
        {
            // Time skills get the time element label with Chaos kept as the sub-element,
            // overriding what the stats passed in.
            if (TimeBook.IsTimeSkill(skillId)) { stats.elementType = new[] { "时间" }; stats.subElementType = new[] { "Chaos" }; }
            // All skills register at tier 3 with an unlock condition that always returns true.
            LegendAPI.Skills.Register(new LegendAPI.SkillInfo {
                ID = skillId, displayName = name, description = EnglishDescriptions[IndexOf(skillId)],
                stateType = typeof(T), tier = 3, icon = ResolveIcon(skillId), unlockCondition = () => true, skillStats = stats
            });
        }

        internal static int IndexOf(string id) { return Array.IndexOf(SkillIds, id); }

        /// <summary>
        /// Patches are applied by hand rather than through PatchAll so the postfixes only attach
        /// after the bundle wait.
        /// </summary>
        static IEnumerator RegisterLocalization(Harmony harmony)
        {
            while (!ChaosBundle.bundleLoaded) yield return null;
            harmony.Patch(AccessTools.Method(typeof(TextManager), "GetSkillName"), postfix: new HarmonyMethod(typeof(TelveNiaPlugin), "LocalizeName"));
            harmony.Patch(AccessTools.Method(typeof(TextManager), "GetSkillDescription"), postfix: new HarmonyMethod(typeof(TelveNiaPlugin), "LocalizeDescription"));
        }

        /// <summary>
        /// Postfix on the game's skill-name lookup; only ids found in SkillIds are replaced, all
        /// others keep the game's result.
        /// </summary>
        static void LocalizeName(string givenID, ref string __result)
        {
            int index = IndexOf(givenID);
            if (index >= 0) __result = TextManager.currentLanguage == ChaosLang.Chinese ? ChineseNames[index] : EnglishNames[index];
        }

        /// <summary>
        /// Postfix on the description lookup; ids outside SkillIds are left untouched.
        /// </summary>
        static void LocalizeDescription(string givenID, bool empowered, ref string __result)
        {
            int index = IndexOf(givenID); if (index < 0) return;
            bool chinese = TextManager.currentLanguage == ChaosLang.Chinese;
            // Empowered text is special-cased only for Super Armor, Bloodlust and Yesterday
            // Replayed; every other skill shows its base description in both states.
            string value = givenID == ArmorId && empowered
                ? (chinese ? "格挡1秒，追踪弹反击450%伤害。解定后免伤0.3秒，移速提高50%。" : "Block for 1s and return 450% damage as homing orbs. Gain 0.3s of protection and +50% movement speed on release.")
                : givenID == BloodId && empowered ? (chinese ? SignatureChinese : SignatureEnglish)
                : givenID == "PersonalTimeReplay" && empowered ? (chinese ? ReplaySignatureChinese : ReplaySignatureEnglish)
                : (chinese ? ChineseDescriptions[index] : EnglishDescriptions[index]);
            // A time skill gets the time tag and a space skill the space tag, e.g. Rift Blade
            // reads "[Space] Tap to slash..." even if TimeBook lists it as a time skill; chaos
            // skills get no tag.
            if (!IsSpaceSkill(givenID) && TimeBook.IsTimeSkill(givenID)) __result = (chinese ? "【时间】" : "[Time] ") + value;
            else if (IsSpaceSkill(givenID)) __result = (chinese ? "【空间】" : "[Space] ") + value;
            else __result = value;
        }
    }

    /// <summary>
    /// Common base for these skills: unlocked from construction, with its start cooldown disabled
    /// and fixed animation timings.
    /// </summary>
    public abstract class ChaosStandardState : Player.SkillState
    {
        protected ChaosStandardState(string skillId, FSM fsm, Player player) : base(skillId, fsm, player)
        { isUnlocked = true; disableStartCooldown = true; SetAnimTimes(0.12f, 0.15f, 0.24f, 0.44f, 0.5f, 0.6f); }
        public override void OnEnter()
        {
            base.OnEnter();
            // Time skills and the Reversal Flame fire as soon as the state is entered; the
            // skillExecuted check stops a second cast in the same entry.
            if (TimeBook.IsTimeSkill(skillID) || skillID == TelveNiaPlugin.SkillId) { if (!skillExecuted) ExecuteSkill(); }
        }
        /// <summary>
        /// Borrows the enter animation of the player's aqua cooling skill when the player has it,
        /// otherwise uses the base animation.
        /// </summary>
        public override string OnEnterAnimStr { get { return parent.GetSkill(Player.UseAquaCooling.staticID)?.OnEnterAnimStr ?? base.OnEnterAnimStr; } }
        /// <summary>
        /// Empowerment is mapped to skill level 2 and its absence to level 1, which selects the
        /// matching entry of the per-level stat arrays.
        /// </summary>
        public override void SetEmpowered(bool givenStatus, BoolVarStatMod givenMod) { base.SetEmpowered(givenStatus, givenMod); SetSkillLevel(IsEmpowered ? 2 : 1); }
        public override void ExecuteSkill()
        {
            // The cooldown starts before Cast runs; subclasses can opt out by overriding
            // SpendCooldownOnExecute.
            base.ExecuteSkill(); if (SpendCooldownOnExecute) StartCooldownTimer(-1f, true);
            Cast();
        }
        protected virtual bool SpendCooldownOnExecute { get { return true; } }
        protected abstract void Cast();
    }

    /// <summary>
    /// Starts or extends the flame phase of the player's single FlameWard.
    /// </summary>
    public sealed class TelveNiaState : ChaosStandardState
    {
        public TelveNiaState(FSM fsm, Player player) : base(TelveNiaPlugin.SkillId, fsm, player)
        { isBuffSkill = true; isMeleeSkill = true; isProjectileSkill = true; }
        protected override void Cast() { FlameWard.For(parent).BeginFlame(parent, IsEmpowered); }
    }

    public sealed class ChaosArmorState : ChaosStandardState
    {
        public ChaosArmorState(FSM fsm, Player player) : base(TelveNiaPlugin.ArmorId, fsm, player)
        { isBuffSkill = true; isMeleeSkill = true; isProjectileSkill = true; }
        /// <summary>
        /// The armor stance casts on entry as well, even though the base OnEnter does not
        /// auto-execute this id.
        /// </summary>
        public override void OnEnter() { base.OnEnter(); if (!skillExecuted) ExecuteSkill(); }
        protected override void Cast() { FlameWard.For(parent).BeginArmor(parent, IsEmpowered); }
    }

    public sealed class ChaosBloodState : ChaosStandardState
    {
        public ChaosBloodState(FSM fsm, Player player) : base(TelveNiaPlugin.BloodId, fsm, player)
        {
            isProjectileSkill = true;
            hasSignatureVariant = true;
            signatureUnlocked = true;
        }
        /// <summary>
        /// The overdrive is only ready on the signature slot and while no blood ritual is already
        /// active for this player, which prevents stacking rituals.
        /// </summary>
        public override bool IsOverdriveReady() { return isSignature && !BloodRitual.IsActive(parent); }
        public override void OnEnter()
        {
            base.OnEnter();
            // Only the signature ultimate casts on entry; the standard beam waits for the normal
            // execute path.
            if (isUltimate && isSignature && !skillExecuted) ExecuteSkill();
        }
        protected override void Cast()
        {
            // Signature ultimate starts the screen-wide ritual; every other use fires a beam aimed
            // by the current input.
            if (isUltimate && isSignature) BloodRitual.Begin(parent);
            else BloodLaser.Fire(parent, inputVector, skillData, currentLevel, IsEmpowered);
        }
    }

    /// <summary>
    /// Prefix on the OverdriveProgress setter that filters and scales increases before they are
    /// stored.
    /// </summary>
    [HarmonyPatch(typeof(Player), "OverdriveProgress", MethodType.Setter)]
    internal static class BloodlustChargePatch
    {
        static void Prefix(Player __instance, ref float value)
        {
            float old = __instance.OverdriveProgress;
            // Decreases and unchanged values pass through as they are, so spending or resetting
            // charge is never affected.
            if (value <= old) return;
            // During a global time stop or a suppression window, any gain is discarded by
            // restoring the old value.
            if (ChaosTimeStop.Active || ArcanaExecutionGuard.IsOverdriveSuppressed) { value = old; return; }
            // Gains caused while a no-overdrive time clone is executing, or credited to a player
            // that has such a clone, are also discarded.
            if (TimeClone.Executing != null && TimeClone.Executing.NoOverdrive) { value = old; return; }
            TimeClone clone = TimeClone.For(__instance); if (clone != null && clone.NoOverdrive) { value = old; return; }
            Player.SkillState signature = __instance.GetSignatureSkill();
            // Scales only the gain: with old 10 and new 30, a Bloodlust signature stores 10 + 20 ×
            // 0.5 = 20 and a D4C signature stores 10 + 20 × 0.45 = 19.
            if (signature is ChaosBloodState) value = old + (value - old) * 0.5f;
            else if (signature is D4CState) value = old + (value - old) * TimeSpaceConfig.D4COverdriveChargeMultiplier;
        }
    }

    internal sealed class FlameWard : MonoBehaviour
    {
        /// <summary>
        /// Maps each warded Health to its ward so static damage hooks can find it; entries are
        /// added in StartWard and removed in Stop.
        /// </summary>
        static readonly Dictionary<Health, FlameWard> ActiveWards = new Dictionary<Health, FlameWard>();
        internal static bool HasActiveWards { get { return ActiveWards.Count != 0; } }
        /// <summary>
        /// True only while at least one armor window has not yet expired, grace period included.
        /// </summary>
        internal static bool HasArmor(Health target) { FlameWard ward; return ActiveWards.TryGetValue(target, out ward) && ward.ArmorReturnPercent(Time.time) > 0; }
        /// <summary>
        /// These modifiers are applied when the ward starts and removed in Stop; the speed modifier
        /// is only applied for an empowered flame.
        /// </summary>
        readonly BoolVarStatMod ignoreHurt = new BoolVarStatMod("PersonalChaosReversalFlame", true, 10);
        readonly NumVarStatMod speed = new NumVarStatMod("PersonalChaosReversalFlame", 0.5f, 10, VarStatModType.PercentAdd, false);
        readonly NumVarStatMod palette = new NumVarStatMod("PersonalChaosReversalFlame", 23, 2, VarStatModType.Additive, false);
        /// <summary>
        /// Armor casts can overlap, so each cast keeps its own window and their return percents add
        /// up.
        /// </summary>
        readonly List<ArmorWindow> armor = new List<ArmorWindow>();
        /// <summary>
        /// RootExpires ends the root; Expires adds a short grace after it during which hits are
        /// still blocked and returned.
        /// </summary>
        struct ArmorWindow { internal float RootExpires, Expires; internal int ReturnPercent; }
        Player player;
        Health health;
        NevesAura aura;
        ArmorMotion armorMotion;
        /// <summary>
        /// flameExpires and nextFlameDrain stay 0 when only armor is active, which disables the
        /// drain loop and the flame damage hook.
        /// </summary>
        float flameExpires, nextFlameDrain, nextBurst;
        bool speedApplied, paletteApplied;
        /// <summary>
        /// Returns the player's existing ward or adds one, so each player has at most one.
        /// </summary>
        internal static FlameWard For(Player player)
        {
            FlameWard ward = player.GetComponent<FlameWard>();
            return ward != null ? ward : player.gameObject.AddComponent<FlameWard>();
        }
        internal void BeginFlame(Player owner, bool enhanced)
        {
            StartWard(owner);
            // A recast resets the timer to 8s, or 12s empowered, from now rather than adding to
            // the remaining time.
            flameExpires = Time.time + (enhanced ? 12f : 8f);
            // First drain comes one second after the cast.
            nextFlameDrain = Time.time + 1f;
            // The speed modifier is toggled by the enhanced flag, and speedApplied records whether
            // Update and Stop must remove it.
            player.movement.moveSpeedStat.Modify(speed, enhanced); speedApplied = enhanced;
            WardLight.Cast(owner, 0, 0.48f); Flash();
        }
        internal void BeginArmor(Player owner, bool enhanced)
        {
            StartWard(owner);
            armorMotion = ArmorMotion.For(owner);
            // Root lasts 0.6s, or 1s empowered; e.g. an empowered cast at t = 5 roots until 6,
            // blocks until 6.3 and returns 450% of blocked damage.
            float rootExpires = Time.time + (enhanced ? 1f : 0.6f);
            armorMotion.Hold(owner, rootExpires, enhanced);
            WardLight.Cast(owner, 1, enhanced ? 1.3f : 0.75f);
            armor.Add(new ArmorWindow
            {
                RootExpires = rootExpires,
                Expires = rootExpires + (enhanced ? 0.3f : 0.15f),
                ReturnPercent = enhanced ? 450 : 200
            });
            Flash();
        }
        /// <summary>
        /// Runs its setup only when the ward is idle; later casts reuse the registration, stat mods
        /// and aura.
        /// </summary>
        void StartWard(Player owner)
        {
            if (player != null) return;
            player = owner; health = owner.health; ActiveWards[health] = this;
            health.ToggleIgnoreHurt(ignoreHurt, true); player.SetPlayerOutfitColor(palette, true); paletteApplied = true;
            Transform sprite = player.spriteRenderer.transform;
            // An aura whose sixth object is already active means a matching aura is showing, so
            // creating another is skipped, and the start sound with it.
            foreach (NevesAura existing in sprite.GetComponentsInChildren<NevesAura>())
                if (existing.auraObjArray != null && existing.auraObjArray.Length > 5 && existing.auraObjArray[5] != null && existing.auraObjArray[5].activeInHierarchy) return;
            aura = NevesAura.Create(player, sprite, ElementType.Chaos); aura.gameObject.name = "Chaos Reversal Flame"; aura.SetStatus(true);
            SoundManager.PlayWithDistAndSPR("ImpactChaos", player.transform.position, 0.8f);
        }
        /// <summary>
        /// Throttles the burst effect to at most one spawn per 0.12s, however many hits arrive.
        /// </summary>
        void Flash()
        {
            if (Time.time < nextBurst) return; nextBurst = Time.time + 0.12f;
            ChaosBurst.Spawn(player.spriteRenderer.transform.position + Vector3.up * 0.6f, 8);
        }
        /// <summary>
        /// Hooked on every real damage event; acts only on positive damage to a living target whose
        /// flame phase has not ended.
        /// </summary>
        internal static void OnDamage(Health target, AttackInfo attack, Entity source)
        {
            FlameWard ward; if (attack.damage <= 0 || target.CurrentHealthValue <= 0 || !ActiveWards.TryGetValue(target, out ward) || Time.time >= ward.flameExpires) return;
            // Raw damage is added to the signature charge, where BloodlustChargePatch may scale
            // it, then 100% of the hit is returned as orbs of 25 damage, at most 24.
            ward.player.OverdriveProgress += attack.damage; ward.Counter(attack, source, 100, 25, 24, TelveNiaPlugin.ReflectionId);
        }
        /// <summary>
        /// Returns true while any armor window is active, zero-damage hits included, so the caller
        /// can treat the hit as blocked; only positive damage is countered.
        /// </summary>
        internal static bool OnBlockedDamage(Health target, AttackInfo attack, Entity source)
        {
            FlameWard ward;
            if (!ActiveWards.TryGetValue(target, out ward)) return false;
            int returnPercent = ward.ArmorReturnPercent(Time.time);
            if (returnPercent == 0) return false;
            // Armor uses the summed percent with 10-damage orbs and up to 96 orbs.
            if (attack.damage > 0) ward.Counter(attack, source, returnPercent, 10, 96, TelveNiaPlugin.ArmorReflectionId);
            return true;
        }
        /// <summary>
        /// Sums every window that has not expired at now; two overlapping normal casts give 400.
        /// </summary>
        int ArmorReturnPercent(float now)
        {
            int result = 0;
            foreach (ArmorWindow window in armor)
                if (now < window.Expires) result += window.ReturnPercent;
            return result;
        }
        void Counter(AttackInfo attack, Entity source, int percent, int orbDamage, int maxOrbs, string skillId)
        {
            Flash();
            // Hits from the ward's own return orbs never spawn new orbs, which stops orbs from
            // feeding on each other between two warded targets.
            if (attack.skillID == TelveNiaPlugin.ReflectionId || attack.skillID == TelveNiaPlugin.ArmorReflectionId) return;
            ProjectileContact contact = ProjectileContact.For(health, attack);
            Entity attacker = ChaosReturnOrb.ResolveEnemy(player, ProjectileContact.Source(source, attack, contact));
            // By default orbs head from the player's hurtbox toward where the attacker stood; a
            // projectile hit instead sends them back along the projectile's path.
            Vector2 orbDirection = attack.attackerPosition - (Vector2)player.hurtBoxTransform.position;
            if (contact != null)
            {
                Projectile projectile = contact.Projectile;
                orbDirection = -projectile.moveVector;
                if (ChaosReturnOrb.CanIntercept(projectile, player))
                {
                    // Only projectiles that pass CanIntercept are marked reflected, with its
                    // sound; others still set the orb direction.
                    contact.Reflected = true;
                    SoundManager.PlayWithDistAndSPR("ImpactReflect", projectile.transform.position, 1f);
                }
            }
            // Return value is rounded up in 64-bit math to avoid overflow: 7 damage at 200% gives
            // (1400 + 99) / 100 = 14, and 3 damage at 450% gives 1449 / 100 = 14.
            long value = ((long)attack.damage * percent + 99) / 100;
            ChaosReturnOrb.Fire(player, attacker, orbDirection, value, orbDamage, maxOrbs, skillId);
        }
        void Update()
        {
            // An idle ward does nothing; a dead or missing Health ends the ward at once.
            if (player == null) return;
            if (health == null || health.CurrentHealthValue <= 0) { Stop(); return; }
            float now = Time.time;
            // Catches up on every whole second missed since the last frame, and stops once a tick
            // would fall after flameExpires; an 8s flame takes 8 ticks of 10 HP.
            while (nextFlameDrain > 0f && nextFlameDrain <= flameExpires && now >= nextFlameDrain)
            {
                // Health never drops below 1 from the drain; with the test panel's invincibility
                // the tick is skipped but the schedule still advances.
                if (!ArcanaTestPanel.Invincible) health.CurrentHealthValue = Mathf.Max(1, health.CurrentHealthValue - 10);
                nextFlameDrain += 1f;
            }
            if (now >= flameExpires && speedApplied) { player.movement.moveSpeedStat.RemoveMod(speed); speedApplied = false; }
            bool rooted = false;
            // Walks backwards so expired windows can be removed in place while checking whether
            // any window still roots the player.
            for (int index = armor.Count - 1; index >= 0; index--)
            {
                if (now >= armor[index].Expires) { armor.RemoveAt(index); continue; }
                rooted |= now < armor[index].RootExpires;
            }
            // The player is released as soon as no window still roots them, even while a grace
            // period keeps blocking.
            if (!rooted && armorMotion != null) { armorMotion.Release(true); armorMotion = null; }
            // The ward shuts down only after both the flame and every armor window have ended.
            if (now >= flameExpires && armor.Count == 0) Stop();
        }
        /// <summary>
        /// Disabling the component tears everything down, so no modifiers outlive the ward.
        /// </summary>
        void OnDisable() { Stop(); }
        internal void Stop()
        {
            // ReferenceEquals catches a destroyed Health that Unity compares as null, so its
            // dictionary entry is still removed, while ToggleIgnoreHurt is only called on a live
            // one.
            if (!ReferenceEquals(health, null)) { ActiveWards.Remove(health); if (health != null) health.ToggleIgnoreHurt(ignoreHurt, false); }
            if (speedApplied && player != null && player.movement != null) player.movement.moveSpeedStat.RemoveMod(speed);
            speedApplied = false;
            if (armorMotion != null) { armorMotion.Stop(); armorMotion = null; }
            if (paletteApplied && player != null && player.spriteRenderer != null) player.SetPlayerOutfitColor(palette, false);
            paletteApplied = false;
            if (aura != null) { aura.SetStatus(false); aura.Reset(); }
            // Clearing player lets the next cast run StartWard again from scratch.
            aura = null; health = null; player = null; flameExpires = 0f; nextFlameDrain = 0f; nextBurst = 0f; armor.Clear();
        }
    }

    /// <summary>
    /// Postfix on the game's real damage announcement; feeds the flame ward first, then bloodlust
    /// logic for hits dealt by players.
    /// </summary>
    [HarmonyPatch(typeof(Health), "AnnounceTakeDamageActual")]
    internal static class ActualDamagePatch
    {
        static void Postfix(Health __instance, AttackInfo givenAtkInfo, Entity attackEntity)
        {
            if (__instance == null || givenAtkInfo == null) return;
            FlameWard.OnDamage(__instance, givenAtkInfo, attackEntity);
            // The attacker comes from the attack entity when given, otherwise from the attack
            // info; non-player sources stop here after the ward update.
            Player player = (attackEntity ?? givenAtkInfo.entity) as Player;
            // Self-inflicted and zero-damage hits are ignored.
            if (player == null || givenAtkInfo.damage <= 0 || __instance.entityScript == player) return;
            // Drain and link-tick damage are skipped so bloodlust's own hits do not trigger
            // further bloodlust healing or linking.
            if (givenAtkInfo.skillID == TelveNiaPlugin.BloodDrainId || givenAtkInfo.skillID == TelveNiaPlugin.BloodLinkTickId) return;
            // A return orb striking a hostile target heals its owner by the damage dealt, e.g. a
            // 14-damage orb hit heals 14, before the hit is passed on to the link.
            if (givenAtkInfo.skillID == TelveNiaPlugin.ReflectionId && ChaosReturnOrb.ResolveEnemy(player, __instance.entityScript) != null) BloodLink.Heal(player, givenAtkInfo.damage);
            BloodLink.OnHit(__instance, player, givenAtkInfo);
        }
    }
}
