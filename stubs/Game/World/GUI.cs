// Stand-in for the game's HUD and menu classes (the game is not available here): GUIManager with the HUD
// pieces the project clones or reads and the pause menu (it prints when it opens or closes), the menu-window
// base, the end screen, the backpack wheel and the localisation lookup. Plain fields the host fills; the host
// sets GUIManager.instance (Awake also does).
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

// Runs after the characters have read this frame's buttons, so UpdatePaused sees the pause press of its own frame.
[DefaultExecutionOrder(100)]
public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public Canvas hudCanvas;
    public CanvasGroup hudCanvasGroup;
    public Canvas letterboxCanvas;

    public GameObject throwGO;
    public Image throwBar;
    public Gradient throwGradient = new Gradient();

    public GameObject fogRises;
    public GameObject lavaRises;

    public TextMeshProUGUI heroDayText;
    public TextMeshProUGUI interactNameText;
    public TextMeshProUGUI interactPromptText;

    public BackpackWheel backpackWheel;
    public InventoryItemUI[] items = new InventoryItemUI[0];

    public GameObject friendUseItemProgressPrefab;
    public Transform friendProgressTF;

    public ScreenVFX heatSVFX;
    public ScreenVFX sunscreenSVFX;
    public bool photosensitivity;

    public EndScreen endScreen;
    public EndgameCounter endgame;

    public bool pauseMenuOpen;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }

    private void Update()
    {
        UpdatePaused();
    }

    // The pause key opens the pause menu, or closes it when it is open.
    public void UpdatePaused()
    {
        Character local = Character.localCharacter;
        if (local == null || local.input == null || !local.input.pauseWasPressed)
        {
            return;
        }
        local.input.pauseWasPressed = false;
        pauseMenuOpen = !pauseMenuOpen;
        Debug.Log(pauseMenuOpen ? "[Game] pause menu opened" : "[Game] pause menu closed");
    }
}

public class MenuWindow : MonoBehaviour
{
    public static List<MenuWindow> AllActiveWindows = new List<MenuWindow>();

    public virtual bool openOnStart => false;
    public virtual bool selectOnOpen => true;
    public virtual bool closeOnPause => true;
    public virtual bool closeOnUICancel => true;
    public virtual bool blocksPlayerInput => true;
    public virtual bool showCursorWhileOpen => true;
    public virtual bool autoHideOnClose => true;
    public virtual GameObject panel => gameObject;

    public bool isOpen { get; private set; }

    protected virtual void Start()
    {
        if (openOnStart)
        {
            Open();
        }
    }

    protected virtual void Update()
    {
    }

    public void Open()
    {
        isOpen = true;
        if (panel != null)
        {
            panel.SetActive(true);
        }
        if (!AllActiveWindows.Contains(this))
        {
            AllActiveWindows.Add(this);
        }
    }

    public void Close()
    {
        isOpen = false;
        AllActiveWindows.Remove(this);
        if (autoHideOnClose && panel != null)
        {
            panel.SetActive(false);
        }
    }
}

public class EndScreen : MonoBehaviour
{
    public static EndScreen instance;

    public bool isOpen;
    public Transform WaitingForPlayersUI;
    public CanvasGroup canvasGroup;
    public GameObject deadBanner;
    public GameObject peakBanner;
    public GameObject miniWinBanner;
    public GameObject yourFriendsWonBanner;

    private void Awake()
    {
        if (instance == null)
        {
            instance = this;
        }
    }
}

public class EndgameCounter : MonoBehaviour
{
    public CanvasGroup loseGroup;
    public CanvasGroup winGroup;
}

public class AscentUI : MonoBehaviour
{
    public TextMeshProUGUI text;
}

public class ScreenVFX : MonoBehaviour
{
}

public class BackpackWheel : MonoBehaviour
{
    public BackpackWheelSlice[] slices = new BackpackWheelSlice[0];
    public TextMeshProUGUI chosenItemText;
    public RawImage currentlyHeldItem;
    public GameObject fuelGauge;
    public BackpackWheelSlice jetpackSlice;
}

public class BackpackWheelSlice : MonoBehaviour
{
    public Button button;
    public RawImage image;
}

public class InventoryItemUI : MonoBehaviour
{
    public GameObject fuelBar;
    public Image fuelBarFill;
}

public static class LocalizedText
{
    public enum Language
    {
        English,
        SimplifiedChinese,
        TraditionalChinese
    }

    public static Language CURRENT_LANGUAGE = Language.English;

    // The game's text for a key in the current language; no table is loaded here, so the key itself.
    public static string GetText(string id, bool printDebug = true)
    {
        return id;
    }
}
