/*
 * Two screen-level UI flows for the fishing game live here. The first is a bankruptcy overlay that
 * freezes time and audio, waits in real time, then loads the title scene. The second is a catch
 * log. CaughtFishList listens to the spawner's catch event and keeps one card per species plus
 * ordered summary entries. CatchSummaryUI copies a snapshot of those entries into its own rows
 * when the cast controller reports a completed recall, then drops its panel into view.
 * CatchSummaryCardHover gives the summary cards a hover shadow and tag sprite. The catch list also
 * hides its side panel during a recall and shows it again when a new cast begins.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

/// <summary>
/// The large execution order makes this LateUpdate run after scripts with lower order values, so
/// its forced pause wins over any of them that change time scale in the same frame.
/// </summary>
[DefaultExecutionOrder(32000)]
public sealed class BankruptcyScreen : MonoBehaviour {
    /// <summary>
    /// The same path is used for the loadability check and for the load itself, so it must match
    /// the scene's entry in Build Settings.
    /// </summary>
    const string TitleScenePath = "Assets/Scenes/scene0.unity";

    /// <summary>
    /// Counted in real seconds, because game time is frozen while the screen waits.
    /// </summary>
    [Min(0f)] public float ReturnDelaySeconds = 2.2f;

    /// <summary>
    /// The time scale and audio pause state from before the freeze, put back when the screen leaves
    /// or is destroyed.
    /// </summary>
    float previousTime;
    bool previousAudioPause;

    /// <summary>
    /// Non-null from the moment Show builds the screen until the title load starts or the screen is
    /// destroyed, so only one overlay exists at a time.
    /// </summary>
    public static BankruptcyScreen Active { get; private set; }

    public static bool IsActive => Active != null;

    public TMPro.TMP_Text Message { get; private set; }

    /// <summary>
    /// Runs at the start of play mode so a stale reference does not carry over when domain reload
    /// is turned off.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatic() => Active = null;

    /// <summary>
    /// Returns early when a screen already exists; a second call would otherwise record the frozen
    /// time scale of 0 as the value to restore.
    /// </summary>
    public static void Show(TMPro.TMP_FontAsset font) {
        if (IsActive || !Application.isPlaying) {
            return;
        }
        GameObject root = new GameObject("BankruptcyScreen", typeof(RectTransform));
        BankruptcyScreen screen = root.AddComponent<BankruptcyScreen>();
        Active = screen;
        // Captured before the freeze below, otherwise the restore would keep the game paused.
        screen.previousTime = Time.timeScale;
        screen.previousAudioPause = AudioListener.pause;
        GameMenuUI.Canvas(root, 32767);
        RectTransform overlay = GameMenuUI.Rect(root.transform, "Overlay", Vector2.zero, Vector2.zero);
        // Stretching the overlay across its whole parent, with zero offsets, makes the black
        // background cover the screen.
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = overlay.offsetMax = Vector2.zero;
        UnityEngine.UI.Image background = overlay.gameObject.AddComponent<UnityEngine.UI.Image>();
        background.color = Color.black;
        // The background takes raycasts so clicks cannot reach UI behind the overlay; the message
        // text does not.
        background.raycastTarget = true;
        TMPro.TextMeshProUGUI message = GameMenuUI.Rect(overlay, "Message", Vector2.zero, new Vector2(1500f, 160f)).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        // With no font passed in, the front-end settings asset is tried; if that also fails, the
        // text keeps its default TMP font.
        if (font == null) {
            GameFrontEndSettings settings = Resources.Load<GameFrontEndSettings>("FrontEnd/GameFrontEndSettings");
            if (settings != null) {
                font = settings.Font;
            }
        }
        if (font != null) {
            message.font = font;
        }
        message.text = "你已经破产";
        message.color = Color.white;
        message.fontSize = 64f;
        message.fontStyle = TMPro.FontStyles.Bold;
        message.alignment = TMPro.TextAlignmentOptions.Center;
        message.raycastTarget = false;
        screen.Message = message;
        // Clearing the selection stops keyboard or gamepad submit from acting on a button that was
        // selected before bankruptcy.
        if (UnityEngine.EventSystems.EventSystem.current != null) {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }
        // Gameplay input components are disabled so nothing keeps running under the overlay; the
        // backpack is closed first so it is not left open.
        PlayerBoardingController boarding = FindAnyObjectByType<PlayerBoardingController>();
        if (boarding != null) {
            boarding.enabled = false;
        }
        Scene1BackpackInteraction backpack = FindAnyObjectByType<Scene1BackpackInteraction>();
        if (backpack != null) {
            backpack.CloseBackpack();
            backpack.enabled = false;
        }
        // The coroutine starts after the freeze; it still advances because its loop yields per
        // frame and reads real time.
        Time.timeScale = 0f;
        AudioListener.pause = true;
        screen.StartCoroutine(screen.ReturnToTitle());
    }

    IEnumerator ReturnToTitle() {
        // Example: with the default 2.2 and a real time of 100, the loop ends at the first frame
        // at or after 102.2.
        float deadline = Time.realtimeSinceStartup + ReturnDelaySeconds;
        while (Time.realtimeSinceStartup < deadline) {
            yield return null;
        }
        // Disabling first stops LateUpdate from re-freezing time. Clearing Active makes OnDestroy
        // skip its restore when the single-mode load destroys this object.
        enabled = false;
        Active = null;
        Time.timeScale = previousTime;
        AudioListener.pause = previousAudioPause;
        // When the scene is not loadable, the freeze and Active are put back, so the overlay stays
        // up and further Show calls are still blocked.
        if (!Application.CanStreamedLevelBeLoaded(TitleScenePath)) {
            Active = this;
            enabled = true;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            Debug.LogError("破产后返回主界面失败：Scene0 未加入 Build Settings。", this);
            yield break;
        }
        // LoadSceneAsync returns null when the load cannot begin; that case is handled the same
        // way as an unloadable scene.
        if (SceneManager.LoadSceneAsync(TitleScenePath, LoadSceneMode.Single) == null) {
            Active = this;
            enabled = true;
            Time.timeScale = 0f;
            AudioListener.pause = true;
            Debug.LogError("破产后返回主界面失败：无法启动 Scene0 加载。", this);
        }
    }

    /// <summary>
    /// Re-applied every frame so no other script can unpause the game while the screen is up.
    /// </summary>
    void LateUpdate() {
        Time.timeScale = 0f;
        AudioListener.pause = true;
    }

    /// <summary>
    /// Only the screen that is still active restores state, so a destroy after the title load
    /// started does not restore a second time.
    /// </summary>
    void OnDestroy() {
        if (Active != this) {
            return;
        }
        Active = null;
        Time.timeScale = previousTime;
        AudioListener.pause = previousAudioPause;
    }
}

/// <summary>
/// Pointer enter shows a coloured shadow and swaps the tag to its hover sprite; exit, enable and
/// disable all return the card to its normal look.
/// </summary>
[DisallowMultipleComponent]
public sealed class CatchSummaryCardHover : MonoBehaviour,
    UnityEngine.EventSystems.IPointerEnterHandler,
    UnityEngine.EventSystems.IPointerExitHandler {
        public UnityEngine.UI.Shadow HoverShadow;
        public UnityEngine.UI.Image TagImage;
        public Sprite NormalTag;
        public Sprite HoverTag;
        public Color ShadowColor = new Color(0.24f, 0.12f, 0.05f, 0.8f);

        public void OnPointerEnter(UnityEngine.EventSystems.PointerEventData eventData) {
            if (HoverShadow != null) {
                HoverShadow.effectColor = ShadowColor;
            }
            if (TagImage != null && HoverTag != null) {
                TagImage.sprite = HoverTag;
            }
        }

        public void OnPointerExit(UnityEngine.EventSystems.PointerEventData eventData) => ClearHover();

        /// <summary>
        /// Resetting on enable and disable means a card that was hidden while hovered comes back in
        /// its normal look.
        /// </summary>
        void OnEnable() => ClearHover();

        void OnDisable() => ClearHover();

        /// <summary>
        /// The shadow is hidden by giving it a fully transparent colour, not by disabling the
        /// component.
        /// </summary>
        void ClearShadow() {
            if (HoverShadow != null) {
                HoverShadow.effectColor = Color.clear;
            }
        }

        void ClearHover() {
            ClearShadow();
            // If NormalTag is unassigned, the tag keeps whatever sprite it currently shows.
            if (TagImage != null && NormalTag != null) {
                TagImage.sprite = NormalTag;
            }
        }
    }

[DefaultExecutionOrder(1450)]
[DisallowMultipleComponent]
public sealed class CatchSummaryUI : MonoBehaviour {
    public FishingCastController Cast;
    public CaughtFishList Source;
    public RectTransform Panel;
    public CanvasGroup Modal;
    public UnityEngine.UI.ScrollRect Scroll;
    public RectTransform Content;
    public FishCard RowPrefab;
    public TMPro.TMP_Text Stats;
    public TMPro.TMP_Text EmptyMessage;

    [Header("下落弹出")]
    [Min(0.05f)] public float DropSeconds = 0.55f;
    [Min(0f)] public float DropOvershoot = 12f;

    /// <summary>
    /// These lists run in parallel: slots[i] is the layout wrapper that holds rows[i]. They only
    /// grow, and unused pairs are deactivated, not destroyed.
    /// </summary>
    readonly List<FishCard> rows = new List<FishCard>();
    readonly List<RectTransform> slots = new List<RectTransform>();
    FishingCastController boundCast;
    /// <summary>
    /// Unscaled seconds since the current drop began, and the starting Y offset above the modal.
    /// </summary>
    float elapsed;
    float hiddenY;

    public bool IsVisible { get; private set; }
    public bool IsDropping { get; private set; }
    public IReadOnlyList<FishCard> Rows => rows;

    /// <summary>
    /// Binding here and hiding right after ensures the modal starts closed each time the component
    /// is enabled.
    /// </summary>
    void OnEnable() { Bind(); Hide(); }

    /// <summary>
    /// Binding again covers a Cast assigned after OnEnable; Bind does nothing when the reference
    /// has not changed.
    /// </summary>
    void Start() => Bind();

    /// <summary>
    /// Moves the RecallCompleted subscription from the previously bound cast to the current one;
    /// the early return keeps Show from being subscribed twice.
    /// </summary>
    void Bind() {
        if (boundCast == Cast) {
            return;
        }
        if (boundCast != null) {
            boundCast.RecallCompleted -= Show;
        }
        boundCast = Cast;
        if (boundCast != null) {
            boundCast.RecallCompleted += Show;
        }
    }

    void LateUpdate() {
        if (!IsVisible) {
            return;
        }
        if (UnityEngine.InputSystem.Keyboard.current != null
            && UnityEngine.InputSystem.Keyboard.current.escapeKey.wasPressedThisFrame) {
            Hide();
            return;
        }
        // Unscaled time keeps the drop animating even when the time scale is zero.
        AdvancePresentation(Time.unscaledDeltaTime);
    }

    public void Show() {
        // All listed references are required; if any is missing, the summary silently stays
        // closed.
        if (!isActiveAndEnabled || Source == null || Panel == null || Modal == null || Content == null || RowPrefab == null) {
            return;
        }
        Bind();
        CaughtFishList.CatchEntry[] entries = Source.GetCatchSnapshot();
        int totalCount = 0;
        for (int i = 0; i < entries.Length; i++) {
            // Rows are filled in snapshot order. For example, two species with counts 3 and 1 give
            // two active rows and stats reading 2 species and 4 catches.
            EnsureRow(i);
            slots[i].gameObject.SetActive(true);
            rows[i].SetData(entries[i].Sprite, entries[i].ChineseName, entries[i].Count);
            totalCount += entries[i].Count;
        }
        // Leftover rows from an earlier, larger summary are hidden so they can be reused later.
        for (int i = entries.Length; i < rows.Count; i++) {
            slots[i].gameObject.SetActive(false);
        }
        if (Stats != null) {
            Stats.text = $"{entries.Length}种 · {totalCount}条";
        }
        if (EmptyMessage != null) {
            EmptyMessage.gameObject.SetActive(entries.Length == 0);
        }
        IsVisible = IsDropping = true;
        elapsed = 0f;
        Modal.alpha = 1f;
        Modal.blocksRaycasts = Modal.interactable = true;
        FitPanel();
        // Half the modal height plus half the panel height plus 24 puts the panel just past the
        // modal's top edge. For example, a 1080 modal and a 690 panel give 909.
        hiddenY = ((RectTransform)Modal.transform).rect.height * 0.5f + Panel.rect.height * 0.5f + 24f;
        Panel.anchoredPosition = new Vector2(0f, hiddenY);
        if (Cast != null) {
            Cast.SetCatchSummaryOpen(true);
        }
        // Layout is forced so the content size is current before the scroll is reset to the top,
        // where the normalized position is 1.
        Canvas.ForceUpdateCanvases();
        UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
        if (Scroll != null) {
            Scroll.StopMovement();
            Scroll.verticalNormalizedPosition = 1f;
        }
    }

    /// <summary>
    /// Keeps an 88:138 width-to-height ratio within margins of 48 vertically and 32 horizontally.
    /// For example, an 800x600 modal gives height 552, then width min(440, 768, 352) = 352, then
    /// height 552 again.
    /// </summary>
    void FitPanel() {
        RectTransform modal = (RectTransform)Modal.transform;
        float height = Mathf.Min(690f, modal.rect.height - 48f);
        float width = Mathf.Min(440f, modal.rect.width - 32f, height * (88f / 138f));
        height = width / (88f / 138f);
        Panel.sizeDelta = new Vector2(width, height);
    }

    /// <summary>
    /// Show calls this with indices in ascending order, so a new row is only ever appended at index
    /// rows.Count.
    /// </summary>
    void EnsureRow(int index) {
        if (index < rows.Count) {
            return;
        }
        GameObject slot = new GameObject("CatchSummarySlot_" + index, typeof(RectTransform), typeof(UnityEngine.UI.LayoutElement));
        RectTransform slotRect = slot.GetComponent<RectTransform>();
        slotRect.SetParent(Content, false);
        // The slot's LayoutElement gives the layout group the prefab's size, and the card is
        // centred inside the slot.
        Vector2 size = RowPrefab.GetComponent<RectTransform>().sizeDelta;
        slotRect.sizeDelta = size;
        UnityEngine.UI.LayoutElement layout = slot.GetComponent<UnityEngine.UI.LayoutElement>();
        layout.preferredWidth = size.x;
        layout.preferredHeight = size.y;
        FishCard row = Instantiate(RowPrefab, slotRect, false);
        RectTransform rowRect = row.GetComponent<RectTransform>();
        rowRect.pivot = rowRect.anchorMin = rowRect.anchorMax = new Vector2(0.5f, 0.5f);
        rowRect.anchoredPosition = Vector2.zero;
        if (row.GetComponent<FishCardScrollRelay>() == null) {
            row.gameObject.AddComponent<FishCardScrollRelay>();
        }
        slots.Add(slotRect);
        rows.Add(row);
    }

    /// <summary>
    /// For the first 78% of the duration, the panel eases from hiddenY down to -DropOvershoot. For
    /// the last 22%, it eases back up to 0. With 0.55 seconds, the lowest point comes at about 0.43
    /// seconds. The 0.05 floor prevents division by zero.
    /// </summary>
    public void AdvancePresentation(float deltaTime) {
        if (!IsVisible || !IsDropping || Panel == null) {
            return;
        }
        elapsed += Mathf.Max(0f, deltaTime);
        float progress = Mathf.Clamp01(elapsed / Mathf.Max(0.05f, DropSeconds));
        float y = progress < 0.78f
            ? Mathf.Lerp(hiddenY, -DropOvershoot, Mathf.SmoothStep(0f, 1f, progress / 0.78f))
            : Mathf.Lerp(-DropOvershoot, 0f, Mathf.SmoothStep(0f, 1f, (progress - 0.78f) / 0.22f));
        Panel.anchoredPosition = new Vector2(0f, y);
        // Snapping to zero at the end removes any float error left by the lerp.
        if (progress >= 1f) {
            IsDropping = false;
            Panel.anchoredPosition = Vector2.zero;
        }
    }

    /// <summary>
    /// The modal is hidden through its CanvasGroup rather than deactivated, so this component keeps
    /// receiving updates. The cast is told the summary is closed.
    /// </summary>
    public void Hide() {
        IsVisible = IsDropping = false;
        if (Modal != null) {
            Modal.alpha = 0f;
            Modal.blocksRaycasts = Modal.interactable = false;
        }
        if (Scroll != null) {
            Scroll.StopMovement();
        }
        if (Cast != null) {
            Cast.SetCatchSummaryOpen(false);
        }
    }

    /// <summary>
    /// Clearing boundCast makes the next OnEnable subscribe again from scratch.
    /// </summary>
    void OnDisable() {
        Hide();
        if (boundCast != null) {
            boundCast.RecallCompleted -= Show;
        }
        boundCast = null;
    }
}

[DisallowMultipleComponent]
public sealed class CaughtFishList : MonoBehaviour {
    public FishZoneSpawner FishSpawner;
    public FishCard CardPrefab;
    public RectTransform Content;
    public GameObject EmptyState;
    public CaughtFishScrollView ScrollView;

    [Header("收竿时隐藏右侧标签")]
    public FishingCastController Cast;

    [Serializable]
    public sealed class SpeciesPresentation {
        public FishSpeciesDefinition Species;
        public Sprite Sprite;
        public string DisplayName;
    }

    public SpeciesPresentation[] Species = Array.Empty<SpeciesPresentation>();
    /// <summary>
    /// Cards are keyed by species. summaryEntries keeps first-catch order for the snapshot, and
    /// summaryByKey holds the same entry objects for lookup.
    /// </summary>
    readonly Dictionary<string, FishCard> cards = new Dictionary<string, FishCard>();
    readonly List<CatchEntry> summaryEntries = new List<CatchEntry>();
    readonly Dictionary<string, CatchEntry> summaryByKey = new Dictionary<string, CatchEntry>();
    FishZoneSpawner subscribedSpawner;
    FishingCastController boundCast;
    /// <summary>
    /// Set while the panel is hidden for a recall; cleared when a new cast starts.
    /// </summary>
    bool hiddenForRecall;

    public sealed class CatchEntry {
        public FishSpeciesDefinition Species;
        public Sprite Sprite;
        public string ChineseName;
        public int Count;
    }

    public int TotalCaught { get; private set; }
    public int SpeciesCount => cards.Count;
    public event Action<FishCard> CatchAnimationPlayed;

    /// <summary>
    /// Returns copies, so callers that read or change the array cannot alter the stored counts.
    /// </summary>
    public CatchEntry[] GetCatchSnapshot() {
        CatchEntry[] snapshot = new CatchEntry[summaryEntries.Count];
        for (int i = 0; i < snapshot.Length; i++) {
            CatchEntry entry = summaryEntries[i];
            snapshot[i] = new CatchEntry {
                Species = entry.Species,
                Sprite = entry.Sprite,
                ChineseName = entry.ChineseName,
                Count = entry.Count
            };
        }
        return snapshot;
    }

    void OnEnable() {
        BindSpawner();
        BindCast();
    }

    void Start() {
        BindSpawner();
        BindCast();
        if (ScrollView != null) {
            ScrollView.RefreshProgress();
        }
    }

    /// <summary>
    /// The hidden panel comes back once the cast enters any listed casting state, but not while the
    /// catch summary is open.
    /// </summary>
    void LateUpdate() {
        if (!hiddenForRecall || Cast == null || Cast.IsCatchSummaryOpen) {
            return;
        }
        FishingCastController.CastState state = Cast.State;
        if (state == FishingCastController.CastState.Animating
            || state == FishingCastController.CastState.Charging
            || state == FishingCastController.CastState.RaisingRod
            || state == FishingCastController.CastState.RodRaised
            || state == FishingCastController.CastState.Accelerating
            || state == FishingCastController.CastState.Airborne) {
            hiddenForRecall = false;
            SetPanelVisible(true);
        }
    }

    void OnDisable() {
        if (subscribedSpawner != null) {
            subscribedSpawner.OnFishCaught -= RecordCatch;
        }
        subscribedSpawner = null;
        if (boundCast != null) {
            boundCast.RecallStarted -= HideForRecall;
        }
        boundCast = null;
    }

    /// <summary>
    /// If the cast is already recalling when it is bound, the panel is hidden at once, because
    /// RecallStarted has already fired.
    /// </summary>
    void BindCast() {
        if (Cast == null) {
            Cast = FindAnyObjectByType<FishingCastController>();
        }
        if (boundCast == Cast) {
            return;
        }
        if (boundCast != null) {
            boundCast.RecallStarted -= HideForRecall;
        }
        boundCast = Cast;
        if (boundCast != null) {
            boundCast.RecallStarted += HideForRecall;
            if (boundCast.IsRecalling) {
                HideForRecall();
            }
        }
    }

    // 收竿时只隐藏面板，不清除统计。
    public void HideForRecall() {
        hiddenForRecall = true;
        SetPanelVisible(false);
    }

    void SetPanelVisible(bool visible) {
        // Without a ScrollView, a direct child named CaughtFishPanel is used. The panel is only
        // toggled when its state actually differs.
        Transform panel = ScrollView != null ? ScrollView.Panel : transform.Find("CaughtFishPanel");
        if (panel != null && panel.gameObject.activeSelf != visible) {
            panel.gameObject.SetActive(visible);
        }
    }

    void BindSpawner() {
        if (FishSpawner == null) {
            FishSpawner = FindAnyObjectByType<FishZoneSpawner>();
        }
        if (subscribedSpawner == FishSpawner) {
            return;
        }
        if (subscribedSpawner != null) {
            subscribedSpawner.OnFishCaught -= RecordCatch;
        }
        subscribedSpawner = FishSpawner;
        if (subscribedSpawner != null) {
            subscribedSpawner.OnFishCaught += RecordCatch;
        }
    }

    /// <summary>
    /// Requires a fish, a card prefab and a content parent. Each accepted catch adds one to the
    /// species card, to the summary entry and to TotalCaught.
    /// </summary>
    public void RecordCatch(Fish fish) {
        if (fish == null || CardPrefab == null || Content == null) {
            return;
        }

        // 优先匹配配置的物种表现，否则按名称兜底。
        SpeciesPresentation entry = null;
        if (Species != null) {
            foreach (SpeciesPresentation s in Species) {
                if (s != null && s.Species != null && s.Species == fish.Definition) {
                    entry = s;
                    break;
                }
            }
        }

        // Name priority is the configured display name, then the definition's display name, then
        // the fish's species name, then a fixed fallback.
        string speciesName = entry != null && !string.IsNullOrWhiteSpace(entry.DisplayName)
            ? entry.DisplayName
            : fish.Definition != null
                ? fish.Definition.DisplayName
                : fish.SpeciesName;
        if (string.IsNullOrWhiteSpace(speciesName)) {
            speciesName = "Unknown fish";
        }

        // Keying by the definition asset name keeps two species with the same display name on
        // separate cards; fish without a definition share a card per name.
        string key = fish.Definition != null
            ? "species:" + fish.Definition.name
            : "name:" + speciesName;

        // A card that has been destroyed fails the null check, so a fresh card is built and
        // replaces it in the dictionary.
        if (cards.TryGetValue(key, out FishCard existing) && existing != null) {
            // The second argument uses the same no-ScrollView test that decides below whether a
            // new card animates immediately.
            existing.UpdateCount(existing.Count + 1, ScrollView == null);
        }
        else {
            GameObject slot = new GameObject("FishCardSlot_" + speciesName, typeof(RectTransform), typeof(UnityEngine.UI.LayoutElement));
            RectTransform slotRect = slot.GetComponent<RectTransform>();
            slotRect.SetParent(Content, false);
            Vector2 cardSize = CardPrefab.GetComponent<RectTransform>().sizeDelta;
            slotRect.sizeDelta = cardSize;
            UnityEngine.UI.LayoutElement layout = slot.GetComponent<UnityEngine.UI.LayoutElement>();
            layout.preferredWidth = cardSize.x;
            layout.preferredHeight = cardSize.y;

            existing = Instantiate(CardPrefab, slotRect, false);
            RectTransform rect = existing.GetComponent<RectTransform>();
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.anchoredPosition = Vector2.zero;
            existing.name = "FishCard_" + speciesName;
            if (existing.GetComponent<FishCardScrollRelay>() == null) {
                existing.gameObject.AddComponent<FishCardScrollRelay>();
            }
            // Subscribed once, when the card is created; Clear removes the handler.
            existing.CountBouncePlayed += HandleCatchAnimation;

            // 优先使用配置的图片；找不到时退回鱼实例身上挂的图片。
            Sprite sprite = entry != null ? entry.Sprite : null;
            if (sprite == null && fish.Visual != null) {
                sprite = fish.Visual.sprite;
            }
            existing.SetData(sprite, speciesName, 1);
            cards[key] = existing;
            // The layout is rebuilt so the new slot has its final position before it animates or
            // is queued.
            Canvas.ForceUpdateCanvases();
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(Content);
            if (ScrollView == null) {
                existing.PlayCatchAnimation();
            }
        }

        TotalCaught++;
        // The summary name prefers the definition's display name, so it can differ from the
        // configured name shown on the card.
        if (!summaryByKey.TryGetValue(key, out CatchEntry summary)) {
            summary = new CatchEntry {
                Species = fish.Definition,
                Sprite = existing.FishSprite != null ? existing.FishSprite.sprite : null,
                ChineseName = fish.Definition != null && !string.IsNullOrWhiteSpace(fish.Definition.DisplayName)
                    ? fish.Definition.DisplayName
                    : speciesName
            };
            summaryByKey.Add(key, summary);
            summaryEntries.Add(summary);
        }
        // Copied from the card so card and summary agree. For example, the third catch of a
        // species sets both counts to 3.
        summary.Count = existing.Count;
        // Every catch is queued, whether it created a card or only raised a count.
        if (ScrollView != null) {
            ScrollView.QueueCatch(existing);
        }
        if (EmptyState != null) {
            EmptyState.SetActive(false);
        }
    }

    /// <summary>
    /// Plays the label sound, then forwards the card to listeners.
    /// </summary>
    void HandleCatchAnimation(FishCard card) {
        UIAudioPlayer.PlayLabel();
        CatchAnimationPlayed?.Invoke(card);
    }

    /// <summary>
    /// Each card's slot wrapper is destroyed when the card sits in one under Content; otherwise the
    /// card itself is destroyed. Objects are deactivated first so they vanish this frame. Rows
    /// already copied into the summary screen are not touched.
    /// </summary>
    public void Clear() {
        foreach (FishCard card in cards.Values) {
            if (card != null) {
                card.CountBouncePlayed -= HandleCatchAnimation;
                Transform slot = card.transform.parent;
                if (slot != null && slot.parent == Content) { slot.gameObject.SetActive(false); Destroy(slot.gameObject); }
                else { card.gameObject.SetActive(false); Destroy(card.gameObject); }
            }
        }
        cards.Clear();
        summaryEntries.Clear();
        summaryByKey.Clear();
        TotalCaught = 0;
        if (ScrollView != null) {
            ScrollView.ResetView();
        }
        if (EmptyState != null) {
            EmptyState.SetActive(true);
        }
    }
}
