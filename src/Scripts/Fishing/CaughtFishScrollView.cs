/*
 * Keeps a scrollable catch list sized to its canvas, shows a progress title, and brings newly
 * queued catch cards into view one at a time before playing each card's catch animation.
 * QueueCatch adds cards to a pending queue. Each LateUpdate, AdvancePresentation does one of two
 * things with the first card: if it is already visible, it plays its feedback; otherwise it starts
 * a short eased scroll toward it and plays the feedback when the scroll ends. Wheel, drag,
 * scrollbar and focus-loss input share the dragging, scrollbarHeld and manualUntil state, which
 * pauses this work and cancels any scroll in progress. CaughtFishScrollbarInput forwards
 * left-button scrollbar presses to SetScrollbarHeld.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections.Generic;

// Presentation for the already recorded catch list.
//
// The auto-scroll affects only the visual catch card. A manual drag/touch/wheel
// input suppresses auto-scroll briefly and then allows it to resume.
[DefaultExecutionOrder(1250), DisallowMultipleComponent]
public sealed class CaughtFishScrollView : MonoBehaviour,
    IScrollHandler, IBeginDragHandler, IEndDragHandler
{
    public CaughtFishList List;
    public ScrollRect Scroll;
    public RectTransform Panel;
    public TMP_Text ProgressTitle;
    /// <summary>
    /// How long auto-scroll stays paused after the latest manual input.
    /// </summary>
    [Min(0f)] public float ManualQuietSeconds = 1.2f;
    [Min(.01f)] public float AutoScrollSeconds = .25f;
    [Min(0f)] public float ReservedBottom = 120f;
    [Min(0f)] public float TopMargin = 24f;
    [Min(100f)] public float MaximumPanelHeight = 510f;

    readonly List<FishCard> pending = new List<FishCard>();
    readonly Vector3[] corners = new Vector3[4];
    bool dragging;
    bool scrollbarHeld;
    float manualUntil;
    float autoElapsed;
    float autoStart;
    float autoTarget;
    float nextFeedback;
    /// <summary>
    /// Starts at -1 so that the change check in RefreshLayout does not skip the first real canvas
    /// height.
    /// </summary>
    float previousCanvasHeight = -1f;
    FishCard focusedCard;

    public bool IsUserBrowsing =>
        dragging || scrollbarHeld || Time.unscaledTime < manualUntil;
    public bool IsAutoScrolling { get; private set; }

    void OnEnable()
    {
        RefreshLayout();
        RefreshProgress();
    }

    void LateUpdate() => AdvancePresentation(Time.unscaledDeltaTime);

    public void RefreshLayout()
    {
        if (Panel == null) return;
        var canvas = Panel.GetComponentInParent<Canvas>();
        if (canvas == null) return;
        var bounds = canvas.transform as RectTransform;
        // This runs every frame, so the panel is resized only when the canvas height changes by at
        // least 0.1. For example, a 900 canvas gives 900-24-120=756, which is capped to 510. A 200
        // canvas gives 56, which is raised to 80.
        if (bounds == null || Mathf.Abs(previousCanvasHeight - bounds.rect.height) < .1f) return;
        previousCanvasHeight = bounds.rect.height;
        Panel.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
            Mathf.Min(MaximumPanelHeight,
                Mathf.Max(80f, bounds.rect.height - TopMargin - ReservedBottom)));
    }

    public void RefreshProgress()
    {
        if (List == null || ProgressTitle == null) return;
        // Distinct non-null species referenced by List.Species. The title shows List.SpeciesCount
        // over this count.
        var unique = new HashSet<FishSpeciesDefinition>();
        foreach (var p in List.Species)
            if (p != null && p.Species != null) unique.Add(p.Species);
        ProgressTitle.text = "CATCH  " + List.SpeciesCount + " / " + unique.Count;
    }

    public void QueueCatch(FishCard card)
    {
        if (card == null) return;
        RefreshProgress();
        // Measure the layout after the standard catch feedback, but before the
        // next frame.
        Canvas.ForceUpdateCanvases();
        if (Scroll != null && Scroll.content != null)
            LayoutRebuilder.ForceRebuildLayoutImmediate(Scroll.content);
        // Cards queued twice are shown once, and cards are shown in the order they were first
        // queued.
        if (!pending.Contains(card)) pending.Add(card);
    }

    public void NotifyManualInput()
    {
        // Each input restarts the quiet window from now and abandons the current scroll. The
        // target card stays in pending, so it is tried again after the window ends.
        manualUntil = Time.unscaledTime + ManualQuietSeconds;
        IsAutoScrolling = false;
        focusedCard = null;
    }

    public void SetScrollbarHeld(bool held)
    {
        scrollbarHeld = held;
        NotifyManualInput();
    }

    public void OnScroll(PointerEventData eventData) => NotifyManualInput();
    public void OnBeginDrag(PointerEventData eventData)
    {
        dragging = true;
        NotifyManualInput();
    }
    public void OnEndDrag(PointerEventData eventData)
    {
        dragging = false;
        NotifyManualInput();
    }

    public void AdvancePresentation(float deltaTime)
    {
        RefreshLayout();
        if (Scroll == null || Scroll.content == null || Scroll.viewport == null) return;
        // Destroyed cards are dropped so that pending[0] never refers to a destroyed object.
        pending.RemoveAll(c => c == null);
        if (IsUserBrowsing || Time.unscaledTime < nextFeedback) return;

        // Do not fight an inertia animation produced by the previous gesture.
        if (!IsAutoScrolling && Scroll.velocity.sqrMagnitude > 16f) return;

        if (IsAutoScrolling)
        {
            autoElapsed += Mathf.Max(0f, deltaTime);
            // t runs from 0 to 1, and SmoothStep eases both ends of the scroll. StopMovement keeps
            // leftover inertia from overriding the position set here.
            float t = Mathf.Clamp01(autoElapsed / Mathf.Max(.01f, AutoScrollSeconds));
            Scroll.StopMovement();
            Scroll.verticalNormalizedPosition =
                Mathf.Lerp(autoStart, autoTarget, Mathf.SmoothStep(0f, 1f, t));
            // When t reaches 1, PlayFeedback also removes the focused card from pending.
            if (t < 1f) return;
            IsAutoScrolling = false;
            PlayFeedback(focusedCard);
            focusedCard = null;
            return;
        }

        if (pending.Count == 0) return;
        var card = pending[0];
        // A card that is already readable gets its feedback at once, with no scroll.
        if (IsFullyVisible(card))
        {
            PlayFeedback(card);
            return;
        }

        Canvas.ForceUpdateCanvases();
        // The card's parent RectTransform is measured. itemY is the midpoint of its bottom-left
        // and top-right corners in viewport space.
        var item = card.transform.parent as RectTransform;
        item.GetWorldCorners(corners);
        float itemY = (Scroll.viewport.InverseTransformPoint(corners[0]).y +
            Scroll.viewport.InverseTransformPoint(corners[2]).y) * .5f;
        float available = Mathf.Max(0f, Scroll.content.rect.height - Scroll.viewport.rect.height);
        // When the content fits inside the viewport, scrolling would change nothing.
        if (available <= .01f) { PlayFeedback(card); return; }

        autoStart = Scroll.verticalNormalizedPosition;
        // A normalized position of 1 is the top, and one full unit equals the available height.
        // Example: start 0.8, item at -300, viewport centre 0, available 1200 gives
        // 0.8-300/1200=0.55, which scrolls down to centre the item.
        autoTarget = Mathf.Clamp01(autoStart -
            (Scroll.viewport.rect.center.y - itemY) / available);
        autoElapsed = 0f;
        focusedCard = card;
        IsAutoScrolling = true;
    }

    public bool IsFullyVisible(FishCard card)
    {
        if (card == null || Scroll == null || Scroll.viewport == null) return false;
        var item = card.transform.parent as RectTransform;
        if (item == null) return false;
        item.GetWorldCorners(corners);
        // Include a small margin so the destination is comfortable to read.
        float bottom = Scroll.viewport.InverseTransformPoint(corners[0]).y;
        float top = Scroll.viewport.InverseTransformPoint(corners[2]).y;
        // The whole item must sit at least 8 units inside both the top and bottom edges of the
        // viewport.
        return bottom >= Scroll.viewport.rect.yMin + 8f &&
            top <= Scroll.viewport.rect.yMax - 8f;
    }

    void PlayFeedback(FishCard card)
    {
        // nextFeedback holds back the next card for 0.32 seconds.
        pending.Remove(card);
        if (card != null) card.PlayCatchAnimation();
        // Preserve the standard feedback window before revealing the next item.
        nextFeedback = Time.unscaledTime + .32f;
    }

    public void ResetView()
    {
        pending.Clear();
        focusedCard = null;
        // Clears the queue, input flags and timers and returns the list to the top. OnDisable
        // calls this, so re-enabling starts fresh.
        IsAutoScrolling = dragging = scrollbarHeld = false;
        manualUntil = nextFeedback = 0f;
        if (Scroll != null)
        {
            Scroll.StopMovement();
            Scroll.verticalNormalizedPosition = 1f;
        }
        RefreshProgress();
    }
    void OnDisable() => ResetView();
    /// <summary>
    /// Losing focus can swallow pointer-up or end-drag events, so the held flags are cleared while
    /// a quiet window still starts.
    /// </summary>
    void OnApplicationFocus(bool focus)
    {
        if (!focus)
        {
            dragging = scrollbarHeld = false;
            NotifyManualInput();
        }
    }
}

/// <summary>
/// Placed on the scrollbar. Only left-button presses and releases are forwarded, so the view pauses
/// while the scrollbar is held.
/// </summary>
[DisallowMultipleComponent]
public sealed class CaughtFishScrollbarInput : MonoBehaviour, IPointerDownHandler, IPointerUpHandler
{
    public CaughtFishScrollView View;
    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && View != null)
            View.SetScrollbarHeld(true);
    }
    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left && View != null)
            View.SetScrollbarHeld(false);
    }
    /// <summary>
    /// Disabling during a press would otherwise leave scrollbarHeld set and auto-scroll paused
    /// indefinitely.
    /// </summary>
    void OnDisable() { if (View != null) View.SetScrollbarHeld(false); }
}
