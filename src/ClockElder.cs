/*
 * Changes combat and visuals for a scripted boss encounter by patching the game's projectile,
 * health and loop-loading methods through Harmony. Shots fired by a mirrored time clone get an
 * EchoRange tracker. The tracker measures their travel and lifetime, retires the limited kinds
 * once they pass a range or time cap, and halves their velocity after each physics step.
 * Health.TakeDamage is rewritten so that shield reads go through a ward check, and two injected
 * calls can end the method early with 0, one before the final damage calculation and one before
 * the health deduction. ClockElderActor pins scripted actors and fixes their health, ElderGauge
 * draws and refreshes overlay health bars, and ElderContrast and EchoShotEdge draw generated
 * marker rings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using HarmonyLib;

namespace TelveNia
{
    [HarmonyPatch(typeof(ChaosEraser), "CreateContinuation")]
    internal static class ElderContinuation
    {
        /// <summary>
        /// Returning false skips the original CreateContinuation, so an eraser carrying
        /// ElderChargeCleanup never creates a continuation; all other erasers run unchanged.
        /// </summary>
        private static bool Prefix(ChaosEraser __instance)
        {
            return __instance.GetComponent<ElderChargeCleanup>() == null;
        }
    }
    internal sealed class ElderChargeCleanup : MonoBehaviour
    {
        /// <summary>
        /// Reflected field lookup; if it comes back null, OnDisable does nothing.
        /// </summary>
        private static readonly FieldInfo Charge = AccessTools.Field(typeof(ChaosEraser), "chargeEffect");
        /// <summary>
        /// Stops and clears the eraser's charge effect only while that effect still follows this
        /// transform, so an effect already attached to something else keeps running.
        /// </summary>
        private void OnDisable()
        {
            ChaosEraser eraser = GetComponent<ChaosEraser>();
            if (eraser == null || Charge == null) return;
            ParticleEffect effect = Charge.GetValue(eraser) as ParticleEffect;
            if (effect == null || effect.followTransform != transform || effect.effectEmitter == null) return;
            effect.Stop();
            effect.effectEmitter.Clear();
        }
    }
    internal static class ElderContrast
    {
        /// <summary>
        /// Built lazily on first request and then shared by every caller.
        /// </summary>
        private static Sprite rim, small, crest;
        /// <summary>
        /// Draws an n by n texture: a badge made of a V-shaped band plus a diamond, or otherwise a
        /// ring band just inside the inscribed circle, with dark outer edges, red, then gold.
        /// </summary>
        private static Sprite Make(int n, bool badge)
        {
            Texture2D tex = new Texture2D(n, n, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] p = new Color32[n * n];
            Color32 edge = new Color32(43, 16, 45, 255),
                    red = new Color32(203, 54, 66, 255),
                    gold = new Color32(255, 187, 98, 255);
            for (int y = 0; y < n; y++) for (int x = 0; x < n; x++)
            {
                // The +.5 measures from pixel centres, so for n = 16 the columns x = 7 and x = 8
                // both give ax = .5, which keeps the art mirror-symmetric.
                float ax = Mathf.Abs(x - n * .5f + .5f), ay = y - n * .5f + .5f;
                if (badge)
                {
                    float c = y - 2 - ax;
                    // c stays constant along lines that rise with distance from the centre,
                    // forming a V; for example, the centre column at y = 4 gives c = 4 - 2 - .5 =
                    // 1.5, which is gold.
                    if (c >= -2 && c < 5 && y < 12) p[y*n+x] = c < 0 || c >= 4 ? edge : c < 2 ? gold : red;
                    // Painted after the band, so the diamond centred on row 10 overwrites it.
                    if (ax + Mathf.Abs(y - 10) < 2.5f) p[y*n+x] = gold;
                }
                else
                {
                    // d is the depth inside the rim; for n = 24 (radius 12), a pixel 10 away from
                    // the centre gives d = 2, which falls in the red band.
                    float d = n * .5f - Mathf.Sqrt(ax*ax + ay*ay);
                    if (d < 0 || d > 3.6f) continue;
                    p[y*n+x] = d < .95f || d > 3f ? edge : d < 2.1f ? red : gold;
                }
            }
            // Apply(false, true) skips mipmaps and makes the texture unreadable from script
            // afterwards, so it cannot be redrawn.
            tex.SetPixels32(p); tex.Apply(false, true);
            // pixelsPerUnit equals n, so each sprite is one world unit across regardless of its
            // resolution.
            return Sprite.Create(tex, new Rect(0, 0, n, n), Vector2.one * .5f, n);
        }

        /// <summary>
        /// A missing clone yields null, which compares unequal to true, so the result is false.
        /// </summary>
        internal static bool Hostile(Entity owner) { return TimeClone.For(owner)?.ElderMirror == true; }
        internal static SpriteRenderer Mark(Transform parent)
        {
            if (crest == null) crest = Make(16, true);
            return ElderArt.Part(parent, "Echo crest", crest, parent.position, .75f, 31, false);
        }
        internal static SpriteRenderer Ring(Transform parent, float width, bool projectile = false)
        {
            // Projectile rings and large rims use separate caches at 24 and 112 pixels, so small
            // rings stay cheap.
            if (projectile && small == null) small = Make(24, false);
            if (!projectile && rim == null) rim = Make(112, false);
            return ElderArt.Part(parent, "Hostile edge", projectile ? small : rim, parent.position, width, projectile ? 4 : 24, !projectile);
        }
    }
    internal sealed class EchoShotEdge : MonoBehaviour
    {
        private Projectile shot;
        private SpriteRenderer edge;
        private Entity source;
        /// <summary>
        /// Reusable per projectile object: the ring is created once and re-enabled on each bind,
        /// and the parent entity is captured at that moment.
        /// </summary>
        internal void Bind(Projectile p)
        {
            shot = p; source = p.parentEntity;
            if (edge == null) edge = ElderContrast.Ring(transform, .85f, true);
            edge.enabled = true; enabled = true;
        }
        private void LateUpdate()
        {
            // Turning itself off also runs OnDisable, which hides the ring once the shot is gone,
            // disabled or owned by a different entity.
            if (shot == null || source == null || shot.parentEntity != source || !shot.enabled) enabled = false;
        }
        private void OnDisable()
        {
            if (edge != null) edge.enabled = false;
        }
    }

    [HarmonyPatch(typeof(Projectile), "FixedUpdate")]
    internal static class EchoFlight
    {
        /// <summary>
        /// The clone is found from the parent entity or, failing that, from the attack's skill
        /// category. Shots from a mirror clone get a tracker attached. Any other shot is tracked
        /// only if it is already echoing and has no parent entity. __state hands the tracker to
        /// Postfix only when the shot is being tracked.
        /// </summary>
        private static bool Prefix(Projectile __instance, out EchoRange __state)
        {
            __state = null;
            Projectile shot = __instance;
            TimeClone clone = TimeClone.For(shot.parentEntity);
            if (clone == null && shot.attackBox != null) TimeClone.TryCategory(shot.attackBox.atkInfo?.skillCategory, out clone);
            // Range and velocity both rely on the rigidbody, so shots without one run normally.
            if (shot.rigidbody2D == null) return true;
            EchoRange echo = shot.GetComponent<EchoRange>();
            if (clone != null && clone.ElderMirror)
            {
                if (echo == null) echo = shot.gameObject.AddComponent<EchoRange>();
            }
            else if (echo == null || !echo.IsEcho || shot.parentEntity != null) return true;
            __state = echo;
            if (!echo.Expired(shot, clone)) return true;
            // Deactivating first fires EchoRange.OnDisable, which resets the tracker before the
            // projectile is retired; returning false skips this step's original FixedUpdate.
            shot.gameObject.SetActive(false);
            BorrowedProjectileCleanup.Retire(shot);
            return false;
        }
        private static void Postfix(Projectile __instance, EchoRange __state)
        {
            Projectile shot = __instance;
            // An expired shot was deactivated in Prefix, so isActiveAndEnabled ends the Postfix
            // here for it.
            if (__state == null || shot == null || !shot.isActiveAndEnabled || shot.rigidbody2D == null) return;
            EchoRange echoed = __state;
            if (!echoed.IsEcho) return;
            /* Constant-velocity shots are scaled once; shots that update their velocity are
               scaled every frame. */
            if (shot.updateVelocity || !echoed.Scaled)
            {
                // A fixed-velocity shot of 10 drops to 5 once. A shot with updateVelocity has its
                // speed recomputed by the original code each step, so the halving is applied again
                // every step.
                shot.rigidbody2D.velocity *= .5f;
                echoed.Scaled = true;
            }
        }
    }
    /* Stores one clock round's own distance and duration. */
    internal sealed class EchoRange : MonoBehaviour
    {
        private Vector2 last;
        private float distance;
        private float elapsed;
        internal bool Scaled;
        private TimeClone source;
        internal bool IsEcho;
        private bool limited;
        /// <summary>
        /// The first call, or a call with a different non-null owner, restarts the counts; a null
        /// owner keeps the current ones. Only ChaosBall, ChronoCrushHoming and any type whose name
        /// contains "Homing" can expire, after 6 units of path or 1.65 seconds, which is about 83
        /// steps at 0.02.
        /// </summary>
        internal bool Expired(Projectile shot, TimeClone owner)
        {
            Vector2 at = shot.rigidbody2D.position;
            if (!IsEcho || (owner != null && source != owner))
            {
                IsEcho = true;
                source = owner; last = at; Scaled = false; elapsed = distance = 0;
                limited = shot is ChaosBall || shot.GetComponent<ChronoCrushHoming>() != null || shot.GetType().Name.IndexOf("Homing", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            // On the first call last equals at, so the distance starts at zero.
            distance += Vector2.Distance(at, last);
            last = at;
            elapsed += Time.fixedDeltaTime;
            return limited && (distance >= 6f || elapsed >= 1.65f);
        }
        /// <summary>
        /// Clears the tracker so a pooled projectile starts fresh the next time it is used.
        /// </summary>
        private void OnDisable() { IsEcho = false; source = null; }
    }
    [HarmonyPatch(typeof(Health), "TakeDamage")]
    internal static class DamageRules
    {
        /// <summary>
        /// Attempt sees every hit; damage replayed while a burst is being flushed skips the
        /// BloodLink rules.
        /// </summary>
        private static void Prefix(Health __instance, ref AttackInfo givenAttackInfo, Entity attackEntity)
        {
            ClockElderTrial.Attempt(__instance, givenAttackInfo);
            if (!ChaosTimeStop.IsFlushingBurst)
                BloodLink.ApplyDamageRules(__instance, ref givenAttackInfo, attackEntity);
        }
        /// <summary>
        /// Replaces CurrentShieldValue reads in TakeDamage, so an armored target counts as having
        /// no shield to absorb the hit.
        /// </summary>
        private static int ShieldForDamage(Health target)
        {
            return FlameWard.HasArmor(target) ? 0 : target.CurrentShieldValue;
        }
        /// <summary>
        /// Returning true makes TakeDamage return 0 before its final calculation. Clone scaling
        /// changes the shared attack object itself: 7 × .5 rounds to 4 (3.5 rounds half to even),
        /// and 1 × .3 rounds to 0 but is raised to 1.
        /// </summary>
        private static bool BlockArmorDamage(Health target, AttackInfo attack, Entity source)
        {
            // Burst damage skips clone scaling and ward blocking, but still passes the threshold
            // check, flagged as burst.
            if (ChaosTimeStop.ApplyBurstDamage(attack)) { ClockElderTrial.ProtectThreshold(target, attack, source, true); return false; }
            TimeClone clone = TimeClone.For(source);
            if (clone != null && clone.DamageScale > 0 && clone.DamageScale != 1 && attack.damage > 0)
                attack.damage = Mathf.Max(1, Mathf.RoundToInt(attack.damage * clone.DamageScale));
            ClockElderTrial.ProtectThreshold(target, attack, source, false);
            return FlameWard.OnBlockedDamage(target, attack, source);
        }
        /* Anchor the live remaining budget immediately before the deferred final patch. */
        private static bool DeferTimeStopDamage(Health target, AttackInfo rawAttack, AttackInfo calcAttack, Entity source)
        {
            // A fold-gate hit cannot take a boss below 5% of its modified max health: with max 300
            // the floor is 15, so at 100 health the damage is clamped to 85, and at 10 health it
            // is clamped to 0.
            bool bossVow = rawAttack != null && calcAttack != null &&
                           rawAttack.skillID == "PersonalSpaceFoldGate" &&
                           BossSafetyHelper.IsBossOrMiniBoss(target.entityScript);
            // Self damage always leaves at least 1 health: a hit of 60 at 40 health becomes 39.
            bool selfPromise = rawAttack != null && calcAttack != null &&
                               rawAttack.skillID == "PersonalSpaceGenesis.SelfDamage" &&
                               target.entityScript == source;
            if (selfPromise)
                calcAttack.damage = Mathf.Min(calcAttack.damage, Mathf.Max(0, target.CurrentHealthValue - 1));
            if (bossVow)
            {
                int floor = Mathf.Max(1, Mathf.CeilToInt(target.healthStat.ModifiedValue * .05f));
                calcAttack.damage = Mathf.Clamp(calcAttack.damage, 0, Mathf.Max(0, target.CurrentHealthValue - floor));
            }
            // Called after both clamps; if DeferHit returns true, the health deduction is skipped
            // and TakeDamage returns 0.
            return ChaosTimeStop.DeferHit(target, rawAttack, calcAttack, source);
        }
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            List<CodeInstruction> code = instructions.ToList();
            FieldInfo show = AccessTools.Field(typeof(Health), "showDamageNumbers");
            // The final damage calculation is found two instructions before the first read of
            // showDamageNumbers, and both must be ldarg.0; otherwise patching throws rather than
            // inserting at a wrong position.
            int damageStart = code.FindIndex(ins => ins.opcode == OpCodes.Ldfld && object.Equals(ins.operand, show)) - 2;
            if (damageStart < 0 || code[damageStart].opcode != OpCodes.Ldarg_0 || code[damageStart + 1].opcode != OpCodes.Ldarg_0)
                throw new InvalidOperationException("Cannot locate the final damage calculation in Health.TakeDamage.");
            MethodInfo shieldGetter = AccessTools.PropertyGetter(typeof(Health), "CurrentShieldValue");
            MethodInfo shieldForDamage = AccessTools.Method(typeof(DamageRules), "ShieldForDamage");
            // Only shield reads before the final damage calculation are redirected.
            for (int i = 0; i < damageStart; i++)
                if ((code[i].opcode == OpCodes.Call || code[i].opcode == OpCodes.Callvirt) && object.Equals(code[i].operand, shieldGetter))
                {
                    // The Health instance the getter would have used is already on the stack, so
                    // the static ShieldForDamage can take it as its argument.
                    code[i].opcode = OpCodes.Call; code[i].operand = shieldForDamage;
                }
            FieldInfo attack = AccessTools.Field(typeof(Health), "currentAtkInfo");
            CodeInstruction guardStart = new CodeInstruction(OpCodes.Ldarg_0);
            // Moving the labels makes jumps that targeted the calculation land on the guard first,
            // while the original first instruction gets a fresh label for the fall-through.
            guardStart.labels.AddRange(code[damageStart].labels);
            code[damageStart].labels.Clear();
            Label armored = generator.DefineLabel();
            code[damageStart].labels.Add(armored);
            // Emits BlockArmorDamage(this, this.currentAtkInfo, argument 2) and falls through to
            // the original code on false; on true it returns 0.
            code.InsertRange(damageStart, new[] {
                guardStart, new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, attack),
                new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DamageRules), "BlockArmorDamage")),
                new CodeInstruction(OpCodes.Brfalse, armored), new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Ret)});
            MethodInfo getHealth = AccessTools.PropertyGetter(typeof(Health), "CurrentHealthValue");
            // The search starts past the 8 inserted instructions and takes the first
            // CurrentHealthValue read; the ldarg.0 just before it marks where the health deduction
            // starts.
            int setHealth = code.FindIndex(damageStart + 8, ins => (ins.opcode == OpCodes.Call || ins.opcode == OpCodes.Callvirt) && object.Equals(ins.operand, getHealth)) - 1;
            if (setHealth < 0 || code[setHealth].opcode != OpCodes.Ldarg_0)
                throw new InvalidOperationException("Cannot locate the health deduction in Health.TakeDamage.");
            CodeInstruction timeStop = new CodeInstruction(OpCodes.Ldarg_0);
            timeStop.labels.AddRange(code[setHealth].labels);
            code[setHealth].labels.Clear();
            Label free = generator.DefineLabel();
            code[setHealth].labels.Add(free);
            // Emits DeferTimeStopDamage(this, argument 1 as the raw attack, this.currentAtkInfo,
            // argument 2), with the same label handoff and return-0 exit as the first guard.
            code.InsertRange(setHealth, new[] {
                timeStop, new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, attack), new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(DamageRules), "DeferTimeStopDamage")),
                new CodeInstruction(OpCodes.Brfalse, free), new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Ret) });
            return code;
        }
    }
    [HarmonyPatch(typeof(Health), "set_CurrentHealthValue")]
    internal static class ElderHealthWindow
    {
        /// <summary>
        /// __0 is the incoming value, passed by reference so that LimitHealth can change it before
        /// it is stored.
        /// </summary>
        private static void Prefix(Health __instance, ref int __0) { ClockElderTrial.LimitHealth(__instance, ref __0); }
    }
    internal sealed class ClockElderActor : MonoBehaviour
    {
        private Enemy enemy;
        private int maximum;
        private bool anchored;
        private Vector2 anchor;
        private SandSeal seal;
        /// <summary>
        /// Must run before Start. The seal is created only when a sprite is given, and health is
        /// set to hp right away.
        /// </summary>
        internal void Configure(Enemy e, int hp, Sprite sprite, bool fixedActor)
        {
            enemy = e; maximum = hp; anchored = fixedActor; anchor = e.transform.position;
            if (sprite != null) seal = SandSeal.Create(transform, anchor, hp);
            SetHealth();
        }
        private void Start()
        {
            // Health is applied again in Start, so the maximum is hp even if it changed after
            // Configure.
            SetHealth();
            if (!anchored) return;
            // Anchored actors lose their enemy logic and have a frozen body, so only Move can
            // reposition them.
            enemy.enabled = false;
            enemy.rigidbody2D.velocity = Vector2.zero;
            enemy.rigidbody2D.constraints = RigidbodyConstraints2D.FreezeAll;
        }
        /// <summary>
        /// Updating the anchor keeps LateUpdate from snapping the actor back to its old spot.
        /// </summary>
        internal void Move(Vector2 pos)
        {
            anchor = pos; enemy.rigidbody2D.position = pos; enemy.transform.position = pos;
        }

        private void SetHealth()
        {
            enemy.health.healthStat.SetInitialBaseValue(maximum);
            enemy.health.CurrentHealthValue = maximum;
        }
        private void LateUpdate()
        {
            if (seal != null) seal.SetLife(enemy.health.CurrentHealthValue);
            // Only anchored actors are destroyed at zero health; the seal breaks in OnDestroy.
            if (enemy.health.CurrentHealthValue <= 0)
            {
                if (anchored) Destroy(gameObject);
                return;
            }
            if (!anchored) return;
            // Re-applied every frame to keep anchored actors hidden and pinned in place.
            enemy.spriteRenderer.enabled = false;
            enemy.transform.position = anchor;
        }
        private void OnDestroy() { if (seal != null) seal.Break(); }
    }
    internal static class ClockElderVisit
    {
        internal static bool Practice { get { return false; } }
    }
    internal sealed class ElderGauge : MonoBehaviour
    {
        private static Sprite crystal;
        private static Sprite seal;
        /// <summary>
        /// A 5 by 5 sprite from a character map: '2', '1' and '0' pick the three colours, and any
        /// other character is transparent. SetPixel counts rows from the bottom, so shape[0] is the
        /// bottom row.
        /// </summary>
        private static Sprite Seal()
        {
            if (seal != null) return seal;
            Texture2D art = new Texture2D(5, 5, TextureFormat.RGBA32, false);
            art.filterMode = FilterMode.Point; art.wrapMode = TextureWrapMode.Clamp;
            Color32 glass = new Color32(46, 37, 67, 255), iron = new Color32(163, 131, 190, 255),
                    sand = new Color32(240, 205, 162, 255), clear = new Color32();
            string[] shape = { "01110", "01210", ".020.", "01010", "01110" };
            for (int y = 0; y < 5; y++) for (int x = 0; x < 5; x++)
                art.SetPixel(x, y, shape[y][x] == '2' ? sand : shape[y][x] == '1' ? iron : shape[y][x] == '0' ? glass : clear);
            art.Apply();
            return seal = Sprite.Create(art, new Rect(0, 0, 5, 5), Vector2.one * .5f, 100);
        }
        private static Sprite Crystal()
        {
            if (crystal != null) return crystal;
            // An 89 by 7 grey strip with one shade per row and tick marks in every 11th column;
            // the Image colour set in Show tints it, since the greys are multiplied by it.
            Texture2D art = new Texture2D(89, 7, TextureFormat.RGBA32, false);
            art.filterMode = FilterMode.Point; art.wrapMode = TextureWrapMode.Clamp;
            int[] body = { 70, 119, 161, 199, 238, 255, 117 };
            for (int x = 0; x < art.width; x++) for (int y = 0; y < art.height; y++)
            {
                int c = body[y];
                if (y >= 4 && x % 11 == 0) c = 148;
                if (y == 1 && x % 11 == 0) c = 218;
                art.SetPixel(x, y, new Color(c / 255f, c / 255f, c / 255f, 1));
            }
            art.Apply();
            return crystal = Sprite.Create(art, new Rect(0, 0, 89, 7), Vector2.one * .5f, 100);
        }
        private sealed class Row
        {
            internal Entity target;
            internal UnityEngine.UI.Image life, lag;
            internal UnityEngine.UI.Text name;
            internal int max;
            internal UnityEngine.UI.Image[] seals = new UnityEngine.UI.Image[2];
        }
        private UnityEngine.GameObject canvas;
        private readonly List<Row> rows = new List<Row>(2);
        private List<Entity> actors;
        private int phase;
        internal void Clear()
        {
            if (canvas != null) Destroy(canvas);
            rows.Clear();
        }
        /// <summary>
        /// Rebuilds the overlay from scratch. Stage 2 shows up to two bars, and every other stage
        /// shows one. The prefab's own EnemyHealthBar script is disabled so that only LateUpdate
        /// drives the fills.
        /// </summary>
        internal void Show(List<Entity> group, int stage, bool returned)
        {
            Clear();
            actors = group; phase = stage;
            canvas = new UnityEngine.GameObject("Hourglass HUD", typeof(RectTransform), typeof(UnityEngine.Canvas), typeof(UnityEngine.UI.CanvasScaler));
            UnityEngine.Canvas cv = canvas.GetComponent<UnityEngine.Canvas>(); cv.renderMode = UnityEngine.RenderMode.ScreenSpaceOverlay; cv.sortingOrder = 18;
            UnityEngine.UI.CanvasScaler scale = canvas.GetComponent<UnityEngine.UI.CanvasScaler>();
            scale.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scale.referenceResolution = new Vector2(1280, 720); scale.matchWidthOrHeight = .5f;
            for (int i = 0; i < Mathf.Min(group.Count, stage == 2 ? 2 : 1); i++)
            {
                GameObject b = Instantiate(EnemyHealthBar.Prefab);
                b.GetComponent<EnemyHealthBar>().enabled = false;
                b.SetActive(true);
                RectTransform rt = (RectTransform)b.transform;
                rt.SetParent(canvas.transform, false);
                rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
                rt.sizeDelta = new Vector2(100, 20);
                RectTransform track = (RectTransform)rt.Find("HealthBarBG");
                rt.localScale = Vector3.one * (stage == 2 ? 2.75f : 3.3f);
                Row row = new Row { target = group[i], max = Mathf.Max(1, (int)group[i].health.healthStat.ModifiedValue) };
                row.name = rt.Find("EnemyName").GetComponent<UnityEngine.UI.Text>();
                row.name.text = stage == 2 ? (i == 0 ? ClockElderChoice.Text("昨日之影", "Yesterday") : ClockElderChoice.Text("明日之影", "Tomorrow")) : ClockElderChoice.Text("时间老人", "Father Time");
                row.name.color = new Color(1, .9f, 1);
                row.life = rt.Find("HealthBarFill").GetComponent<UnityEngine.UI.Image>();
                row.lag = rt.Find("HealthBarHurtFill").GetComponent<UnityEngine.UI.Image>();
                // Measured before re-anchoring, so that subtracting this offset places the centre
                // of the fill area, not the pivot, at the target point.
                Vector3 fill = rt.InverseTransformPoint(row.life.transform.TransformPoint(row.life.rectTransform.rect.center));
                rt.anchorMin = rt.anchorMax = new Vector2(.5f, 0);
                // In 1280×720 reference units, stage 2 bars sit at x = ±164 and every bar sits 77
                // up from the bottom edge.
                rt.anchoredPosition = new Vector2(stage == 2 ? (i == 0 ? -164 : 164) : 0, 77) - (Vector2)fill * rt.localScale.x;
                row.life.sprite = row.lag.sprite = Crystal();
                row.life.type = row.lag.type = UnityEngine.UI.Image.Type.Filled;
                row.life.fillMethod = row.lag.fillMethod = UnityEngine.UI.Image.FillMethod.Horizontal;
                row.lag.fillOrigin = row.life.fillOrigin = 0;
                row.life.color = stage == 2 ? (i == 0 ? new Color(1f, .49f, .39f) : new Color(1f, .43f, .68f)) : (returned ? new Color(.93f, .45f, .93f) : new Color(.81f, .54f, 1f));
                row.lag.color = new Color(1, .8f, .53f); row.lag.fillAmount = 1;
                Transform shield = rt.Find("ShieldBarFill"); shield.gameObject.SetActive(false);
                for (int s = 0; s < 2; s++)
                {
                    UnityEngine.UI.Image c = new GameObject("Hour seal", typeof(RectTransform), typeof(UnityEngine.UI.Image)).GetComponent<UnityEngine.UI.Image>();
                    RectTransform crt = c.rectTransform;
                    crt.SetParent(track, false); crt.anchorMin = crt.anchorMax = Vector2.one * .5f;
                    crt.sizeDelta = Vector2.one * 5;
                    // s = 0 sits at the left end and s = 1 at the right, each 6.5 inside the track
                    // edge and 3.5 up.
                    crt.anchoredPosition = new Vector2((s * 2 - 1) * (track.rect.width * .5f - 6.5f), 3.5f);
                    c.sprite = Seal(); row.seals[s] = c;
                }
                // Turned off so the bars never catch clicks or pointer input.
                foreach (var g in b.GetComponentsInChildren<UnityEngine.UI.Graphic>()) g.raycastTarget = false;
                rows.Add(row);
            }
        }
        private void LateUpdate()
        {
            foreach (Row row in rows)
            {
                // A missing, health-less or inactive target shows an empty bar.
                float fill = Mathf.Clamp01(row.target == null || row.target.health == null || !row.target.gameObject.activeInHierarchy ? 0 : row.target.health.CurrentHealthValue / (float)row.max);
                row.life.fillAmount = fill;
                // The lag bar jumps up at once on healing but falls at .62 per second, so a drop
                // from 1 to .5 trails for about .8 seconds.
                row.lag.fillAmount = Mathf.MoveTowards(Mathf.Max(row.lag.fillAmount, fill), fill, Time.deltaTime * .62f);
                if (phase != 1) continue;
                for (int b = 0; b < 2; b++)
                {
                    int alive = 0;
                    // Only in phase 1: seal b counts the living actors at indices b+1, b+3 and so
                    // on, skipping index 0. Two alive shows white, one shows orange, and none
                    // shows a dim colour, the same on every row.
                    for (int i = b + 1; i < actors.Count; i += 2) if (actors[i] != null && actors[i].health != null && actors[i].health.CurrentHealthValue > 0) alive++;
                    row.seals[b].color = alive == 2 ? Color.white : alive == 1 ? new Color(1, .68f, .32f) : new Color(.35f, .28f, .48f, .65f);
                }
            }
        }
    }
    [HarmonyPatch(typeof(LoopNpc), "LoadLoop")]
    internal static class ElderHomeDestination
    {
        /// <summary>
        /// LoadLoop is skipped whenever GoingHome returns true for this NPC.
        /// </summary>
        private static bool Prefix(LoopNpc __instance) { return !ClockElderTrial.GoingHome(__instance); }
    }
}
