/*
 * Loads PNG sheets embedded in the assembly, slices them into cached frame arrays, and plays them
 * on sprite renderers; playback pauses while ChaosTimeStop.Active is set. ArmorMotion pins a
 * player by freezing the rigidbody's position axes and adding a speed modifier, and can grant a
 * short speed bonus on release. BloodLaser raycasts a beam to the nearest wall and damages enemies
 * inside its width. BloodLink keeps one binding per owner on each linked Health: it drains the
 * victim once per second to heal the owner, heals a share of the owner's hits, slows the victim
 * and reduces the victim's own damage, while ApplyDamageRules multiplies and forces crits on the
 * owner's hits against linked targets.
 */
namespace TelveNia;

using BepInEx;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
internal static class ArcanaPixels
{
    /// <summary>
    /// Maps short keys to base names of embedded icon resources; Icon adds a size suffix and loads
    /// the result as one frame.
    /// </summary>
    private static readonly Dictionary<string, string> ids = new()
    {
        ["long_hilt"] = "R4_LongHilt", ["star_veil"] = "R5_StarVeil", ["parallax"] = "R6_Parallax",
        ["rift_spool"] = "R1_RiftSpool", ["stellar_cinder"] = "R2_StellarCinder", ["passage_knot"] = "R3_PassageKnot",
        ["foresight"] = "T1_Foresight", ["d4c"] = "T2_D4C",
        ["rift_blade"] = "S1_RiftBlade", ["borrow_pos"] = "S2_BorrowPos", ["mirror_domain"] = "S3_MirrorDomain",
        ["genesis_sun"] = "S4a_Genesis_Supernova", ["genesis_blackhole"] = "S4b_Genesis_BlackHole", ["fold_gate_icon"] = "S5_FoldGate", ["four_d"] = "S6_FourD"
    };
    /// <summary>
    /// Sliced frames keyed by resource name only; entries are never removed, so each sheet is
    /// decoded once and later calls get the same array.
    /// </summary>
    private static readonly Dictionary<string, Sprite[]> clips = new Dictionary<string, Sprite[]>();
    internal static Sprite Icon(string key)
    {
        // An unknown key returns null, but a known key whose resource is missing throws from
        // Frames. For example, "d4c" loads "T2_D4C_16x16" as a single frame spanning the whole
        // texture width.
        return ids.TryGetValue(key, out string id) ? Frames(id + "_16x16", 1)[0] : null;
    }
    internal static void PlasmaTrace(Vector2 from, Vector2 to)
    {
        // The midpoint and Atan2 angle come from the delta; from (0,0) to (3,4) gives midpoint
        // (1.5,2), magnitude 5 and an angle near 53.13 degrees.
        var delta = to - from;
        var segment = TimeSkillIds.Art("Plasma wake",(from + to) * 0.5f, TrialFrames.First("Cut",8), new Color(.7f,.62f,.74f,.68f), delta.magnitude);
        segment.transform.rotation = Quaternion.Euler(0, 0, Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg);
        segment.sortingLayerName = "Overlay";
        // With loop false and remove true, the segment's object destroys itself after 0.09 seconds
        // of unpaused time.
        TrialFrames.Play(segment, "Cut", 8, .09f, false, true);
    }
    /// <summary>
    /// A 1x1 white sprite built on first use and shared by every flash; each layer tints it and
    /// stretches it by scale.
    /// </summary>
    static Sprite ray;
    internal static void CannonFlash(Vector2 origin, Vector2 end)
    {
        if (ray == null)
        {
            var tex = new Texture2D(1,1,TextureFormat.RGBA32,false); tex.SetPixel(0,0,Color.white); tex.Apply(); tex.filterMode = FilterMode.Point;
            // At one pixel per unit the sprite is one world unit square, so the x scale set below
            // equals the beam length in world units.
            ray = Sprite.Create(tex,new Rect(0,0,1,1),new Vector2(.5f,.5f),1f);
        }
        var delta = end - origin;
        // Two layers: i = 0 is thick (0.32) and fades over 0.16 s, and i = 1 is a thin 0.1 core
        // fading over 0.09 s, drawn one sorting order above.
        for (int i = 0; i < 2; i++)
        {
            var col = i == 0 ? new Color(.49f,.22f,.86f,.84f) : new Color(.86f,.98f,1);
            var s = TimeSkillIds.Art("Fold Gate discharge",(origin + end) * .5f, ray,col,1);
            s.transform.localScale = new Vector3(delta.magnitude,i == 0 ? .32f : .1f,1);
            s.transform.rotation = Quaternion.Euler(0,0,Mathf.Atan2(delta.y,delta.x)*Mathf.Rad2Deg);
            s.sortingLayerName = "Overlay"; s.sortingOrder = 14 + i;
            s.gameObject.AddComponent<TransientSpriteFade>().Init(s,col,i == 0 ? .16f : .09f);
        }
    }
    /// <summary>
    /// Coroutine that yields one frame before each load, spreading decoding over frames. Because
    /// the cache ignores the count on a hit, these counts (240, 12 or 24) decide the slicing that
    /// every later caller receives. It then loads frame 0 of WorldKind values 0 to 7 in the same
    /// way.
    /// </summary>
    internal static IEnumerator WarmGenesis()
    {
        foreach (string kind in new[] { "Sun", "Horizon", "SolarReach", "GravityReach", "Firewave" })
        {
            yield return null;
            Frames("Trial_" + kind, kind == "Sun" || kind == "Horizon" ? 240 : kind == "Firewave" ? 12 : 24);
        }
        for (int i = 0; i <= 7; i++){yield return null; PlanetAtlas.Frame((WorldKind)i,0);}
    }
    internal static Sprite[] Frames(string name, int count)
    {
        // A cache hit returns the array from the first call, even if the count differs, so callers
        // must index within the cached length.
        if (clips.TryGetValue(name, out var cached)) return cached;
        using Stream stream = typeof(ArcanaPixels).Assembly.GetManifestResourceStream("TelveNia.Art." + name + ".png");
        using MemoryStream memory = new();
        // A missing resource throws InvalidDataException carrying the name.
        if (stream == null) throw new InvalidDataException(name);
        byte[] buffer = new byte[8192];
        // Copies the stream in 8 KB chunks until Read returns 0, because LoadImage needs the whole
        // PNG in one array.
        for (int read = stream.Read(buffer,0,buffer.Length); read > 0; read = stream.Read(buffer,0,buffer.Length)) memory.Write(buffer,0,read);
        Texture2D tex = new(2,2,TextureFormat.RGBA32,false);
        // LoadImage resizes the 2x2 placeholder to the PNG's size, and the true flag makes it
        // non-readable afterwards; a failed decode throws.
        if (!tex.LoadImage(memory.ToArray(),true)) throw new InvalidDataException(name);
        tex.name = name; tex.filterMode = FilterMode.Point; tex.wrapMode = TextureWrapMode.Clamp;
        // "Trial_" sheets are grids of 96-pixel cells, 12 per row, counted from the top-left.
        // Other sheets are a single row of frames, each tex.width / count wide (integer division)
        // and as tall as the texture.
        bool grid = name.StartsWith("Trial_");
        int size = grid ? 96 : tex.width / count;
        var sprites = new Sprite[count];
        // Texture y counts from the bottom, so Trial frame 13 is column 1, row 1: x = 96, y =
        // height - 192. Pixels per unit equals the cell size, so each frame is one world unit
        // wide.
        for (int i = 0; i < count; i++) sprites[i] = Sprite.Create(tex,new Rect(grid ? (i % 12) * size : i * size, grid ? tex.height - (i / 12 + 1) * size : 0,size,grid ? size : tex.height),new Vector2(.5f,.5f),size,0,SpriteMeshType.FullRect);
        clips.Add(name,sprites);
        return sprites;
    }
}
/// <summary>
/// Added by Play and advanced in LateUpdate; Play always adds a new component, so replaying on the
/// same object stacks players.
/// </summary>
internal sealed class TrialFrames:MonoBehaviour
{
    private SpriteRenderer target;
    private Sprite[] frames;
    private float age;
    private float duration;
    private bool loop;
    private bool remove;
    internal static Sprite First(string name,int n)
    {
        return ArcanaPixels.Frames("Trial_" + name,n)[0];
    }
    internal static void Play(SpriteRenderer sr,string name,int n,float seconds,bool loop = false,bool remove = false)
    {
        var part = sr.gameObject.AddComponent<TrialFrames>();
        part.frames = ArcanaPixels.Frames("Trial_" + name,n); part.target = sr;
        part.duration = seconds; part.loop = loop;
        part.remove = remove; sr.sprite = part.frames[0];
    }
    private void LateUpdate()
    {
        // While time stop is active, age does not advance, so the animation freezes instead of
        // skipping ahead.
        if (ChaosTimeStop.Active) return;
        age += Time.deltaTime; float progress = age / duration;
        if (!loop && progress >= 1 && remove) {Destroy(gameObject); return;}
        // index = floor(progress × count). For 8 frames over 0.09 s at age 0.05, progress is about
        // 0.556, giving frame 4. A one-shot that is not removed reaches index 8, which Min caps at
        // the last frame; looping wraps progress with Repeat.
        int index = Mathf.FloorToInt((loop ? Mathf.Repeat(progress,1) : Mathf.Clamp01(progress)) * frames.Length);
        target.sprite = frames[Mathf.Min(index,frames.Length - 1)];
    }
}
internal static class ArcanaTestPanel { internal static bool Invincible=>false; }
/// <summary>
/// One per player through For. Hold roots the player, Release lifts the root and may add a sprint,
/// and LateUpdate keeps the player pinned and later expires the sprint.
/// </summary>
internal sealed class ArmorMotion:MonoBehaviour
{
    private Player owner;
    private const RigidbodyConstraints2D PositionConstraints = RigidbodyConstraints2D.FreezePositionX | RigidbodyConstraints2D.FreezePositionY;
    private Vector2 position;
    /// <summary>
    /// Only the freeze bits the body lacked before rooting, so Release clears these and leaves any
    /// constraints that were already set.
    /// </summary>
    private RigidbodyConstraints2D addedConstraints;
    private float sprintExpires;
    private float releaseAt;
    private bool enhancedSprint;
    /// <summary>
    /// The stored instance is passed to both AddMod and RemoveMod.
    /// </summary>
    private readonly NumVarStatMod root = new("PersonalChaosSuperArmorRoot", 0, -1000);
    private readonly NumVarStatMod sprint = new("PersonalChaosSuperArmorSprint", .35f, 10, VarStatModType.PercentMultiplication);
    internal bool Rooted {get; private set;}
    internal static ArmorMotion For(Player player)
    {
        var existing = player.GetComponent<ArmorMotion>();
        return existing != null ? existing : player.gameObject.AddComponent<ArmorMotion>();
    }
    internal void Hold(Player player,float rootEnd,bool enhanced)
    {
        // Overlapping holds keep the latest end time: an equal or later rootEnd replaces releaseAt
        // and the enhanced flag, and an earlier one is ignored while rooted. Only the first hold
        // sets up the root.
        if (!Rooted || rootEnd >= releaseAt)
        {
            releaseAt = rootEnd;
            enhancedSprint = enhanced;
        }
        if (Rooted) return;
        // owner is assigned before ClearSprint so any pending sprint on this player is removed
        // before rooting; the position is recorded for snapping back.
        owner = player; ClearSprint(); Rooted = true; position = player.transform.position;
        var body = player.rigidbody2D;
        addedConstraints = PositionConstraints & ~body.constraints;
        body.constraints |= PositionConstraints; body.velocity = Vector2.zero;
        player.movement.moveSpeedStat.AddMod(root);
    }
    internal void Release(bool grantSprint)
    {
        if (!Rooted) return;
        Rooted = false;
        if (owner == null) return;
        // Only the bits this component added are cleared.
        var body = owner.rigidbody2D; if (body != null) {body.constraints &= ~addedConstraints; body.velocity = Vector2.zero;}
        if (owner.movement != null)
        {
            owner.movement.moveSpeedStat.RemoveMod(root);
            if (grantSprint)
            {
                // The sprint runs until releaseAt plus 0.4 s (0.5 s when enhanced), measured from
                // the planned root end rather than the actual call. Example: releaseAt 10,
                // enhanced, released at 10.2: it expires at 10.5, giving a 0.5 bonus for 0.3 s. If
                // that time has already passed, no modifier is added.
                sprint.modValue = enhancedSprint ? 0.5f : 0.35f;
                sprintExpires = releaseAt + (enhancedSprint ? .5f : .4f);
                if (Time.time < sprintExpires) owner.movement.moveSpeedStat.AddMod(sprint);
            }
        }
    }
    internal void Stop() { Release(false); ClearSprint(); owner = null; }
    private void ClearSprint()
    {
        // A positive sprintExpires marks a sprint that may be applied; zeroing it prevents a
        // second removal.
        if (sprintExpires > 0 && owner != null && owner.movement != null) owner.movement.moveSpeedStat.RemoveMod(sprint);
        sprintExpires = 0;
    }
    private void LateUpdate()
    {
        if (owner == null) return;
        // A dead owner, or one without health, ends the root and the sprint.
        if (owner.health == null || owner.health.CurrentHealthValue <= 0) {Stop(); return;}
        if (Rooted)
        {
            var body = owner.rigidbody2D; body.velocity = Vector2.zero;
            var current = owner.transform.position;
            // Any drift is undone every late update, keeping the current z.
            if ((Vector2)current != position)
            {
                body.position = position; owner.transform.position = new Vector3(position.x,position.y,current.z);
            }
        }
        else if (sprintExpires > 0 && Time.time >= sprintExpires) {ClearSprint(); owner = null;}
    }
    /// <summary>
    /// Disabling or destroying the component undoes both the root and the sprint.
    /// </summary>
    private void OnDisable() => Stop();
}
internal sealed class BloodChain:MonoBehaviour
{
    private Player owner;
    private Entity target;
    private float nextWire;
    private float nextSpark;
    private SpriteRenderer droplet;
    private float born;
    internal static BloodChain Create(Player owner,Entity target)
    {
        var chain = new GameObject("Chaos Bloodlust Chain").AddComponent<BloodChain>();
        chain.owner = owner; chain.target = target; chain.born = Time.time;
        chain.droplet = chain.gameObject.AddComponent<SpriteRenderer>();
        chain.droplet.sprite = FlameArt.BloodMote; chain.droplet.sortingLayerName = "Overlay"; chain.droplet.sortingOrder = 8;
        return chain;
    }
    private void LateUpdate()
    {
        if (owner == null || target == null) {Destroy(gameObject); return;}
        var to = ChaosReturnOrb.Center(owner); var from = ChaosReturnOrb.Center(target);
        // travel is the fraction of a 0.5 s cycle; 0.3 s after creation it is 0.6, placing the
        // mote 60% of the way from target to owner. The mote is hidden near both ends.
        float travel = Mathf.Repeat((Time.time-born)*2,1); transform.position = Vector2.Lerp(from,to,travel);
        droplet.enabled = travel>.05f && travel<.95f;
        if (Time.time < nextWire) return;
        // Wires are drawn from owner to target every 0.09 s. Lightning is added when nextSpark has
        // passed and is then deferred 0.15 s, which lands on every second wire; the first update
        // draws both.
        nextWire = Time.time + .09f; EmitWire(to,from,Time.time >= nextSpark);
        if (Time.time >= nextSpark) nextSpark = Time.time + .15f;
    }
    internal static void EmitWire(Vector2 from,Vector2 to,bool lightning)
    {
        // If the pool returns null, nothing is drawn.
        PoolManager.GetPoolItem<SectionedTrailEmitter>("ChaosWireTrail")?.Emit(from,to,-1,false,-1,true,.11f);
        if (lightning) PoolManager.GetPoolItem<SectionedTrailEmitter>("ChaosLightningTrail")?.Emit(from,to,-1,true,-1,true,.10f);
    }
}
internal sealed class BloodLink:MonoBehaviour
{
    /// <summary>
    /// Per-owner state on one victim. HealRemainder carries the fractional lifesteal between hits.
    /// </summary>
    private sealed class Binding
    {
        internal Player Owner;
        internal float Expires;
        internal float NextDrain;
        internal float Reduction;
        internal float Lifesteal;
        internal float HealRemainder;
        internal BloodChain Visual;
    }
    internal const float Duration = 4;
    /// <summary>
    /// Registry of linked Health objects; OnDisable removes the entry, so destroying the component
    /// unregisters it.
    /// </summary>
    private static readonly Dictionary<Health,BloodLink> Links = new();
    internal static bool HasLinks => Links.Count != 0;
    private Entity target;
    private Health health;
    private readonly List<Binding> bindings = [];
    private readonly NumVarStatMod slow = new("PersonalChaosBloodlust", 0, 10, VarStatModType.PercentMultiplication);
    private float slowApplied;
    internal static void BindTarget(Health hurt,Player owner,bool enhanced)
    {
        // Null, dead and non-enemy targets are ignored.
        if (hurt == null || owner == null || hurt.CurrentHealthValue <= 0 || !ChaosReturnOrb.IsEnemy(owner,hurt.entityScript)) return;
        if (!Links.TryGetValue(hurt,out BloodLink link))
        {
            link = hurt.entityScript.gameObject.AddComponent<BloodLink>();
            link.target = hurt.entityScript; link.health = hurt; Links.Add(hurt,link);
        }
        link.Bind(owner,enhanced);
    }
    internal static void OnHit(Health hurt,Player owner,AttackInfo attack)
    {
        // A laser hit binds or refreshes first (skillLevel 2 means enhanced), so that same hit
        // already counts for lifesteal below.
        if (attack.skillID == "PersonalChaosBloodlust") BindTarget(hurt,owner,attack.skillLevel == 2);
        if (!Links.TryGetValue(hurt,out BloodLink link)) return;
        foreach (var binding in link.bindings) if (binding.Owner == owner && IsActive(binding))
        {
            // With Lifesteal 0.3, hits of 7 and then 5 heal 2 (keeping 0.1) and then 1 (0.1 + 1.5
            // = 1.6, keeping 0.6). The epsilon lets a sum computed as 2.9999 count as 3. The
            // return stops after the first active binding for this owner.
            float heal = binding.HealRemainder + attack.damage * binding.Lifesteal;
            int points = Mathf.FloorToInt(heal + .0001f); binding.HealRemainder = heal - points; Heal(owner,points); return;
        }
    }
    internal static void Heal(Player owner,int points)
    {
        // Heals only a positive amount, to a living owner who is below full health or allows
        // overheal.
        if (points > 0 && owner.health != null && owner.health.CurrentHealthValue > 0 && (owner.health.HealthPercentage < 1 || owner.health.allowOverheal.CurrentValue))
            owner.health.RestoreHealth(points,true,false,false,true);
    }
    private void Bind(Player owner,bool enhanced)
    {
        // Rebinding by the same owner refreshes the existing binding; a chain visual is created
        // only for a new binding.
        var binding = bindings.Find(entry => entry.Owner == owner);
        if (binding == null) bindings.Add(binding = new Binding {Owner = owner, Visual = BloodChain.Create(owner,target)});
        // A new or lapsed binding schedules its first drain one second out, while an active one
        // keeps its schedule. Every bind resets expiry to 4 s and takes strength from the latest
        // enhanced flag.
        float now = Time.time; if (binding.Expires <= now) binding.NextDrain = now + 1;
        binding.Expires = now + Duration; binding.Reduction = enhanced ? .45f : .35f; binding.Lifesteal = enhanced ? .6f : .3f;
        UpdateSlow();
    }
    internal static void ApplyDamageRules(Health victim,ref AttackInfo attack,Entity source)
    {
        // Drain ticks are never altered. With no links, only laser hits are processed.
        if (attack == null || attack.damage <= 0 || attack.skillID == "PersonalChaosBloodlustLinkTick" || (!HasLinks && attack.skillID != "PersonalChaosBloodlust")) return;
        // If the attacker, resolved through any projectile, is itself linked, its damage is cut by
        // the strongest active Reduction on it.
        Entity original = ProjectileContact.Source(source,attack,ProjectileContact.For(victim,attack)); float reduction = original != null && original.health != null && Links.TryGetValue(original.health,out BloodLink received) ? received.StrongestReduction() : 0;
        bool bleed = original is Player owner && ChaosReturnOrb.IsEnemy(owner,victim.entityScript) && !attack.isDamageOverride && !attack.isStatusEffect &&
            (attack.skillID == "PersonalChaosBloodlust" || (Links.TryGetValue(victim,out BloodLink link) && link.bindings.Exists(entry => entry.Owner == owner && IsActive(entry))));
        // The attack is replaced by a copy, so the caller's original AttackInfo object stays
        // unchanged.
        if (!bleed && reduction <= 0) return;
        attack = new AttackInfo(attack);
        if (bleed)
        {
            // Example: a 100-damage bleed hit with no crit and modifier 0 becomes 150, then 225 as
            // a forced 1.5 crit. Crit handlers fire once, before the hit is marked critical.
            attack.damage = Mathf.FloorToInt(attack.damage * 1.5f);
            if (!attack.isCritical)
            {
                Attack.globalCritEventHandlers?.Invoke(attack,original,victim.entityScript);
                attack.isCritical = true;
                if (attack.critDmgModifier <= 0) attack.critDmgModifier = 1.5f;
                attack.damage = Mathf.FloorToInt(attack.damage * attack.critDmgModifier);
            }
            attack.critHitChance = 0;
        }
        // Rounds up after a small epsilon: 225 with reduction 0.35 gives 146.25, which becomes
        // 147. With no reduction, 225 stays 225.
        attack.damage = Mathf.CeilToInt(attack.damage * (1 - reduction) - .0001f);
    }
    /// <summary>
    /// Drops this owner's bindings, and any inactive ones, from every link.
    /// </summary>
    internal static void ClearOwner(Player owner) {foreach (BloodLink link in Links.Values) link.RemoveExpired(owner);}
    private static bool CanDrain(Binding binding) => binding.Owner != null && binding.Owner.gameObject.activeInHierarchy && binding.Owner.health != null && binding.Owner.health.CurrentHealthValue > 0;
    private static bool IsActive(Binding binding) => Time.time < binding.Expires && CanDrain(binding);
    private float StrongestReduction()
    {
        float strongest = 0;
        foreach (var binding in bindings) if (IsActive(binding)) strongest = Mathf.Max(strongest,binding.Reduction);
        return strongest;
    }
    private void UpdateSlow()
    {
        // The slow tracks the strongest active reduction; 0.45 becomes a modValue of -0.45.
        // Nothing changes if the value is the same.
        float wanted = StrongestReduction();
        if (slowApplied == wanted || target == null || target.movement == null) return;
        target.movement.moveSpeedStat.RemoveMod(slow); slowApplied = wanted;
        if (wanted > 0) {slow.modValue = -wanted; target.movement.moveSpeedStat.AddMod(slow);}
    }
    private void RemoveExpired(Player owner = null)
    {
        for (int i = bindings.Count - 1; i >= 0; i--)
        {
            var binding = bindings[i];
            // Keeps active bindings, except those of the given owner; with no owner, only inactive
            // bindings are removed.
            if (IsActive(binding) && (owner == null || binding.Owner != owner)) continue;
            if (binding.Visual != null) Destroy(binding.Visual.gameObject);
            bindings.RemoveAt(i);
        }
        UpdateSlow();
    }
    private void Update()
    {
        // Destroying the component runs OnDisable, which unregisters it and removes visuals and
        // the slow.
        if (health == null || health.CurrentHealthValue <= 0) {Destroy(this); return;}
        float now = Time.time;
        for (int i = 0; i < bindings.Count; i++)
        {
            var binding = bindings[i];
            // Catches up on missed seconds, one drain per iteration. A bind at t = 0 expires at 4
            // and ticks at 1, 2, 3 and 4, because NextDrain may equal Expires.
            while (binding.NextDrain <= binding.Expires && binding.NextDrain <= now && CanDrain(binding) && health != null && health.CurrentHealthValue > 0)
            {
                binding.NextDrain += 1; Drain(binding.Owner);
            }
        }
        RemoveExpired(); if (bindings.Count == 0) Destroy(this);
    }
    private void Drain(Player owner)
    {
        int before = health.CurrentHealthValue;
        health.TakeDamage(new AttackInfo{entity = owner,gameObject = owner.gameObject,skillCategory = owner.skillCategory,
            skillID = "PersonalChaosBloodlustLinkTick",elementType = ElementType.Chaos,subElementType = ElementType.Chaos,
            attackerPosition = ChaosReturnOrb.Center(owner),targetPosition = ChaosReturnOrb.Center(target),damage = 10,
            isDamageOverride = true,isStatusEffect = true,canHitStun = false,showDamageEffect = false,shakeCamera = false,odProgMultiplier = 0}, owner, true);
        // Heals the health actually lost, at most 10; a victim left with 4 health heals only 4.
        Heal(owner,Mathf.Clamp(before - health.CurrentHealthValue,0,10));
    }
    private void OnDisable()
    {
        if (!ReferenceEquals(health, null)) Links.Remove(health);
        foreach (var binding in bindings) if (binding.Visual != null) Destroy(binding.Visual.gameObject);
        // With the bindings cleared, UpdateSlow computes 0 and removes the slow.
        bindings.Clear(); UpdateSlow();
    }
}
internal static class BloodLaser
{
    private const float Range = 12f;
    private const int NormalLevel = 1;
    internal static void Fire(Player owner,Vector2 direction,StatData data,int level,bool enhanced)
    {
        // A near-zero direction falls back to down before normalizing.
        if (direction.sqrMagnitude < .001f) direction = Vector2.down; direction.Normalize();
        Vector2 start = owner.attackOriginTrans.position;
        // The beam stops at the first wall or obstacle, otherwise at 12 units.
        var hit = Physics2D.Raycast(start,direction,Range,ChaosCollisions.layerUpperWallAndObst);
        float length = hit.collider == null ? Range : hit.distance;
        WardLight.Cast(owner,2,.37f);
        float width = enhanced ? .88f : .48f;
        DrawBeam(start,direction,length,width);
        SceneryHits.Strike(owner,start,start + direction * length,width,"PersonalChaosBloodlust",enhanced ? 2 : NormalLevel,data.GetValue<int>(StatData.damageStr,level));
        var targets = new List<Entity>();
        // Enemies, plus players when PvP is on; AddTarget skips entries already listed.
        foreach (GameObject enemy in GameController.enemies) if (enemy != null) AddTarget(targets,enemy.GetComponent<Entity>(),owner,start,direction,length,width);
        if (GameController.pvpOn) foreach (Player player in GameController.activePlayers) AddTarget(targets,player,owner,start,direction,length,width);
        foreach (Entity target in targets) if (ChaosReturnOrb.IsEnemy(owner,target))
        {
            Vector2 point = ChaosReturnOrb.Center(target);
            target.health.TakeDamage(new AttackInfo{entity = owner,gameObject = owner.gameObject,skillCategory = owner.skillCategory,
                skillID = "PersonalChaosBloodlust",skillLevel = enhanced ? 2 : NormalLevel,
                elementType = ElementType.Chaos,subElementType = ElementType.Chaos,attackerPosition = start,targetPosition = point,
                damage = data.GetValue<int>(StatData.damageStr,level),critDmgModifier = data.GetValue<float>(StatData.critDmgStr,level),
                canHitStun = false,shakeCamera = false},owner,true);
            ChaosBurst.Spawn(point,5);
        }
    }
    private static void AddTarget(List<Entity> result,Entity candidate,Player owner,Vector2 origin,Vector2 direction,float length,float width)
    {
        if (!ChaosReturnOrb.IsEnemy(owner,candidate) || result.Contains(candidate)) return;
        Vector2 point = ChaosReturnOrb.Center(candidate) - origin;
        // along is the projection onto the beam, and across is the perpendicular distance from the
        // 2D cross product.
        float along = Vector2.Dot(point,direction); float across = Mathf.Abs(direction.x * point.y - direction.y * point.x);
        // Uses the hurtbox half-width clamped to 0.3–0.75, or 0.35 when there is no hurtbox. With
        // width 0.48 and extent 0.35, a target counts if across ≤ 0.59.
        float extent = candidate.hurtBoxCollider != null ? Mathf.Clamp(candidate.hurtBoxCollider.bounds.extents.x,.3f,.75f) : .35f;
        // It must also be in front, start within the length, and have no wall on the line from the
        // origin.
        if (along >= 0 && along - extent <= length && across <= width * .5f + extent &&
            Physics2D.Linecast(origin,ChaosReturnOrb.Center(candidate),ChaosCollisions.layerUpperWallAndObst).collider == null)
            result.Add(candidate);
    }
    private static void DrawBeam(Vector2 start,Vector2 direction,float length,float width)
    {
        var beam = Globals.ChaosInst<ChaosBeam>(ChaosBeam.Prefab,null,start,Globals.GetRotationQuaternion(direction));
        beam.gameObject.name = "Chaos Bloodlust Laser";
        // The beam's attack object is deactivated; Fire's TakeDamage calls supply the damage.
        beam.attack.gameObject.SetActive(false); beam.beamThickness = width; beam.travelSpeed = 96; beam.attackDuration = .42f;
        beam.hitInterval = .06f; beam.maxRange = length;
    }
}
