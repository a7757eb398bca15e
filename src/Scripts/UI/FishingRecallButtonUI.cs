/*
 * Shows a recall key through a CanvasGroup while the cast is underwater and the fish guide is
 * closed. A left click or RequestRecall marks a recall as pending and starts a squash-and-stretch
 * bounce. AdvancePresentation calls Cast.BeginRecall only after that bounce finishes. Each
 * LateUpdate advances the bounce with unscaled time and refreshes visibility. Losing CanRecall
 * cancels a pending recall and restores the resting scale.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 钓鱼界面底部的收杆按键。
/// 水下可点击，与空格键共用等价弹跳，并在弹跳完成后收杆；
/// 水上、鱼类指南面板打开或没有 Cast 引用时隐藏。
/// </summary>
[DefaultExecutionOrder(1350)]
[DisallowMultipleComponent]
public sealed class FishingRecallButtonUI : MonoBehaviour,
    IPointerDownHandler, IPointerUpHandler, IPointerExitHandler,
    IPointerClickHandler
{
    public FishingCastController Cast;
    public CaughtFishList CatchList;
    public Image KeyImage;
    public CanvasGroup Visibility;
    public Sprite NormalSprite;
    public Sprite PressedSprite;

    [Header("与空格键相同的缩放动画")]
    [Min(0.01f)] public float PeakScale = 1.50f;
    [Min(0.01f)] public float ReboundScale = 0.80f;
    [Min(0.01f)] public float BounceDuration = 0.35f;
    [Range(0f, 0.5f)] public float HorizontalStretch = 0.12f;
    [Range(0f, 0.5f)] public float VerticalSquash = 0.15f;

    RectTransform visual;
    /// <summary>
    /// Scale captured once per KeyImage rect; the bounce multiplies it and resets back to it.
    /// </summary>
    Vector3 restingScale;
    bool hasRestingScale;
    bool pointerHeld;
    float elapsed;

    public bool IsBouncing { get; private set; }
    public bool IsRecallPending { get; private set; }
    public bool IsVisible => Visibility != null && Visibility.alpha > 0f;

    public bool CanRecall => isActiveAndEnabled && Cast != null
        && Cast.isActiveAndEnabled && Cast.IsUnderwater
        && !Cast.IsFishGuideOpen;

    void OnEnable()
    {
        CacheVisual();
        ResetPresentation();
        RefreshVisibility();
    }

    void LateUpdate() => AdvancePresentation(Time.unscaledDeltaTime);

    public void RefreshVisibility()
    {
        if (Visibility == null) return;
        bool visible = CanRecall && KeyImage != null;
        Visibility.alpha = visible ? 1f : 0f;
        // Not interactable while pending, so a second click cannot queue another recall, but
        // raycasts are still blocked.
        Visibility.interactable = visible && !IsRecallPending;
        Visibility.blocksRaycasts = visible;
    }

    public bool RequestRecall()
    {
        // Returns false when recall is impossible, already pending, or there is no key image to
        // animate.
        if (!CanRecall || IsRecallPending || KeyImage == null) return false;
        IsRecallPending = true;
        UIAudioPlayer.PlayClick();
        // Found by a scene search the first time it is missing.
        if (CatchList == null) CatchList = FindAnyObjectByType<CaughtFishList>();
        if (CatchList != null) CatchList.HideForRecall();
        // With the pointer flag cleared, the pressed art after the bounce depends only on the
        // pending state.
        pointerHeld = false;
        // If pointer-down already started a bounce, this call is ignored and the recall fires when
        // that bounce ends.
        StartBounce();
        SetPressedArt(true);
        RefreshVisibility();
        return true;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left
            || !CanRecall || IsRecallPending) return;
        pointerHeld = true;
        SetPressedArt(true);
        StartBounce();
    }

    public void OnPointerUp(PointerEventData eventData)
    {
        if (eventData.button != PointerEventData.InputButton.Left) return;
        pointerHeld = false;
        SetPressedArt(IsRecallPending);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        pointerHeld = false;
        SetPressedArt(IsRecallPending);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (eventData.button == PointerEventData.InputButton.Left) RequestRecall();
    }

    void StartBounce()
    {
        CacheVisual();
        if (IsBouncing || visual == null) return;
        IsBouncing = true;
        elapsed = 0f;
    }

    public void AdvancePresentation(float deltaTime)
    {
        if (!CanRecall)
        {
            ResetPresentation();
            RefreshVisibility();
            return;
        }
        if (IsBouncing && visual != null)
        {
            elapsed += Mathf.Max(0f, deltaTime);
            float t = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, BounceDuration));
            float pulse = FishingCastPromptUI.EvaluateScale(t, PeakScale, ReboundScale);
            // The arc peaks mid-bounce: at t = 0.5 with defaults, x gets ×1.12 and y ×0.85 on top
            // of the pulse.
            float arc = Mathf.Sin(t * Mathf.PI);
            visual.localScale = new Vector3(
                restingScale.x * pulse * (1f + HorizontalStretch * arc),
                restingScale.y * pulse * (1f - VerticalSquash * arc),
                restingScale.z);
            if (t >= 1f)
            {
                visual.localScale = restingScale;
                IsBouncing = false;
            }
        }

        // Recall is issued on the first frame after the bounce completes; Cast is non-null here
        // because CanRecall passed above.
        if (IsRecallPending && !IsBouncing)
        {
            IsRecallPending = false;
            Cast.BeginRecall();
            ResetPresentation();
        }
        else SetPressedArt(pointerHeld || IsRecallPending);
        RefreshVisibility();
    }

    void SetPressedArt(bool pressed)
    {
        if (KeyImage != null)
            KeyImage.sprite = pressed ? PressedSprite : NormalSprite;
    }

    void CacheVisual()
    {
        if (KeyImage == null) return;
        // A replaced KeyImage forces the resting scale to be recaptured from the new rect.
        if (visual != KeyImage.rectTransform) hasRestingScale = false;
        visual = KeyImage.rectTransform;
        // Capturing only once keeps a mid-bounce scale from becoming the resting scale.
        if (hasRestingScale) return;
        restingScale = visual.localScale;
        hasRestingScale = true;
    }

    public void ResetPresentation()
    {
        // Clears a pending recall without calling BeginRecall.
        IsBouncing = pointerHeld = IsRecallPending = false;
        elapsed = 0f;
        if (visual != null && hasRestingScale) visual.localScale = restingScale;
        SetPressedArt(false);
    }

    void OnDisable()
    {
        ResetPresentation();
        if (Visibility == null) return;
        // Hides and blocks input directly instead of going through RefreshVisibility.
        Visibility.alpha = 0f;
        Visibility.interactable = Visibility.blocksRaycasts = false;
    }
}
