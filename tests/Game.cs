// Test scaffolding: a player built as the game builds one (PlayerPrefab, loadout from PlayerData), enemies, buttons.
using System.Linq;
using UnityEngine;

public static class Game
{
    // A player at `at` with the given skill ids in slots 0, 1, 2...; `signature` marks slot 3 as the signature slot.
    public static Player SpawnPlayer(Vector2 at, params string[] skills)
    {
        Host.Start();
        var go = Object.Instantiate(Player.PlayerPrefab, at, Quaternion.identity);
        go.SetActive(true);
        var player = go.GetComponent<Player>();
        player.playerData = new PlayerData { skills = skills, signatureSkillIndex = 3 };
        Host.Frames(2);
        return player;
    }
    public static Enemy SpawnEnemy(Vector2 at) { var e = Enemy.Spawn("Knight", at); Host.Frames(1); return e; }
    // Presses a skill slot's button for one frame (tap) or keeps it held until Release.
    public static void Press(Player p, int slot, Vector2 aim) { p.inputDevice.aimVector = aim; p.inputDevice.SetButton("Skill" + slot, true); Host.Frames(1); }
    public static void Release(Player p, int slot) { p.inputDevice.SetButton("Skill" + slot, false); Host.Frames(1); }
    public static void Tap(Player p, int slot, Vector2 aim) { Press(p, slot, aim); Release(p, slot); }
    // Destroys everything the last test left: players, enemies, projectiles, effects (the plug-in's host object stays).
    public static void Clear()
    {
        foreach (var go in Object.FindObjectsOfType<GameObject>().Where(g => g.transform.parent == null && g.name != "BepInEx_Manager")) Object.Destroy(go);
        GameController.enemies.Clear(); GameController.allies.Clear();
        Host.Frames(2);
    }
    // An enemy's shot at `at` flying at `velocity` (zero: it hangs still), aimed at ally hurt boxes, dealing `damage`.
    public static Projectile Shoot(Entity from, Vector2 at, Vector2 velocity, int damage = 20)
    {
        var go = new GameObject("EnemyShot"); go.transform.position = at;
        go.AddComponent<CircleCollider2D>().isTrigger = true;
        var attack = go.AddComponent<Attack>(); attack.entityScript = from;
        attack.atkInfo = new AttackInfo { entity = from, damage = damage, targetNames = new System.Collections.Generic.List<string> { Globals.allyHBStr } };
        var shot = go.AddComponent<Projectile>(); shot.parentEntity = from; shot.moveVector = velocity; shot.moveSpeed = velocity.magnitude;
        return shot;
    }
    // A wall block (layer UpperWall, in every wall mask) centred at `at` with the given size.
    public static GameObject Wall(Vector2 at, Vector2 size)
    {
        var go = new GameObject("Wall") { layer = LayerMask.NameToLayer("UpperWall") }; go.transform.position = at;
        go.AddComponent<BoxCollider2D>().size = size;
        return go;
    }
    // An enemy's melee swing: an attack box at `at`, aimed at ally hurt boxes, gone after a tenth of a second.
    public static void Swing(Entity from, Vector2 at, int damage = 10)
    {
        var go = new GameObject("EnemySwing"); go.transform.SetParent(from.transform, false); go.transform.position = at;
        go.AddComponent<BoxCollider2D>().isTrigger = true;
        go.AddComponent<Attack>().atkInfo = new AttackInfo { entity = from, damage = damage, targetNames = new System.Collections.Generic.List<string> { Globals.allyHBStr } };
        Object.Destroy(go, .1f);
    }
}
