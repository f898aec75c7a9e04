/*
 * Defines two run modifiers identified by constant IDs, an empty marker component, and a town NPC
 * that sells one of them for gems. The NPC's Kind selects which modifier it sells. Its dialog
 * index drives the sale: index 3 attempts the purchase, and index 4 ends the conversation. When
 * the run already holds the NPC's modifier, the dialog jumps straight to index 4. As a result,
 * each pact can be bought at most once per run.
 */
using BepInEx;
using HarmonyLib;
using Rewired;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace TelveNia;

public sealed class ChaosHordeRunMod : RunMod
{
    public const string Id = "ChaosHorde3xHalfHpMod";
    /// <summary>
    /// modID must equal Id because IsPurchased finds the modifier with HasMod on this same string.
    /// </summary>
    public ChaosHordeRunMod() { modID = Id; }
}

public sealed class ChaosAtlasRunMod : RunMod
{
    public const string Id = "ChaosAtlas2xScaleMod";
    public ChaosAtlasRunMod() { modID = Id; }
}

/// <summary>
/// Holds no data; only its presence on an object carries meaning.
/// </summary>
internal sealed class ChaosPactProcessed : MonoBehaviour { }

public sealed class ChaosPactElderNpc : Npc
{
    public const int GemCost = 10;

    internal ChaosPactKind Kind;
    /// <summary>
    /// Any Kind other than Horde maps to the Atlas modifier.
    /// </summary>
    private string ModId => Kind == ChaosPactKind.Horde3xHalfHp ? ChaosHordeRunMod.Id : ChaosAtlasRunMod.Id;
    private bool IsPurchased => GameController.runModifier != null && GameController.runModifier.HasMod(ModId);

    public override void Start()
    {
        // Dialog IDs come from neither the object name nor the scene name. The custom dialogs are
        // registered before base.Start runs, so they exist when the NPC starts.
        useObjectNameAsDialogID = false;
        appendSceneNameToDialogID = false;
        ChaosPlazaElders.EnsureDialogsRegistered(TextManager.currentLanguage);
        base.Start();
    }

    public override bool HandleConditionalInteraction()
    {
        ChaosPlazaElders.EnsureDialogsRegistered(TextManager.currentLanguage);
        // The dialog is only pushed forward, so an index of 4 or later is left alone.
        if (IsPurchased && CurrentDialogIndex < 4)
        {
            CurrentDialogIndex = 4;
            return false;
        }

        switch (CurrentDialogIndex)
        {
            case 3:
                // A purchase needs a run modifier and at least GemCost gems. With a balance of 9,
                // the error sound plays and the index stays at 3, so the player can try again.
                if (GameController.runModifier != null && Player.platWallet != null && Player.platWallet.balance >= GemCost)
                {
                    Player.platWallet.Withdraw(GemCost);
                    CurrentDialogIndex = 4;
                    if (Kind == ChaosPactKind.Horde3xHalfHp)
                    {
                        GameController.runModifier.AddMod(new ChaosHordeRunMod());
                        AnnounceBanner(TextManager.currentLanguage == ChaosLang.Chinese ? "群孽契约 · 本局房间敌人×3 生命减半" : "Horde Pact · 3x Room Enemies, 50% HP", new Color(0.95f, 0.42f, 0.72f));
                    }
                    else
                    {
                        GameController.runModifier.AddMod(new ChaosAtlasRunMod());
                        AnnounceBanner(TextManager.currentLanguage == ChaosLang.Chinese ? "迷界契约 · 本局地图房间与结构×2" : "Labyrinth Pact · 2x Map & Structure Scale", new Color(0.45f, 0.76f, 1f));
                    }
                    SoundManager.PlayAudio("MenuBuy", 1.0f, false, -1f, -1f);
                }
                else
                {
                    SoundManager.PlayAudio("MenuError", 1.0f, false, -1f, -1f);
                }
                break;
            case 4:
                // This is the only path that returns true, and it marks the player as leaving.
                playerLeavingDialog = true;
                return true;
        }
        return false;
    }

    private static void AnnounceBanner(string text, Color accent)
    {
        // When there is no stage title UI, the banner is skipped silently.
        if (GameController.stageTitleUI != null)
            GameController.stageTitleUI.Announce(text, 2.2f, 32, Color.white, accent, true);
    }
}
