/*
 * Clones two elder NPCs into the hub whose dialogs sell run modifiers, which patches find by ID in
 * GameController.runModifier. Horde triples non-boss enemies and survival-factory output and
 * halves enemy health. Atlas doubles the room budget, enlarges combat rooms, queues trade rooms,
 * adds a second exit guardian, swaps exit portals for nine merchant portals and rescales the
 * fullscreen map. Every patch returns early without an active pact, and a survival-room watchdog
 * unsticks waves. Per-scene timers clear on scene load, per-layout counters reset in
 * SetGenerationVars, and saved values are restored on the next Generate or map activation.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace TelveNia {
  /// <summary>
  /// Holds all state as static fields, so every Harmony patch class nested below reads and writes
  /// the same counters, queues and timer dictionaries; nothing here is per-instance.
  /// </summary>
  internal static class ChaosPlazaElders {
    /// <summary>
    /// One shared modifier instance applied to every affected enemy's health stat: a Percent
    /// modifier of -0.5. ApplyHalfHealth reads the stat's ModifiedValue after applying it to clamp
    /// current health.
    /// </summary>
    private static readonly NumVarStatMod HalfHealthMod = new NumVarStatMod("ChaosHorde3xHalfHpMod", -.5f, 25, VarStatModType.PercentAdd);
    /// <summary>
    /// Reflection handle to the private runMods dictionary, needed because ClearElderPactMods
    /// removes entries directly. If the field cannot be found this is null and the ?. in
    /// ClearElderPactMods turns removal into a no-op.
    /// </summary>
    private static readonly System.Reflection.FieldInfo RunModsField = AccessTools.Field(typeof(RunModifier), "runMods");
    /// <summary>
    /// Speaker IDs key DialogManager.speakerDict; the dialog IDs key dialogDict and are assigned to
    /// each clone's myDialogID, so both dictionaries must hold these exact strings before an elder
    /// is talked to.
    /// </summary>
    internal const string HordeSpeakerId = "ChaosHordeElder";
    internal const string AtlasSpeakerId = "ChaosAtlasElder";
    internal const string HordeDialogId = "ChaosHordeElder-Hub";
    internal const string AtlasDialogId = "ChaosAtlasElder-Hub";
    /// <summary>
    /// Set by EnsureLayermasks after the first ChaosCollisions.InitializeLayermasks call so later
    /// floor checks skip reinitialising; it is never reset.
    /// </summary>
    private static bool layermasksReady;
    /// <summary>
    /// Created lazily by AttachPortalLabel and reused for every label; stays null if no listed OS
    /// font can be loaded, in which case labels are skipped.
    /// </summary>
    private static Font portalLabelFont;
    /// <summary>
    /// Count of successful free placements in the current layout attempt; MerchantBranches releases
    /// one trade room on every even value.
    /// </summary>
    private static int combatRoomsPlaced;
    /// <summary>
    /// Consecutive failed placements; reaching 160 forces generation to quit. Both counters are
    /// zeroed by DoubleRoomBudget at the start of each Atlas layout.
    /// </summary>
    private static int failedPlacements;
    private static void EnsureLayermasks() {
      if (!layermasksReady) {
        ChaosCollisions.InitializeLayermasks();
        layermasksReady = true;
      }
    }
    /// <summary>
    /// Both properties read false when no run modifier exists, which is the case every patch relies
    /// on to leave vanilla behaviour untouched.
    /// </summary>
    internal static bool HordeActive => GameController.runModifier != null && GameController.runModifier.HasMod("ChaosHorde3xHalfHpMod");
    internal static bool AtlasActive => GameController.runModifier != null && GameController.runModifier.HasMod("ChaosAtlas2xScaleMod");
    /// <summary>
    /// Removes both pact IDs straight from the modifier's dictionary; Dictionary.Remove on an
    /// absent key just returns false, so calling this with no pact active is harmless.
    /// </summary>
    internal static void ClearElderPactMods() {
      if (GameController.runModifier == null) {
        return;
      }
      // The type pattern fails when the field handle is null or the value is some other type, and
      // then nothing is removed.
      if (RunModsField?.GetValue(GameController.runModifier) is Dictionary<string, RunMod> mods) {
        mods.Remove("ChaosHorde3xHalfHpMod");
        mods.Remove("ChaosAtlas2xScaleMod");
      }
    }
    /// <summary>
    /// Hooks scene loads and the level-generated event, registers dialogs now if the game's
    /// dictionaries already exist, and tries a hub spawn in case the hub is already the active
    /// scene. When the dictionaries are not built yet, the InitDialogDicts postfix registers them
    /// later.
    /// </summary>
    internal static void Register() {
      SceneManager.sceneLoaded += OnSceneLoaded;
      // After each generated level, reports the final room count to the diagnostics.
      LevelGenerator.levelGeneratedEventHandlers += () => AtlasDiagnostics.OnGenerateEnd(true, Level.GridRoomTupleList.Count);
      if (DialogManager.dialogDict != null && DialogManager.speakerDict != null) {
        EnsureDialogsRegistered(TextManager.currentLanguage);
      }
      TrySpawnInHub();
    }
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode) {
      // The timer dictionaries are keyed by instance IDs from the old scene, so they are emptied
      // on every load before anything else runs.
      ExpandedCombatRoom.Clear();
      survivalWatchdogNextCheck.Clear();
      pitStrandedSince.Clear();
      inactiveEnemySince.Clear();
      string sceneName = scene.name ?? string.Empty;
      AtlasDiagnostics.ResetFloor(sceneName);
      // Leaving for the player room, title, initial load, epilogue or any scene whose name
      // contains PvP ends both pacts.
      if (sceneName == "PlayerRoom" || sceneName == "TitleScreen" || sceneName == "InitialLoad" || sceneName == "Epilogue" || sceneName.IndexOf("PvP", StringComparison.OrdinalIgnoreCase) >= 0) {
        ClearElderPactMods();
        return;
      }
      // Other non-hub scenes, such as floors of a run, keep the pacts active.
      if (sceneName != "Hub") {
        return;
      }
      string previousScene = GameController.prevLevelName;
      // Arriving in the hub from anywhere other than the player room or the hub itself, for
      // example after a run, clears the pacts; an empty previous name keeps them.
      if (!string.IsNullOrEmpty(previousScene) && previousScene != "PlayerRoom" && previousScene != "Hub") {
        ClearElderPactMods();
      }
      TrySpawnInHub();
    }
    /// <summary>
    /// Called from Register, from every hub load and after DifficultyNpc.Start, so it must be
    /// idempotent: it exits unless the active scene is the hub and no elder spawned for this scene
    /// handle still exists.
    /// </summary>
    internal static void TrySpawnInHub() {
      var activeScene = SceneManager.GetActiveScene();
      if (activeScene.name != "Hub") {
        return;
      }
      var sceneHash = activeScene.GetHashCode();
      // If the hash matches but the elder objects are gone, the check fails and both elders are
      // spawned again.
      if (spawnedHubSceneHash == sceneHash && UnityEngine.Object.FindObjectOfType<ChaosPactElderNpc>() != null) {
        return;
      }
      // DifficultyNpc is preferred as the vanilla elder and EpicBeardWizardNpc as its sibling. If
      // only one exists, sibling and vanillaElder are the same NPC and a virtual partner position
      // 3 units to its right is used.
      var difficultyNpc = UnityEngine.Object.FindObjectOfType<DifficultyNpc>();
      var wizardNpc = UnityEngine.Object.FindObjectOfType<EpicBeardWizardNpc>();
      Npc vanillaElder = (Npc)difficultyNpc ?? wizardNpc;
      if (vanillaElder == null) {
        return;
      }
      var sibling = wizardNpc ?? vanillaElder;
      EnsureDialogsRegistered(TextManager.currentLanguage, difficultyNpc, wizardNpc);
      var occupied = CollectHubOccupiedPositions();
      var elderPos = vanillaElder.transform.position;
      var siblingPos = sibling != vanillaElder
        ? sibling.transform.position
        : elderPos + new Vector3(3f, 0f, 0f);
      // Orders the pair by x so the left NPC searches leftward and the right one rightward,
      // keeping the clones outside the pair. Ties put vanillaElder first. With one NPC both
      // searches start from its own position, one going left and one going right.
      var elderFirst = elderPos.x <= siblingPos.x;
      var first = elderFirst ? vanillaElder : sibling;
      var second = elderFirst ? sibling : vanillaElder;
      var pos0 = first.transform.position;
      var pos1 = second.transform.position;
      var spotA = FindElderSpot(pos0, Vector2.left, occupied);
      // Adding each chosen spot to the occupied list keeps the second elder at least 1.85 units
      // from the first.
      occupied.Add(spotA);
      var spotB = FindElderSpot(pos1, Vector2.right, occupied);
      occupied.Add(spotB);
      // The left template becomes the Horde elder and the right template the Atlas elder.
      SpawnElderClone(
        first,
        spotA,
        ChaosPactKind.Horde3xHalfHp,
        HordeDialogId,
        "ChaosHordeElderNpc",
        new Color(1.00f, 0.74f, 0.92f));
      SpawnElderClone(
        second,
        spotB,
        ChaosPactKind.Atlas2xScale,
        AtlasDialogId,
        "ChaosAtlasElderNpc",
        new Color(0.74f, 0.88f, 1.00f));
      // Recorded only after both clones are spawned, so an early return above leaves the hash
      // unchanged and a later call retries.
      spawnedHubSceneHash = sceneHash;
    }
    // Positions of flags, banners, NPCs, shop items, destructibles and level loaders in the Hub.
    private static List<Vector2> CollectHubOccupiedPositions() {
      var occupied = new List<Vector2>();
      // Flags and banners contribute their visible bounds: center and bottom edge.
      foreach (SpriteRenderer renderer in UnityEngine.Object.FindObjectsOfType<SpriteRenderer>()) {
        // Renderers without a sprite get an empty identity, which contains neither token, so they
        // are skipped.
        string identity = renderer.sprite == null ? string.Empty : renderer.name + " " + renderer.sprite.name;
        if (identity.IndexOf("Flag", StringComparison.OrdinalIgnoreCase) < 0 && identity.IndexOf("Banner", StringComparison.OrdinalIgnoreCase) < 0) continue;
        // Two points per flag or banner, the bounds centre and the bottom edge, so a tall banner
        // blocks spots both around it and where it meets the ground.
        occupied.Add(renderer.bounds.center);
        occupied.Add(new Vector2(renderer.bounds.center.x, renderer.bounds.min.y));
      }
      // Every other NPC, shop item, destructible and level loader contributes only its transform
      // position; IsValidElderSpot keeps 1.85 units from each point.
      foreach (Npc n in UnityEngine.Object.FindObjectsOfType<Npc>()) {
        if (n != null) {
          occupied.Add(n.transform.position);
        }
      }
      foreach (StoreItem s in UnityEngine.Object.FindObjectsOfType<StoreItem>()) {
        if (s != null) {
          occupied.Add(s.transform.position);
        }
      }
      foreach (Destructible d in UnityEngine.Object.FindObjectsOfType<Destructible>()) {
        if (d != null) {
          occupied.Add(d.transform.position);
        }
      }
      foreach (NextLevelLoader l in UnityEngine.Object.FindObjectsOfType<NextLevelLoader>()) {
        if (l != null) {
          occupied.Add(l.transform.position);
        }
      }
      return occupied;
    }
    // Whole-person ground spots beside the Elder. Keep off desks, exit doors, and props.
    private static Vector2 FindElderSpot(Vector2 anchor, Vector2 outwardDir, List<Vector2> occupied) {
      // Candidates are tried in preference order: straight outward at 1.8, 2.25 and 2.75 units,
      // then diagonally outward above and below, then straight below and above, then inward. For
      // anchor (10, 0) facing left the first candidate is (8.2, 0), snapped to (8.25, 0).
      ChaosCollisions.InitializeLayermasks();
      var candidates = new[] {
        outwardDir * 1.80f, outwardDir * 2.25f, outwardDir * 2.75f,
        new Vector2(outwardDir.x * 2.10f, -1.35f), new Vector2(outwardDir.x * 2.10f, 1.35f),
        new Vector2(0f, -2.25f), new Vector2(0f, 2.25f), -outwardDir * 2.25f,
      };
      foreach (var c in candidates) {
        var snapped = SnapHalf(anchor + c);
        if (IsValidElderSpot(anchor, snapped, occupied)) {
          return snapped;
        }
      }
      // If every fixed candidate fails, sweeps rings from radius 2 to 5 in 0.5 steps with 16
      // angles 22.5 degrees apart: up to 112 probes. The cosine is mirrored for a leftward
      // direction, so each ring starts on the outward side.
      for (float radius = 2.0f; radius <= 5.0f; radius += 0.5f) {
        for (int step = 0; step < 16; step++) {
          float angle = step * 22.5f * Mathf.Deg2Rad;
          var side = new Vector2(Mathf.Cos(angle) * (outwardDir.x < 0f ? -1f : 1f), Mathf.Sin(angle));
          var snapped = SnapHalf(anchor + side * radius);
          if (IsValidElderSpot(anchor, snapped, occupied)) {
            return snapped;
          }
        }
      }
      // Last resort when nothing validates: an unsnapped, unchecked spot 2.2 units outward.
      return anchor + outwardDir * 2.2f;
    }
    /// <summary>
    /// Rounds each coordinate to the nearest multiple of 0.25: x 1.13 gives 4.52, rounds to 5, and
    /// returns 1.25. Mathf.Round sends exact halves to the even integer.
    /// </summary>
    private static Vector2 SnapHalf(Vector2 v) => new Vector2(Mathf.Round(v.x * 4f) * .25f, Mathf.Round(v.y * 4f) * .25f);
    /// <summary>
    /// Checks in order: a 0.62 radius circle must be free of any collider; the spots 1.05 above and
    /// below must not both be blocked; no wall or obstacle may lie between anchor and candidate;
    /// and no occupied point may be nearer than 1.85.
    /// </summary>
    private static bool IsValidElderSpot(Vector2 anchor, Vector2 candidate, List<Vector2> occupied) {
      if (Physics2D.OverlapCircle(candidate, .62f, ChaosCollisions.layerAll) != null) {
        return false;
      }
      // Reject spots that are blocked both below and above.
      if (Physics2D.OverlapCircle(candidate + Vector2.down * 1.05f, .42f, ChaosCollisions.layerAll) != null
        && Physics2D.OverlapCircle(candidate + Vector2.up * 1.05f, .42f, ChaosCollisions.layerAll) != null) {
        return false;
      }
      // Both ends are raised by 0.25 so the line runs at body height; a hit collider means a wall
      // or obstacle separates elder and clone.
      if (Physics2D.Linecast(anchor + Vector2.up * .25f, candidate + Vector2.up * .25f, ChaosCollisions.layerAllWallAndObst).collider != null) {
        return false;
      }
      for (int i = 0; i < occupied.Count; i++) {
        if (Vector2.Distance(occupied[i], candidate) < 1.85f) {
          return false;
        }
      }
      return true;
    }
    /// <summary>
    /// Builds one elder from a vanilla NPC's copy: the copied Npc components are replaced by
    /// ChaosPactElderNpc, presentation fields are copied from the template, and only then is the
    /// object moved into the hub and activated.
    /// </summary>
    private static void SpawnElderClone(Npc template, Vector2 position, ChaosPactKind kind, string dialogId, string objName, Color robeTint) {
      // Instantiate as a child of an inactive staging root so the clone stays inactive
      // while its components are swapped.
      var staging = new GameObject("ChaosElderStaging");
      staging.SetActive(false);
      // The finally block always destroys the staging root. If anything throws before the clone is
      // reparented, the clone is destroyed with it and no half-built elder is left in the hub.
      try {
      GameObject go = UnityEngine.Object.Instantiate(template.gameObject, staging.transform);
      go.name = objName;
      // Replace the copied Npc components with the Elder component.
      foreach (Npc existing in go.GetComponents<Npc>()) UnityEngine.Object.DestroyImmediate(existing);
      var elder = go.AddComponent<ChaosPactElderNpc>();
      elder.Kind = kind;
      elder.myDialogID = dialogId;
      // Use the fixed dialog ID instead of one derived from the object or scene name.
      elder.useObjectNameAsDialogID = false;
      elder.appendSceneNameToDialogID = false;
      // These fields are copied from the template because the copied component that held them was
      // just destroyed and the new component starts from its defaults.
      elder.autoFacePlayer = template.autoFacePlayer;
      elder.facingRight = template.facingRight;
      elder.flipAutoX = template.flipAutoX;
      elder.hidePrompt = template.hidePrompt;
      elder.headLeftSprite = template.headLeftSprite;
      elder.headRightSprite = template.headRightSprite;
      elder.headLeftOffset = template.headLeftOffset;
      elder.overheadPromptXOffset = template.overheadPromptXOffset;
      elder.overheadPromptYOffset = template.overheadPromptYOffset;
      // Talk range and emote are fixed values rather than copied, and enemies nearby do not block
      // interaction.
      elder.ignoreEnemiesInRange = true;
      elder.maxPlayerRange = 2.15f;
      elder.defaultEmote = EmoteType.ShowOff;
      var livery = go.AddComponent<ElderLivery>();
      // The second argument is true only for the Atlas elder.
      livery.Initialize(elder, kind == ChaosPactKind.Atlas2xScale);
      // Reparented with worldPositionStays false, then positioned explicitly in world space; z
      // comes from the template so the clone shares its depth.
      go.transform.SetParent(template.transform.parent, false);
      go.transform.position = new Vector3(position.x, position.y, template.transform.position.z);
      go.transform.localScale = template.transform.localScale;
      // Activation happens only after reparenting, so the clone leaves the inactive staging root
      // before it is enabled.
      go.SetActive(true);
      } finally {
        UnityEngine.Object.Destroy(staging);
      }
    }
    /// <summary>
    /// Adds or replaces both speakers and dialog entries in the given language. Called from
    /// Register, from TrySpawnInHub (which passes the vanilla elders so their portrait can be
    /// reused) and after the game rebuilds its dialog dictionaries for a language.
    /// </summary>
    internal static void EnsureDialogsRegistered(ChaosLang lang, Npc primaryElder = null, Npc secondaryElder = null) {
      if (DialogManager.speakerDict == null || DialogManager.dialogDict == null) {
        return;
      }
      // Skip when this language is already registered, or when no existing entry can serve as a message template.
      bool alreadyRegistered = registeredDialogLang == lang
        && DialogManager.dialogDict.ContainsKey(HordeDialogId)
        && DialogManager.dialogDict.ContainsKey(AtlasDialogId);
      // Needed because MakeMsg copies the first existing message with Enumerable.First, which
      // throws when no entry has messages.
      bool hasTemplate = System.Linq.Enumerable.Any(
          DialogManager.dialogDict.Values,
          e => e.messages != null && e.messages.Length > 0);
      // registeredDialogLang starts as a cast of -1, so the first call registers unless that value
      // is passed; a language switch also re-registers.
      if (alreadyRegistered || !hasTemplate) {
        return;
      }
      // Both elders share one portrait and border, taken from the vanilla elder speakers when
      // possible.
      string portraitId = ResolveElderPortraitId(primaryElder, secondaryElder, out string borderId);
      bool zh = lang == ChaosLang.Chinese;
      // Indexer assignment overwrites existing keys, so re-registration after a language switch
      // replaces entries instead of throwing on duplicates.
      DialogManager.speakerDict[HordeSpeakerId] = new DialogSpeakerInfo(
        HordeSpeakerId,
        zh ? "群孽长老 · 玛拉科" : "Elder Malakor",
        "#F094D4",
        null,
        portraitId, "#4B2246", null,
        borderId, "#4B2246", null, 0);
      DialogManager.speakerDict[AtlasSpeakerId] = new DialogSpeakerInfo(
        AtlasSpeakerId,
        zh ? "迷界长老 · 萨洛尔" : "Elder Thalor",
        "#8FD4FF",
        null,
        portraitId, "#203B56", null,
        borderId, "#203B56", null, 0);
      // Messages are built in a fixed order by BuildDialogEntry: two intro lines, the prompt with
      // options, the not-enough-gems line and the pact-sealed line.
      DialogManager.dialogDict[HordeDialogId] = BuildDialogEntry(
        HordeDialogId,
        HordeSpeakerId,
        zh ? "呵呵……年轻的法师，觉得试炼里的魔物还不够尽兴吗？" : "Heh... Young wizard, do the trials feel too quiet for your liking?",
        zh ? "只要献上 10 颗混沌宝石，老夫便为你改写本局的群孽法则——每个房间生成的敌人数量翻 3 倍，但它们的生命值都会减半！" : "Offer 10 Chaos Gems, and I shall invoke the Horde Pact for this run: every room spawns 3x as many foes, each with half health!",
        zh ? "如何？要用 10 颗混沌宝石，开启本局的三倍群孽试炼吗？" : "What say you? Spend 10 Chaos Gems to unleash the 3x Horde Pact for this run?",
        zh ? "缔结契约（10宝石）" : "Accept (10 Gems)",
        zh ? "暂不需要" : "Decline",
        zh ? "唔……你身上的混沌宝石不足 10 颗。等攒够了再来找老夫吧。" : "Hmm... You do not have 10 Chaos Gems yet. Return when your pouch is fuller.",
        zh ? "群孽契约已成！本局所有房间的魔物都将化作三倍狂潮，且生命减半——去尽情横扫它们吧！" : "The Horde Pact is sealed! Rooms in this run will spawn 3x enemies at half health. Go sweep them aside!");
      DialogManager.dialogDict[AtlasDialogId] = BuildDialogEntry(
        AtlasDialogId,
        AtlasSpeakerId,
        zh ? "噢……看你的气魄，寻常规模的地牢已经容不下你的脚步了。" : "Oh... By the look in your eyes, an ordinary dungeon can scarcely contain your stride.",
        zh ? "只要献上 10 颗混沌宝石，老夫便为你延展本局的混沌迷界——战斗房间数量与面积翻倍，每层集齐全部九种商人各一间，击败出口两位守关首领后开启九扇传送门直通各处！" : "Offer 10 Chaos Gems, and I shall expand the Labyrinth: twice the combat rooms and area, all nine merchant rooms on every floor, and nine portals unlocked after defeating the two exit guardians!",
        zh ? "要不要用 10 颗混沌宝石，开启九商齐聚的双倍迷界试炼？" : "Will you spend 10 Chaos Gems to double the labyrinth scale with all nine merchants and portals per floor?",
        zh ? "缔结契约（10宝石）" : "Accept (10 Gems)",
        zh ? "暂不需要" : "Decline",
        zh ? "你的混沌宝石还不到 10 颗……等集齐了再来开启宏伟迷界吧。" : "You lack 10 Chaos Gems... Gather enough and return to unfold the grand labyrinth.",
        zh ? "迷界契约已成！每层九种商人齐聚，击败双首领即开九门任你通行！" : "The Labyrinth Pact is sealed! All nine merchants await on each floor, with nine portals opening once the twin guardians fall!");
      // Recorded only after all four entries are written, so an early return leaves the next call
      // free to retry.
      registeredDialogLang = lang;
    }

    /// <summary>
    /// Three searches in order. First, dialog entries of the given NPCs and three known hub dialog
    /// IDs, taking the left speaker of their first message if it has a portrait. Second, speaker
    /// keys containing Difficulty, OldWizard or Beard. Third, portrait sprite keys containing
    /// OldWizard, Wizard or Difficulty.
    /// </summary>
    private static string ResolveElderPortraitId(Npc primaryElder, Npc secondaryElder, out string borderId) {
      // Default border; it is replaced only when the matched speaker has its own border, and the
      // portrait-key search never changes it.
      borderId = "GrayPanelUnfilled";
      string[] candidates = {
        primaryElder != null ? primaryElder.myDialogID : null,
        secondaryElder != null ? secondaryElder.myDialogID : null,
        "Difficulty-Hub",
        "HardModeNpc-Hub",
        "EpicBeardWizard-Hub",
      };
      foreach (string id in candidates) {
        if (!string.IsNullOrEmpty(id) && DialogManager.dialogDict.TryGetValue(id, out DialogEntry entry)
          && entry.messages != null && entry.messages.Length > 0) {
          string left = entry.messages[0].leftSpeakerID;
          if (!string.IsNullOrEmpty(left) && DialogManager.speakerDict.TryGetValue(left, out DialogSpeakerInfo info)
            && !string.IsNullOrEmpty(info.portraitSpriteID)) {
            if (!string.IsNullOrEmpty(info.borderSpriteID)) {
              borderId = info.borderSpriteID;
            }
            return info.portraitSpriteID;
          }
        }
      }
      // Dictionary enumeration order decides which of several matching speakers wins.
      foreach (var pair in DialogManager.speakerDict) {
        if (pair.Key.IndexOf("Difficulty", StringComparison.OrdinalIgnoreCase) >= 0
          || pair.Key.IndexOf("OldWizard", StringComparison.OrdinalIgnoreCase) >= 0
          || pair.Key.IndexOf("Beard", StringComparison.OrdinalIgnoreCase) >= 0) {
          if (!string.IsNullOrEmpty(pair.Value.portraitSpriteID)) {
            if (!string.IsNullOrEmpty(pair.Value.borderSpriteID)) {
              borderId = pair.Value.borderSpriteID;
            }
            return pair.Value.portraitSpriteID;
          }
        }
      }
      if (DialogManager.portraitSprites != null) {
        foreach (string key in DialogManager.portraitSprites.Keys) {
          if (key.IndexOf("OldWizard", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("Wizard", StringComparison.OrdinalIgnoreCase) >= 0
            || key.IndexOf("Difficulty", StringComparison.OrdinalIgnoreCase) >= 0) {
            return key;
          }
        }
      }
      // With no match the portrait ID is empty and the speakers are registered with it anyway.
      return string.Empty;
    }

    private static DialogEntry BuildDialogEntry(
      string id,
      string speakerId,
      string line0,
      string line1,
      string promptLine,
      string confirm,
      string cancel,
      string notEnoughGemsLine,
      string activeLine) {
      // Only the prompt message gets showOptions 1; the other four carry the same confirm and
      // cancel text but show no choice.
      var entry = new DialogEntry(-1) {
        ID = id,
        messages = new[]
        {
          MakeMsg(speakerId, line0, 0, confirm, cancel),
          MakeMsg(speakerId, line1, 0, confirm, cancel),
          MakeMsg(speakerId, promptLine, 1, confirm, cancel),
          MakeMsg(speakerId, notEnoughGemsLine, 0, confirm, cancel),
          MakeMsg(speakerId, activeLine, 0, confirm, cancel),
        },
      };
      // Initialize and Reset run after the messages array is assigned, so they see all five
      // messages.
      entry.Initialize();
      entry.Reset();
      return entry;
    }

    // Copy the first registered message so the new one keeps its layout and font settings.
    private static DialogMessage MakeMsg(string speakerId, string text, int showOpts, string confirm, string cancel) {
      // Each call rescans the dictionary and copies the first message of the first entry with
      // messages, in enumeration order; EnsureDialogsRegistered has already checked that such an
      // entry exists.
      var donor = System.Linq.Enumerable.First(
        DialogManager.dialogDict.Values,
        e => e.messages != null && e.messages.Length > 0).messages[0];
      // The copy keeps the donor's layout fields; the initializer then overrides both speakers,
      // with the player on the right, plus the text and option settings.
      return new DialogMessage(donor)
      {
        leftActive = true,
        leftSpeakerID = speakerId,
        rightActive = true,
        rightSpeakerID = "Player",
        message = text,
        showOptions = showOpts,
        confirmText = confirm,
        cancelText = cancel,
      };
    }

    /// <summary>
    /// Excludes start, shop, shrine, challenge and misc rooms; every other room type, including
    /// ones not listed here, counts as a combat room.
    /// </summary>
    internal static bool EligibleCombatRoom(Room room) {
      if (room == null) {
        return false;
      }
      switch (room.type) {
        case RoomType.Start:
        case RoomType.Shop:
        case RoomType.Shrine:
        case RoomType.Challenge:
        case RoomType.MiscRoom:
          return false;
        default:
          return true;
      }
    }
    // Run once per room. Each eligible normal enemy gets two extra copies, and each
    // eligible enemy factory spawns three times as many enemies per cycle.
    internal static void TripleEnemiesUnder(Transform enemiesRoot, bool updateGlobalCounter) {
      // Safe to call more than once on the same room because each processed enemy and factory gets
      // a ChaosPactProcessed marker and is skipped afterwards. Inactive enemies are skipped, while
      // factories are searched including inactive ones.
      if (enemiesRoot == null) {
        return;
      }
      foreach (Enemy enemy in enemiesRoot.GetComponentsInChildren<Enemy>(includeInactive: false)) {
        // Bosses, mini-bosses, training dummies, mimics and already-marked enemies are never
        // copied.
        if (enemy == null || enemy is Boss || enemy is MiniBoss || enemy is TrainingDummy
          || enemy.GetComponent<ChaosPactProcessed>() != null || enemy.name.IndexOf("Mimic", StringComparison.OrdinalIgnoreCase) >= 0) {
          continue;
        }
        // The marker is added before copying, so a fallback Instantiate copy already carries it;
        // the check below adds one only to clones spawned by key.
        enemy.gameObject.AddComponent<ChaosPactProcessed>();
        string enemyKey = ResolveEnemyKey(enemy);
        Vector2 origin = enemy.transform.position;
        // One source enemy spawns two additional enemies on nearby walkable floor.
        for (int index = 0; index < 2; index++) {
          // Index 0 and 1 give base angles near 0 and 135 degrees, so the two copies land on
          // different sides of the original.
          Vector2 position = FindValidEnemyFloorSpot(origin, index);
          // A known prefab key spawns a fresh enemy with the same loot flag; otherwise the live
          // object is duplicated as it is.
          Enemy clone = !string.IsNullOrEmpty(enemyKey)
            ? Enemy.Spawn(enemyKey, position, enemiesRoot, enemy.dropLoot)
            : CloneFallbackEnemy(enemy, position, enemiesRoot);
          if (clone == null) {
            continue;
          }
          // ResolveEnemyKey strips this postfix again, so a clone resolves to the same key as its
          // source.
          clone.name += Globals.generatedPostfix;
          if (clone.GetComponent<ChaosPactProcessed>() == null) {
            clone.gameObject.AddComponent<ChaosPactProcessed>();
          }
          // Crafted rooms pass false and leave Level.totalEnemyCount alone; procedural and
          // survival rooms pass true.
          if (updateGlobalCounter) {
            Level.totalEnemyCount++;
          }
        }
      }
      // Survival waves are spawned by EnemyFactory children; triple their per-cycle count.
      foreach (EnemyFactory factory in enemiesRoot.GetComponentsInChildren<EnemyFactory>(includeInactive: true)) {
        // Factories whose prefab key starts with Super are skipped; AddSecondGuardian uses the
        // same test to find the exit guardian factory.
        if (factory == null || (factory.enemyPrefabKey ?? string.Empty).StartsWith("Super", StringComparison.Ordinal)
          || factory.GetComponent<ChaosPactProcessed>() != null) continue;
        factory.gameObject.AddComponent<ChaosPactProcessed>();
        // Example: 4 cycles of 2 enemies gives a previous total of 8; per-cycle becomes 6, the new
        // total 24, and the counter rises by 16. A per-cycle value of 0 is treated as 1 and
        // becomes 3.
        int previousTotal = Mathf.Max(0, factory.maxSpawnCycles) * Mathf.Max(1, factory.enemiesPerCycle);
        factory.enemiesPerCycle = Mathf.Max(1, factory.enemiesPerCycle) * 3;
        // The spawn area grows to at least 1.4 on each axis, and the private SetSpawnAreaExtents
        // is invoked to recompute from it; if the method cannot be found the invoke is skipped.
        factory.spawnArea = Vector2.Max(factory.spawnArea, new Vector2(1.4f, 1.4f));
        SetSpawnAreaExtentsMethod?.Invoke(factory, null);
        // Factories with death counting disabled, or with no positive cycle limit, leave the
        // counter unchanged.
        if (updateGlobalCounter && !factory.disableCountDeath && factory.maxSpawnCycles > 0) {
          int newTotal = factory.maxSpawnCycles * factory.enemiesPerCycle;
          Level.totalEnemyCount += newTotal - previousTotal;
        }
      }
    }

    /// <summary>
    /// Derives a prefab key from the object name: the generated postfix and "(Clone)" are removed
    /// and the rest trimmed, so "Foo(Clone)" followed by the postfix becomes "Foo". An exact key
    /// wins; otherwise the first key the name starts with, in dictionary enumeration order.
    /// </summary>
    private static string ResolveEnemyKey(Enemy enemy) {
      if (Enemy.enemyPrefabPaths == null) {
        return null;
      }
      string cleanName = enemy.gameObject.name;
      // string.Replace throws on an empty search string, so the postfix is stripped only when it
      // has content.
      if (!string.IsNullOrEmpty(Globals.generatedPostfix)) {
        cleanName = cleanName.Replace(Globals.generatedPostfix, string.Empty);
      }
      cleanName = cleanName.Replace("(Clone)", string.Empty).Trim();
      if (Enemy.enemyPrefabPaths.ContainsKey(cleanName)) {
        return cleanName;
      }
      foreach (string enemyKey in Enemy.enemyPrefabPaths.Keys) {
        if (cleanName.StartsWith(enemyKey, StringComparison.Ordinal)) {
          return enemyKey;
        }
      }
      return null;
    }

    /// <summary>
    /// Duplicates the source's current state, which includes the marker and any modified stats.
    /// </summary>
    private static Enemy CloneFallbackEnemy(Enemy source, Vector2 position, Transform parent) {
      GameObject clone = UnityEngine.Object.Instantiate(source.gameObject, position, Quaternion.identity, parent);
      return clone.GetComponent<Enemy>();
    }

    // Converts a world position to tile-grid row/column, relative to the world transform when present.
    internal static void WorldToTile(Vector2 worldPos, out int row, out int col) {
      // Rows count downward from the world transform and columns rightward. With the world
      // transform at the origin, (3.4, -2.7) gives row floor(2.7) = 2 and column -floor(-3.4) - 1
      // = 3.
      if (Entity.worldTransform != null) {
        row = Mathf.FloorToInt(Entity.worldTransform.position.y - worldPos.y);
        col = -Mathf.FloorToInt(Entity.worldTransform.position.x - worldPos.x) - 1;
        return;
      }
      // Without a world transform the origin is the grid corner and the same directions apply.
      row = Mathf.FloorToInt(-worldPos.y);
      col = Mathf.FloorToInt(worldPos.x);
    }

    /// <summary>
    /// Finds a walkable spot near origin, optionally inside one room. Callers pass different index
    /// values so copies spread out: the base angle is index times 135 degrees plus up to 25 degrees
    /// of random jitter.
    /// </summary>
    internal static Vector2 FindValidEnemyFloorSpot(Vector2 origin, int index, Room constrainToRoom = null) {
      EnsureLayermasks();
      float baseAngle = (index * 135f + UnityEngine.Random.Range(-25f, 25f)) * Mathf.Deg2Rad;
      // Try eight nearby spots first, then fall back to a wider ring sweep.
      for (int candidate = 0; candidate < 8; candidate++) {
        // Candidates sit 45 degrees apart; the first four are 0.65 to 1.35 units away and the last
        // four, on the opposite half, only 0.35 to 0.75.
        float angle = baseAngle + candidate * (Mathf.PI / 4f);
        float step = candidate < 4
          ? UnityEngine.Random.Range(0.65f, 1.35f)
          : UnityEngine.Random.Range(0.35f, 0.75f);
        Vector2 position = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * step;
        if (IsWalkableFloor(position, constrainToRoom)) {
          return position;
        }
      }
      // Rings from radius 1.5 in 0.9 steps up to 6, with 16 angles 22.5 degrees apart.
      for (float radius = 1.5f; radius <= 6.0f; radius += .9f) {
        for (int step = 0; step < 16; step++) {
          float angle = baseAngle + step * (Mathf.PI / 8f);
          Vector2 position = origin + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius;
          if (IsWalkableFloor(position, constrainToRoom)) {
            return position;
          }
        }
      }
      // When every probe fails: origin if walkable, then a living player's position, and finally
      // origin unchecked, so a position is always returned.
      if (IsWalkableFloor(origin, constrainToRoom)) {
        return origin;
      }
      Player player = FindAlivePlayer();
      if (player != null && IsWalkableFloor(player.transform.position, constrainToRoom)) {
        return player.transform.position;
      }
      return origin;
    }

    /// <summary>
    /// With a tile grid the spot must map to an in-bounds floor tile without an obstacle and, when
    /// a room is given, a tile whose room stub has that room's name; tiles without a stub pass.
    /// With or without a grid, a 0.26 radius circle must touch no wall or obstacle.
    /// </summary>
    internal static bool IsWalkableFloor(Vector2 worldPos, Room constrainToRoom = null) {
      EnsureLayermasks();
      if (Level.tileGrid != null) {
        WorldToTile(worldPos, out int row, out int col);
        if (row < 0 || col < 0 || row >= Level.tileGrid.RowCount || col >= Level.tileGrid.ColCount) {
          return false;
        }
        Tile tile = Level.tileGrid[row, col];
        if (tile == null || tile.terrain != Tile.TerrainType.Floor || tile.obstacle) {
          return false;
        }
        // When a room is given, the tile must belong to that room.
        if (constrainToRoom != null && tile.roomStub != null
          && !string.Equals(tile.roomStub.name, constrainToRoom.name, StringComparison.Ordinal)) {
          return false;
        }
      }
      return Physics2D.OverlapCircle(worldPos, .26f, ChaosCollisions.layerAllWallAndObst) == null;
    }

    /// <summary>
    /// Prefers activePlayers, using IsDead, then falls back to playerScripts, using the state name;
    /// returns null when neither list has a living player.
    /// </summary>
    private static Player FindAlivePlayer() {
      if (GameController.activePlayers != null) {
        foreach (Player player in GameController.activePlayers) {
          if (player != null && !player.IsDead) {
            return player;
          }
        }
      }
      if (GameController.playerScripts != null) {
        foreach (Player player in GameController.playerScripts) {
          if (player != null && player.fsm.currentStateName != "Dead") {
            return player;
          }
        }
      }
      return null;
    }
    /// <summary>
    /// Runs from the Enemy.Start postfix, so tripled copies and factory spawns are halved when
    /// their own Start runs.
    /// </summary>
    internal static void ApplyHalfHealth(Enemy enemy) {
      if (enemy == null || enemy is Boss || enemy is MiniBoss || enemy is TrainingDummy || enemy.health == null || enemy.health.healthStat == null) {
        return;
      }
      // Leave enemies that are already dead or about to die untouched.
      if (enemy.health.CurrentHealthValue <= 0
        || (enemy.fsm != null && (enemy.fsm.currentStateName.Contains("Dead")
          || (!string.IsNullOrEmpty(enemy.fsm.queuedState) && enemy.fsm.queuedState.Contains("Dead"))))) {
        return;
      }
      // minMaxVal is set to 1 before the modifier is applied.
      enemy.health.healthStat.minMaxVal = 1f;
      enemy.health.healthStat.Modify(HalfHealthMod, true);
      // After the modifier the maximum is rounded and kept at least 1, and current health is
      // lowered to it if higher. If the stat turns 30 into 15, an enemy at 30 drops to 15; one at
      // 12 keeps 12.
      int currentMax = Mathf.Max(1, Mathf.RoundToInt(enemy.health.healthStat.ModifiedValue));
      if (enemy.health.CurrentHealthValue > currentMax) {
        enemy.health.CurrentHealthValue = currentMax;
      }
    }

    // A secondary survival wave without any enemy factory can never finish,
    // so remove it before the room starts.
    private static void PruneEmptySecondarySurvivalWaves(Transform root) {
      // Searches including inactive waves; a lone wave is never pruned, even without factories.
      if (root == null) return;
      SurvivalRoom[] waves = root.GetComponentsInChildren<SurvivalRoom>(true);
      if (waves == null || waves.Length <= 1) return;
      // order 0 is the original authored wave; only later waves are pruned.
      foreach (SurvivalRoom wave in waves) {
        if (wave == null || wave.order <= 0) continue;
        EnemyFactory[] factories = wave.GetComponentsInChildren<EnemyFactory>(true);
        if (factories == null || factories.Length == 0) {
          // DestroyImmediate so the room's own setup, which runs right after this prefix, no
          // longer finds the wave.
          UnityEngine.Object.DestroyImmediate(wave.gameObject);
        }
      }
    }
    // Liveness from health and FSM state rather than activeInHierarchy alone.
    // Inactive enemies with health left count as alive for a grace period of 8 seconds.
    private static bool IsEnemyTrulyAlive(Enemy enemy) {
      // Missing enemies or enemies without health count as dead.
      if (enemy == null || enemy.gameObject == null || enemy.health == null) return false;
      int id = enemy.GetInstanceID();
      // A Dead state wins regardless of health; health is forced to 0 so other checks agree.
      if (enemy.fsm != null && enemy.fsm.currentStateName.Contains("Dead")) {
        inactiveEnemySince.Remove(id);
        if (enemy.health.CurrentHealthValue > 0) enemy.health.CurrentHealthValue = 0;
        return false;
      }
      // Inactive with health left: alive on first sight, then alive until 8 seconds after that.
      // First seen at 100, it is alive at 107.9 and dead at 108. The timer resets only when the
      // enemy is active again or dead.
      if (!enemy.gameObject.activeInHierarchy) {
        if (enemy.health.CurrentHealthValue <= 0) { inactiveEnemySince.Remove(id); return false; }
        float now = UnityEngine.Time.time;
        if (!inactiveEnemySince.TryGetValue(id, out float firstSeen)) {
          inactiveEnemySince[id] = now;
          return true;
        }
        return now - firstSeen < 8f;
      }
      inactiveEnemySince.Remove(id);
      // Active at 0 health but not Dead. Outside time stop the FSM is nudged: held areas are
      // released, the component enabled, one AnyStateUpdate run and Dead forced if that state
      // exists; a falling enemy stays alive.
      if (enemy.health.CurrentHealthValue <= 0) {
        if (!ChaosTimeStop.Active && enemy.fsm != null) {
          if (ChaosTimeStop.HeldActor(enemy)) ChaosTimeStop.ReleaseAllAreas(enemy);
          if (!enemy.enabled) enemy.enabled = true;
          if (!enemy.fsm.currentStateName.Contains("Fall")) {
            enemy.fsm.AnyStateUpdate();
            if (!enemy.fsm.currentStateName.Contains("Dead") && enemy.fsm.HasState("Dead")) enemy.fsm.ChangeState("Dead", false);
          } else {
            // Keep counting a falling body until its Fall state resolves.
            return true;
          }
        }
        // Outside time stop this is always false; during time stop the enemy stays alive until its
        // FSM reaches Dead.
        return enemy.fsm != null && !enemy.fsm.currentStateName.Contains("Dead") && ChaosTimeStop.Active;
      }
      return true;
    }

    // Fill in missing factory lists, refresh spawn-area extents once per factory,
    // and drop destroyed enemies from each factory before vanilla Activate runs.
    private static void SanitizeSurvivalRoomBeforeActivate(SurvivalRoom sr) {
      if (sr == null) return;
      // Fall back to the nearest Room found while walking up the hierarchy.
      var room = RoomScriptField?.GetValue(sr) as Room;
      if (room == null)
        for (Transform t = sr.transform; room == null && t != null; room = t.GetComponentInChildren<Room>(), t = t.parent) { }
      // Only a null list is filled; an empty array is left as it is.
      if (sr.enemyFactories == null) {
        // A room with a single survival wave takes all factories of the room.
        SurvivalRoom[] waves = room != null ? room.GetComponentsInChildren<SurvivalRoom>() : sr.GetComponentsInChildren<SurvivalRoom>();
        // A room with one wave hands it every active factory in the room; with several waves each
        // takes only factories under itself.
        sr.enemyFactories = waves != null && waves.Length <= 1 && room != null
          ? room.GetComponentsInChildren<EnemyFactory>()
          : sr.GetComponentsInChildren<EnemyFactory>();
      }
      if (sr.enemyFactories == null) return;
      foreach (EnemyFactory factory in sr.enemyFactories) {
        if (factory == null) continue;
        // The ID set is cleared by each Generate prefix, so extents are recomputed once per
        // factory per generated floor.
        if (sanitizedFactories.Add(factory.GetInstanceID())) {
          SetSpawnAreaExtentsMethod?.Invoke(factory, null);
        }
        if (factory.spawnedEnemies != null) {
          // Walks backwards so RemoveAt does not skip the next element.
          for (int i = factory.spawnedEnemies.Count - 1; i >= 0; i--) {
            Enemy spawnedEnemy = factory.spawnedEnemies[i];
            if (spawnedEnemy == null || spawnedEnemy.gameObject == null) {
              factory.spawnedEnemies.RemoveAt(i);
              continue;
            }
            // Without a grid or with an out-of-range tile only the tile update is skipped; the
            // enemy stays in the list.
            if (Level.tileGrid == null) continue;
            WorldToTile(spawnedEnemy.transform.position, out int row, out int col);
            if (row < 0 || col < 0 || row >= Level.tileGrid.RowCount || col >= Level.tileGrid.ColCount) continue;
            // Refreshes the enemy's last tile from its current position.
            spawnedEnemy.lastTileRow = row;
            spawnedEnemy.lastTileCol = col;
          }
        }
      }
    }

    private static bool AnyGateStillLocked(SurvivalRoom sr) {
      // Fields read through reflection are null when the field cannot be found, and a missing gate
      // counts as open.
      var north = NorthGateField?.GetValue(sr) as GameObject;
      var south = SouthGateField?.GetValue(sr) as GameObject;
      var east = EastGateField?.GetValue(sr) as GameObject;
      var west = WestGateField?.GetValue(sr) as GameObject;
      if ((north != null && north.activeSelf) || (south != null && south.activeSelf)
        || (east != null && east.activeSelf) || (west != null && west.activeSelf)) {
        return true;
      }
      var walls = RetractableWallsField?.GetValue(sr) as RetractableWall[];
      if (walls != null) {
        foreach (RetractableWall wall in walls) {
          // Any retractable wall still activated also counts as a locked gate.
          if (wall != null && wall.activated) return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Used only by the watchdog once every sibling wave is cleared: drops activated walls, turns
    /// the gates off and plays the unlock sound.
    /// </summary>
    private static void ForceOpenGates(SurvivalRoom sr) {
      var walls = RetractableWallsField?.GetValue(sr) as RetractableWall[];
      if (walls != null) {
        foreach (RetractableWall wall in walls) {
          if (wall != null && wall.activated) wall.Disable(false);
        }
      }
      sr.ToggleGates(false);
      SoundManager.PlayAudio("RoomVictoryUnlock");
    }

    // Places one portal per merchant room around the exit, each leading to that room's portal exit.
    private static void SpawnNineMerchantPortals(ExitRoomEventHandler handler, Vector2 exitCenter) {
      // Runs once per exit, when the exit first appears on an Atlas floor.
      if (handler == null || Level.GridRoomTupleList == null) {
        return;
      }
      bool zh = TextManager.currentLanguage == ChaosLang.Chinese;
      // Each room is targeted by at most one portal.
      var usedRooms = new HashSet<Room>();
      for (int specIndex = 0; specIndex < NineMerchantSpecs.Length; specIndex++) {
        MerchantPortalSpec spec = NineMerchantSpecs[specIndex];
        Room target = null;
        for (int i = 0; i < Level.GridRoomTupleList.Count; i++) {
          Room room = Level.GridRoomTupleList[i]?.Second;
          // A spec with an empty name token matches the first unused room of its type, so the
          // Relics and Arcana specs take the first shop and the first shrine.
          if (room == null || usedRooms.Contains(room) || room.type != spec.Type) continue;
          if (string.IsNullOrEmpty(spec.NameToken) || room.name.IndexOf(spec.NameToken, StringComparison.OrdinalIgnoreCase) >= 0) {
            target = room;
            break;
          }
        }
        // Otherwise take any unused shop or misc room.
        if (target == null) {
          // If a floor has no tailor room, for instance, the Tailor spec takes the first unused
          // shop, shrine or misc room, so its label need not match that room.
          for (int i = 0; i < Level.GridRoomTupleList.Count; i++) {
            Room room = Level.GridRoomTupleList[i]?.Second;
            if (room == null || usedRooms.Contains(room)) continue;
            if (room.type == RoomType.Shop || room.type == RoomType.Shrine || room.type == RoomType.MiscRoom) {
              target = room;
              break;
            }
          }
        }
        if (target == null) continue;
        usedRooms.Add(target);
        Transform roomPortal = target.transform.Find("Interactables/Portal");
        Transform spawn = roomPortal != null ? roomPortal.Find("Spawn") : null;
        Transform exit = roomPortal != null ? roomPortal.Find("Exit") : null;
        // Arrival falls back to the room position plus (6, -6); the destination falls back to the
        // arrival point.
        Vector2 arrival = spawn != null ? (Vector2)spawn.position : (Vector2)target.transform.position + new Vector2(6f, -6f);
        Vector2 destination = exit != null ? (Vector2)exit.position : arrival;
        // Hide any one-way portal already standing at the destination.
        foreach (Portal existing in UnityEngine.Object.FindObjectsOfType<Portal>()) {
          // Portals created with a return portal, like the ones placed here, are left visible.
          if (existing != null && !existing.createReturnPortal && Vector2.Distance(existing.transform.position, destination) < 1.2f) {
            existing.gameObject.SetActive(false);
          }
        }
        // The nine offsets sit in left and right pairs at x ±6.5 and ±4 plus one at x 0, all above
        // the exit centre.
        Vector2 spot = exitCenter + spec.Offset;
        Portal portal = Globals.ChaosInst<Portal>(Portal.Prefab, handler.transform.parent, (Vector3)spot, null);
        portal.targetLocation = destination;
        // With this offset, destination plus offset equals the arrival point.
        portal.targetSpawnOffset = arrival - destination;
        portal.color = spec.Color;
        portal.createReturnPortal = true;
        portal.returnPortalSpawnOffset = PortalManager.exitOffset;
        // The effect is skipped when the pool returns nothing.
        AnimEffect teleport = PoolManager.GetPoolItem<AnimEffect>("TeleportEffect");
        if (teleport != null) {
          teleport.Play(spot + Vector2.up * 0.5f, string.Empty, 0.125f, default(Vector2), 1f, 1f, null);
        }
        AttachPortalLabel(portal.transform, zh ? spec.LabelZh : spec.LabelEn, spec.Color);
      }
    }

    private static void AttachPortalLabel(Transform portalTrans, string text, Color color) {
      // The first available of the listed OS fonts is created once at size 28.
      if (portalLabelFont == null) {
        portalLabelFont = Font.CreateDynamicFontFromOSFont(new[] { "Microsoft YaHei", "SimHei", "Arial" }, 28);
      }
      if (portalLabelFont == null) {
        return;
      }
      // Example: green (0.18, 0.95, 0.42) lerped 0.42 toward white becomes about (0.52, 0.97,
      // 0.66), then forced opaque.
      Color labelColor = Color.Lerp(color, Color.white, 0.42f);
      labelColor.a = 1f;
      // A dark copy slightly offset below the label acts as its shadow.
      CreateLabelMesh(portalTrans, text, new Vector3(0.03f, 1.12f, 0f), new Color(0f, 0f, 0f, 0.92f), 39);
      CreateLabelMesh(portalTrans, text, new Vector3(0f, 1.15f, 0f), labelColor, 40);
    }

    private static void CreateLabelMesh(Transform parent, string text, Vector3 localOffset, Color color, int order) {
      var labelObject = new GameObject("PortalLabel");
      labelObject.transform.SetParent(parent, false);
      labelObject.transform.localPosition = localOffset;
      var textMesh = labelObject.AddComponent<TextMesh>();
      // A TextMesh renders glyphs only with its font's material, which is assigned to the renderer
      // below.
      textMesh.font = portalLabelFont;
      textMesh.text = text;
      textMesh.fontSize = 28;
      textMesh.characterSize = 0.085f;
      // LowerCenter anchoring puts the text's bottom centre at the offset, so it sits above the
      // portal.
      textMesh.anchor = TextAnchor.LowerCenter;
      textMesh.alignment = TextAlignment.Center;
      textMesh.color = color;
      // Adding a TextMesh also adds a MeshRenderer; the null check guards sorting setup.
      var meshRenderer = labelObject.GetComponent<MeshRenderer>();
      if (meshRenderer != null) {
        meshRenderer.sharedMaterial = portalLabelFont.material;
        meshRenderer.sortingLayerName = "Overlay";
        meshRenderer.sortingOrder = order;
      }
    }

    /// <summary>
    /// Null when the method cannot be found; callers invoke it with ?. so a missing method only
    /// skips the extents refresh.
    /// </summary>
    private static readonly System.Reflection.MethodInfo SetSpawnAreaExtentsMethod =
      AccessTools.Method(typeof(EnemyFactory), "SetSpawnAreaExtents");
    /// <summary>
    /// Instance IDs of factories whose extents were refreshed during the current generated floor.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<int> sanitizedFactories =
      new System.Collections.Generic.HashSet<int>();
    /// <summary>
    /// Private SurvivalRoom fields read by the sanitizer, the watchdog and the gate helpers; each
    /// handle is null if its field is missing, and every use goes through ?.
    /// </summary>
    private static readonly System.Reflection.FieldInfo RoomScriptField =
      AccessTools.Field(typeof(SurvivalRoom), "roomScript");
    private static readonly System.Reflection.FieldInfo SurvivalRoomsField =
      AccessTools.Field(typeof(SurvivalRoom), "survivalRooms");
    private static readonly System.Reflection.FieldInfo RetractableWallsField =
      AccessTools.Field(typeof(SurvivalRoom), "retractableWalls");
    private static readonly System.Reflection.FieldInfo NorthGateField =
      AccessTools.Field(typeof(SurvivalRoom), "northGate");
    private static readonly System.Reflection.FieldInfo SouthGateField =
      AccessTools.Field(typeof(SurvivalRoom), "southGate");
    private static readonly System.Reflection.FieldInfo EastGateField =
      AccessTools.Field(typeof(SurvivalRoom), "eastGate");
    private static readonly System.Reflection.FieldInfo WestGateField =
      AccessTools.Field(typeof(SurvivalRoom), "westGate");
    /// <summary>
    /// Per survival room instance ID, the earliest time the watchdog may check that room again.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> survivalWatchdogNextCheck =
      new System.Collections.Generic.Dictionary<int, float>();
    /// <summary>
    /// Per enemy instance ID, when it was first found stranded; removed when it recovers, dies or
    /// is moved.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> pitStrandedSince =
      new System.Collections.Generic.Dictionary<int, float>();
    /// <summary>
    /// Per enemy instance ID, when it was first seen inactive. All three dictionaries are cleared
    /// on every scene load.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, float> inactiveEnemySince =
      new System.Collections.Generic.Dictionary<int, float>();
    // Failsafe time saved while an enlarged floor is generated; -1 when nothing is saved.
    private static float originalFailsafe = -1f;
    /// <summary>
    /// The vanilla fullscreen map size while Atlas zoom is applied; -1 when nothing is saved.
    /// </summary>
    private static float savedFullscreenOrthoSize = -1f;
    private static ChaosLang registeredDialogLang = (ChaosLang)(-1);
    /// <summary>
    /// The hub scene handle the elders were last spawned for; 0 until the first spawn.
    /// </summary>
    private static int spawnedHubSceneHash;
    /// <summary>
    /// Processed in order, so earlier specs claim rooms first; the fallback search lets a later
    /// spec take any room still unused.
    /// </summary>
    private static readonly MerchantPortalSpec[] NineMerchantSpecs = {
      new MerchantPortalSpec(RoomType.Shop, "", "遗物商", "Relics", new Vector2(-6.5f, 1.5f), new Color(0.18f, 0.95f, 0.42f, 1f)),
      new MerchantPortalSpec(RoomType.Shrine, "", "奥术商", "Arcana", new Vector2(6.5f, 1.5f), new Color(0.95f, 0.3f, 0.92f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "CursedStore", "诅咒商", "Cursed", new Vector2(-6.5f, 4.2f), new Color(0.86f, 0.14f, 0.22f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "NurseRoom", "医生", "Doctor", new Vector2(6.5f, 4.2f), new Color(1f, 0.54f, 0.7f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "TailorRoom", "裁缝", "Tailor", new Vector2(-4f, 2.2f), new Color(1f, 0.84f, 0.25f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "CollectorRoom", "收藏家", "Collector", new Vector2(4f, 2.2f), new Color(0.2f, 0.92f, 0.84f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "SlotsRoom", "洗牌商", "Shuffler", new Vector2(-4f, 5f), new Color(0.66f, 0.42f, 1f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "BankerRoom", "银行家", "Banker", new Vector2(4f, 5f), new Color(0.35f, 0.72f, 1f, 1f)),
      new MerchantPortalSpec(RoomType.MiscRoom, "PinataRoom", "皮纳塔", "Pinata", new Vector2(0f, 2.6f), new Color(1f, 0.52f, 0.16f, 1f)),
    };
    /// <summary>
    /// Static field of PortalManager, read with a null target.
    /// </summary>
    private static readonly System.Reflection.FieldInfo PortalDictField =
      AccessTools.Field(typeof(PortalManager), "portDict");
    /// <summary>
    /// Trade rooms waiting to be inserted into the layout, filled by DoubleRoomBudget and emptied
    /// by MerchantBranches.
    /// </summary>
    private static readonly Queue<RoomStub> pendingTrades = new Queue<RoomStub>();
    /// <summary>
    /// After the game rebuilds its dialog dictionaries, the elder entries are added again in that
    /// language; the parameter must be named givenLang for Harmony to pass it.
    /// </summary>
    [HarmonyPatch(typeof(DialogManager), "InitDialogDicts")]
    private static class RegisterElderDialogsPatch {
      private static void Postfix(ChaosLang givenLang) {
        ChaosPlazaElders.EnsureDialogsRegistered(givenLang);
      }
    }
    /// <summary>
    /// Another spawn entry point; the scene-hash check in TrySpawnInHub keeps repeated calls from
    /// adding extra elders.
    /// </summary>
    [HarmonyPatch(typeof(DifficultyNpc), "Start")]
    private static class SpawnEldersBesideDifficultyNpcPatch {
      private static void Postfix() {
        ChaosPlazaElders.TrySpawnInHub();
      }
    }

    // Crafted rooms: prune empty secondary waves, then triple the room's enemies under Horde.
    [HarmonyPatch(typeof(Room), "InitEntityLists")]
    private static class CraftedRoomTripleEnemiesPatch {
      /// <summary>
      /// As a prefix it runs before the room builds its entity lists, so pruned waves are gone and
      /// tripled enemies are in place when the lists are built. Pruning runs under either pact;
      /// tripling only under Horde in eligible rooms.
      /// </summary>
      private static void Prefix(Room __instance) {
        if ((!ChaosPlazaElders.HordeActive && !ChaosPlazaElders.AtlasActive)
          || __instance == null || !NextLevelLoader.InTierScene(string.Empty)) {
          return;
        }
        ChaosPlazaElders.PruneEmptySecondarySurvivalWaves(__instance.transform);
        if (!ChaosPlazaElders.HordeActive || !ChaosPlazaElders.EligibleCombatRoom(__instance)) {
          return;
        }
        ChaosPlazaElders.TripleEnemiesUnder(__instance.EnemiesTrans, updateGlobalCounter: false);
      }
    }

    // Procedural rooms are filled by EnemyDecorator; triple after decoration and
    // update Level.totalEnemyCount here.
    [HarmonyPatch(typeof(EnemyDecorator), "Decorate", new Type[] { typeof(TileGrid), typeof(Room) })]
    private static class ProceduralRoomTripleEnemiesPatch {
      // Unlike crafted rooms, no room-type filter is applied here; the parameter must be named
      // room for Harmony to pass it.
      private static void Postfix(Room room) {
        if ((!ChaosPlazaElders.HordeActive && !ChaosPlazaElders.AtlasActive)
          || room == null || !NextLevelLoader.InTierScene(string.Empty)) {
          return;
        }
        ChaosPlazaElders.PruneEmptySecondarySurvivalWaves(room.EnemiesTrans);
        if (ChaosPlazaElders.HordeActive) {
          ChaosPlazaElders.TripleEnemiesUnder(room.EnemiesTrans, updateGlobalCounter: true);
        }
      }
    }
    // Before a survival room activates for the first time, triple its enemies under
    // Horde and sanitize its factories; optionally record timings for diagnostics.
    [HarmonyPatch(typeof(SurvivalRoom), "Activate")]
    private static class DynamicSurvivalRoomTriplePatch {
      /// <summary>
      /// The triggered check limits this to the first activation. Tripling runs before sanitizing,
      /// so the sanitizer sees the enlarged factories.
      /// </summary>
      private static void Prefix(SurvivalRoom __instance) {
        if ((!ChaosPlazaElders.HordeActive && !ChaosPlazaElders.AtlasActive)
          || __instance == null || !NextLevelLoader.InTierScene(string.Empty)
          || __instance.triggered) {
          return;
        }
        // Timestamps are taken only with diagnostics enabled; they give the total, tripling and
        // sanitizing times in milliseconds.
        float profileStart = TimeSpaceConfig.EnableAtlasDiagnostics ? Time.realtimeSinceStartup : 0f;
        if (ChaosPlazaElders.HordeActive) {
          ChaosPlazaElders.TripleEnemiesUnder(__instance.transform, updateGlobalCounter: true);
        }
        float afterTriple = TimeSpaceConfig.EnableAtlasDiagnostics ? Time.realtimeSinceStartup : 0f;
        ChaosPlazaElders.SanitizeSurvivalRoomBeforeActivate(__instance);
        if (TimeSpaceConfig.EnableAtlasDiagnostics) {
          float now = Time.realtimeSinceStartup;
          int factories = __instance.enemyFactories == null ? 0 : __instance.enemyFactories.Length;
          AtlasDiagnostics.OnRoomEntryFrame(__instance.name,
            (now - profileStart) * 1000f,
            (afterTriple - profileStart) * 1000f,
            (now - afterTriple) * 1000f,
            factories);
        }
      }
    }

    // If a factory picks a spawn location that is not walkable floor in its room,
    // use the factory's spawn origin or the nearest valid floor spot instead.
    [HarmonyPatch(typeof(EnemyFactory), "GetRandomLocation")]
    private static class SafeFactorySpawnLocationPatch {
      /// <summary>
      /// Only a location that fails the walkable test is replaced. The origin is the factory's
      /// spawnOrigin in world space; a Vector2 result converts to a Vector3 with z set to 0.
      /// </summary>
      private static void Postfix(EnemyFactory __instance, ref Vector3 __result) {
        if ((!ChaosPlazaElders.HordeActive && !ChaosPlazaElders.AtlasActive)
          || __instance == null || !NextLevelLoader.InTierScene(string.Empty)) {
          return;
        }
        Room room = __instance.GetComponentInParent<Room>();
        if (!ChaosPlazaElders.IsWalkableFloor(__result, room)) {
          Vector2 origin = __instance.transform.TransformPoint(__instance.spawnOrigin);
          __result = ChaosPlazaElders.IsWalkableFloor(origin, room)
            ? (Vector3)origin
            : ChaosPlazaElders.FindValidEnemyFloorSpot(origin, 0, room);
        }
      }
    }
    // Reports a factory as cleared once it has finished spawning and none of its
    // enemies is still truly alive.
    [HarmonyPatch(typeof(EnemyFactory), "AllEnemiesCleared")]
    private static class RobustAllEnemiesClearedPatch {
      /// <summary>
      /// Can only turn a vanilla false into true, never the reverse. Example: 3 cycles,
      /// currentSpawnCycle 3, still flagged spawning, with two dead enemies listed: the flags are
      /// set and the result becomes true.
      /// </summary>
      private static void Postfix(EnemyFactory __instance, ref bool __result) {
        if ((!ChaosPlazaElders.HordeActive && !ChaosPlazaElders.AtlasActive) || __result
          || __instance == null || !NextLevelLoader.InTierScene(string.Empty)) {
          return;
        }
        if (__instance.spawning) {
          // Once every spawn cycle has run, treat the factory as done spawning.
          if (__instance.maxSpawnCycles > 0 && __instance.currentSpawnCycle >= __instance.maxSpawnCycles) {
            __instance.spawning = false;
            __instance.wasActivated = true;
          } else return;
        }
        // A factory that never activated counts only if it has no cycles and no enemies per cycle.
        if (!__instance.wasActivated) {
          if (__instance.maxSpawnCycles == 0 && __instance.enemiesPerCycle <= 0) {
            __instance.wasActivated = true;
          } else return;
        }
        // With no tracked enemies the factory is cleared only if it has nothing to spawn or has
        // run all cycles; a negative cycle count with enemies per cycle stays uncleared.
        if (__instance.spawnedEnemies == null || __instance.spawnedEnemies.Count == 0) {
          if (__instance.maxSpawnCycles == 0 || __instance.enemiesPerCycle <= 0
            || (__instance.maxSpawnCycles > 0 && __instance.currentSpawnCycle >= __instance.maxSpawnCycles)) {
            __result = true;
          }
        } else {
          // One truly alive enemy keeps the result false.
          for (int i = 0; i < __instance.spawnedEnemies.Count; i++) {
            if (ChaosPlazaElders.IsEnemyTrulyAlive(__instance.spawnedEnemies[i])) return;
          }
          __result = true;
        }
      }
    }
    // Periodic check of triggered survival rooms: opens gates left locked after all
    // waves are cleared, moves stranded enemies back onto floor, and advances waves
    // whose spawners are done.
    [HarmonyPatch(typeof(SurvivalRoom), "Update")]
    private static class SurvivalRoomSoftlockWatchdogPatch {
      /// <summary>
      /// Runs only for triggered rooms outside time stop. Time.time is scaled game time, so the
      /// 0.35 second throttle and the 1.2 second stranded timer pause when the game is paused.
      /// </summary>
      private static void Postfix(SurvivalRoom __instance) {
        if ((!ChaosPlazaElders.HordeActive && !ChaosPlazaElders.AtlasActive)
          || __instance == null || !__instance.triggered || ChaosTimeStop.Active
          || !NextLevelLoader.InTierScene(string.Empty)) {
          return;
        }
        int roomId = __instance.GetInstanceID();
        float now = Time.time;
        if (ChaosPlazaElders.survivalWatchdogNextCheck.TryGetValue(roomId, out float nextCheck)
          && now < nextCheck) {
          return;
        }
        ChaosPlazaElders.survivalWatchdogNextCheck[roomId] = now + .35f;
        var siblings = ChaosPlazaElders.SurvivalRoomsField?.GetValue(__instance) as SurvivalRoom[];
        Room constrainToRoom =
          ChaosPlazaElders.RoomScriptField?.GetValue(__instance) as Room;
        // Single-wave rooms and rooms with all gates already open return without action.
        if (__instance.roomCleared) {
          // Open walls and gates once every survival wave of the room has been cleared.
          if (siblings != null && siblings.Length > 1 && ChaosPlazaElders.AnyGateStillLocked(__instance)) {
            bool allSiblingsCleared = true;
            for (int i = 0; i < siblings.Length; i++) {
              if (siblings[i] != null && !siblings[i].roomCleared) { allSiblingsCleared = false; break; }
            }
            if (allSiblingsCleared) ChaosPlazaElders.ForceOpenGates(__instance);
          }
          return;
        }
        // A wave without factories can never be cleared by them, so it is ended at once with no
        // next wave.
        if (__instance.enemyFactories == null || __instance.enemyFactories.Length == 0) {
          __instance.Disable(true, false);
          return;
        }

        // Looked up once per check; stranded enemies are moved near this player, or near the wave
        // when none is alive.
        Player player = ChaosPlazaElders.FindAlivePlayer();
        for (int factoryIndex = 0; factoryIndex < __instance.enemyFactories.Length; factoryIndex++) {
          EnemyFactory factory = __instance.enemyFactories[factoryIndex];
          if (factory == null || factory.spawnedEnemies == null) continue;
          for (int enemyIndex = 0; enemyIndex < factory.spawnedEnemies.Count; enemyIndex++) {
            Enemy enemy = factory.spawnedEnemies[enemyIndex];
            if (!ChaosPlazaElders.IsEnemyTrulyAlive(enemy)) {
              if (enemy != null) ChaosPlazaElders.pitStrandedSince.Remove(enemy.GetInstanceID());
              continue;
            }
            if (!enemy.gameObject.activeInHierarchy || Level.tileGrid == null) continue;
            ChaosPlazaElders.WorldToTile(enemy.transform.position, out int row, out int col);
            Tile tile = row < 0 || col < 0 || row >= Level.tileGrid.RowCount || col >= Level.tileGrid.ColCount
              ? null : Level.tileGrid[row, col];
            // Stranded means on a tile outside the grid or of null, wall or limbo terrain; on a
            // tile of another room; or standing in a pit while neither airborne nor falling.
            bool impossibleTerrain = tile == null
              || tile.terrain == Tile.TerrainType.Null || tile.terrain == Tile.TerrainType.Wall
              || tile.terrain == Tile.TerrainType.Limbo;
            bool wrongRoom = !impossibleTerrain && constrainToRoom != null && tile.roomStub != null
              && !string.Equals(tile.roomStub.name, constrainToRoom.name, StringComparison.Ordinal);
            bool groundedInPitNotFalling = !impossibleTerrain && tile.terrain == Tile.TerrainType.Pit
              && (enemy.airborneStat == null || !enemy.airborneStat.CurrentValue)
              && (enemy.fsm == null || !enemy.fsm.currentStateName.Contains("Fall"));
            bool strandedAndNotFalling = impossibleTerrain || wrongRoom || groundedInPitNotFalling;
            int enemyId = enemy.GetInstanceID();
            // Example: first recorded at 50.0 with checks every 0.35 seconds; the check near 51.4
            // is the first past 1.2 seconds and moves the enemy.
            if (strandedAndNotFalling) {
              if (!ChaosPlazaElders.pitStrandedSince.TryGetValue(enemyId, out float seenAt)) {
                ChaosPlazaElders.pitStrandedSince[enemyId] = now;
              } else if (now - seenAt >= 1.2f) {
                ChaosPlazaElders.pitStrandedSince.Remove(enemyId);
                Vector2 recoveryPosition = ChaosPlazaElders.FindValidEnemyFloorSpot(
                  player != null ? (Vector2)player.transform.position : (Vector2)__instance.transform.position,
                  enemyIndex, constrainToRoom);
                enemy.transform.position = recoveryPosition;
                // The rigidbody is moved and stopped too, so physics does not carry the enemy
                // back.
                if (enemy.rigidbody2D != null) {
                  enemy.rigidbody2D.position = recoveryPosition;
                  enemy.rigidbody2D.velocity = Vector2.zero;
                }
                // The enemy's last tile is updated to the new spot.
                ChaosPlazaElders.WorldToTile(recoveryPosition, out enemy.lastTileRow, out enemy.lastTileCol);
              }
            } else ChaosPlazaElders.pitStrandedSince.Remove(enemyId);
          }
        }
        // When the game reports its spawners finished, the wave is ended and the next uncleared
        // wave with a higher order is enabled if one exists.
        if (!__instance.CheckSpawners()) return;
        bool nextRoomExists = false;
        if (siblings != null) {
          for (int i = 0; i < siblings.Length; i++) {
            if (siblings[i] != null && siblings[i].order > __instance.order && !siblings[i].roomCleared) {
              nextRoomExists = true;
              break;
            }
          }
        }
        __instance.Disable(true, nextRoomExists);
        if (nextRoomExists) __instance.EnableNextRooms();
      }
    }

    // Halve enemy health after Start so vanilla setup has run.
    [HarmonyPatch(typeof(Enemy), "Start")]
    private static class HalfEnemyHealthPatch {
      /// <summary>
      /// Applies only under Horde, unlike most patches, which also run under Atlas.
      /// </summary>
      private static void Postfix(Enemy __instance) {
        if (!ChaosPlazaElders.HordeActive || !NextLevelLoader.InTierScene(string.Empty)) {
          return;
        }
        ChaosPlazaElders.ApplyHalfHealth(__instance);
      }
    }

    /// <summary>
    /// One merchant portal: the room type and optional name token to match, the label in each
    /// language, the offset from the exit centre and the portal and label colour.
    /// </summary>
    private struct MerchantPortalSpec {
      internal RoomType Type;
      internal string NameToken;
      internal string LabelZh;
      internal string LabelEn;
      internal Vector2 Offset;
      internal Color Color;
      internal MerchantPortalSpec(RoomType type, string token, string zh, string en, Vector2 offset, Color color) {
        Type = type;
        NameToken = token;
        LabelZh = zh;
        LabelEn = en;
        Offset = offset;
        Color = color;
      }
    }

    // Enlarged floors get at least 45 seconds of generation failsafe; the previous
    // value is restored on the next generation.
    [HarmonyPatch(typeof(LevelGenerator), "Generate")]
    private static class ExpandedFloorGenerationTimeout {
      /// <summary>
      /// Clears the sanitized-factory set and restores any failsafe saved for the previous floor
      /// before deciding anew, so an extended value never carries over to a non-Atlas floor.
      /// Example: under Atlas 20 becomes 45 and 60 stays 60.
      /// </summary>
      private static void Prefix(ref int width, ref int height, ref float ___failsafeTime) {
        ChaosPlazaElders.sanitizedFactories.Clear();
        if (ChaosPlazaElders.originalFailsafe >= 0f) {
          ___failsafeTime = ChaosPlazaElders.originalFailsafe;
          ChaosPlazaElders.originalFailsafe = -1f;
        }
        if (Level.isBossRushMode || !NextLevelLoader.InTierScene("")) {
          return;
        }
        AtlasDiagnostics.OnGenerateBegin(width, height, ChaosPlazaElders.AtlasActive, ChaosPlazaElders.HordeActive);
        if (!ChaosPlazaElders.AtlasActive) {
          return;
        }
        ChaosPlazaElders.originalFailsafe = ___failsafeTime;
        ___failsafeTime = Mathf.Max(45f, ___failsafeTime);
      }
    }

    // Double the room budget, queue the trade rooms for placement and reset the
    // available misc rooms.
    [HarmonyPatch(typeof(LayoutGenerator), "SetGenerationVars")]
    private static class DoubleRoomBudget {
      /// <summary>
      /// Runs on every layout attempt: diagnostics count the attempt and the enlarged-room cache is
      /// cleared even without Atlas.
      /// </summary>
      private static void Postfix(
        ref int ___roomsRemaining,
        System.Collections.Generic.List<RoomStub> ___createdRoomsList,
        System.Collections.Generic.List<RoomStub> ___mainMiscList,
        ref System.Collections.Generic.List<RoomStub> ___availableMiscList,
        RoomStub ___shufflerRoom, RoomStub ___doctorRoom, RoomStub ___collectorRoom,
        RoomStub ___tailorRoom, RoomStub ___bankerRoom, RoomStub ___pinataRoom,
        RoomStub ___cursedStoreRoom) {
        AtlasDiagnostics.LayoutAttempt();
        ExpandedCombatRoom.Clear();
        if (!ChaosPlazaElders.AtlasActive || Level.isBossRushMode) return;
        ChaosPlazaElders.pendingTrades.Clear();
        ChaosPlazaElders.combatRoomsPlaced = ChaosPlazaElders.failedPlacements = 0;
        // Queue order is doctor, tailor, collector, shuffler, banker, then the cursed store; null
        // stubs are left out.
        foreach (RoomStub trade in new[] { ___doctorRoom, ___tailorRoom, ___collectorRoom, ___shufflerRoom, ___bankerRoom }) {
          if (trade != null) ChaosPlazaElders.pendingTrades.Enqueue(trade);
        }
        if (___cursedStoreRoom != null) ChaosPlazaElders.pendingTrades.Enqueue(___cursedStoreRoom);
        // Example: 10 rooms remaining and all six trade stubs queued gives 26.
        ___roomsRemaining = ___roomsRemaining * 2 + ChaosPlazaElders.pendingTrades.Count;
        // List.Remove returns false for a null or absent stub, so missing trade rooms need no
        // checks; the cursed store is not removed.
        if (___createdRoomsList != null) {
          ___createdRoomsList.Remove(___shufflerRoom); ___createdRoomsList.Remove(___doctorRoom);
          ___createdRoomsList.Remove(___collectorRoom); ___createdRoomsList.Remove(___tailorRoom);
          ___createdRoomsList.Remove(___bankerRoom); ___createdRoomsList.Remove(___pinataRoom);
        }
        // A fresh copy, so later removals from the available list leave the main list intact.
        if (___mainMiscList != null) ___availableMiscList = new System.Collections.Generic.List<RoomStub>(___mainMiscList);
      }
    }
    // After every second placed room, queue one pending trade room. After 160
    // failed placements in a row, generation is forced to quit.
    [HarmonyPatch(typeof(LayoutGenerator), "PlaceRoom")]
    private static class MerchantBranches {
      /// <summary>
      /// A failed placement counts toward the 160 limit; any success resets it.
      /// </summary>
      private static void Postfix(bool __result, RoomStub givenRoom,
        System.Collections.Generic.List<RoomStub> ___priorityRoomGenList) {
        if (!ChaosPlazaElders.AtlasActive || Level.isBossRushMode) return;
        if (!__result) {
          if (++ChaosPlazaElders.failedPlacements >= 160) LayoutGenerator.forceQuitGenerate = true;
          return;
        }
        ChaosPlazaElders.failedPlacements = 0;
        // Placements of a given priority room do not advance the combat counter.
        if (givenRoom != null || ChaosPlazaElders.pendingTrades.Count == 0) return;
        // With six queued trades, all are released after twelve free placements.
        if (++ChaosPlazaElders.combatRoomsPlaced % 2 == 0) {
          ___priorityRoomGenList.Add(ChaosPlazaElders.pendingTrades.Dequeue());
        }
      }
    }
    // The misc room is the pinata room, or the cursed store when there is no pinata room.
    [HarmonyPatch(typeof(LayoutGenerator), "GetMiscRoom")]
    private static class PickTradeRoom {
      /// <summary>
      /// Returning false skips the game's own choice; with neither room present the result is null.
      /// </summary>
      private static bool Prefix(RoomStub ___pinataRoom, RoomStub ___cursedStoreRoom,
        ref RoomStub __result) {
        if (!ChaosPlazaElders.AtlasActive || Level.isBossRushMode) return true;
        __result = ___pinataRoom ?? ___cursedStoreRoom;
        return false;
      }
    }
    // Point the misc-room portal positions at the misc room nearest the indicator's target.
    [HarmonyPatch(typeof(CompassIndicator), "SetLevelVars")]
    private static class AccurateMultiMiscPortalPatch {
      /// <summary>
      /// Among misc rooms, picks the one whose portal, or the room itself when it has none, is
      /// nearest by squared distance to the indicator's target.
      /// </summary>
      private static void Prefix(CompassIndicator __instance, bool found) {
        if (!ChaosPlazaElders.AtlasActive || Level.isBossRushMode || !found || (object)__instance == null || Level.GridRoomTupleList == null) return;
        // These indicator types are left unchanged.
        if (__instance.indicatorID == Compass.CompassIndicatorType.HunterCompass
          || __instance.indicatorID == Compass.CompassIndicatorType.FindPiramids
          || __instance.indicatorID == Compass.CompassIndicatorType.ShadowAttune) return;
        Room nearest = null; float best = float.PositiveInfinity;
        for (int i = 0; i < Level.GridRoomTupleList.Count; i++) {
          Room room = Level.GridRoomTupleList[i]?.Second;
          if (room == null || room.type != RoomType.MiscRoom) continue;
          Transform portal = room.transform.Find("Interactables/Portal");
          float d = ((portal != null ? portal.position : room.transform.position) - __instance.targetPosition).sqrMagnitude;
          if (d < best) { best = d; nearest = room; }
        }
        if (nearest != null) {
          Transform p = nearest.transform.Find("Interactables/Portal");
          Transform spawn = p != null ? p.Find("Spawn") : null;
          Transform exit = p != null ? p.Find("Exit") : null;
          // Points the misc-room portal positions at that room's spawn and exit, then turns the
          // vanilla misc-room portal off.
          if (spawn != null) Level.miscRoomPortalInPosition = spawn.position;
          if (exit != null) Level.miscRoomPortalOutPosition = exit.position;
          if (PortalDictField?.GetValue(null) is Dictionary<Portal.PortalType, Portal> portals
            && portals.TryGetValue(Portal.PortalType.MiscRoomPortal, out Portal miscPortal) && miscPortal != null)
            miscPortal.SetPortalStatus(false);
        }
      }
    }

    // The nine merchant portals replace the vanilla exit portals.
    [HarmonyPatch(typeof(ExitRoomEventHandler), "HandlePortalCreation")]
    private static class SuppressVanillaFourPortalsPatch {
      /// <summary>
      /// Returning false skips the game's portal creation on Atlas tier floors outside boss rush.
      /// </summary>
      private static bool Prefix() {
        return !ChaosPlazaElders.AtlasActive || Level.isBossRushMode || !NextLevelLoader.InTierScene(string.Empty);
      }
    }

    // Spawn the merchant portals in the frame the exit appears.
    [HarmonyPatch(typeof(ExitRoomEventHandler), "Update")]
    private static class SpawnNineExitPortalsOnClearPatch {
      /// <summary>
      /// Captures the flag before Update so the postfix can spot the false-to-true change and spawn
      /// portals exactly once per exit.
      /// </summary>
      private static void Prefix(bool ___exitSpawned, out bool __state) {
        __state = ___exitSpawned;
      }
      private static void Postfix(ExitRoomEventHandler __instance, bool ___exitSpawned, Vector2 ___currentPosition, bool __state) {
        if (!__state && ___exitSpawned && ChaosPlazaElders.AtlasActive && !Level.isBossRushMode && NextLevelLoader.InTierScene(string.Empty)) {
          ChaosPlazaElders.SpawnNineMerchantPortals(__instance, ___currentPosition);
        }
      }
    }

    // Combat rooms are placed using an enlarged tile grid, applied to the placed room afterwards.
    [HarmonyPatch(typeof(LayoutGenerator), "PlaceTileGrid")]
    private static class EnlargeCombatRoom {
      /// <summary>
      /// Combat stub types swap in an enlarged grid from ExpandedCombatRoom.Get; the instance is
      /// passed to the postfix through __state.
      /// </summary>
      private static void Prefix(bool isRoom, RoomStub givenStub, ref TileGrid givenGrid, out ExpandedCombatRoom __state) {
        __state = null;
        if (!isRoom || !ChaosPlazaElders.AtlasActive || Level.isBossRushMode) {
          return;
        }
        switch (givenStub.type) {
          case RoomType.Normal:
          case RoomType.Large:
          case RoomType.Long:
          case RoomType.Tall:
          case RoomType.Survival:
          case RoomType.Elite:
            __state = ExpandedCombatRoom.Get(givenGrid);
            givenGrid = __state.Grid;
            break;
        }
      }
      private static void Postfix(bool __result, bool ___queueLoadRoom, ExpandedCombatRoom __state) {
        // Applies the enlargement to the last room in the list, and only when placement succeeded
        // and the room is queued to load.
        if (__result && ___queueLoadRoom && __state != null && Level.GridRoomTupleList != null && Level.GridRoomTupleList.Count > 0) {
          __state.Apply(Level.GridRoomTupleList[Level.GridRoomTupleList.Count - 1].Second);
        }
      }
    }

    // Duplicate the exit guardian factory, placing the two guardians side by side.
    [HarmonyPatch(typeof(ExitRoomEventHandler), "CreateSurvivalRoom")]
    private static class AddSecondGuardian {
      /// <summary>
      /// The guardian is found by the Super prefix, including inactive factories;
      /// TripleEnemiesUnder skips such factories, so the guardians are not tripled.
      /// </summary>
      private static void Postfix(SurvivalRoom __result) {
        if (!ChaosPlazaElders.AtlasActive || Level.isBossRushMode || !NextLevelLoader.InTierScene("")
          || __result == null) {
          return;
        }
        EnemyFactory boss = System.Linq.Enumerable.FirstOrDefault(__result.GetComponentsInChildren<EnemyFactory>(true),
          factory => (factory.enemyPrefabKey ?? string.Empty).StartsWith("Super", StringComparison.Ordinal));
        if (boss == null) return;
        // The copy is placed under the survival room, and the pair sits 2 units apart around the
        // original position.
        EnemyFactory second = UnityEngine.Object.Instantiate(boss, __result.transform);
        Vector3 center = boss.transform.position;
        boss.transform.position = center + Vector3.left;
        second.transform.position = center + Vector3.right;
      }
    }

    // Widen the fullscreen map camera to fit the generated layout; restore the
    // saved size outside enlarged levels.
    [HarmonyPatch(typeof(MinimapFullscreen), "Activate")]
    private static class AdaptFullscreenMapZoomPatch {
      private static void Postfix(MinimapFullscreen __instance) {
        if (__instance == null || __instance.minimapCamera == null) return;
        if (ChaosPlazaElders.AtlasActive && NextLevelLoader.InTierScene(string.Empty)) {
          // The vanilla size is saved only once, on the first Atlas activation.
          if (ChaosPlazaElders.savedFullscreenOrthoSize <= 0f)
            ChaosPlazaElders.savedFullscreenOrthoSize = __instance.minimapCamera.orthographicSize;
          // Layout extents plus a 24 unit margin on each axis.
          float width = Mathf.Abs(Level.maxTileGridPosition.x - Level.minTileGridPosition.x) + 24f;
          float height = Mathf.Abs(Level.maxTileGridPosition.y - Level.minTileGridPosition.y) + 24f;
          float aspect = Mathf.Max(1.2f, __instance.minimapCamera.aspect);
          // Orthographic size is half the view height, so 0.55 of the padded height leaves 10%
          // spare; the width term converts through the aspect, held at least 1.2. Example: padded
          // 144 by 104 at aspect 1.78 gives max(57.2, 44.6) = 57.2.
          float fitSize = Mathf.Max(height * .55f, width * .55f / aspect);
          // Never zoom in closer than the vanilla size.
          __instance.minimapCamera.orthographicSize = Mathf.Max(
            ChaosPlazaElders.savedFullscreenOrthoSize, fitSize);
        } else if (ChaosPlazaElders.savedFullscreenOrthoSize > 0f) {
          __instance.minimapCamera.orthographicSize = ChaosPlazaElders.savedFullscreenOrthoSize;
          ChaosPlazaElders.savedFullscreenOrthoSize = -1f;
        }
      }
    }

    // Center the fullscreen map mostly on the layout average, pulled slightly toward the main camera.
    [HarmonyPatch(typeof(MinimapFullscreen), "LateUpdate")]
    private static class AdaptFullscreenMapCenterPatch {
      /// <summary>
      /// Runs after the map's own LateUpdate every frame, so this position overrides it while the
      /// map is open.
      /// </summary>
      private static void Postfix(MinimapFullscreen __instance) {
        if (!ChaosPlazaElders.AtlasActive || __instance == null || !__instance.IsActive
          || !NextLevelLoader.InTierScene(string.Empty)) return;
        Vector2 fallback = Level.AvgTileGridPosition;
        Vector2 target = Camera.main != null ? (Vector2)Camera.main.transform.position : fallback;
        // Example: layout average (50, -40) and camera (10, 0) give a centre of (42, -32); z is
        // kept.
        Vector2 center = fallback * 0.8f + target * 0.2f;
        __instance.transform.position = new Vector3(center.x, center.y, __instance.transform.position.z);
      }
    }
  }
}
