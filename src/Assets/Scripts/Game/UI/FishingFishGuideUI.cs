/*
 * A button toggles a modal species guide that is built each time it opens and destroyed when it
 * closes. Opening saves and then zeroes Time.timeScale, pauses AudioListener and marks the cast
 * controller with SetFishGuideOpen. It then lists the distinct species from the spawner's profiles
 * as buttons, each of which fills a detail text. Closing, by the button, Escape or disabling the
 * component, restores the saved time scale and audio pause and clears the controller's flag.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>鱼类图鉴：列出本场景鱼群使用的鱼种；打开时钓鱼和QTE暂停，关闭后继续。</summary>
[DisallowMultipleComponent]
public sealed class FishingFishGuideUI : MonoBehaviour
{
    public FishingCastController Cast;
    public FishZoneSpawner Spawner;
    public Button GuideButton;
    public GameFrontEndSettings Settings;

    private GameObject panel;
    private TMP_Text detail;
    private float previousTimeScale;
    private bool previousAudioPause;

    public bool IsOpen { get; private set; }
    /// <summary>
    /// Opening is refused during scene loads, open menus, an ended session, an open catch summary,
    /// a recall, or when the controller already reports a guide open.
    /// </summary>
    private bool CanOpen { get { return isActiveAndEnabled && !GameSceneFlow.IsLoading && !GameFrontEnd.IsMenuOpen && Cast != null && Cast.isActiveAndEnabled && !Cast.IsSessionEnded && !Cast.IsCatchSummaryOpen && !Cast.IsFishGuideOpen && !Cast.IsRecalling; } }

    private void OnEnable() { if (GuideButton != null) GuideButton.onClick.AddListener(ToggleGuide); }
    private void Update()
    {
        // The button stays interactable while the guide is open so the same button can close it.
        if (GuideButton != null) GuideButton.interactable = IsOpen || CanOpen;
        if (IsOpen && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame) CloseGuide();
    }

    private void ToggleGuide()
    {
        UIAudioPlayer.PlayClick();
        if (IsOpen) CloseGuide();
        else OpenGuide();
    }

    private bool OpenGuide()
    {
        if (IsOpen || !CanOpen) return false;
        // Settings are loaded from Resources only when none were assigned.
        if (Settings == null) Settings = Resources.Load<GameFrontEndSettings>("FrontEnd/GameFrontEndSettings");
        // The current values are saved before being overwritten, so closing restores whatever was
        // in effect, not a fixed 1 and false.
        previousTimeScale = Time.timeScale; previousAudioPause = AudioListener.pause;
        IsOpen = true; Cast.SetFishGuideOpen(true); Time.timeScale = 0f; AudioListener.pause = true;
        // Null profiles and profiles without a definition are skipped, and Distinct lists a
        // species shared by several profiles once; a missing spawner gives an empty list and a
        // count of 0.
        FishSpeciesDefinition[] species = Spawner == null || Spawner.FishProfiles == null ? new FishSpeciesDefinition[0]
            : Spawner.FishProfiles.Where(p => p != null && p.Definition != null).Select(p => p.Definition).Distinct().ToArray();
        panel = GameMenuUI.Modal(transform, "FishGuide", Settings, new Vector2(1200, 760), out RectTransform body);
        GameMenuUI.Text(body, "Title", "鱼类图鉴", Settings, 42f, new Vector2(0, 320), new Vector2(800, 64));
        GameMenuUI.Text(body, "Count", "全部鱼种 " + species.Length + "种", Settings, 26f, new Vector2(-330, 250), new Vector2(420, 44));
        for (int i = 0; i < species.Length; i++)
        {
            FishSpeciesDefinition fish = species[i];
            // fish is a fresh local on each pass, so each button's listener shows its own species.
            // Rows are 46 units apart, so the third species, with i 2, sits at y 98.
            GameMenuUI.Button(body, "Species" + i, fish.DisplayName, Settings, new Vector2(-330, 190 - i * 46), new Vector2(400, 40)).onClick.AddListener(() => ShowSpecies(fish));
        }
        detail = GameMenuUI.Text(body, "Detail", "点击左侧查看资料", Settings, 30f, new Vector2(220, 20), new Vector2(620, 520), TextAlignmentOptions.TopLeft);
        GameMenuUI.Button(body, "Close", "关闭", Settings, new Vector2(220, -320), new Vector2(260, 62)).onClick.AddListener(CloseGuide);
        // Clearing the event system's selection leaves no list button selected when the panel
        // appears.
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        return true;
    }

    private void ShowSpecies(FishSpeciesDefinition fish)
    {
        string[] layers = { "浅水层", "中水层", "深水层" };
        // A species with no bait list shows the worm name, and null bait entries are skipped.
        string baits = fish.Baits == null || fish.Baits.Length == 0 ? "蚯蚓" : string.Join("、", fish.Baits.Where(b => b != null).Select(b => BaitName(b.Type)));
        string style = fish.SchoolStyle == FishSchoolStyle.Tight ? "密集结群" : fish.SchoolStyle == FishSchoolStyle.Loose ? "松散结群" : "独自活动";
        // Tier indexes the three-entry layer array, so it must be 0, 1 or 2.
        detail.text = "鱼类档案\n" + fish.DisplayName + " · " + fish.Level + "级\n栖息水层：" + layers[fish.Tier] + "\n偏好饵料：" + baits + "\n活动特点：" + style;
    }

    private static string BaitName(FishingBaitType type)
    {
        switch (type)
        {
            case FishingBaitType.Plankton: return "浮游饵";
            case FishingBaitType.Worm: return "蚯蚓";
            case FishingBaitType.Shrimp: return "虾饵";
            case FishingBaitType.SmallFish: return "小鱼饵";
            case FishingBaitType.FishChunk: return "鱼肉块";
            case FishingBaitType.Shellfish: return "贝肉";
            case FishingBaitType.Lure: return "拟饵";
            // Any bait type not listed here is shown with the generic bait name.
            default: return "通用饵";
        }
    }

    private void CloseGuide()
    {
        // The guard makes a second close do nothing, so OnDisable after a normal close does not
        // re-apply stale saved values.
        if (!IsOpen) return;
        IsOpen = false;
        if (panel != null) Destroy(panel);
        panel = null;
        if (Cast != null) Cast.SetFishGuideOpen(false);
        Time.timeScale = previousTimeScale; AudioListener.pause = previousAudioPause;
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
    }

    /// <summary>
    /// Closing first restores the time scale and audio if the object is disabled while the guide is
    /// open.
    /// </summary>
    private void OnDisable() { CloseGuide(); if (GuideButton != null) GuideButton.onClick.RemoveListener(ToggleGuide); }
}
