// Stand-in for the game's match flow and menus: the game manager (menu, fight, restart), matchmaking, map
// selection, the pause menu and its animations, the lobby's online room and the options.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class MatchmakingHandler
{
    public static bool IsNetworkMatch;
}

public static class OptionsHolder
{
    public static int HP = 100;
    public static int pickup;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public static bool inFight, stillInMenu = true;
    public float LastAppliedScale = 1f;

    void Awake() { Instance = this; }

    // The round ends when at most one player is left alive.
    public void PlayerDied()
    {
        int alive = 0;
        foreach (Controller c in ControllerHandler.Instance.players)
            if (c != null && !c.GetComponent<CharacterInformation>().isDead) alive++;
        if (alive <= 1) AllButOnePlayersDied();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AllButOnePlayersDied() { inFight = false; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartGame() { SceneManager.LoadScene(SceneManager.GetActiveScene().name); }
}

public class SingleMapUI : MonoBehaviour { public int MapIndex; }

public class LevelSelection : MonoBehaviour
{
    public List<int> halloweenLevels = new List<int>();
    public List<SingleMapUI> levels = new List<SingleMapUI>();
}

public class MapSelectionHandler : MonoBehaviour
{
    // A random level of those that LevelSelection knows and the blacklist does not name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public SingleMapUI GetRandomLevel(bool mustBeActive, List<string> blacklistArg = null)
    {
        LevelSelection s = FindObjectOfType<LevelSelection>();
        if (s == null) return null;
        List<SingleMapUI> open = s.levels.FindAll(l => l != null && (!mustBeActive || l.gameObject.activeInHierarchy)
            && (blacklistArg == null || !blacklistArg.Contains(l.MapIndex.ToString())));
        return open.Count == 0 ? null : open[Random.Range(0, open.Count)];
    }
}

// Raises the main buttons while the game is paused.
public class PauseManager : MonoBehaviour
{
    public static bool isPaused;
    public CodeStateAnimation pauseAnim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    void Update() { if (pauseAnim != null) pauseAnim.state1 = !isPaused; }
}

public class CodeAnimation : MonoBehaviour { }

// Moves its RectTransform's y from the rest position (state1) to rest + curve2 × multiplier2 over 0.25 s.
public class CodeStateAnimation : CodeAnimation
{
    public AnimationCurve curve2 = AnimationCurve.Linear(0, 0, 1, 1);
    public float multiplier2 = 400f;
    public bool state1 = true;
    private float baseY, t;

    void Awake() { baseY = ((RectTransform)transform).anchoredPosition.y; }

    void Update()
    {
        t = Mathf.Clamp01(t + (state1 ? -Time.unscaledDeltaTime : Time.unscaledDeltaTime) / 0.25f);
        RectTransform rt = (RectTransform)transform;
        rt.anchoredPosition = new Vector2(rt.anchoredPosition.x, baseY + curve2.Evaluate(t) * multiplier2);
    }
}

public class OnlineRoom : MonoBehaviour
{
    public bool hasStarted;
    private Vector3 doorStart;
    private bool playersInOnlineRoom;
}

public class OnlineBox : MonoBehaviour { }
