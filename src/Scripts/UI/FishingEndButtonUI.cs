/*
 * A clickable on-screen button that starts the ship's departure and replays the same bounce as the
 * key prompt. Each LateUpdate refreshes a CanvasGroup. The button is opaque while the departure
 * reports a player view and has not departed, or while a successful request is still bouncing, and
 * it takes raycasts only while CanEndFishing holds. Pointer down shows the pressed art and starts
 * the bounce. The click calls RequestEndFishing, which begins the departure and sets
 * IsDeparturePending. When that bounce finishes, ResetPresentation clears the pending flag, and
 * the button hides because HasDeparted is now true.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// 自动钓鱼结束后的左下角圆形按钮。按下后复用按空格反馈，并启动船体离场。
[DefaultExecutionOrder(1350)]
[DisallowMultipleComponent]
public sealed class FishingEndButtonUI : MonoBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerExitHandler, IPointerClickHandler
{
    public FishingEndDeparture Departure;
    public Image KeyImage;
    public CanvasGroup Visibility;

    [Min(0.01f)] public float PeakScale = 1.5f;
    [Min(0.01f)] public float ReboundScale = 0.8f;
    [Min(0.01f)] public float BounceDuration = 0.35f;
    [Range(0f, 0.5f)] public float HorizontalStretch = 0.12f;
    [Range(0f, 0.5f)] public float VerticalSquash = 0.15f;
    public Sprite NormalSprite;
    public Sprite PressedSprite;

    private RectTransform visual;
    private Vector3 restingScale;
    private bool hasRestingScale;
    /// <summary>
    /// Tracks whether the left button is down over the image, so the pressed art lasts only for the
    /// press.
    /// </summary>
    private bool pointerHeld;
    private float elapsed;
    public bool IsBouncing { get; private set; }
    /// <summary>
    /// Keeps the button shown and pressed after BeginDeparture succeeds, even though CanEndFishing
    /// is then false, until the bounce completes.
    /// </summary>
    public bool IsDeparturePending { get; private set; }
    public bool IsVisible => Visibility != null && Visibility.alpha > 0f;
    public bool CanEndFishing => isActiveAndEnabled && Departure != null && Departure.CanBeginDeparture;

    private void OnEnable()
    {
        CacheVisual();
        ResetPresentation();
        RefreshVisibility();
    }

    private void LateUpdate() => AdvancePresentation(Time.unscaledDeltaTime);

    public void RefreshVisibility()
    {
        if (Visibility == null) return;
        bool shouldShow = KeyImage != null && (IsDeparturePending ||
            (Departure != null && Departure.isActiveAndEnabled && !Departure.HasDeparted && Departure.IsPlayerView));
        Visibility.alpha = shouldShow ? 1f : 0f;
        Visibility.interactable = CanEndFishing && !IsDeparturePending;
        // Raycasts follow interactability, so a hidden or unusable button does not catch clicks
        // meant for the scene.
        Visibility.blocksRaycasts = Visibility.interactable;
    }

    public bool RequestEndFishing()
    {
        // BeginDeparture is tried last, so a refused departure changes no button state and plays
        // no click sound.
        if (!CanEndFishing || IsDeparturePending || KeyImage == null || !Departure.BeginDeparture()) return false;
        IsDeparturePending = true;
        UIAudioPlayer.PlayClick();
        pointerHeld = false;
        // If pointer down already started a bounce, this continues it rather than restarting it.
        StartBounce();
        SetPressedArt(true);
        RefreshVisibility();
        return true;
    }

    public void OnPointerDown(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left || !CanEndFishing || IsDeparturePending) return;
        pointerHeld = true;
        SetPressedArt(true);
        StartBounce();
    }

    public void OnPointerUp(PointerEventData data)
    {
        if (data.button != PointerEventData.InputButton.Left) return;
        pointerHeld = false;
        // After a successful request, releasing the pointer keeps the pressed art until the bounce
        // ends.
        SetPressedArt(IsDeparturePending);
    }

    public void OnPointerExit(PointerEventData data)
    {
        pointerHeld = false;
        SetPressedArt(IsDeparturePending);
    }

    public void OnPointerClick(PointerEventData data)
    {
        // The event system sends a click only for a press and release on this object, so the
        // departure is requested on release, not on press.
        if (data.button == PointerEventData.InputButton.Left) RequestEndFishing();
    }

    private void StartBounce()
    {
        CacheVisual();
        if (IsBouncing || visual == null) return;
        IsBouncing = true;
        elapsed = 0f;
    }

    public void AdvancePresentation(float deltaTime)
    {
        // When ending is impossible and nothing is pending, each frame cancels any partial bounce
        // and hides the button.
        if (!CanEndFishing && !IsDeparturePending)
        {
            ResetPresentation();
            RefreshVisibility();
            return;
        }

        if (IsBouncing && visual != null)
        {
            elapsed += Mathf.Max(0f, deltaTime);
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, BounceDuration));
            float scale = FishingCastPromptUI.EvaluateScale(t, PeakScale, ReboundScale);
            float pulse = Mathf.Sin(t * Mathf.PI);
            visual.localScale = new Vector3(
                restingScale.x * scale * (1f + HorizontalStretch * pulse),
                restingScale.y * scale * (1f - VerticalSquash * pulse), restingScale.z);
            if (t >= 1f) { visual.localScale = restingScale; IsBouncing = false; }
        }

        // A finished pending bounce resets everything, including the pending flag; otherwise the
        // art follows the pointer or the pending request.
        if (IsDeparturePending && !IsBouncing) ResetPresentation();
        else SetPressedArt(pointerHeld || IsDeparturePending);
        RefreshVisibility();
    }

    private void SetPressedArt(bool pressed)
    {
        if (KeyImage != null) KeyImage.sprite = pressed ? PressedSprite : NormalSprite;
    }

    private void CacheVisual()
    {
        if (KeyImage == null) return;
        if (visual != KeyImage.rectTransform) hasRestingScale = false;
        visual = KeyImage.rectTransform;
        if (hasRestingScale) return;
        restingScale = visual.localScale;
        hasRestingScale = true;
    }

    public void ResetPresentation()
    {
        IsBouncing = pointerHeld = IsDeparturePending = false;
        elapsed = 0f;
        if (visual != null && hasRestingScale) visual.localScale = restingScale;
        SetPressedArt(false);
    }

    /// <summary>
    /// Hides the button and blocks input directly, because RefreshVisibility does not run while the
    /// component is disabled.
    /// </summary>
    private void OnDisable()
    {
        ResetPresentation();
        if (Visibility == null) return;
        Visibility.alpha = 0f;
        Visibility.interactable = Visibility.blocksRaycasts = false;
    }
}
