// Stand-in for the game's own classes (the global namespace of its main assembly): a plain ship
// terminal that parses typed words into nodes and shows them, the round with its levels and the
// ship's monitor, the clock, the HUD and the settings menus. Only what the plug-in and the example
// host call. Methods the plug-in patches are not inlined.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public enum LevelWeatherType { None = -1, DustClouds, Rainy, Stormy, Foggy, Flooded, Eclipsed }

public class Item : ScriptableObject
{
    public string itemName;
    public int creditsWorth, minValue, maxValue;
}

public class SpawnableItemWithRarity
{
    public Item spawnableItem;
    public int rarity;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName = "", LevelDescription = "", riskLevel = "";
    public int levelID;
    public bool planetHasTime = true, spawnEnemiesAndScrap = true;
    public float DaySpeedMultiplier = 1f;
    public int OffsetFromGlobalTime;
    public LevelWeatherType currentWeather = LevelWeatherType.None;
    public int minScrap, maxScrap;
    public List<SpawnableItemWithRarity> spawnableScrap = new();
    public List<SpawnableEnemyWithRarity> Enemies = new(), OutsideEnemies = new();
}

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    public int buyRerouteToMoon = -1;
    public int displayPlanetInfo = -1;
    public int itemCost;
    public int buyItemIndex = -1;
    public int shipUnlockableID = -1;
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions = new CompatibleNoun[0];
    public bool persistentImage;
    public Texture displayTexture;
    public VideoClip displayVideo;
}

public class TerminalKeyword : ScriptableObject
{
    public string word = "";
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns = new CompatibleNoun[0];
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
    // 0: the page shown when the player begins using the terminal; 1: a word the parser can't place;
    // 2: too few credits.
    public List<TerminalNode> specialNodes = new();
}

public class Terminal : MonoBehaviour
{
    public TerminalNodesList terminalNodes;
    public TMP_InputField screenText;
    public TextMeshProUGUI topRightText;
    public Scrollbar scrollBarVertical;
    public Canvas terminalUIScreen;
    public Light terminalLight;
    public RenderTexture playerScreenTexHighRes;
    public RawImage terminalImage;
    public Texture displayingPersistentImage;
    public SelectableLevel[] moonsCatalogueList = new SelectableLevel[0];
    public Item[] buyableItemsList = new Item[0];
    public int[] itemSalesPercentages = new int[0];
    public bool terminalInUse;
    public int textAdded;
    public string currentText = "";
    public TerminalNode currentNode;
    public int groupCredits;
    private int totalCostOfItems;
    private bool modifyingText;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        screenText.onValueChanged.AddListener(TextChanged);
    }

    /// <summary>
    /// Empty here, while the game's terminal does its per-frame screen and input work in Update.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }

    // Text the game writes itself is not counted as typed.
    private void TextChanged(string newText)
    {
        if (modifyingText) { modifyingText = false; currentText = newText; return; }
        textAdded = Mathf.Max(0, textAdded + newText.Length - currentText.Length);
        currentText = newText;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        if (terminalNodes.specialNodes.Count > 0) LoadNewNode(terminalNodes.specialNodes[0]);
        screenText.ActivateInputField();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal(bool syncTerminalInUse = true)
    {
        terminalInUse = false;
        screenText.DeactivateInputField();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0) return;
        var node = ParsePlayerSentence();
        if (node != null)
        {
            if (node.buyRerouteToMoon == -2) totalCostOfItems = node.itemCost;
            if (node.buyRerouteToMoon >= 0) Route(node);
            else LoadNewNode(node);
        }
        textAdded = 0;
        screenText.ActivateInputField();
    }

    // A confirmed route: paid for, then the ship heads to that level.
    private void Route(TerminalNode node)
    {
        if (groupCredits < totalCostOfItems && terminalNodes.specialNodes.Count > 2)
        {
            LoadNewNode(terminalNodes.specialNodes[2]);
            return;
        }
        // Credits drop and the level changes on this machine alone; in the game a confirmed route
        // goes through a server call that syncs the credits and the new level to all players.
        groupCredits -= totalCostOfItems;
        StartOfRound.Instance.ChangeLevel(node.buyRerouteToMoon);
        LoadNewNode(node);
    }

    // The typed words are the last textAdded characters of the screen. A word names a keyword when
    // it is the keyword or, from three letters on, begins it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(Mathf.Max(0, screenText.text.Length - textAdded));
        var words = typed.ToLowerInvariant().Split(' ', System.StringSplitOptions.RemoveEmptyEntries)
            .Select(w => new string(w.Where(char.IsLetterOrDigit).ToArray())).Where(w => w.Length > 0).ToArray();
        if (words.Length == 0) return null;
        if (currentNode != null && currentNode.terminalOptions.Length > 0)
        {
            var option = currentNode.terminalOptions.FirstOrDefault(o => Matches(o.noun, words[0]));
            if (option != null) return option.result;
            if (currentNode.overrideOptions) return Unknown();
        }
        var keyword = Find(words[0]);
        if (keyword == null) return Unknown();
        if (keyword.isVerb)
        {
            if (words.Length < 2) return keyword.specialKeywordResult ?? Unknown();
            var noun = keyword.compatibleNouns.FirstOrDefault(n => Matches(n.noun, words[1]));
            return noun?.result ?? Unknown();
        }
        if (keyword.defaultVerb != null)
        {
            var noun = keyword.defaultVerb.compatibleNouns.FirstOrDefault(n => n.noun == keyword);
            if (noun != null) return noun.result;
        }
        return keyword.specialKeywordResult ?? Unknown();
    }

    private TerminalNode Unknown() => terminalNodes.specialNodes.Count > 1 ? terminalNodes.specialNodes[1] : null;

    private TerminalKeyword Find(string word) =>
        terminalNodes.allKeywords.FirstOrDefault(k => k.word == word) ??
        (word.Length >= 3 ? terminalNodes.allKeywords.FirstOrDefault(k => k.word.StartsWith(word)) : null);

    private static bool Matches(TerminalKeyword keyword, string word) =>
        keyword != null && (keyword.word == word || word.Length >= 3 && keyword.word.StartsWith(word));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null) return;
        modifyingText = true;
        string text = node.clearPreviousText ? "\n\n\n" + node.displayText : "\n\n" + screenText.text + "\n\n" + node.displayText;
        screenText.text = TextPostProcess(text, node);
        modifyingText = false;
        currentText = screenText.text;
        textAdded = 0;
        currentNode = node;
        if (terminalImage != null) terminalImage.enabled = node.displayTexture != null;
    }

    // Fills the placeholders of a node's text.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        // The game fills many more placeholders than the ones replaced here; any other bracketed
        // tag stays in the text as written.
        var sb = new StringBuilder(modifiedDisplayText);
        int moon = 0;
        for (int i = modifiedDisplayText.IndexOf("[planetTime]"); i >= 0 && moon < moonsCatalogueList.Length; i = sb.ToString().IndexOf("[planetTime]"), moon++)
        {
            var weather = moonsCatalogueList[moon].currentWeather;
            sb.Remove(i, "[planetTime]".Length).Insert(i, weather == LevelWeatherType.None ? "" : $"({weather})");
        }
        var store = new StringBuilder();
        for (int i = 0; i < buyableItemsList.Length; i++)
        {
            int sale = i < itemSalesPercentages.Length ? itemSalesPercentages[i] : 100;
            store.Append($"\n* {buyableItemsList[i].itemName}  //  Price: ${buyableItemsList[i].creditsWorth * sale / 100}");
            if (sale < 100) store.Append($"  ({100 - sale}% OFF!)");
        }
        return sb.Replace("[buyableItemsList]", store.ToString())
            .Replace("[totalCost]", "$" + totalCostOfItems)
            .Replace("[companyBuyingPercent]", Mathf.RoundToInt(StartOfRound.Instance.companyBuyingRate * 100) + "%")
            .Replace("[playerCredits]", "$" + groupCredits)
            .Replace("[currentPlanetTime]", (node.displayPlanetInfo >= 0 ? StartOfRound.Instance.levels[node.displayPlanetInfo] : StartOfRound.Instance.currentLevel).planetHasTime ? "day" : "no time")
            .ToString();
    }
}

public class StartOfRound : MonoBehaviour
{
    public static StartOfRound Instance { get; set; }
    public SelectableLevel[] levels = new SelectableLevel[0];
    public SelectableLevel currentLevel;
    public float companyBuyingRate = 1f;
    public bool inShipPhase = true;
    public TextMeshProUGUI screenLevelDescription;
    public EndOfGameStats gameStats = new();

    private void Awake() => Instance = this;

    public void ChangeLevel(int levelID)
    {
        currentLevel = levels[levelID];
        SetMapScreenInfoToCurrentLevel();
    }

    // The ship monitor's description of the level it orbits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMapScreenInfoToCurrentLevel()
    {
        screenLevelDescription.text = $"ORBITING: {currentLevel.PlanetName}\n{currentLevel.LevelDescription}\nWEATHER: {currentLevel.currentWeather}";
    }
}

public class EndOfGameStats
{
    public int daysSpent;
}

public class TimeOfDay : MonoBehaviour
{
    public static TimeOfDay Instance { get; set; }
    public float totalTime = 1000f;
    public float globalTimeSpeedMultiplier = 1f;
    private void Awake() => Instance = this;
}

public class HUDElement
{
    public CanvasGroup canvasGroup;
    public float targetAlpha = 1f;
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance { get; set; }
    public HUDElement PlayerInfo, Inventory, Tooltips, Clock, Compass, InstabilityCounter;
    public TextMeshProUGUI weightCounter;
    public Image PTTIcon;
    public TextMeshProUGUI[] controlTipLines = new TextMeshProUGUI[0];

    private void Awake() => Instance = this;

    // Each element eases toward the alpha the game wants for it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        foreach (var e in new[] { PlayerInfo, Inventory, Tooltips, Clock, Compass, InstabilityCounter })
            if (e?.canvasGroup != null) e.canvasGroup.alpha = Mathf.MoveTowards(e.canvasGroup.alpha, e.targetAlpha, Time.deltaTime * 5f);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; set; }
    public string currentSaveFileName = "LCSaveFile1";
    private void Awake() => Instance = this;
}

public enum SettingsOptionType { MotionBlur, CameraShake }

public class SettingsOption : MonoBehaviour
{
    public SettingsOptionType optionType;
}

public class MenuManager : MonoBehaviour
{
    /// <summary>
    /// Empty here, whereas the game's main menu sets itself up in Start.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class QuickMenuManager : MonoBehaviour
{
    /// <summary>
    /// Empty here, while in the game this Start prepares the pause menu.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : MonoBehaviour { }
}
