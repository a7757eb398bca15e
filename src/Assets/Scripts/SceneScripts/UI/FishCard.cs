/*
 * FishCard shows a caught fish's sprite, name and count, and adds pointer enter and exit entries
 * to its EventTrigger in OnEnable, removing them in OnDisable. Hover tints the background; hover
 * and count changes play animator triggers through TryBounce, which enforces a cooldown in
 * unscaled time and randomises the shake layer weight. CountBouncePlayed is raised only when a
 * count bounce actually plays. FishCardScrollRelay forwards drag and scroll events from a card to
 * the parent ScrollRect and, when present, to its CaughtFishScrollView.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using System;
using System.Linq;

/// <summary>
/// Caught-fish card: attach this one script to the prefab root.
/// Pointer hover relies on EventTrigger.
/// </summary>
[DisallowMultipleComponent, RequireComponent(typeof(RectTransform), typeof(Image), typeof(Animator)), RequireComponent(typeof(EventTrigger))]
public sealed class FishCard : MonoBehaviour
{
    /// <summary>
    /// Unassigned references are filled by ResolveReferences from this object or fixed child paths.
    /// </summary>
    [Header("Card references")] public Animator CardAnimator;
    public Image Background;           // multiplied by the blue label sprite.
    public Image FishSprite;
    public TMP_Text FishNameText;
    public TMP_Text CountText;

    public static readonly int HoverTrigger = Animator.StringToHash("OnHover");
    public static readonly int CountTrigger = Animator.StringToHash("OnCountAdd");
    public static readonly int ShakeTrigger = Animator.StringToHash("OnShake");

    [Header("Background tint (multiplied by the blue label sprite)")]
    public Color OriginalColor = Color.white;
    public Color HoverColor = new Color(0.72f, 0.8f, 0.9f, 1f);
    /// <summary>
    /// Negative values act as zero.
    /// </summary>
    [Min(0f)] public float BounceCooldown = .3f;
    [Tooltip("随机选择左右晃动与旋转强度；最大偏移 2 单位、基础旋转峰值 2.5 度。")]
    public Vector2 ShakeStrengthRange = new Vector2(.55f, .9f);

    public int Count { get; private set; }
    public string FishName { get; private set; } = string.Empty;
    private EventTrigger eventTrigger;
    private EventTrigger.Entry enterEntry, exitEntry;
    /// <summary>
    /// Starting at negative infinity lets the first bounce pass the cooldown.
    /// </summary>
    private float nextBounceTime = float.NegativeInfinity;
    private RectTransform cardRect;
    private Vector2 restingPosition;
    private Quaternion restingRotation;

    public event Action<FishCard> CountBouncePlayed;

    private void Awake() { ResolveReferences(); }

    private void OnEnable()
    {
        ResolveReferences();
        // The pose is captured on every enable and restored in OnDisable, so animated offsets do
        // not persist across activations.
        restingPosition = cardRect.anchoredPosition;
        restingRotation = transform.localRotation;
        if (Background != null) Background.color = OriginalColor;

        // Fresh entries each enable let OnDisable remove exactly the entries this card added.
        enterEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
        exitEntry  = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
        enterEntry.callback.AddListener(HandlePointerEnter);
        exitEntry.callback.AddListener(HandlePointerExit);
        eventTrigger.triggers.Add(enterEntry);
        eventTrigger.triggers.Add(exitEntry);
    }

    private void OnDisable()
    {
        if (eventTrigger != null)
        {
            eventTrigger.triggers.Remove(enterEntry);
            eventTrigger.triggers.Remove(exitEntry);
        }
        enterEntry = exitEntry = null;
        if (Background != null) Background.color = OriginalColor;
        // Scale, rotation and position are reset because an animation may have been interrupted
        // mid-bounce.
        transform.localScale = Vector3.one;
        transform.localRotation = restingRotation;
        if (cardRect != null) cardRect.anchoredPosition = restingPosition;
        // Cards start each activation unthrottled.
        nextBounceTime = float.NegativeInfinity;
    }

    /// <summary>
    /// Does not animate or raise CountBouncePlayed; negative counts become 0 and a null sprite
    /// hides the image.
    /// </summary>
    public void SetData(Sprite sprite, string fishName, int count)
    {
        ResolveReferences();
        FishName = fishName ?? string.Empty;
        Count = Mathf.Max(0, count);

        if (FishSprite != null)
        {
            FishSprite.sprite = sprite;
            FishSprite.enabled = sprite != null;
        }
        if (FishNameText != null) FishNameText.text = FishName;
        RefreshCount();
    }

    public void UpdateCount(int newCount) => UpdateCount(newCount, true);

    public void UpdateCount(int newCount, bool animate)
    {
        newCount = Mathf.Max(0, newCount);
        // After clamping, an unchanged count does nothing, so no bounce plays.
        if (newCount == Count) return;

        bool increased = newCount > Count;
        Count = newCount;
        RefreshCount();

        // A drop can still bounce but raises no event; during the cooldown the count still changes
        // silently. E.g. 3 to 5 bounces and raises the event, then 5 to 2 right after does
        // neither.
        if (animate && TryBounce(CountTrigger, true) && increased)
            CountBouncePlayed?.Invoke(this);
    }

    /// <summary>Plays the bounce without changing the count.</summary>
    public void PlayCatchAnimation()
    {
        if (TryBounce(CountTrigger, true)) CountBouncePlayed?.Invoke(this);
    }

    private void HandlePointerEnter(BaseEventData _)
    {
        // The tint applies even when the cooldown suppresses the bounce; the label sound plays
        // only when the bounce plays.
        if (Background != null) Background.color = HoverColor;
        // Buttons and the recall button play their own audio; do not play generic label audio for them.
        if (TryBounce(HoverTrigger, true) && GetComponent<Button>() == null && GetComponent<FishingRecallButtonUI>() == null) UIAudioPlayer.PlayLabel();
    }

    private void HandlePointerExit(BaseEventData _)
    {
        if (Background != null) Background.color = OriginalColor;
    }

    private bool TryBounce(int trigger, bool shake = false)
    {
        // The cooldown is stamped only after the animator checks pass, so a missing animator does
        // not use it up.
        if (!isActiveAndEnabled || Time.unscaledTime < nextBounceTime) return false;
        if (CardAnimator == null || !CardAnimator.isActiveAndEnabled || CardAnimator.runtimeAnimatorController == null) return false;

        nextBounceTime = Time.unscaledTime + Mathf.Max(0f, BounceCooldown);
        // Clearing all three triggers keeps earlier, unconsumed triggers from firing after this
        // one.
        CardAnimator.ResetTrigger(HoverTrigger);
        CardAnimator.ResetTrigger(CountTrigger);
        CardAnimator.ResetTrigger(ShakeTrigger);
        if (shake)
        {
            int shakeLayer = CardAnimator.GetLayerIndex("Shake");
            // Without a Shake layer the weight is left alone, but ShakeTrigger is still set.
            if (shakeLayer >= 0)
            {
                float minimum = Mathf.Clamp01(Mathf.Min(ShakeStrengthRange.x, ShakeStrengthRange.y));
                float maximum = Mathf.Clamp01(Mathf.Max(ShakeStrengthRange.x, ShakeStrengthRange.y));
                CardAnimator.SetLayerWeight(shakeLayer, UnityEngine.Random.Range(minimum, maximum));
            }
        }
        CardAnimator.SetTrigger(trigger);
        if (shake) CardAnimator.SetTrigger(ShakeTrigger);
        return true;
    }

    private void RefreshCount()
    {
        if (CountText != null) CountText.SetText("× {0}", Count);
    }

    private void ResolveReferences()
    {
        if (cardRect == null) cardRect = GetComponent<RectTransform>();
        if (CardAnimator == null) CardAnimator = GetComponent<Animator>();
        if (Background == null) Background = GetComponent<Image>();
        if (eventTrigger == null) eventTrigger = GetComponent<EventTrigger>();

        // Prefab conventions; explicit inspector references still win.
        if (FishSprite == null)
            FishSprite = transform.Find("LeftGroup/FishSprite")?.GetComponent<Image>();
        if (FishNameText == null)
            FishNameText = transform.Find("LeftGroup/Text_FishName")?.GetComponent<TMP_Text>();
        if (CountText == null)
            CountText = transform.Find("Text_Count")?.GetComponent<TMP_Text>();

        if (CardAnimator != null)
        {
            // Card bounce/shake is UI behaviour; keep it responsive and independent of gameplay slow motion.
            CardAnimator.applyRootMotion = false;
            CardAnimator.updateMode = AnimatorUpdateMode.UnscaledTime;
        }
    }
}

/// <summary>Relays drag and scroll events to the parent scroll list.</summary>
[DisallowMultipleComponent, RequireComponent(typeof(EventTrigger))]
public sealed class FishCardScrollRelay : MonoBehaviour
{
    private EventTrigger trigger; private ScrollRect scroll; private CaughtFishScrollView view;
    private readonly System.Collections.Generic.List<EventTrigger.Entry> entries = new System.Collections.Generic.List<EventTrigger.Entry>();
    private void OnEnable()
    {
        // Earlier entries are removed first so re-enabling does not stack duplicates; without a
        // parent ScrollRect every forwarded event is ignored.
        RemoveEntries(); trigger = GetComponent<EventTrigger>(); scroll = GetComponentInParent<ScrollRect>(); view = scroll != null ? scroll.GetComponent<CaughtFishScrollView>() : null;
        Add(EventTriggerType.InitializePotentialDrag, e => scroll.OnInitializePotentialDrag(e));
        // The view is notified before the scroll begins dragging and after it ends, bracketing the
        // ScrollRect's handling.
        Add(EventTriggerType.BeginDrag, e => { view?.OnBeginDrag(e); scroll.OnBeginDrag(e); });
        Add(EventTriggerType.Drag, e => scroll.OnDrag(e));
        Add(EventTriggerType.EndDrag, e => { scroll.OnEndDrag(e); view?.OnEndDrag(e); });
        Add(EventTriggerType.Scroll, e => { view?.NotifyManualInput(); scroll.OnScroll(e); });
    }
    private void Add(EventTriggerType type, Action<PointerEventData> action)
    {
        // The wrapper drops events when no ScrollRect was found or when the event is not pointer
        // data.
        var entry = new EventTrigger.Entry { eventID = type }; entry.callback.AddListener(e => { if (scroll != null && e is PointerEventData pointer) action(pointer); }); trigger.triggers.Add(entry); entries.Add(entry);
    }
    private void OnDisable() { RemoveEntries(); scroll = null; view = null; }
    private void RemoveEntries() { if (trigger != null) foreach (var entry in entries) trigger.triggers.Remove(entry); entries.Clear(); }
}
