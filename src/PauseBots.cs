/*
 * Puts a row of four buttons (remove a bot, add an easy, medium or hard bot) beneath the game's
 * pause menu and keeps it in step with the menu's slide animation. A Harmony postfix on
 * PauseManager.Start only hands the instance over through Pending, and the next LateUpdate builds
 * the row by cloning the menu's button mask and its Options button and stripping the game's
 * scripts from the clones. After that, every LateUpdate turns the main buttons' animated height
 * into a 0–1 progress and shows or hides the row. While the row is shown, it places the row on
 * KeyHint's columns, dims faces that can't act and links controller navigation between the main
 * buttons and the row. Presses go to BotManager.AddBot or RemoveBot.
 */
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace EnhancedBots
{
    internal class PauseBots : MonoBehaviour
    {
        static readonly string[] Words = { "REMOVE", "EASY", "MEDIUM", "HARD" };
        /// <summary>
        /// Reads the pause animation's private baseY, the resting y of the main mask that Progress
        /// measures from.
        /// </summary>
        static readonly AccessTools.FieldRef<CodeStateAnimation, float> baseY = AccessTools.FieldRefAccess<CodeStateAnimation, float>("baseY");

        /// <summary>
        /// Sizes are in the menu's UI units; RowY is a fraction of KeyHint's band height.
        /// </summary>
        const float Width = 134, Height = 80, RowY = 0.891f, Margin = 12;
        const float WordSize = 36, BotSize = 55, DimAlpha = 0.45f;
        /// <summary>
        /// Set by the Start postfix and consumed once by LateUpdate, so each new PauseManager gets
        /// its row rebuilt.
        /// </summary>
        internal static PauseManager Pending;

        readonly Button[] buttons = new Button[4];
        readonly CanvasGroup[] faces = new CanvasGroup[4];
        /// <summary>
        /// Cache of the main menu's buttons; mainsCount starting at -1 forces Wire to fill it on
        /// first use.
        /// </summary>
        readonly List<Button> mains = new List<Button>();
        int mainsCount = -1;
        PauseManager pause;
        RectTransform menu, mainMask, mainButtons, mask, row;
        /// <summary>
        /// origin is the main button the selection last left to enter the row, and entry is the row
        /// button last pressed; both steer Wire's navigation.
        /// </summary>
        Button origin, entry;
        GameObject lastSelected;
        bool wired;
        BotManager manager;

        void Build(PauseManager pm)
        {
            // Everything tied to the previous pause menu is reset first, because a rebuild
            // replaces its buttons.
            pause = pm;
            mask = null;
            origin = entry = null;
            lastSelected = null;
            wired = false;
            mainsCount = -1;
            mainMask = pm.pauseAnim == null ? null : pm.pauseAnim.transform as RectTransform;
            menu = mainMask == null ? null : mainMask.parent as RectTransform;
            mainButtons = mainMask == null ? null : mainMask.Find("Buttons") as RectTransform;
            Transform optionsButton = mainButtons == null ? null : mainButtons.Find("Options");
            // Without the menu and its Options button there is nothing to clone; mask stays null,
            // which makes LateUpdate skip all later work.
            if (menu == null || optionsButton == null)
            {
                Plugin.Log.LogWarning("Pause menu not found: no bot buttons.");
                return;
            }

            // The holder is inactive, so the clones made under it stay inactive while the game's
            // scripts are stripped from them.
            GameObject holder = new GameObject("EnhancedBotsHolder");
            holder.SetActive(false);
            holder.transform.SetParent(menu, false);

            mask = (RectTransform)Instantiate(mainMask.gameObject, holder.transform, false).transform;
            mask.name = "EnhancedBots.BotMask";
            // Empties the cloned mask of its copied main buttons, keeping only the mask object
            // itself.
            for (int i = mask.childCount - 1; i >= 0; i--)
            {
                Object.DestroyImmediate(mask.GetChild(i).gameObject);
            }

            Strip(mask.gameObject);
            // Centred anchors and pivot make the anchoredPosition set in Place an offset from the
            // menu's centre.
            mask.anchorMin = mask.anchorMax = mask.pivot = new Vector2(0.5f, 0.5f);
            mask.localScale = Vector3.one;
            GameObject rowGO = new GameObject("Buttons", typeof(RectTransform));
            row = (RectTransform)rowGO.transform;
            row.SetParent(mask, false);
            row.anchorMin = row.anchorMax = row.pivot = new Vector2(0.5f, 0.5f);
            row.sizeDelta = Vector2.zero;

            for (int i = 0; i < 4; i++)
            {
                GameObject copy = Instantiate(optionsButton.gameObject, row, false);
                copy.name = "Bot" + Words[i];
                Strip(copy);
                RectTransform rt = (RectTransform)copy.transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(Width, Height);
                rt.localScale = Vector3.one;

                TextMeshProUGUI label = copy.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    label.enableAutoSizing = false;
                    label.enableWordWrapping = false;
                    label.fontSize = WordSize;
                    // Negative line spacing pulls the smaller BOT line up under the word; a label
                    // reads, for example, EASY over BOT at 55% of size 36.
                    label.lineSpacing = -28f;
                    label.alignment = TextAlignmentOptions.Center;
                    label.text = Words[i] + "\n<size=" + BotSize + "%>BOT</size>";
                    // A CanvasGroup on the label lets Dim fade only the text; it neither takes
                    // input nor blocks raycasts, so clicks still reach the button.
                    faces[i] = label.gameObject.AddComponent<CanvasGroup>();
                    faces[i].interactable = false;
                    faces[i].blocksRaycasts = false;
                }

                buttons[i] = copy.GetComponent<Button>();
                // Copying the loop variable gives each listener its own index; capturing i
                // directly would leave every listener with its final value, 4.
                int which = i;
                buttons[i].onClick.AddListener(delegate { Press(which); });
            }

            mask.SetParent(menu, false);
            // Placed right after the main mask among its siblings, so it draws above it.
            mask.SetSiblingIndex(mainMask.GetSiblingIndex() + 1);
            // The mask has already been moved out, so only the empty holder is destroyed.
            Object.Destroy(holder);
            mask.gameObject.SetActive(false);
            foreach (Button b in buttons)
            {
                TMP_Text t = b.GetComponentInChildren<TMP_Text>(true);
                if (t != null)
                {
                    // Rebuilds the text meshes now that every label's settings and text have
                    // changed.
                    t.ForceMeshUpdate();
                }
            }
        }

        // Every MonoBehaviour from the game's own assembly, except the animation itself.
        static void Strip(GameObject g)
        {
            // Game scripts are recognised by sharing PauseManager's assembly; Unity's own
            // components such as Button stay.
            System.Reflection.Assembly game = typeof(PauseManager).Assembly;
            MonoBehaviour[] all = g.GetComponentsInChildren<MonoBehaviour>(true);
            foreach (MonoBehaviour item in all)
            {
                if (item != null && item.GetType().Assembly == game && !(item is CodeAnimation))
                {
                    Object.DestroyImmediate(item);
                }
            }

            foreach (Button b in g.GetComponentsInChildren<Button>(true))
            {
                // A fresh click event drops listeners copied along with the Options button, and
                // navigation None keeps Unity's automatic navigation off the clones until Wire
                // sets explicit links.
                b.onClick = new Button.ButtonClickedEvent();
                b.navigation = new Navigation { mode = Navigation.Mode.None };
            }
        }

        void LateUpdate()
        {
            if (Pending != null)
            {
                PauseManager pm = Pending;
                Pending = null;
                // A failed build sets mask to null so every later frame returns early instead of
                // failing again.
                try { Build(pm); }
                catch (System.Exception e) { Plugin.Log.LogError("Building the pause menu's bot buttons failed: " + e); mask = null; }
            }

            if (mask == null || pause == null)
            {
                return;
            }

            if (manager == null)
            {
                manager = GetComponent<BotManager>();
            }

            // Progress is forced to 0, hiding the row, when there is no BotManager, in network
            // matches, or when BotManager reports it is full of humans; the 0.001 threshold keeps
            // a barely started animation from showing it.
            float p = manager != null && !MatchmakingHandler.IsNetworkMatch && !BotManager.FullOfHumans ? Progress() : 0f;
            bool open = p > 0.001f;
            if (mask.gameObject.activeSelf != open)
            {
                mask.gameObject.SetActive(open);
            }

            // Once the game unpauses, none of our buttons may stay selected in the event system.
            if (!PauseManager.isPaused)
            {
                ClearOurSelection();
            }

            if (!open)
            {
                // Unwire runs once per close; wired stays false until the row opens again.
                if (wired)
                {
                    Unwire();
                }

                return;
            }

            // Track runs before Wire so origin already names the main button the selection just
            // came from.
            Place(p);
            Dim();
            Track();
            Wire();
        }

        // What fraction of the way the main buttons are up: their mask's y over the state animation's amplitude.
        float Progress()
        {
            // Example: baseY 0, a span of 200 and the mask at y 100 give 0.5. A span under 1 unit
            // is too small to divide by, so state1 alone then decides between 0 and 1.
            CodeStateAnimation anim = pause.pauseAnim;
            float span = anim.curve2.Evaluate(1) * anim.multiplier2;
            if (Mathf.Abs(span) < 1f)
            {
                return anim.state1 ? 0f : 1f;
            }

            return (mainMask.anchoredPosition.y - baseY(anim)) / span;
        }

        void Place(float p)
        {
            // Columns 0 and 3 mark the outer edges. Example: a band 1000 wide with those columns
            // at 0.2 and 0.8 gives left -300 and right 300, so the mask is 600 + 134 + 24 = 758
            // wide and 80 + 24 = 104 high.
            Vector2 band = KeyHint.Band(menu.rect.size.x, menu.rect.size.y);
            float left = (KeyHint.ColumnX(0) - 0.5f) * band.x;
            float right = (KeyHint.ColumnX(3) - 0.5f) * band.x;
            float rowY = (RowY - 0.5f) * band.y;
            float height = Height + Margin * 2f;
            mask.sizeDelta = new Vector2(right - left + Width + Margin * 2f, height);
            // At p 0 the mask sits one full height above rowY and slides down to rowY as p reaches
            // 1.
            Vector2 at = new Vector2((left + right) * 0.5f, rowY + (1f - p) * height);
            mask.anchoredPosition = at;
            Vector3 scale = mainMask.localScale;
            mask.localScale = scale;
            // Offsetting the row by the mask's own position, divided by the mask's scale, brings
            // the row's origin back to the menu's centre, so the buttons keep fixed spots while
            // only the mask moves.
            row.localPosition = new Vector3(-at.x / Safe(scale.x), -at.y / Safe(scale.y), 0f);
            for (int i = 0; i < 4; i++)
            {
                ((RectTransform)buttons[i].transform).anchoredPosition = new Vector2((KeyHint.ColumnX(i) - 0.5f) * band.x, rowY);
            }
        }

        /// <summary>
        /// Guards the divisions in Place against a collapsed scale by falling back to 1.
        /// </summary>
        static float Safe(float v) => Mathf.Abs(v) < 1e-3f ? 1f : v;

        void Dim()
        {
            // REMOVE is shown at full strength while any bot exists; the three add buttons are
            // full only while input is ready and fewer than 4 places are taken. Alpha is written
            // only when it changes.
            bool remove = BotManager.Bots.Count > 0, add = Ready() && Taken() < 4;
            for (int i = 0; i < 4; i++)
            {
                if (faces[i] != null)
                {
                    float a = (i == 0 ? remove : add) ? 1f : DimAlpha;
                    if (faces[i].alpha != a)
                    {
                        faces[i].alpha = a;
                    }
                }
            }
        }

        void ClearOurSelection()
        {
            EventSystem es = EventSystem.current;
            GameObject current = es != null ? es.currentSelectedGameObject : null;
            if (current == null)
            {
                return;
            }

            // Only a selection on one of our buttons is cleared; the game's own selection is left
            // alone.
            for (int i = 0; i < buttons.Length; i++)
            {
                if (buttons[i] != null && buttons[i].gameObject == current)
                {
                    es.SetSelectedGameObject(null);
                    return;
                }
            }
        }

        static bool Ready() => ControllerHandler.Instance != null && InControl.InputManager.IsSetup && !MatchmakingHandler.IsNetworkMatch;

        static int Taken()
        {
            // Counts every player plus each bot that has no player yet. Example: 2 players and one
            // bot still without a player give 3, so one more bot may be added.
            ControllerHandler h = ControllerHandler.Instance;
            int taken = h.players.Count;
            foreach (BotDevice d in BotManager.Bots)
            {
                if (BotManager.PlayerFor(h, d) == null)
                {
                    taken++;
                }
            }

            return taken;
        }

        void Press(int k)
        {
            // Presses outside the pause menu, or while input isn't ready, do nothing.
            if (manager == null || !Ready() || !PauseManager.isPaused)
            {
                return;
            }

            // Remembered so Wire sends the main buttons' right move back to the row button last
            // used.
            entry = buttons[k];
            if (k == 0)
            {
                // REMOVE takes the newest bot, the last in the list; with no bots it does nothing.
                if (BotManager.Bots.Count > 0)
                {
                    manager.RemoveBot(BotManager.Bots[BotManager.Bots.Count - 1]);
                }

                return;
            }

            // k of 1, 2 and 3 maps to Easy, Medium and Hard; once 4 places are taken the press is
            // ignored.
            if (Taken() < 4)
            {
                manager.AddBot(k == 1 ? Skill.Easy : k == 2 ? Skill.Medium : Skill.Hard);
            }
        }

        int Index(GameObject go)
        {
            // Returns -1 for null or any object that isn't one of the four row buttons.
            if (go == null)
            {
                return -1;
            }

            for (int i = 0; i < 4; i++)
            {
                if (buttons[i] != null && buttons[i].gameObject == go)
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// A main button is a direct child of the menu's Buttons container that carries a Button.
        /// </summary>
        bool IsMain(GameObject go) => go != null && go.transform.parent == mainButtons && go.GetComponent<Button>() != null;

        void Track()
        {
            EventSystem es = EventSystem.current;
            GameObject current = es != null ? es.currentSelectedGameObject : null;
            if (current == lastSelected)
            {
                return;
            }

            // origin is recorded only on the move from a main button into the row, so later moves
            // inside the row keep it.
            if (Index(current) >= 0 && IsMain(lastSelected))
            {
                origin = lastSelected.GetComponent<Button>();
            }

            lastSelected = current;
        }

        void Wire()
        {
            // The cache is refilled only when the number of children changes.
            if (mainButtons.childCount != mainsCount)
            {
                mainsCount = mainButtons.childCount;
                mains.Clear();
                foreach (Transform t in mainButtons)
                {
                    Button b = t.GetComponent<Button>();
                    if (b != null)
                    {
                        mains.Add(b);
                    }
                }
            }

            // The row is entered at the last pressed button, or at REMOVE if none was pressed.
            Button land = entry != null ? entry : buttons[0];
            foreach (Button b in mains)
            {
                if (b == null)
                {
                    continue;
                }

                Navigation n = b.navigation;
                // Only explicit navigation whose right link is empty or already points into the
                // row is redirected, so a main button's own right link is never overwritten.
                if (n.mode == Navigation.Mode.Explicit && n.selectOnRight != land && (n.selectOnRight == null || Index(n.selectOnRight.gameObject) >= 0))
                {
                    n.selectOnRight = land;
                    b.navigation = n;
                }
            }

            // Left from REMOVE and down from every row button lead back to origin while it is
            // active, else to the topmost active main button.
            Selectable above = origin != null && origin.isActiveAndEnabled ? origin : FirstMain();
            for (int i = 0; i < 4; i++)
            {
                Navigation n = buttons[i].navigation;
                Selectable left = i == 0 ? above : buttons[i - 1];
                Selectable right = i < 3 ? buttons[i + 1] : null;
                // The navigation is assigned only when it differs, avoiding a write every frame.
                if (n.mode != Navigation.Mode.Explicit || n.selectOnLeft != left || n.selectOnRight != right || n.selectOnDown != above || n.selectOnUp != null)
                {
                    buttons[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = left, selectOnRight = right, selectOnDown = above };
                }
            }

            wired = true;
        }

        Selectable FirstMain()
        {
            Button first = null;
            foreach (Button b in mains)
            {
                // The highest local y wins; the result is null when no main button is active.
                if (b != null && b.isActiveAndEnabled && (first == null || b.transform.localPosition.y > first.transform.localPosition.y))
                {
                    first = b;
                }
            }

            return first;
        }

        void Unwire()
        {
            wired = false;
            foreach (Button b in mains)
            {
                if (b == null)
                {
                    continue;
                }

                Navigation n = b.navigation;
                // Only right links that point into the row are cleared, leaving the game's own
                // links as they are.
                if (n.selectOnRight != null && Index(n.selectOnRight.gameObject) >= 0)
                {
                    n.selectOnRight = null;
                    b.navigation = n;
                }
            }
        }
    }

    [HarmonyPatch(typeof(PauseManager), "Start")]
    static class PauseBotsStartPatch
    {
        static void Postfix(PauseManager __instance)
        {
            // Only stores the instance; building waits for the next LateUpdate.
            PauseBots.Pending = __instance;
        }
    }
}
