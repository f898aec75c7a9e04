/*
 * Registers one extra element through LegendAPI, then grafts it into every spell book UI by
 * cloning the Water element's game objects and storing the clones in the book's own element-keyed
 * dictionaries under the new element value. Register runs once and sets Registered, which every
 * other method and patch checks first, so nothing touches the UI until the element exists. Books
 * that already sit in a loaded scene are patched at once; books activated later are patched by the
 * Activate prefix. Directory navigation, the directory label and the page-forward arrow are
 * handled by Harmony patches that act only when the new element is present. The private fields
 * they need are read through cached reflection handles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace TelveNia
{
    /// <summary>
    /// 时间魔法私有补丁：登记「时间」这一个新元素，并把它接入魔法册的书签、目录与导航。
    /// </summary>
    internal static class TimeBook
    {
        /// <summary>
        /// Used as the registered element name and as the directory label when the language is
        /// Chinese.
        /// </summary>
        internal const string ElementName = "时间";

        /// <summary>运行期由 LegendAPI 分配的元素枚举值，用于写入技能的 element 标记。</summary>
        internal static ElementType Element { get; private set; }

        /// <summary>元素是否已成功登记（禁用 LegendAPI 时保持为假）。</summary>
        internal static bool Registered { get; private set; }

        /// <summary>时间私有技能。</summary>
        internal static bool IsTimeSkill(string id)
        {
            // A fixed list of skill ids, with the remaining ids decided by
            // TelveNiaPlugin.IsSpaceSkill.
            return id == "PersonalChaosChronoCrushBasic"
                || id == "PersonalTimeZeroStep"
                || id == "PersonalTimeBorrow"
                || id == "PersonalTimeSand"
                || id == "PersonalTimeReplay"
                || id == "PersonalTimeCompass"
                || id == "PersonalTimeForesightDash"
                || id == "PersonalTimeD4C"
                || TelveNiaPlugin.IsSpaceSkill(id);
        }

        /// <summary>
        /// Must run only once per session: nothing here stops a second call from registering a
        /// second element and overwriting Element.
        /// </summary>
        internal static void Register()
        {
            var emblem = TimeArt.Sprite("time_emblem");
            Element = LegendAPI.Elements.Register(new LegendAPI.ElementInfo
            {
                name = ElementName,
                color = new Color(0.62f, 0.38f, 0.96f, 1f),
                icon = emblem,
                iconInk = emblem,
            });
            // Set before the two calls below, because EnsureNewSpellManagerEntry and
            // EnsureSpellBookBookmark return at once while Registered is false.
            Registered = true;
            EnsureNewSpellManagerEntry();
            // FindObjectsOfTypeAll also returns prefabs and assets that are not in any scene, so
            // the scene check limits patching to live instances.
            foreach (var book in Resources.FindObjectsOfTypeAll<SpellBookUI>())
            {
                if (book != null && book.gameObject.scene.IsValid())
                    EnsureSpellBookBookmark(book);
            }
        }

        /// <summary>
        /// Keyed by source sprite instance id, tone and stamp flag, so each recolored variant is
        /// built once; entries are never removed.
        /// </summary>
        private static readonly Dictionary<string, Sprite> RecoloredCache = new Dictionary<string, Sprite>();

        /// <summary>
        /// The nested type is private, so it is looked up by name; if it is absent, every Sb* field
        /// that depends on it stays null and each use below is null-guarded.
        /// </summary>
        private static readonly Type SbObjRefType =
            typeof(SpellBookUI).GetNestedType("SpellBookObjRef", BindingFlags.NonPublic);

        /// <summary>
        /// Holds the book's SpellBookObjRef instance, from which the fields below are read.
        /// </summary>
        private static readonly FieldInfo SbRefField = AccessTools.Field(typeof(SpellBookUI), "sbRef");
        private static readonly FieldInfo SbInfoPageField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "infoPage") : null;
        private static readonly FieldInfo SbElementPageField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "elementPage") : null;
        private static readonly FieldInfo SbEleOverlayField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "elementPageOverlay") : null;
        private static readonly FieldInfo SbElePageDictField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "elePageDict") : null;
        private static readonly FieldInfo SbInkObjField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "inkElementsObj") : null;
        private static readonly FieldInfo SbInkDictField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "eleInkIconDict") : null;
        private static readonly FieldInfo SbMoreRightField =
            SbObjRefType != null ? AccessTools.Field(SbObjRefType, "moreRightGuide") : null;

        /// <summary>
        /// Maps each element to its skill list; used only to count pages for the new element.
        /// </summary>
        private static readonly FieldInfo SbEleSpellDictField = AccessTools.Field(typeof(SpellBookUI), "eleSpellDict");
        private static readonly FieldInfo SbCurPageIdxField = AccessTools.Field(typeof(SpellBookUI), "currentSpellPageIndex");
        /// <summary>
        /// Invoked before directory navigation; its bool result decides whether the move goes
        /// ahead.
        /// </summary>
        private static readonly MethodInfo PreHandleSelMethod = AccessTools.Method(typeof(SBPlayerUI), "PreHandleSelection");
        /// <summary>
        /// Invoked after a directory move to finish the selection change.
        /// </summary>
        private static readonly MethodInfo PostHandleSelMethod = AccessTools.Method(typeof(SBPlayerUI), "PostHandleSelection");

        [HarmonyPatch(typeof(SpellBookUI), "Activate")]
        private static class InjectTimeBookmarkOnActivatePatch
        {
            /// <summary>
            /// Runs before every Activate; calling it again is harmless because each step first
            /// checks whether the element is already in the relevant dictionary.
            /// </summary>
            private static void Prefix(SpellBookUI __instance)
            {
                TimeBook.EnsureSpellBookBookmark(__instance);
            }
        }

        [HarmonyPatch(typeof(SpellBookUI), "LoadSpellPage")]
        private static class FixTimeSpellPageGuidesPatch
        {
            private static void Postfix(SpellBookUI __instance, bool overdriveMode)
            {
                // Only acts on the new element's normal spell pages; overdrive pages and the other
                // elements keep their original arrow handling.
                if (!TimeBook.Registered || overdriveMode || __instance == null || __instance.currentElement != TimeBook.Element) return;

                object sbObj = TimeBook.SbRefField?.GetValue(__instance);
                GameObject moreRight = TimeBook.SbMoreRightField?.GetValue(sbObj) as GameObject;
                var itemsDict = TimeBook.SbEleSpellDictField?.GetValue(__instance) as Dictionary<ElementType, List<Player.SkillState>>;
                // If the field cannot be found, the page index is taken as 0, so the arrow is
                // hidden only when the element has a single page.
                int currentPageIdx = TimeBook.SbCurPageIdxField != null ? (int)TimeBook.SbCurPageIdxField.GetValue(__instance) : 0;

                if (moreRight != null && itemsDict != null && itemsDict.TryGetValue(TimeBook.Element, out var items))
                {
                    // Zero-based index of the last page; for example, with a page size of 8, 17
                    // spells give (17-1)/8 = 2 (pages 0 to 2), and an empty list gives 0.
                    int lastPageIdx = Mathf.Max(0, (items.Count - 1) / SBSpellPageUI.MaxSpellCount);
                    // On or past the last page there is nothing further to turn to, so the arrow
                    // is hidden.
                    if (currentPageIdx >= lastPageIdx)
                    {
                        moreRight.SetActive(false);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(SBElementPageUI), "SetElementEntries")]
        private static class LocalizeTimeElementRowPatch
        {
            private static void Postfix(SBElementPageUI __instance)
            {
                // The row text is rewritten after each SetElementEntries call, so a label set
                // elsewhere is replaced here.
                if (!TimeBook.Registered || __instance == null || __instance.eleTextDict == null) return;
                if (__instance.eleTextDict.TryGetValue(TimeBook.Element, out var text) && text != null)
                {
                    text.text = TextManager.currentLanguage == ChaosLang.Chinese ? ElementName : "Time";
                }
            }
        }

        [HarmonyPatch(typeof(SBElementPageUI), "HandleElementSelection")]
        private static class SevenElementDirectoryNavigationPatch
        {
            private static bool Prefix(SBElementPageUI __instance, ChaosInputDevice inputDev)
            {
                // Returning true lets the original handler run whenever the directory row for the
                // new element has not been built.
                if (!TimeBook.Registered || __instance == null || __instance.eleIconDict == null || !__instance.eleIconDict.ContainsKey(TimeBook.Element))
                    return true;

                var inputDir = Globals.GetInputDirection(inputDev.GetMoveVector());
                // If PreHandleSelection rejects the input, the original handler is still skipped;
                // if the method was not found, navigation goes ahead.
                if (TimeBook.PreHandleSelMethod != null && !(bool)TimeBook.PreHandleSelMethod.Invoke(__instance, new object[] { inputDir }))
                    return false;

                // Directory order with the new element last; it must match the row order laid out
                // in SetupElementDirectoryEntry.
                var elemOrder = new ElementType[]
                {
                    ElementType.Fire, ElementType.Air, ElementType.Earth, ElementType.Lightning, ElementType.Water, ElementType.Chaos,
                    TimeBook.Element
                };
                int curIdx = Array.IndexOf(elemOrder, __instance.currentElement);
                // An element outside this list falls back to the page's own index, clamped to 0 to
                // 6.
                if (curIdx < 0) curIdx = Mathf.Clamp(__instance.currentElementIndex, 0, elemOrder.Length - 1);

                bool navigated = false;
                if (inputDir == InputDirection.Left)
                {
                    navigated = true;
                    // Adding Length before subtracting keeps the result non-negative: from Fire
                    // (0), Left gives (0+7-1)%7 = 6, the new element.
                    curIdx = (curIdx + elemOrder.Length - 1) % elemOrder.Length;
                }
                else if (inputDir == InputDirection.Right)
                {
                    navigated = true;
                    // Wraps forward: from the new element (6), Right gives 7%7 = 0, Fire.
                    curIdx = (curIdx + 1) % elemOrder.Length;
                }

                if (navigated)
                {
                    // The index, the element and the book's current element are kept in step so
                    // the book opens the element the directory shows.
                    __instance.currentElementIndex = curIdx;
                    __instance.currentElement = elemOrder[curIdx];
                    if (__instance.spellBookUI != null)
                        __instance.spellBookUI.currentElement = __instance.currentElement;

                    // Rebuilds the rows, which also runs the label postfix again.
                    __instance.SetElementEntries();
                    TimeBook.PostHandleSelMethod?.Invoke(__instance, null);
                }
                // Always false: the original handler never runs once the new row exists, so inputs
                // other than Left and Right do nothing here.
                return false;
            }
        }

        internal static void EnsureNewSpellManagerEntry()
        {
            // NewSpellManager and its dictionary may not exist yet; the entry is added again on a
            // later call.
            if (!Registered || Player.NewSpellManager == null || Player.NewSpellManager.elementUnlockCount == null) return;
            if (!Player.NewSpellManager.elementUnlockCount.ContainsKey(Element))
            {
                // Starts the new element at zero unlocks so lookups keyed by it find an entry.
                Player.NewSpellManager.elementUnlockCount[Element] = 0;
            }
        }

        internal static void EnsureSpellBookBookmark(SpellBookUI book)
        {
            if (!Registered || book == null || SbRefField == null) return;
            // Repeated here because books can activate before the first check succeeds.
            EnsureNewSpellManagerEntry();

            object sbObj = SbRefField.GetValue(book);
            // A book that has not set up its reference object is skipped; the next Activate tries
            // again.
            if (sbObj == null) return;

            var emblem = TimeArt.Sprite("time_emblem");

            // 1. 元素页覆盖层上的元素图标
            var elePageDict = SbElePageDictField?.GetValue(sbObj) as Dictionary<ElementType, GameObject>;
            GameObject overlayPanel = SbEleOverlayField?.GetValue(sbObj) as GameObject;
            // The overlay icon is cloned only once; if the dictionary already has the element,
            // this step is skipped.
            if (elePageDict != null && overlayPanel != null && !elePageDict.ContainsKey(Element))
            {
                if (elePageDict.TryGetValue(ElementType.Water, out var waterIconTemplate) && waterIconTemplate != null)
                {
                    var timeIcon = UnityEngine.Object.Instantiate(waterIconTemplate, overlayPanel.transform);
                    timeIcon.name = "Time";
                    // Recolored without the stamp, because the stamp is meant only for bookmark
                    // shells.
                    RecolorHierarchyImages(timeIcon, selectedTone: false, addClockStamp: false);
                    // Created hidden, like the other overlay icons until the book selects one.
                    timeIcon.SetActive(false);
                    elePageDict[Element] = timeIcon;
                }
            }

            // 2. 墨迹元素图标、信息页书签与元素目录
            var inkElementsDict = SbInkDictField?.GetValue(sbObj) as Dictionary<ElementType, GameObject>;
            GameObject inkElementsObj = SbInkObjField?.GetValue(sbObj) as GameObject;
            if (inkElementsDict != null && inkElementsObj != null)
            {
                GameObject inkIcon;
                // Also rebuilds when the stored entry is a destroyed or null object.
                if (!inkElementsDict.TryGetValue(Element, out inkIcon) || inkIcon == null)
                {
                    if (inkElementsDict.TryGetValue(ElementType.Water, out var waterInkIconTemplate) && waterInkIconTemplate != null)
                    {
                        inkIcon = UnityEngine.Object.Instantiate(waterInkIconTemplate, inkElementsObj.transform);
                        inkIcon.name = "Time";
                        inkIcon.SetActive(false);
                        inkElementsDict[Element] = inkIcon;
                    }
                }
                // The emblem is set again on every call, even on an icon that already exists.
                if (inkIcon != null)
                {
                    var img = inkIcon.GetComponent<UnityEngine.UI.Image>();
                    if (img != null) { img.sprite = emblem; img.color = Color.white; }
                }
            }

            var infoPage = SbInfoPageField?.GetValue(sbObj) as SBCardInfoPageUI;
            // The info-page bookmarks and the directory row each guard themselves against
            // duplicates.
            if (infoPage != null) SetupCardInfoBookmarks(infoPage, emblem);

            var elementPage = SbElementPageField?.GetValue(sbObj) as SBElementPageUI;
            if (elementPage != null) SetupElementDirectoryEntry(elementPage, emblem);
        }

        /// <summary>
        /// Builds three bookmark objects (normal, selected, new-marker) as one group, and the small
        /// detail icon separately.
        /// </summary>
        private static void SetupCardInfoBookmarks(SBCardInfoPageUI infoPage, Sprite emblem)
        {

            // 时间书签以水元素书签为模板复制，排在六个原版书签之后。
            if (infoPage.eleTabDict != null && !infoPage.eleTabDict.ContainsKey(Element) &&
                infoPage.eleTabDict.TryGetValue(ElementType.Water, out var waterTabTemplate) && waterTabTemplate != null &&
                infoPage.eleTabSelDict != null && infoPage.eleTabSelDict.TryGetValue(ElementType.Water, out var waterSelTemplate) && waterSelTemplate != null &&
                infoPage.eleNewTabDict != null && infoPage.eleNewTabDict.TryGetValue(ElementType.Water, out var waterNewTemplate) && waterNewTemplate != null)
            {
                // All three Water templates must exist, otherwise no bookmark is made, so the
                // three dictionaries never hold only part of the set.
                var tabObj = UnityEngine.Object.Instantiate(waterTabTemplate, infoPage.eleTabs);
                tabObj.name = "Time";
                // The stamp flag reaches only the root image of the clone; see
                // RecolorHierarchyImages.
                RecolorHierarchyImages(tabObj, selectedTone: false, addClockStamp: true);
                AttachOrReplaceBookmarkIcon(tabObj.transform, emblem, selected: false);
                infoPage.eleTabDict[Element] = tabObj;

                var selObj = UnityEngine.Object.Instantiate(waterSelTemplate, infoPage.eleSelTabs);
                selObj.name = "Time";
                RecolorHierarchyImages(selObj, selectedTone: true, addClockStamp: true);
                AttachOrReplaceBookmarkIcon(selObj.transform, emblem, selected: true);
                // The selected tab starts hidden, so only the normal tab shows until the element
                // is chosen.
                selObj.SetActive(false);
                infoPage.eleTabSelDict[Element] = selObj;

                // eleNewTabDict stores Image components, so the clone is made from its GameObject
                // and the Image is stored back.
                var newObj = UnityEngine.Object.Instantiate(waterNewTemplate.gameObject, infoPage.eleNewTabMarkers);
                newObj.name = "Time";
                var newImg = newObj.GetComponent<UnityEngine.UI.Image>();
                // The new-marker starts off; showing it is left to the existing book code.
                if (newImg != null) newImg.enabled = false;
                infoPage.eleNewTabDict[Element] = newImg;

                // Runs only when the bookmark is first created, so positions are shifted once per
                // info page.
                ArrangeSevenBookmarks(infoPage);
            }


            // 图鉴详情上方的小元素图标同样复制水元素模板。
            if (infoPage.miniEleIconDict != null && infoPage.miniElementIcons != null)
            {
                GameObject miniTemplate;
                // The icon is rebuilt when missing or destroyed; the emblem is then set again on
                // every call.
                if (!infoPage.miniEleIconDict.TryGetValue(Element, out var miniIcon) || miniIcon == null)
                {
                    if (infoPage.miniEleIconDict.TryGetValue(ElementType.Water, out miniTemplate) && miniTemplate != null)
                    {
                        miniIcon = UnityEngine.Object.Instantiate(miniTemplate, infoPage.miniElementIcons);
                        miniIcon.name = "Time";
                        miniIcon.SetActive(false);
                        infoPage.miniEleIconDict[Element] = miniIcon;
                    }
                }
                if (miniIcon != null)
                {
                    var img = miniIcon.GetComponent<UnityEngine.UI.Image>();
                    if (img != null) { img.sprite = emblem; img.color = Color.white; }
                }
            }
        }

        private static void ArrangeSevenBookmarks(SBCardInfoPageUI infoPage)
        {
            // Fire is slot 0 and Chaos is slot 5; the new element becomes slot 6.
            var order = new[] { ElementType.Fire, ElementType.Air, ElementType.Earth, ElementType.Lightning, ElementType.Water, ElementType.Chaos, Element };
            if (!infoPage.eleTabDict.TryGetValue(ElementType.Fire, out var fire) ||
                !infoPage.eleTabDict.TryGetValue(ElementType.Chaos, out var chaos) || fire == null || chaos == null) return;

            Vector3 start = fire.transform.localPosition;
            // 把原版首尾书签的跨度放大后均分为七个位置，
            // 同时作用到书签、选中页与既有更新标记，避免共用原点。
            Vector3 step = (chaos.transform.localPosition - start) * 1.12f / 6f;
            for (int i = 0; i < order.Length; i++)
            {
                var element = order[i];
                // Missing tabs are skipped but keep their slot, so the gaps stay even.
                if (!infoPage.eleTabDict.TryGetValue(element, out var tab) || tab == null) continue;
                var oldPos = tab.transform.localPosition;
                var target = start + step * i;
                var delta = target - oldPos;
                tab.transform.localPosition = target;

                if (infoPage.eleTabSelDict.TryGetValue(element, out var sel) && sel != null)
                {
                    // The new selected tab was cloned from Water's, so it takes Water's x and z
                    // and only the new y.
                    if (element == Element && infoPage.eleTabSelDict.TryGetValue(ElementType.Water, out var waterSel) && waterSel != null)
                    {
                        sel.transform.localPosition = new Vector3(
                            waterSel.transform.localPosition.x, target.y, waterSel.transform.localPosition.z);
                    }
                    else
                    {
                        // Original selected tabs move by the same y change as their tab, so their
                        // offset from the tab is kept.
                        sel.transform.localPosition += new Vector3(0, delta.y, 0);
                    }
                }
                if (infoPage.eleNewTabDict.TryGetValue(element, out var newMark) && newMark != null)
                {
                    if (element == Element && infoPage.eleNewTabDict.TryGetValue(ElementType.Water, out var waterNew) && waterNew != null)
                    {
                        newMark.transform.localPosition = new Vector3(
                            waterNew.transform.localPosition.x, target.y, waterNew.transform.localPosition.z);
                    }
                    else
                    {
                        // Same rule as the selected tabs: only y shifts, so each marker keeps its
                        // offset from its tab.
                        newMark.transform.localPosition += new Vector3(0, delta.y, 0);
                    }
                }
            }
        }

        private static void AttachOrReplaceBookmarkIcon(Transform tabTrans, Sprite emblem, bool selected)
        {
            if (tabTrans == null || emblem == null) return;
            var tabImage = tabTrans.GetComponent<UnityEngine.UI.Image>();
            // GetComponentsInChildren includes the tab itself, so its own Image is excluded; true
            // also includes inactive children.
            foreach (var child in tabTrans.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (child != null && child != tabImage)
                {
                    child.sprite = emblem;
                    child.color = Color.white;
                    // Only the first inner Image gets the emblem; a crest is added only when there
                    // is none.
                    return;
                }
            }

            // 无内部徽记节点时才补一个小纹章，避免直接点亮大书签。
            var go = new GameObject("TimeTabCrest");
            var rect = go.AddComponent<RectTransform>();
            rect.SetParent(tabTrans, false);
            var parentRect = tabTrans as RectTransform;
            // Example: a 30x40 tab gives min 30 x 0.64 = 19.2, within 14 to 28; a 50x60 tab gives
            // 32, clamped to 28; a tab without a RectTransform uses 18.
            float size = parentRect != null ? Mathf.Clamp(Mathf.Min(parentRect.rect.width, parentRect.rect.height) * 0.64f, 14f, 28f) : 18f;
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 0.5f);
            // The selected shell gets a 2-pixel left shift, while the normal shell stays centered.
            rect.anchoredPosition = new Vector2(selected ? -2f : 0f, 0f);
            rect.sizeDelta = new Vector2(size, size);
            var image = go.AddComponent<UnityEngine.UI.Image>();
            image.sprite = emblem;
            image.color = Color.white;
            // Not a raycast target, so clicks pass through the crest to the tab.
            image.raycastTarget = false;
        }

        private static void SetupElementDirectoryEntry(SBElementPageUI elementPage, Sprite emblem)
        {
            // Finding the element already in eleIconDict means the row was built before, which
            // makes repeat calls do nothing.
            if (elementPage.eleTrans == null || elementPage.eleIconDict == null || elementPage.eleIconDict.ContainsKey(Element)) return;

            var water = elementPage.eleTrans.Find("Water");
            var fire = elementPage.eleTrans.Find("Fire");
            var chaos = elementPage.eleTrans.Find("Chaos");
            // Fire and Chaos are needed to lay out the seven rows; Water is needed as the copy
            // source.
            if (water == null || fire == null || chaos == null) return;

            var directoryObj = UnityEngine.Object.Instantiate(water.gameObject, elementPage.eleTrans);
            directoryObj.name = "Time";
            var icon = directoryObj.transform.Find("ElementIcon")?.gameObject;
            var selectedIcon = directoryObj.transform.Find("ElementSelIcon")?.gameObject;
            var label = directoryObj.transform.Find("ElementText")?.GetComponent<UnityEngine.UI.Text>();
            var counter = directoryObj.transform.Find("ElementCounter")?.GetComponent<UnityEngine.UI.Text>();
            var marker = directoryObj.transform.Find("NewMarker")?.GetComponent<UnityEngine.UI.Image>();
            // A clone missing any expected child is destroyed before anything is registered, so
            // the dictionaries never point at a partial row.
            if (icon == null || selectedIcon == null || label == null || counter == null || marker == null)
            {
                UnityEngine.Object.Destroy(directoryObj);
                return;
            }

            var iconImage = icon.GetComponent<UnityEngine.UI.Image>();
            if (iconImage != null) { iconImage.sprite = emblem; iconImage.color = Color.white; }
            var selImage = selectedIcon.GetComponent<UnityEngine.UI.Image>();
            // The selected icon gets a warm tint instead of plain white.
            if (selImage != null) { selImage.sprite = emblem; selImage.color = new Color(1f, 0.94f, 0.72f, 1f); }
            selectedIcon.SetActive(false);
            marker.enabled = false;
            label.text = TextManager.currentLanguage == ChaosLang.Chinese ? ElementName : "Time";

            // From here the new element is in eleIconDict, which makes the navigation prefix take
            // over HandleElementSelection.
            elementPage.eleIconDict[Element] = icon;
            elementPage.eleIconSelDict[Element] = selectedIcon;
            elementPage.eleTextDict[Element] = label;
            elementPage.eleCounterDict[Element] = counter;
            elementPage.eleNewDict[Element] = marker;

            // 水元素目录行是复制源；七行在火与混沌的跨度上重新均分。
            var dirOrder = new[] { "Fire", "Air", "Earth", "Lightning", "Water", "Chaos", "Time" };
            Vector3 start = fire.localPosition;
            // Same method as the bookmarks with a 1.1 stretch: slot i is start + step x i, and
            // slot 6 sits 1.1 x the original Fire-to-Chaos span from Fire.
            Vector3 step = (chaos.localPosition - start) * 1.1f / 6f;
            for (int i = 0; i < dirOrder.Length; i++)
            {
                // Find returns the first child with that name; the clone was renamed to "Time"
                // above, so it is found as the last row.
                var t = elementPage.eleTrans.Find(dirOrder[i]);
                if (t != null) t.localPosition = start + step * i;
            }
        }

        private static void RecolorHierarchyImages(GameObject root, bool selectedTone, bool addClockStamp)
        {
            if (root == null) return;
            // Includes inactive children, so hidden parts of the clone are recolored too.
            foreach (var image in root.GetComponentsInChildren<UnityEngine.UI.Image>(true))
            {
                if (image == null) continue;
                if (image.sprite != null)
                {
                    image.sprite = RecolorToChronoSprite(
                        image.sprite,
                        selectedTone,
                        addClockStamp && ReferenceEquals(image.gameObject, root));
                }
                // The color is reset to white so a tint from the template does not shift the new
                // purple pixels.
                image.color = Color.white;
            }
        }

        /// <summary>
        /// 把书签外壳的像素重映射为紫色时间色调，保留原图的高光和暗部层次。
        /// </summary>
        private static Sprite RecolorToChronoSprite(Sprite source, bool selectedTone, bool wipeInnerWatermark)
        {
            // Sprites without a texture are returned unchanged and are not cached.
            if (source == null || source.texture == null) return source;
            // Example key: an instance id of 1234, the normal tone and the stamp give
            // "1234:dim:1".
            string key = source.GetInstanceID() + (selectedTone ? ":sel:" : ":dim:") + (wipeInnerWatermark ? "1" : "0");
            if (RecoloredCache.TryGetValue(key, out var cached) && cached != null) return cached;

            var texture = source.texture;
            var textureRect = source.textureRect;
            var spriteRect = source.rect;
            // The clamps keep the read area inside the texture: with a 256-wide texture, x = 250
            // and width = 10 give sourceX 250 and sourceW 6.
            int sourceX = Mathf.Clamp(Mathf.RoundToInt(textureRect.x), 0, texture.width - 1);
            int sourceY = Mathf.Clamp(Mathf.RoundToInt(textureRect.y), 0, texture.height - 1);
            int sourceW = Mathf.Clamp(Mathf.RoundToInt(textureRect.width), 1, texture.width - sourceX);
            int sourceH = Mathf.Clamp(Mathf.RoundToInt(textureRect.height), 1, texture.height - sourceY);

            // 图集中带边缘的精灵可能被修剪过，原始矩形大于 textureRect。保留
            // 修剪量（而不是只取修剪后的宽高）以免重做时把轮廓拉伸成方形。
            int outW = Mathf.Max(sourceW, Mathf.RoundToInt(spriteRect.width));
            int outH = Mathf.Max(sourceH, Mathf.RoundToInt(spriteRect.height));
            // Example: a 32x32 sprite rect, a 28x30 texture rect and an offset of (2,1) give a
            // 32x32 output with the pixels placed at (2,1); outside that area stays transparent.
            int dstX = Mathf.Clamp(Mathf.RoundToInt(source.textureRectOffset.x), 0, outW - sourceW);
            int dstY = Mathf.Clamp(Mathf.RoundToInt(source.textureRectOffset.y), 0, outH - sourceH);

            // 原贴图可能不可读，先经临时 RenderTexture 读回像素。
            var readable = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.ARGB32);
            // The previous active render texture is restored in finally, so other rendering is not
            // left pointing at the temporary one.
            var prev = RenderTexture.active;
            Color[] pixels;
            try
            {
                Graphics.Blit(texture, readable);
                RenderTexture.active = readable;
                var full = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, mipChain: false);
                full.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
                full.Apply(false, false);
                pixels = full.GetPixels(sourceX, sourceY, sourceW, sourceH);
                // The full-size copy is needed only to extract the sprite's area and is destroyed
                // afterwards.
                UnityEngine.Object.Destroy(full);
            }
            finally
            {
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(readable);
            }

            // Starts as all default Color (0,0,0,0), so skipped pixels and trimmed margins stay
            // transparent.
            var recolored = new Color[outW * outH];
            Color wash = selectedTone ? new Color(0.46f, 0.25f, 0.86f, 1f) : new Color(0.34f, 0.18f, 0.68f, 1f);
            Color glow = selectedTone ? new Color(0.62f, 0.39f, 0.98f, 1f) : new Color(0.48f, 0.28f, 0.84f, 1f);
            Color gold = selectedTone ? new Color(1.0f, 0.88f, 0.48f, 1f) : new Color(0.9f, 0.72f, 0.36f, 1f);
            for (int y = 0; y < sourceH; y++)
            {
                for (int x = 0; x < sourceW; x++)
                {
                    Color p = pixels[y * sourceW + x];
                    // Pixels with alpha of 0.01 or less are left transparent.
                    if (p.a <= 0.01f) continue;
                    Color.RGBToHSV(p, out _, out float s, out float v);
                    // Alpha above 0.15 snaps to opaque, while fainter edge pixels keep their own
                    // alpha.
                    float a = p.a > 0.15f ? 1f : p.a;
                    Color mapped;
                    // 徽记中心的高亮浅色图案洗成紫色，避免与时间纹章叠在一起。
                    if (wipeInnerWatermark
                        && x > sourceW * 0.22f && x < sourceW * 0.78f
                        && y > sourceH * 0.2f && y < sourceH * 0.8f
                        && v > 0.62f && s < 0.45f)
                    {
                        mapped = glow;
                    }
                    else if (v < 0.18f) mapped = new Color(0.14f, 0.07f, 0.24f, a);
                    else if (v > 0.8f) mapped = Color.Lerp(glow, gold, Mathf.Clamp01((v - 0.76f) * 3.8f));
                    else if (s > 0.1f) mapped = Color.Lerp(wash, glow, Mathf.Clamp01((v - 0.2f) / 0.6f));
                    else mapped = Color.Lerp(p, glow, 0.45f);
                    // The lerps carry the alpha of the palette colors, so the snapped alpha is set
                    // again here.
                    mapped.a = a;
                    // Offsets each source pixel by the trim offset inside the larger output.
                    recolored[(dstY + y) * outW + (dstX + x)] = mapped;
                }
            }

            var tex = new Texture2D(outW, outH, TextureFormat.RGBA32, mipChain: false);
            // Point filtering and clamping keep pixel edges sharp and stop bleed at the borders.
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.SetPixels(recolored);
            // The CPU copy is dropped after upload; the pixels are not read again.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            // The source pivot is in pixels and Sprite.Create wants it normalized: a pivot of
            // (16,16) in a 32x32 output gives (0.5,0.5).
            var pivot = new Vector2(outW > 0 ? source.pivot.x / outW : 0.5f, outH > 0 ? source.pivot.y / outH : 0.5f);
            // Pixels per unit and the nine-slice border are carried over, so the sprite keeps its
            // size and slicing in the UI.
            var sprite = Sprite.Create(tex, new Rect(0, 0, outW, outH), pivot, source.pixelsPerUnit, 0, SpriteMeshType.FullRect, source.border);
            RecoloredCache[key] = sprite;
            return sprite;
        }
    }
}
