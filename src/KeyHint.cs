using TMPro;
using UnityEngine;

namespace EnhancedBots
{
    // The key row under the "Every button" hint on the Local Game screen: "F7" over
    // "EASY", and so on. Same colour and font as that hint.
    internal class KeyHint : MonoBehaviour
    {
        /// <summary>
        /// Eight labels: four keys and four words, cloned from the hint text.
        /// </summary>
        private readonly TMP_Text[] labels = new TMP_Text[8];

        // Labels 0-3 are the keys over their own columns, 4-7 the words. The band is the
        // screen's 16:9 inset.
        internal const float KeyY = 0.91f;  // fraction up the band, from the bottom
        internal const float WordY = 0.865f;
        private static readonly string[] Keys = new string[] { "F6", "F7", "F8", "F9" };
        private static readonly string[] Words = new string[] { "REMOVE", "EASY", "MEDIUM", "HARD" };
        private const float Alpha = 0.8f;
        internal static bool Conflict;
        private static readonly Color ErrorRed = new Color(0.9f, 0.18f, 0.18f, 1f);
        private const string ErrorTitle = "ENHANCED BOTS IS OFF";
        private const string ErrorLine = "IT CAN'T RUN WITH SAMPLEDEV'S STICK BOTS. DISABLE ONE OF THEM.";
        private bool conflictShown;
        private TMP_Text source;
        private float searchAt;

        private void Update()
        {
            bool wanted = !MatchmakingHandler.IsNetworkMatch && GameManager.stillInMenu
                && (Conflict || !BotManager.FullOfHumans);
            if (wanted && source == null && Time.unscaledTime >= searchAt) Find();
            // The row hides whenever the source hint is not active, so it follows the screen's
            // visibility.
            if (source != null) wanted &= source.gameObject.activeInHierarchy;
            if (Conflict && labels[0] != null && !conflictShown) ShowConflict();
            for (int i = 0; i < 8; i++)
            {
                // During a conflict only the title and message labels show.
                bool show = wanted && (!Conflict || i == 0 || i == 4);
                if (labels[i] != null && labels[i].gameObject.activeSelf != show) labels[i].gameObject.SetActive(show);
            }
            if (wanted && labels[0] != null) Place();
        }

        private void ShowConflict()
        {
            conflictShown = true;
            labels[0].text = ErrorTitle;
            labels[4].text = ErrorLine;
            // These sizes are fractions of the source size, like the normal labels.
            labels[0].fontSize = source.fontSize * 0.2f;
            labels[4].fontSize = source.fontSize * 0.1f;
            labels[0].color = labels[4].color = ErrorRed;
        }

        private void Find()
        {
            // Searches at most once a second, because FindObjectsOfType scans the whole scene.
            searchAt = Time.unscaledTime + 1f;
            TMP_Text[] all = FindObjectsOfType<TMP_Text>();
            foreach (TMP_Text t in all)
            {
                // Matched by text, case-insensitive, since the hint has no other known handle.
                if (t.text == null || !t.text.ToUpperInvariant().Contains("EVERY BUTTON")) continue;
                source = t;
                conflictShown = false;
                // Fresh labels, however many times the screen is opened.
                for (int j = 0; j < 8; j++) if (labels[j] != null) Destroy(labels[j].gameObject);
                for (int i = 0; i < 8; i++)
                {
                    TMP_Text c = Instantiate(t.gameObject, t.transform.parent).GetComponent<TMP_Text>();
                    // Only the text component stays on the clone.
                    foreach (MonoBehaviour m in c.GetComponents<MonoBehaviour>())
                        if (!(m is TMP_Text)) Destroy(m);
                    c.name = "BotKeyHint" + i;
                    bool isKey = i < 4;
                    c.text = isKey ? Keys[i] : Words[i - 4];
                    c.alignment = TextAlignmentOptions.Center;
                    c.enableWordWrapping = false;
                    c.enableAutoSizing = false;
                    c.fontSize = t.fontSize * (isKey ? 0.30f : 0.17f);
                    Color tft = t.color;
                    tft.a = Alpha;
                    c.color = tft;
                    labels[i] = c;
                }
                break;
            }
        }

        private void Place()
        {
            // Screen-space UI and world-space text are placed differently.
            if (labels[0] is TextMeshProUGUI)
            {
                Canvas root = labels[0].canvas != null ? labels[0].canvas.rootCanvas : null;
                if (root == null) return;
                RectTransform rt = (RectTransform)root.transform;
                // UI text: the labels sit on the root canvas, placed within its 16:9 band.
                Vector2 panel = Band(rt.rect.size.x, rt.rect.size.y);
                for (int i = 0; i < 8; i++)
                {
                    RectTransform rl = labels[i].rectTransform;
                    // Parenting to the root canvas keeps the positions independent of the hint's
                    // own layout.
                    if (rl.parent != rt) rl.SetParent(rt, false);
                    rl.pivot = rl.anchorMin = rl.anchorMax = new Vector2(0.5f, 0.5f);
                    rl.localRotation = Quaternion.identity;
                    rl.localScale = Vector3.one;
                    // Conflict labels are wider so the long message fits without wrapping.
                    rl.sizeDelta = new Vector2(panel.x * (Conflict ? 0.4f : 0.06f), panel.y * 0.10f);
                    rl.anchoredPosition = new Vector2(panel.x * (ColumnX(Column(i)) - 0.5f), panel.y * ((i < 4 ? KeyY : WordY) - 0.5f));
                }
                return;
            }

            // World-space text: the positions are fractions of the main camera's band,
            // placed at the hint's own distance from it.
            Camera cam = Camera.main;
            if (cam == null) return;
            // Depth along the camera's view, so the labels sit in the hint's plane.
            float dist = Vector3.Dot(source.transform.position - cam.transform.position, cam.transform.forward);
            Vector3 origin = cam.ViewportToWorldPoint(new Vector3(0.5f, 0.5f, dist));
            // Assumes an orthographic camera; the view is 2 × orthographicSize high.
            Vector2 band = Band(cam.orthographicSize * 2f * cam.aspect, cam.orthographicSize * 2f);
            for (int i = 0; i < 8; i++)
            {
                Vector3 p = origin
                    + cam.transform.right * (band.x * (ColumnX(Column(i)) - 0.5f))
                    + cam.transform.up * (band.y * ((i < 4 ? KeyY : WordY) - 0.5f));
                labels[i].transform.position = p;
                labels[i].transform.rotation = source.transform.rotation;
            }
        }

        // 16:9 band inside a canvas or camera rect of size (w, h).
        internal static Vector2 Band(float w, float h)
        {
            // A wider screen is letterboxed to 16:9. For example, 2560×1080 gives a band of
            // 1920×1080.
            float bw = Mathf.Min(w, h * 16f / 9f);
            return new Vector2(bw, bw * 9f / 16f);
        }

        // Column centres as fractions of the band.
        internal static float ColumnX(float column)
        {
            // Columns are 0.075 of the band apart, ending at 0.875: 0.65, 0.725, 0.8, 0.875.
            return 0.875f - (3f - column) * 0.075f;
        }

        // In conflict mode both message lines centre between the middle columns.
        private static float Column(int k)
        {
            return Conflict ? 1.5f : k % 4;
        }
    }
}
