using System.Collections.Generic;
using System.Linq;
using TelveNia;
using UnityEngine;
using Xunit;

[Collection("game")]
public class RelicShopTests : System.IDisposable
{
    /// <summary>
    /// The shared GameData and save path, kept so Dispose can restore them after the test's fresh
    /// copies.
    /// </summary>
    readonly GameData data; readonly string path;
    public RelicShopTests()
    {
        Host.Start(); data = GameDataManager.gameData; path = GameDataManager.saveFilePath;
        // A new Guid folder gives each test its own save file, so saved kill counters and rewards
        // never leak between tests.
        GameDataManager.saveFilePath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "relic-" + System.Guid.NewGuid(), "save.dat"); GameDataManager.gameData = new GameData();
    }
    public void Dispose() { GameDataManager.gameData = data; GameDataManager.saveFilePath = path; }
    /// <summary>
    /// Loadouts pass skill ids in slot order. Later checks tap slot 2 after giving Compass third,
    /// and slot 3 for the fourth id.
    /// </summary>
    const string Compass = "PersonalTimeCompass", Crush = "PersonalChaosChronoCrushBasic", Genesis = "PersonalSpaceGenesis";
    /// <summary>
    /// Clears the game first, so the new player is the only one.
    /// </summary>
    static Player Spawn(params string[] ids) { Game.Clear(); return Game.SpawnPlayer(Vector2.zero, ids); }
    static void Give(Player p, params string[] items) { foreach (string id in items) p.inventory.AddItem(id, true, false); }
    /// <summary>
    /// Hit-stun is turned off so a hit changes health only; the return value is whatever TakeDamage
    /// reports.
    /// </summary>
    static int Hit(Player p, int damage) => p.health.TakeDamage(new AttackInfo { damage = damage, canHitStun = false });
    static float Cooldown(Player p, string id) => p.cooldownManager.cooldowns[id].remainingTime;
    static T On<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    [Fact]
    public void TheGameTextsComeInEnglishOrChineseForArcanaRelicsRobesAndTheTimeElement()
    {
        Spawn();
        // Two plain game entries are seeded so the last check can show that ids outside the
        // plug-in keep their own text even in Chinese.
        TextManager.skillNameDict["Fireball"] = "Fireball"; TextManager.outfitNameDict["Basic"] = "Basic Robe";
        try
        {
            Assert.Equal("Zero Step", TextManager.GetSkillName("PersonalTimeZeroStep"));
            Assert.StartsWith("[Time] Recast your last standard or signature spell. At full charge", TextManager.GetSkillDescription("PersonalTimeReplay", true));
            Assert.StartsWith("[Space] Tap to slash", TextManager.GetSkillDescription("PersonalSpaceRiftBladeBasic", false));
            Assert.StartsWith("Block for 1s and return 450%", TextManager.GetSkillDescription(TelveNiaPlugin.ArmorId, true));
            Assert.StartsWith("Drain foes with a beam. At full charge", TextManager.GetSkillDescription(TelveNiaPlugin.BloodId, true));
            Assert.Equal("Rejuvenating Pocket Watch", TextManager.GetItemName(TimeRelics.Mend));
            Assert.Equal("Chronicle Robe", TextManager.GetOutfitName(TimeWardrobe.Id));
            Assert.Equal("Time", TextManager.GetUIText("element-时间"));
            TextManager.currentLanguage = ChaosLang.Chinese;
            Assert.Equal("归零步", TextManager.GetSkillName("PersonalTimeZeroStep"));
            Assert.StartsWith("【时间】从当前位置重放", TextManager.GetSkillDescription("PersonalTimeReplay", false));
            Assert.Equal("回春怀表", TextManager.GetItemName(TimeRelics.Mend));
            Assert.StartsWith("受击后恢复", TextManager.GetItemDescription(TimeRelics.Mend));
            Assert.Equal("嗜血法袍", TextManager.GetOutfitName(BloodRobe.Id));
            Assert.Equal("织影法袍", LegendAPI.Outfits.OutfitCatalog[TimeWardrobe.EchoRobe].name);
            Assert.Equal("时间", TextManager.GetUIText("element-time"));
            // The plug-in's Chinese tables must not replace names of game skills, outfits or
            // items.
            Assert.Equal(("Fireball", "Basic Robe", "CoinCharm"), (TextManager.GetSkillName("Fireball"), TextManager.GetOutfitName("Basic"), TextManager.GetItemName("CoinCharm")));
        }
        finally { TextManager.currentLanguage = ChaosLang.English; TextManager.GetItemName(TimeRelics.Mend); }
    }

    [Fact]
    public void AReloadedItemTableGetsTheRelicTextsBack()
    {
        Spawn();
        // Reloading the item table from a one-entry JSON must still bring back the relic entries
        // next to the game's own item.
        TextManager.itemJSON = "[{\"itemID\":\"CoinCharm\",\"displayName\":\"Coin Charm\"}]";
        TextManager.LoadItemJSON();
        Assert.Equal("Leaky Hourglass", TextManager.itemInfoDict[TimeRelics.Leaky].displayName);
        Assert.Equal("Coin Charm", TextManager.GetItemName("CoinCharm"));
        // Loads an empty table afterwards so the one-entry table does not carry into later tests.
        TextManager.itemJSON = "[]"; TextManager.LoadItemJSON();
    }

    [Fact]
    public void GenesisIsASignatureOnlyCard()
    {
        var p = Spawn(Crush, TelveNiaPlugin.DashId, Compass, "PersonalTimeReplay");
        // With four slots full, picking up Genesis goes to signature slot 3 and replaces Replay
        // there.
        p.PickUpSkill(Genesis);
        Assert.Equal(Genesis, p.assignedSkills[3].skillID);
        Assert.True(p.assignedSkills[3].isSignature);
        Assert.False(p.HasSkill("PersonalTimeReplay"));
        // Trying to put Genesis into slot 2 leaves Compass in place and Genesis in slot 3.
        p.AssignSkillSlot(2, Genesis, true, false);
        Assert.Equal(Compass, p.assignedSkills[2].skillID);
        Assert.Equal(Genesis, p.assignedSkills[3].skillID);
    }

    [Fact]
    public void SpellBookListsKeepSignatureOnlyCardsOutOfOtherSlotsAndCannotDemoteThem()
    {
        var p = Spawn(Crush, TelveNiaPlugin.DashId, "PersonalTimeReplay", Genesis);
        var book = On<SpellBookUI>("Book");
        book.Activate(p);
        // Genesis appears in no element list and not in the UP list, only in the Signature list.
        Assert.DoesNotContain(p.GetSkill(Genesis), Field<Dictionary<ElementType, List<Player.SkillState>>>(book, "eleSpellDict").Values.SelectMany(l => l));
        book.SelectInfoType(SpellBookUI.SkillEquipType.UP);
        Assert.DoesNotContain(p.GetSkill(Genesis), Field<List<Player.SkillState>>(book, "infoSkillList"));
        book.SelectInfoType(SpellBookUI.SkillEquipType.Signature);
        Assert.Contains(p.GetSkill(Genesis), Field<List<Player.SkillState>>(book, "infoSkillList"));
        Set(book, "currentSkill", p.GetSkill(Genesis));
        // With Genesis selected, the private AssignPlayerSkill swap returns false and slots 2 and
        // 3 keep their skills.
        Assert.False((bool)HarmonyLib.AccessTools.Method(typeof(SpellBookUI), "AssignPlayerSkill").Invoke(book, new object[] { SpellBookUI.SBFocus.SWAP }));
        Assert.Equal(("PersonalTimeReplay", Genesis), (p.assignedSkills[2].skillID, p.assignedSkills[3].skillID));
    }

    /// <summary>
    /// Reads a private field by name through HarmonyLib's AccessTools.
    /// </summary>
    static T Field<T>(object o, string name) => (T)HarmonyLib.AccessTools.Field(o.GetType(), name).GetValue(o);
    static void Set(object o, string name, object value) => HarmonyLib.AccessTools.Field(o.GetType(), name).SetValue(o, value);

    [Fact]
    public void ChronicleRobeShortensTimeCooldownsAndLengthensTimeStops()
    {
        var p = Spawn(Crush, "PersonalTimeZeroStep", Compass);
        float dash = p.cooldownManager.cooldowns["PersonalTimeZeroStep"].MaxTime;
        Assert.True(p.EquipOutfit(TimeWardrobe.Id));
        // Holding slot 0 for 4.1 s with the robe on leaves a time stop with about 3.5 s remaining.
        Game.Press(p, 0, Vector2.right); Host.Seconds(4.1f); Game.Release(p, 0);
        Assert.Equal(3.5f, ChaosTimeStop.Remaining, 1);
        while (ChaosTimeStop.Active) Host.Frames(1);
        for (int cast = 0; cast < 2; cast++)
        {
            Game.Tap(p, 2, Vector2.right);
            // Compass's 12 s cooldown times 0.85 is 10.2 s. Waiting 10.3 s between casts lets the
            // second cast fire with the same cooldown.
            Assert.InRange(Cooldown(p, Compass), 12f * .85f - .1f, 12f * .85f);
            Host.Seconds(10.3f);
        }
        Assert.Equal(dash * .85f, p.cooldownManager.cooldowns["PersonalTimeZeroStep"].MaxTime, 3);
        p.outfitEnhanced = true;
        // The robe makes ZeroStep's cooldown 0.85 of its base, and 0.8 once the outfit is
        // enhanced.
        Assert.Equal(dash * .8f, p.cooldownManager.cooldowns["PersonalTimeZeroStep"].MaxTime, 3);
    }

    static TimeClone[] Echoes(Player p) => Object.FindObjectsOfType<TimeClone>().Where(c => c.Source == p).ToArray();

    [Fact]
    public void WinningTheClockElderDuelGivesTheMedalWhichCutsTimeCooldownsAndBringsTwoEchoesWithAFullTimeSet()
    {
        var p = Spawn(Crush, "PersonalTimeZeroStep", Compass, "PersonalTimeReplay");
        ElderRun.Victory();
        // ElderRun.Victory leaves entries in the private carry and returned sets, which are
        // emptied here through reflection.
        foreach (string kept in new[] { "carry", "returned" }) { object set = HarmonyLib.AccessTools.Field(typeof(ElderRun), kept).GetValue(null); set.GetType().GetMethod("Clear").Invoke(set, null); }
        Assert.True(TimeMedal.Has(p) && TimeMedal.Earned);
        Host.Seconds(1f);
        Assert.Equal(2, Echoes(p).Length);
        // Two echoes appear within a second, each dealing a quarter of the player's damage.
        Assert.All(Echoes(p), c => Assert.Equal(.25f, c.DamageScale));
        for (int cast = 0; cast < 2; cast++)
        {
            Game.Tap(p, 2, Vector2.right);
            // With the medal, Compass's cooldown is 12 × 0.75 = 9 s, so a 9.1 s wait readies the
            // next cast.
            Assert.InRange(Cooldown(p, Compass), 12f * .75f - .1f, 12f * .75f);
            Host.Seconds(9.1f);
        }
        // Replacing Compass in slot 2 with the plug-in's SkillId clears the echoes within half a
        // second.
        p.AssignSkillSlot(2, TelveNiaPlugin.SkillId, true, false);
        Host.Seconds(.5f);
        Assert.Empty(Echoes(p));
    }

    [Fact]
    public void EchoWeaverRaisesEchoDamageAndTheTimeRobeLightsTheMedalsFlame()
    {
        var p = Spawn(Crush, "PersonalTimeZeroStep", Compass, "PersonalTimeReplay");
        p.EquipOutfit(TimeWardrobe.EchoRobe); p.outfitEnhanced = true;
        Give(p, TimeMedal.Id);
        Host.Seconds(1f);
        Assert.Equal(2, Echoes(p).Length);
        // With the enhanced Echo robe, echo damage is 0.25 × 1.35 = 0.3375.
        Assert.All(Echoes(p), c => Assert.Equal(.25f * 1.35f, c.DamageScale, 4));
        // The medal's aura is the game's Lightning flame, tinted.
        p.EquipOutfit(TimeWardrobe.Id);
        Host.Seconds(.5f);
        var flame = p.GetComponentInChildren<NevesAura>();
        // The aura uses the Lightning slot of the game's NevesAura and shows one sprite.
        Assert.True(flame.auraObjArray[(int)ElementType.Lightning].activeSelf);
        Assert.Single(flame.GetComponentsInChildren<SpriteRenderer>());
    }

    [Fact]
    public void BloodlustRobeStartsAt30HealthStoresKillsInTheSaveHealsOnCritsAndTurnsOverhealIntoShield()
    {
        var p = Spawn(Crush);
        Assert.True(p.EquipOutfit(BloodRobe.Id));
        // The robe sets maximum health to 30.
        Assert.Equal(30, p.health.MaxHealth);
        p.health.CurrentHealthValue = 30;
        for (int i = 0; i < 3; i++) { var e = Game.SpawnEnemy(new Vector2(3 + i, 0)); e.health.TakeDamage(new AttackInfo { damage = 500, entity = p, skillID = Crush }, p); }
        // Three kills store Kills.0 and Kills.1 in the save under the robe's id and player index.
        Assert.Equal(new[] { true, true }, new[] { GameDataManager.gameData.npcDataDictionary[BloodRobe.Id + ".P0.Kills.0"], GameDataManager.gameData.npcDataDictionary[BloodRobe.Id + ".P0.Kills.1"] });
        Hit(p, 10);
        Game.SpawnEnemy(new Vector2(3, 2)).health.TakeDamage(new AttackInfo { damage = 40, isCritical = true, entity = p, skillID = Crush }, p);
        // A hit of 10 drops health from 30 to 20, and a critical hit on an enemy heals it to 22.
        Assert.Equal(22, p.health.CurrentHealthValue);
        p.health.RestoreHealth(40, false, true);
        // Restoring 40 at 22 caps health at 30 and turns the 32 overflow (22 + 40 - 30) into
        // shield.
        Assert.Equal((30, 32), (p.health.CurrentHealthValue, p.health.CurrentShieldValue));
        p.EquipOutfit(TimeWardrobe.Id);
        // Switching to another robe restores maximum health to 100.
        Assert.Equal(100, p.health.MaxHealth);
    }

    [Fact]
    public void MendingWatchHealsHalfAHitsLossOnceEveryEightSeconds()
    {
        var p = Spawn(Crush);
        Give(p, TimeRelics.Mend);
        Hit(p, 20);
        // The first hit takes 100 to 80 and the watch returns half the loss, 10, giving 90.
        Assert.Equal(90, p.health.CurrentHealthValue);
        Hit(p, 20);
        // A second hit within eight seconds gets no heal: 90 - 20 = 70.
        Assert.Equal(70, p.health.CurrentHealthValue);
        Host.Seconds(8f);
        Hit(p, 7);
        // After eight seconds it heals again, rounding half up: 70 - 7 = 63, plus 4, gives 67.
        Assert.Equal(67, p.health.CurrentHealthValue);
    }

    [Fact]
    public void NeedlelessCompassHoldsHealthAtAFifthForTenSecondsWithTwoAlliedEchoesAndRearmsAboveIt()
    {
        var p = Spawn(Crush);
        Give(p, TimeRelics.Needleless);
        Hit(p, 95);
        // A hit of 95 would leave 5, but health is held at 20, a fifth of the maximum of 100.
        Assert.Equal(20, p.health.CurrentHealthValue);
        Host.Frames(2);
        Assert.Equal(2, Echoes(p).Count(c => !c.Hostile));
        Hit(p, 50);
        // For the next ten seconds, further hits cannot take health below 20.
        Assert.Equal(20, p.health.CurrentHealthValue);
        Host.Seconds(10.2f);
        Assert.Empty(Echoes(p));
        Hit(p, 15);
        // Once the hold and its echoes end, damage goes through: 20 - 15 = 5.
        Assert.Equal(5, p.health.CurrentHealthValue);
        p.health.RestoreHealth(95, false, true); Host.Frames(1);
        Hit(p, 90);
        // After healing back to full, the relic rearms and again holds a 90-damage hit at 20.
        Assert.Equal(20, p.health.CurrentHealthValue);
        Host.Seconds(10.2f);
    }

    [Fact]
    public void LeakyHourglassTurnsAFullSignatureIntoAFourSecondTimeStopThatDrainsTheMeter()
    {
        var p = Spawn(Crush, TelveNiaPlugin.DashId, Compass, "PersonalSpaceFoldGate");
        Give(p, TimeRelics.Leaky);
        p.OverdriveProgress = 100f;
        Game.Press(p, 3, Vector2.right);
        Assert.True(ChaosTimeStop.Active);
        // The stop starts with about four seconds left.
        Assert.InRange(ChaosTimeStop.Remaining, 3.9f, Time.time + 4f - Time.time);
        // While the stop runs, the signature in slot 3 cannot be entered.
        Assert.False(p.TransitionToSkill(3));
        Game.Release(p, 3);
        Host.Seconds(2f);
        // Halfway through the stop, the 100-point meter has drained to between 40 and 52.
        Assert.InRange(p.OverdriveProgress, 40f, 52f);
        Assert.False(p.TransitionToSkill(3));
        Host.Seconds(2.1f);
        Assert.False(ChaosTimeStop.Active);
        // When the stop ends, the meter is empty.
        Assert.Equal(0f, p.OverdriveProgress);
    }

    [Fact]
    public void ChronoAstralRingPiecesMergeDropOneAtATimeAndAddOrbsToChronoCrush()
    {
        var p = Spawn(Crush);
        Game.Tap(p, 0, Vector2.right); Host.Frames(2);
        // The orb count from a plain Chrono Crush, used as the baseline for the pieces.
        int plain = Object.FindObjectsOfType<ChronoCrushHoming>().Length;
        Spawn(Crush); p = GameController.activePlayers.Last();
        p.inventory.AddItem(new ChronoBeads(), true, false); p.inventory.AddItem(new ChronoBeads(), true, false);
        // Two pieces stack into one inventory entry with a count of 2.
        Assert.Equal((2, 1), (ChronoBeads.Count(p), p.inventory.itemDict.Count));
        Game.Tap(p, 0, Vector2.right); Host.Frames(2);
        Assert.Equal(plain + 2, Object.FindObjectsOfType<ChronoCrushHoming>().Length);
        Assert.True(p.inventory.DropItem(TimeRelics.Bead));
        Assert.Equal(1, ChronoBeads.Count(p));
        var drop = Object.FindObjectsOfType<ItemDrop>().Single();
        Host.Frames(3);
        Assert.True(drop.showPrompt);
        // The dropped piece becomes a single ItemDrop next to the player. Within three frames it
        // shows its prompt and the count reads 2 again.
        Assert.Equal(2, ChronoBeads.Count(p));
    }

    /// <summary>
    /// The price marker is attached before the frame in which the card draws and prices its skill.
    /// </summary>
    static SkillStoreItem Card(string id) { var c = On<SkillStoreItem>("Card"); c.skillID = id; c.priceMarker = c.gameObject.AddComponent<PriceMarker>(); Host.Frames(1); return c; }

    [Fact]
    public void TimeCardsCost25GemsAndNeedTheMedal()
    {
        var p = Spawn(Crush);
        Player.platWallet.balance = 60;
        var card = Card(Compass);
        Assert.Equal(25, card.Cost);
        // Without the medal the 25-gem card refuses the sale, and the wallet and skills stay
        // unchanged.
        Assert.False(card.Buy(p));
        Assert.Equal(60, Player.platWallet.balance);
        Assert.False(p.HasSkill(Compass));
        Give(p, TimeMedal.Id);
        Assert.True(card.Buy(p));
        Assert.True(Card("PersonalTimeSand").Buy(p));
        // With the medal, two time cards cost 60 - 25 - 25 = 10, and a third is refused.
        Assert.Equal(10, Player.platWallet.balance);
        Assert.True(p.HasSkill(Compass) && p.HasSkill("PersonalTimeSand"));
        Assert.False(Card("PersonalTimeBorrow").Buy(p));
        Assert.Equal(10, Player.platWallet.balance);
    }

    static ItemStoreItem Shelf() { var s = On<ItemStoreItem>("Shelf"); s.priceMarker = s.gameObject.AddComponent<PriceMarker>(); Host.Frames(1); return s; }
    static ItemStoreItem BeadShelf()
    {
        // Draws up to 60 shelves until one offers a ring piece, destroying each miss and waiting a
        // frame before the next draw.
        for (int i = 0; i < 60; i++) { var s = Shelf(); if (s.ID == TimeRelics.Bead) return s; Object.Destroy(s.gameObject); Host.Frames(1); }
        throw new System.Exception("no bead offer");
    }

    [Fact]
    public void WithTheMedalShelvesOfferRingPiecesWhosePriceDoublesEachPurchaseAndItemsCostHalf()
    {
        var p = Spawn(Crush);
        Give(p, TimeMedal.Id);
        RunData.StartRun();
        LootManager.availableItemIDList.Add("CoinCharm");
        Player.goldWallet.balance = 100;
        var first = BeadShelf();
        // The first ring piece costs 13 gold and the second 25, leaving 100 - 13 - 25 = 62 gold
        // and two pieces.
        Assert.Equal(13, first.Cost);
        Assert.True(first.Buy(p));
        var second = BeadShelf();
        Assert.Equal(25, second.Cost);
        Assert.True(second.Buy(p));
        Assert.Equal((62, 2), (Player.goldWallet.balance, ChronoBeads.Count(p)));
        RunData.StartRun();
        Assert.Equal(25, TimeShop.Price);
        var coin = Shelf(); while (coin.ID == TimeRelics.Bead) coin = Shelf();
        Assert.Equal(50, coin.Cost);
    }

    [Fact]
    public void ShopDrawsRefuseTimeContentWithoutTheMedalAndPutItBack()
    {
        var p = Spawn(Crush);
        RunData.StartRun(); SkillStoreItem.currentSkillIDs.Clear();
        // Without the medal nobody in the party qualifies; the message lists each player's medal
        // state.
        Assert.True(!TimeShop.Party(), string.Join(",", GameController.activePlayers.Select(x => x.name + TimeMedal.Has(x) + (x == null))));
        LootManager.availableSkillList.Clear(); LootManager.availableSkillList.AddRange(new[] { Compass, TelveNiaPlugin.SkillId });
        LootManager.availableItemIDList.Clear(); LootManager.availableItemIDList.Add(TimeRelics.Mend);
        // The card skips Compass and draws SkillId. Compass goes back into the pool, and SkillId
        // leaves it.
        Assert.Equal(TelveNiaPlugin.SkillId, Card(null).skillID);
        Assert.Equal(new[] { Compass }, LootManager.availableSkillList);
        // The shelf refuses the Mend relic by deactivating itself, and Mend stays in the item
        // pool.
        var refused = Shelf(); Assert.True(!refused.gameObject.activeSelf, refused.ID);
        Assert.Equal(new[] { TimeRelics.Mend }, LootManager.availableItemIDList);
        Give(p, TimeMedal.Id);
        // With the medal the same pool yields Compass, and the shelf yields Mend once ring-piece
        // draws are skipped.
        Assert.Equal(Compass, Card(null).skillID);
        var shelf = Shelf(); while (shelf.ID == TimeRelics.Bead) shelf = Shelf();
        Assert.Equal(TimeRelics.Mend, shelf.ID);
    }

    static T BossRoom<T, B>(out B boss) where T : BossRoomEventHandler where B : Boss
    {
        // The room sits at (10,0) with the boss as a child carrying its own Health.
        var room = new GameObject("BossRoom"); room.transform.position = new Vector3(10, 0);
        var body = new GameObject("Boss"); body.transform.SetParent(room.transform, false); body.AddComponent<Health>(); boss = body.AddComponent<B>();
        var handler = room.AddComponent<T>(); Host.Frames(1); return handler;
    }

    [Fact]
    public void ACouncilBossDropsOneTimeArcanumForAMedalWearer()
    {
        var p = Spawn(Crush);
        Give(p, TimeMedal.Id);
        var room = BossRoom<BossRoomEventHandler, Boss>(out var boss);
        boss.health.CurrentHealthValue = 0; Host.Frames(2);
        // The private outro is called directly so the arcanum drops without its sequence. The drop
        // lands 1.35 units right of the room.
        HarmonyLib.AccessTools.Method(typeof(BossRoomEventHandler), "BossOutro").Invoke(room, null);
        var drop = Object.FindObjectsOfType<SkillDrop>().Single();
        Assert.True(TimeBook.IsTimeSkill(drop.skillID));
        Assert.Equal(new Vector3(11.35f, 0), drop.transform.position);
    }

    [Fact]
    public void TheThirdFormOfASuperFinalBossGrantsTheNextTimeRewardSavesAndAnnouncesIt()
    {
        var p = Spawn(Compass);
        GameController.stageTitleUI = On<StageTitleUI>("Title");
        for (int fight = 0; fight < 2; fight++)
        {
            BossRoom<FinalBossRoomEventHandler, FinalBoss>(out var boss).enabled = true; boss.superMode = true;
            // Each fight zeroes the super boss's health three times, two frames apart, to get
            // through all three forms.
            for (int form = 0; form < 3; form++) { boss.health.CurrentHealthValue = 0; Host.Frames(2); }
            // The first reward is an arcanum this player never held.
            if (fight == 0) Assert.Equal("Time Trials · " + TextManager.GetSkillName(Crush), GameController.stageTitleUI.currentText);
        }
        Assert.True(GameDataManager.gameData.npcDataDictionary["TelveNia.SuperSura." + Crush]);
        Assert.Equal(1, ChronoBeads.Count(p));
        Assert.Equal("Time Trials · Chrono Astral Ring", GameController.stageTitleUI.currentText);
        // The second reward's key must be written to the save file on disk.
        Assert.Contains("TelveNia.SuperSura." + TimeRelics.Bead, System.IO.File.ReadAllText(GameDataManager.saveFilePath));
        GameController.stageTitleUI = null;
    }

    [Fact]
    public void TheRelicChestUnlocksTheTimeRelics()
    {
        Spawn();
        var chest = On<RelicChestUI>("Chest");
        Assert.Contains(TimeRelics.Mend, chest.relicIDList);
        Assert.Contains(TimeRelics.Leaky, chest.relicIDList);
        Assert.DoesNotContain(TimeMedal.Id, chest.relicIDList);
    }

    [Fact]
    public void RunCountersClearAtRunStartAndEndButSurviveASceneChange()
    {
        var p = Spawn(Crush, TelveNiaPlugin.DashId, Compass, TelveNiaPlugin.BloodId);
        // With the meter at 300, tapping the Blood signature raises maximum health to 102.
        p.OverdriveProgress = 300f;
        Game.Tap(p, 3, Vector2.right); Host.Seconds(1f);
        Assert.True(102 == p.health.MaxHealth, p.OverdriveProgress + " " + p.fsm.currentStateName + " " + ChaosTimeStop.Active + p.assignedSkills[3]?.isSignature);
        var growth = TimeSkillGrowth.For(p);
        growth.ArcanaKills = 3; growth.Returns = 2;
        string scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
        Object.DontDestroyOnLoad(p.gameObject);
        UnityEngine.SceneManagement.SceneManager.LoadScene("RelicRoom"); Host.Frames(2);
        // Kill counts survive a scene change while the latest entry is cleared. Starting or ending
        // a run resets the counters and maximum health.
        Assert.Equal(3, growth.ArcanaKills);
        Assert.Null(growth.Latest);
        RunData.StartRun();
        Assert.Equal((0, 0), (growth.ArcanaKills, growth.Returns));
        RunData.runInProgress = true; RunData.EndRun();
        Assert.Equal(100, p.health.MaxHealth);
        // Reloads the scene that was active before the relic room, so later tests start in it.
        UnityEngine.SceneManagement.SceneManager.LoadScene(scene); Host.Frames(2);
    }

    [Fact]
    public void EverySpellBookGetsTheTimeElementWithItsOwnTabRowPagesAndSevenElementNavigation()
    {
        var p = Spawn(Crush, "PersonalTimeZeroStep", Compass, "PersonalTimeReplay");
        var book = On<SpellBookUI>("SpellBook");
        book.Activate(p);
        var page = book.GetComponentInChildren<SBElementPageUI>(); var info = book.GetComponentInChildren<SBCardInfoPageUI>();
        var time = TimeBook.Element; var emblem = TimeArt.Sprite("time_emblem");
        Sprite Icon(GameObject go) => go.GetComponentsInChildren<UnityEngine.UI.Image>(true).Last().sprite;
        // The Time row shows its name and a count of 12 spells.
        Assert.Equal(("Time", "12"), (page.eleTextDict[time].text, page.eleCounterDict[time].text));
        var tab = info.eleTabDict[time];
        Assert.Equal(("Time", info.eleTabs, "Time"), (tab.name, tab.transform.parent, info.eleTabSelDict[time].name));
        // The Time tab sits on the Fire-to-Chaos line at 1.2 times that distance from Fire.
        Assert.Equal(info.eleTabDict[ElementType.Fire].transform.localPosition + (info.eleTabDict[ElementType.Chaos].transform.localPosition - info.eleTabDict[ElementType.Fire].transform.localPosition) * 1.2f, tab.transform.localPosition);
        Assert.All(new[] { tab, page.eleIconDict[time], info.miniEleIconDict[time], book.transform.Find("InkElements/Time").gameObject }, go => Assert.Same(emblem, Icon(go)));
        Assert.False(book.transform.Find("ElementPageOverlay/Time").gameObject.activeSelf);
        var seen = new List<ElementType>();
        for (int i = 0; i < 7; i++)
        {
            // Resetting lastDirection before each push makes every right input count as one step.
            page.lastDirection = InputDirection.None; p.inputDevice.moveVector = Vector2.right;
            page.HandleElementSelection(p.inputDevice); seen.Add(book.currentElement);
            if (book.currentElement == time) Assert.Equal(SBSpellPageUI.MaxSpellCount, book.spellPageSkills.Count(s => TimeBook.IsTimeSkill(s.skillID)));
        }
        // Seven steps right visit all seven elements in order, with Time between Chaos and Fire;
        // the Time page fills to the maximum spell count.
        Assert.Equal(new[] { ElementType.Air, ElementType.Earth, ElementType.Lightning, ElementType.Water, ElementType.Chaos, time, ElementType.Fire }, seen);
        book.Activate(p);
        // Opening the book again must not add a second Time row.
        Assert.Single(page.eleTrans.GetComponentsInChildren<Transform>().Where(t => t.name == "Time"));
    }

    [Fact]
    public void ThePluginsSpellsComeFirstInTheChaosListsAndStayUnlockedWhenTheGamePullsItsSkillData()
    {
        var p = Spawn();
        var book = On<SpellBookUI>("SpellBook");
        book.Activate(p);
        var chaos = Field<Dictionary<ElementType, List<Player.SkillState>>>(book, "eleSpellDict")[ElementType.Chaos].Select(s => s.skillID).ToList();
        Assert.Contains(Player.UseAquaCooling.staticID, chaos);
        // OrderBy is stable and puts false before true, so the list equals its sorted form only
        // when every plug-in id comes before the game's ids.
        Assert.Equal(chaos.OrderBy(id => TelveNiaPlugin.IndexOf(id) < 0), chaos);
        GameDataManager.gameData.PullSkillData();
        // After the game pulls its saved skill data, the plug-in's skills stay unlocked while the
        // game's AquaCooling stays locked.
        Assert.True(p.GetSkill(TelveNiaPlugin.SkillId).isUnlocked && p.GetSkill(TelveNiaPlugin.BloodId).signatureUnlocked);
        Assert.False(p.GetSkill(Player.UseAquaCooling.staticID).isUnlocked);
    }
}
