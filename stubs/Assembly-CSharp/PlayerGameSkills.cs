// Stand-in for the game's own arcana states (host assembly, not on this machine): only what the plug-in calls.
using System.Collections.Generic;
using UnityEngine;

public partial class Player
{
    // Damages every enemy within the skill's reach with the skill's stats; the game's arcana below aim through it.
    static void HitEnemies(SkillState skill, Vector2 center, float radius, List<GameObject> targets)
    {
        foreach (GameObject target in targets.ToArray())
        {
            Entity entity = target == null ? null : Entity.GetEntityFromObject(target);
            if (entity == null || entity.health == null || ((Vector2)target.transform.position - center).sqrMagnitude > radius * radius) continue;
            AttackInfo info = AttackInfo.GetInfoFromData(skill.parent, skill.skillData, skill.currentLevel, false);
            if (info != null) entity.health.TakeDamage(info, skill.parent, false);
        }
    }

    static Entity Nearest(Vector2 from, float range, List<GameObject> targets)
    {
        Entity best = null; float bestDistance = range * range;
        foreach (GameObject target in targets)
        {
            Entity entity = target == null ? null : Entity.GetEntityFromObject(target);
            if (entity == null) continue;
            float distance = ((Vector2)target.transform.position - from).sqrMagnitude;
            if (distance <= bestDistance) { best = entity; bestDistance = distance; }
        }
        return best;
    }

    public partial class SummonIceWaveState : SkillState
    {
        public SummonIceWaveState(FSM fsm, Player parent) : base("SummonIceWave", fsm, parent) { }
        public override void ExecuteSkill() { base.ExecuteSkill(); HitEnemies(this, (Vector2)parent.transform.position + inputVector.normalized * 2f, 2.5f, GameController.enemies); }
    }

    public partial class TeleStrikeState : SkillState
    {
        public TeleStrikeState(FSM fsm, Player parent) : base("TeleStrike", fsm, parent) { }
        public Vector2 GetTargetPosition()
        {
            Entity target = Nearest(parent.transform.position, 8f, GameController.enemies);
            return target != null ? (Vector2)target.transform.position : (Vector2)parent.transform.position + inputVector.normalized * 4f;
        }
        public override void ExecuteSkill()
        {
            base.ExecuteSkill();
            Vector2 target = GetTargetPosition();
            parent.transform.position = target;
            HitEnemies(this, target, 1.5f, GameController.enemies);
        }
    }

    public partial class UseAquaCooling : SkillState
    {
        public static string staticID = "UseAquaCooling";
        public UseAquaCooling(FSM fsm, Player parent) : base(staticID, fsm, parent) { isBuffSkill = true; }
        public override string OnEnterAnimStr => "AquaCooling";
    }

    public partial class UseAquaDragon : SkillState
    {
        public UseAquaDragon(FSM fsm, Player parent) : base("UseAquaDragon", fsm, parent) { }
        public override void ExecuteSkill() { base.ExecuteSkill(); CreateAquaDragon(); }
        public void CreateAquaDragon() { Entity target = Nearest(parent.transform.position, 10f, GameController.enemies); if (target != null) HitEnemies(this, target.transform.position, 1f, GameController.enemies); }
    }

    public partial class UseDragonGrade : SkillState
    {
        public UseDragonGrade(FSM fsm, Player parent) : base("UseDragonGrade", fsm, parent) { }
        public override void ExecuteSkill() { base.ExecuteSkill(); CreateSurge(); }
        public void CreateSurge() { HitEnemies(this, (Vector2)parent.transform.position + inputVector.normalized * 3f, 3f, GameController.enemies); }
    }

    public partial class UseElectricAura : SkillState
    {
        public UseElectricAura(FSM fsm, Player parent) : base("UseElectricAura", fsm, parent) { isBuffSkill = true; }
        public override void ExecuteSkill() { base.ExecuteSkill(); OnSkillUse(); }
        public void OnSkillUse() { HitEnemies(this, parent.transform.position, 3f, GameController.enemies); }
    }

    public partial class UseGraspingEarth : SkillState
    {
        public UseGraspingEarth(FSM fsm, Player parent) : base("UseGraspingEarth", fsm, parent) { }
        public List<Entity> GetTargets()
        {
            List<Entity> targets = new List<Entity>();
            foreach (GameObject target in GameController.enemies)
            {
                Entity entity = target == null ? null : Entity.GetEntityFromObject(target);
                if (entity != null && (target.transform.position - parent.transform.position).sqrMagnitude <= 36f) targets.Add(entity);
            }
            return targets;
        }
        public override void ExecuteSkill()
        {
            base.ExecuteSkill();
            foreach (Entity target in GetTargets()) HitEnemies(this, target.transform.position, .1f, new List<GameObject> { target.gameObject });
        }
    }

    public partial class UseWaterBounce : SkillState
    {
        public UseWaterBounce(FSM fsm, Player parent) : base("UseWaterBounce", fsm, parent) { isProjectileSkill = true; }
        public override void ExecuteSkill()
        {
            base.ExecuteSkill();
            Entity target = Nearest(parent.transform.position, 10f, GameController.enemies);
            if (target != null) HitEnemies(this, target.transform.position, 1f, GameController.enemies);
        }
    }

    // Dashes toward the nearest enemy in reach, else along the aim.
    public partial class VinePullDash : BaseDashState
    {
        public VinePullDash(FSM fsm, Player parent) : base("VinePullDash", fsm, parent) { }
        public override void OnEnter()
        {
            base.OnEnter();
            Entity target = Nearest(parent.transform.position, 6f, GameController.enemies);
            if (target != null) inputVector = ((Vector2)(target.transform.position - parent.transform.position)).normalized;
        }
    }
}
