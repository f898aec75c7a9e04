/*
 * Implements a charged dash that leaves an afterimage at the spot the player dashed from.
 * ZeroStepState places a ZeroStepAnchor on entry. Holding the skill button then teleports the
 * player back to the anchor, as long as a charge and the dash lock allow it. The return can count
 * toward growth, can hurt enemies along the path, and grants a short guard that a TakeDamage
 * prefix enforces. If the departure spot passes the same circle check, the return leaves a phantom
 * there, so the player can hop back again.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace TelveNia;

public sealed class ZeroStepState : RiftDashState
{
    /// <summary>
    /// The charge count doubles when empowered.
    /// </summary>
    internal const int NormalCharges = 3, EmpoweredCharges = 6;
    public ZeroStepState(FSM fsm, Player player) : base("PersonalTimeZeroStep", fsm, player, 6f, .125f)
    {
        // Charges replace the start-on-enter cooldown. The skill starts with NormalCharges.
        startCooldownOnEnter = false; InitChargeSkillSettings(NormalCharges, 0f, skillData, this);
    }
    public override void SetEmpowered(bool givenStatus, BoolVarStatMod givenMod)
    {
        // The old maximum is read before base.SetEmpowered so the change in capacity can be
        // applied to the current charges.
        var oldMax = cooldownRef != null && cooldownRef.isChargeSkill ? cooldownRef.MaxChargeCount : NormalCharges;
        base.SetEmpowered(givenStatus, givenMod);
        if (cooldownRef != null && cooldownRef.isChargeSkill)
        {
            var max = IsEmpowered ? EmpoweredCharges : NormalCharges;
            cooldownRef.MaxChargeCount = max;
            // Gaining capacity adds the difference: with 2 charges, going from 3 to 6 gives min(6,
            // 2 + 3) = 5. Losing capacity only clamps, so 5 charges drop to 3.
            if (max > oldMax) cooldownRef.chargeCount = Mathf.Min(max, cooldownRef.chargeCount + max - oldMax);
            else cooldownRef.chargeCount = Mathf.Min(max, cooldownRef.chargeCount);
        }
    }
    public override bool IsReady()
    {
        return base.IsReady();
    }
    public override void OnEnter()
    {
        // Capture the pre-move origin before the base implementation moves the player.
        var anchorStart = parent.rigidbody2D.position;
        // An anchor is placed only when no live one exists, so chained dashes keep the first
        // origin until that anchor expires or is used.
        base.OnEnter(); disableStartCooldown = true;
        var anchor = parent.GetComponent<ZeroStepAnchor>() ?? parent.gameObject.AddComponent<ZeroStepAnchor>();
        if (!anchor.Available) anchor.Place(parent, this, anchorStart);
    }
}

/// <summary>Blocks damage to a player while the Zero Step return guard is active.</summary>
[HarmonyPatch(typeof(Health), "TakeDamage")]
internal static class ZeroStepReturnGuard
{
    /// <summary>
    /// Priority 800 runs this prefix ahead of lower-priority TakeDamage prefixes.
    /// </summary>
    [HarmonyPriority(800)]
    private static bool Prefix(Health __instance)
    {
        // Yields false, which skips TakeDamage, only for a player whose anchor is Guarded.
        // Non-players and players without an anchor fall through to true.
        return !(__instance.entityScript as Player)?.GetComponent<ZeroStepAnchor>()?.Guarded ?? true;
    }
}

/// <summary>
/// Holds one afterimage per player, the hold-to-return input, and the post-return damage and
/// knockback guard.
/// </summary>
internal sealed class ZeroStepAnchor : MonoBehaviour
{
    private Player owner;
    private ZeroStepState skill;
    private float guardUntil;
    internal bool Guarded => guardUntil > Time.time;
    internal void GrantGuard(Player p)
    {
        owner = p;
        // The guard lasts half a second. Update ends it through EndGuard once Guarded turns false.
        guardUntil = Time.time + .5f;
        var h = p.health;
        h.ignoreHurtVarStat.AddMod(guard);
        h.ignoreKnockbackVarStat.AddMod(guard);
    }
    /// <summary>
    /// The same mod instance is added and removed, so RemoveMod matches exactly what GrantGuard
    /// applied.
    /// </summary>
    private readonly BoolVarStatMod guard = new BoolVarStatMod("PersonalTimeZeroStep.Return", true, 10);
    private void EndGuard()
    {
        // A guardUntil of zero marks that no mods are applied, so EndGuard runs its removal at
        // most once per grant.
        if (guardUntil == 0f) return;
        guardUntil = 0f;
        if (owner == null || owner.health == null) return;
        owner.health.ignoreHurtVarStat.RemoveMod(guard);
        owner.health.ignoreKnockbackVarStat.RemoveMod(guard);
    }
    private SpriteRenderer ghost;
    private Material ghostMaterial;
    private static readonly Dictionary<Texture2D, Texture2D> inverses = new Dictionary<Texture2D, Texture2D>();
    internal bool CanSwap => ghost != null && owner != null && !owner.IsDead && Time.time < until;
    internal Vector2 SwapFoot { get { return origin; } }
    internal void MoveFoot(Vector2 next)
    {
        // The ghost moves by the same offset as the origin, keeping the sprite aligned with its
        // foot point.
        if (ghost != null) ghost.transform.position += (Vector3)(next - origin);
        origin = next;
    }
    private static Texture2D Inverted(Texture2D source)
    {
        if (source == null) return null;
        Texture2D result;
        // Results are cached per source texture, so each palette is inverted only once.
        if (inverses.TryGetValue(source, out result)) return result;
        var pixels = source.GetPixels32();
        for (int i = 0; i < pixels.Length; ++i)
        {
            Color32 c = pixels[i];
            // Inverts RGB and keeps alpha, so transparent pixels stay transparent.
            pixels[i] = new Color32((byte)(255 - c.r), (byte)(255 - c.g), (byte)(255 - c.b), c.a);
        }
        result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Point,
            wrapMode = source.wrapMode
        };
        result.SetPixels32(pixels);
        // No mipmaps are built, and the CPU copy is released after upload.
        result.Apply(false, true);
        inverses.Add(source, result);
        return result;
    }
    internal bool Available { get { return ghost != null && Time.time < until; } }
    internal void Place(Player p, ZeroStepState s, Vector2 start)
    {
        if (Available)
            return;
        // The sprite offset is measured from the player's current pose and added to the pre-dash
        // start, so the ghost draws where the sprite would sit at that origin.
        var spriteOffset = p.spriteRenderer != null ? p.spriteRenderer.transform.position - (Vector3)p.rigidbody2D.position : Vector3.zero;
        PlaceAt(
            p,
            s,
            start,
            (Vector3)start + spriteOffset,
            p.spriteRenderer != null ? p.spriteRenderer.transform.rotation : Quaternion.identity,
            p.spriteRenderer != null ? p.spriteRenderer.transform.lossyScale : Vector3.one,
            p.spriteRenderer != null ? p.spriteRenderer.sprite : null,
            p.spriteRenderer != null && p.spriteRenderer.flipX,
            false,
            false);
    }
    private void PlaceAt(Player p, ZeroStepState s, Vector2 targetOrigin, Vector3 spritePos, Quaternion spriteRot, Vector3 spriteScale, Sprite sprite, bool flipX, bool isPhantom, bool requireButtonRelease)
    {
        Clear();
        if (p == null || p.spriteRenderer == null)
            return;
        owner = p; skill = s; origin = targetOrigin;
        // Lifetime is 5 s, or 8 s when empowered, plus AnchorBonus. For example, an empowered dash
        // with 4 Returns lasts 8 + .6 = 8.6 s.
        until = Time.time + (skill.IsEmpowered ? 8f : 5f) + TimeSkillGrowth.For(p).AnchorBonus;
        ghost = new GameObject(isPhantom ? "Zero Step phantom" : "Zero Step afterimage").AddComponent<SpriteRenderer>();
        ghost.transform.position = spritePos;
        ghost.transform.rotation = spriteRot;
        ghost.transform.localScale = spriteScale;
        // A copied material keeps the palette swap off the player's own material.
        ghostMaterial = new Material(p.spriteRenderer.sharedMaterial);
        if (ghostMaterial.HasProperty("_Palette"))
        {
            var palette = ghostMaterial.GetTexture("_Palette") as Texture2D;
            try
            {
                var inverse = Inverted(palette);
                if (inverse != null)
                    ghostMaterial.SetTexture("_Palette", inverse);
            }
            catch (UnityException)
            {
                // GetPixels32 throws UnityException on a non-readable texture. In that case a
                // palette index is chosen instead: 16 when outfitColorIndex is 23, otherwise 23.
                ghostMaterial.SetFloat("_PaletteIndex", p.outfitColorIndex == 23 ? 16f : 23f);
            }
        }
        ghost.sharedMaterial = ghostMaterial;
        ghost.sprite = sprite;
        ghost.flipX = flipX;
        ghost.sortingLayerID = p.spriteRenderer.sortingLayerID;
        // One sorting step lower draws the ghost behind the player.
        ghost.sortingOrder = p.spriteRenderer.sortingOrder - 1;
        ghost.color = isPhantom ? new Color(.72f, .86f, 1f, .66f) : new Color(.88f, .75f, 1f, .68f);
        hold = 0f; awaitRelease = requireButtonRelease;
    }
    private float until, hold;
    private bool awaitRelease;
    private Vector2 origin;
    private void Update()
    {
        if (guardUntil != 0f && !Guarded) EndGuard();
        if (ghost == null)
            return;
        // The anchor is dropped on expiry, on death, or when the dash slot holds a different
        // skill.
        if (!Available || owner == null || owner.IsDead || owner.GetDashSkill() != skill)
        {
            Clear();
            return;
        }
        if (!(owner.inputDevice != null && owner.inputDevice.GetButton("Skill" + skill.skillSlot.ToString())))
        {
            // Releasing the button resets the hold timer and clears awaitRelease, so a phantom can
            // be used only after a fresh press.
            hold = 0f; awaitRelease = false; return;
        }
        if (awaitRelease)
            return;
        if (skill.cooldownRef != null && skill.cooldownRef.isChargeSkill && skill.cooldownRef.chargeCount <= 0)
            return;
        // The button must be held for 0.45 s. The accumulated hold survives frames where movement
        // or the dash lock blocks the return.
        hold += Time.deltaTime;
        if (hold < .45f)
            return;
        if (!owner.MovementEnabled || Time.time < TimeSkillGrowth.For(owner).DashLock)
            return;
        Vector2 destination = origin;
        // If Globals.CheckCircle fails at the anchor for a 0.23 radius against walls and
        // obstacles, the anchor is discarded instead of teleporting.
        if (!Globals.CheckCircle(destination, .23f, ChaosCollisions.layerAllWallAndObst))
        {
            Clear();
            return;
        }
        Vector2 start = owner.rigidbody2D.position;
        // The departure pose is captured before the teleport so a phantom can be drawn where the
        // player stood.
        Vector3 phantomSpriteOffset = owner.spriteRenderer != null ? owner.spriteRenderer.transform.position - (Vector3)start : Vector3.zero;
        Vector3 phantomSpritePos = (Vector3)start + phantomSpriteOffset;
        Quaternion phantomSpriteRot = owner.spriteRenderer != null ? owner.spriteRenderer.transform.rotation : Quaternion.identity;
        Vector3 phantomSpriteScale = owner.spriteRenderer != null ? owner.spriteRenderer.transform.lossyScale : Vector3.one;
        Sprite phantomSprite = owner.spriteRenderer != null ? owner.spriteRenderer.sprite : null;
        bool phantomFlipX = owner.spriteRenderer != null && owner.spriteRenderer.flipX;
        skill.StartCooldownTimer(-1f, true);

        bool returned = false;
        foreach (var enemyAttack in Object.FindObjectsOfType<Attack>())
        {
            if (enemyAttack.atkInfo != null && enemyAttack.atkInfo.targetNames != null && enemyAttack.atkInfo.targetNames.Contains(Globals.allyHBStr) && enemyAttack.gameObject.activeInHierarchy && enemyAttack.collider != null && enemyAttack.collider.enabled)
            {
                var bounds = enemyAttack.collider.bounds;
                // Counts a return once if any active attack aimed at ally hitboxes lies near the
                // path. For example, extents (0.5, 0.3) give a reach of 0.75, so a center 0.6 from
                // the segment counts.
                if (TimeSkillIds.SegmentDistance(bounds.center, start, destination) <= .25f + Mathf.Max(bounds.extents.x, bounds.extents.y))
                {
                    returned = true;
                    break;
                }
            }
        }
        if (returned) TimeSkillGrowth.For(owner).Returns++;
        if (TimeRelics.Has(owner, "TimePendulumBuckle"))
        {
            // With the relic, scenery and enemies within 0.85 of the path are struck, and the
            // empowered variant passes larger values.
            SceneryHits.Strike(owner, start, destination, .85f, skill.skillID, skill.IsEmpowered ? 2 : 1, skill.IsEmpowered ? 48 : 32);
            foreach (var enemyObject in GameController.enemies.ToArray())
            {
                var enemy = enemyObject == null ? null : Entity.GetEntityFromObject(enemyObject);
                if (ChaosReturnOrb.IsEnemy(owner, enemy) && TimeSkillIds.SegmentDistance(ChaosReturnOrb.Center(enemy), start, destination) < .85f)
                    TimeSkillIds.Hurt(owner, enemy, skill.skillID, skill.IsEmpowered ? 2 : 1, 1f, destination);
            }
        }
        BloodChain.EmitWire(start, destination, true);
        // Movement is ended before the position is set so the current move does not carry on past
        // the teleport.
        owner.movement.EndMovement();
        owner.rigidbody2D.position = destination;
        GrantGuard(owner);

        ChaosBurst.Spawn(start + Vector2.up * .45f, 3);
        SoundManager.PlayWithDistAndSPR("Teleport", destination, .6f);
        // A phantom at the departure point needs a release and a new hold before the player can
        // swap back.
        if (Globals.CheckCircle(start, .23f, ChaosCollisions.layerAllWallAndObst))
            PlaceAt(owner, skill, start, phantomSpritePos, phantomSpriteRot, phantomSpriteScale, phantomSprite, phantomFlipX, true, true);
        else
            Clear();
    }
    private void OnDisable()
    {
        // Disabling removes any guard mods and destroys the afterimage.
        EndGuard(); Clear();
    }
    private void Clear()
    {
        if (ghost != null)
            Object.Destroy(ghost.gameObject);
        if (ghostMaterial != null)
            Object.Destroy(ghostMaterial);
        ghostMaterial = null;
        ghost = null; awaitRelease = false;
    }
}
