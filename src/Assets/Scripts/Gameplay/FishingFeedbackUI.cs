/*
 * Shows sprite-only TextMeshPro popups on an overlay canvas built on first use. Success, failure
 * or exhausted art appears beside the hook when the QTE completes or opens its input window, and a
 * "+1" art appears over each catch card when its catch animation plays. OnEnable subscribes to the
 * QTE, catch list and cast events and remembers those exact instances, so OnDisable unsubscribes
 * the same ones and hides every popup. The hook reuses one dedicated popup, while card popups take
 * any inactive pooled one. LateUpdate repositions active popups each frame and hides them when
 * they time out or their card closes.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Text-sprite feedback for hook actions and newly caught fish. Popups are pooled TextMeshPro
/// objects on a runtime overlay canvas, so successive feedback bounces independently at once.
/// </summary>
[DisallowMultipleComponent, RequireComponent(typeof(Canvas)), DefaultExecutionOrder(1400)]
public sealed class FishingFeedbackUI : MonoBehaviour
{
    [Header("文字弹跳（新生成的每个 TMP 提示都使用这些参数）")]
    [Min(.01f)] public float PeakScale = 2.5f;
    [Min(.01f)] public float ReboundScale = .8f;
    [Min(.01f)] public float BounceDuration = .35f;
    public Vector2 ShakeAmplitude = new Vector2(1.5f, 1);
    [Min(.1f)] public float ShakeFrequency = 28;
    [Min(.35f)] public float VisibleSeconds = 1.2f;
    [Min(4f)] public float BaseTextHeight = 45f;

    public FishingQteTest Qte;
    public CaughtFishList CatchList;
    public TMP_FontAsset Font;
    public TMP_SpriteAsset SuccessArt, FailureArt, ExhaustedArt, PlusOneArt;
    public Vector2 HookOffset = new Vector2(-175, 55), CardOffset = new Vector2(0, 85);
    [Min(0f)] public float ScreenPadding = 12f;

    /// <summary>
    /// A popup's anchor is placed in the overlay while its text child bounces. Card stays null for
    /// the hook popup, and HideAt is in unscaled time.
    /// </summary>
    sealed class Popup
    {
        public RectTransform Anchor;
        public TextMeshProUGUI Text;
        public TextBounce Bounce;
        public RectTransform Card;
        public bool AtHook;
        public float HideAt;
    }
    /// <summary>
    /// Entries are only ever added, and stay for reuse while inactive.
    /// </summary>
    readonly List<Popup> pool = new List<Popup>();
    RectTransform overlay;
    Popup hookPopup;
    /// <summary>
    /// These hold the exact instances subscribed to, so unsubscription still matches even if the
    /// public fields are reassigned meanwhile.
    /// </summary>
    FishingQteTest boundQte;
    CaughtFishList boundList;
    FishingCastController boundCast;
    /// <summary>
    /// A reused buffer for GetWorldCorners, so no array is allocated per reposition.
    /// </summary>
    readonly Vector3[] corners = new Vector3[4];

    void OnEnable()
    {
        // The QTE is searched for across the scene; the catch list is looked for on this object
        // first, then across the scene.
        if (Qte == null) Qte = FindAnyObjectByType<FishingQteTest>();
        if (CatchList == null) CatchList = GetComponent<CaughtFishList>();
        if (CatchList == null) CatchList = FindAnyObjectByType<CaughtFishList>();
        boundQte = Qte;
        boundList = CatchList;
        // The cast comes from the QTE, so without a QTE no cast events are bound.
        boundCast = boundQte != null ? boundQte.Cast : null;
        if (boundQte != null)
        {
            boundQte.Completed += OnCompleted;
            boundQte.InputWindowOpened += OnInputWindow;
        }
        if (boundList != null) boundList.CatchAnimationPlayed += ShowPlusOne;
        // The hook popup is hidden whenever the cast resets or is recalled.
        if (boundCast != null)
        {
            boundCast.CastReset.AddListener(HideHookPopup);
            boundCast.RecallStarted += HideHookPopup;
        }
    }

    void OnDisable()
    {
        if (boundQte != null)
        {
            boundQte.Completed -= OnCompleted;
            boundQte.InputWindowOpened -= OnInputWindow;
        }
        if (boundList != null) boundList.CatchAnimationPlayed -= ShowPlusOne;
        if (boundCast != null)
        {
            boundCast.CastReset.RemoveListener(HideHookPopup);
            boundCast.RecallStarted -= HideHookPopup;
        }
        // Every popup is hidden; only Present makes one visible again.
        foreach (Popup p in pool) if (p.Anchor != null) p.Anchor.gameObject.SetActive(false);
        boundQte = null;
        boundList = null;
        boundCast = null;
    }

    void OnCompleted(bool success) { ShowAtHook(success ? SuccessArt : FailureArt); }
    void OnInputWindow() { ShowAtHook(ExhaustedArt); }

    void EnsureOverlay()
    {
        if (overlay != null) return;
        // Built once and stretched to fill this object's rect, so its rect serves as the clamping
        // bounds.
        var canvasGo = new GameObject("FishingTextFeedbackOverlay", typeof(RectTransform), typeof(Canvas));
        overlay = canvasGo.GetComponent<RectTransform>();
        overlay.SetParent(transform, false);
        overlay.anchorMin = Vector2.zero;
        overlay.anchorMax = Vector2.one;
        overlay.offsetMin = overlay.offsetMax = Vector2.zero;
        var canvas = canvasGo.GetComponent<Canvas>();
        // Draw above the rest of the UI.
        canvas.overrideSorting = true;
        canvas.sortingOrder = 31000;
        canvas.pixelPerfect = true;
        // Forces a layout pass so the new overlay's rect is computed before the first
        // PositionPopup reads it.
        Canvas.ForceUpdateCanvases();
    }

    Popup NewPopup()
    {
        EnsureOverlay();
        var anchorGo = new GameObject("FeedbackAnchor", typeof(RectTransform));
        var anchor = anchorGo.GetComponent<RectTransform>();
        anchor.SetParent(overlay, false);
        // A centred pivot and anchors make anchoredPosition the popup's centre, which the
        // half-size clamp in PositionPopup relies on.
        anchor.pivot = anchor.anchorMin = anchor.anchorMax = new Vector2(.5f, .5f);

        var textGo = new GameObject("FeedbackText", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(TextBounce));
        var rt = textGo.GetComponent<RectTransform>();
        rt.SetParent(anchor, false);
        rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(.5f, .5f);
        var text = textGo.GetComponent<TextMeshProUGUI>();
        text.font = Font != null ? Font : TMP_Settings.defaultFontAsset;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        // Popups ignore raycasts and masks, so they never block clicks or get clipped.
        text.raycastTarget = false;
        text.maskable = false;
        text.enableAutoSizing = false;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Overflow;

        var popup = new Popup { Anchor = anchor, Text = text, Bounce = textGo.GetComponent<TextBounce>() };
        pool.Add(popup);
        // New popups start inactive and become visible only through Present.
        anchorGo.SetActive(false);
        return popup;
    }

    void ShowAtHook(TMP_SpriteAsset art)
    {
        if (art == null || !isActiveAndEnabled || Qte == null || Qte.Cast == null || Qte.Cast.Hook == null)
            return;
        // There is a single hook popup, so new hook feedback replaces any that is still showing.
        if (hookPopup == null) hookPopup = NewPopup();
        hookPopup.Anchor.gameObject.SetActive(false);
        Present(hookPopup, art, null, true);
    }

    void ShowPlusOne(FishCard card)
    {
        if (PlusOneArt == null || card == null || !isActiveAndEnabled) return;
        Popup popup = null;
        foreach (Popup candidate in pool)
        {
            // The hook popup is skipped, as is any popup still on screen.
            if (candidate != hookPopup && !candidate.Anchor.gameObject.activeSelf) { popup = candidate; break; }
        }
        // A new popup is created only while the pool holds fewer than 32. If it is full and all
        // are busy, the "+1" is dropped.
        if (popup == null && pool.Count < 32) popup = NewPopup();
        if (popup != null) Present(popup, PlusOneArt, card.transform as RectTransform, false);
    }

    void Present(Popup popup, TMP_SpriteAsset art, RectTransform card, bool atHook)
    {
        popup.AtHook = atHook;
        popup.Card = card;
        popup.Text.spriteAsset = art;
        // Shows the first sprite of whichever sprite asset was just assigned.
        popup.Text.text = "<sprite=0>";
        // A fixed point size keeps Glyph 0's source pixel aspect ratio.
        popup.Text.fontSize = BaseTextHeight;
        // Reserve exactly the visible sprite rectangle plus a small spacing.
        TMP_SpriteGlyph glyph = art.spriteGlyphTable[0];
        float size = Mathf.Max(4f, BaseTextHeight);
        float width = size * glyph.metrics.width / Mathf.Max(1f, glyph.metrics.height);
        popup.Text.rectTransform.sizeDelta = new Vector2(width + 4f, size + 4f);
        popup.Anchor.sizeDelta = popup.Text.rectTransform.sizeDelta;
        popup.Bounce.PeakScale = PeakScale;
        popup.Bounce.ReboundScale = ReboundScale;
        popup.Bounce.Duration = BounceDuration;
        popup.Bounce.ShakeAmplitude = ShakeAmplitude;
        popup.Bounce.ShakeFrequency = ShakeFrequency;
        popup.Bounce.UseUnscaledTime = true;
        // Stays at least .1 s longer than the bounce: 1.2 and .35 give 1.2 s, while a 2 s bounce
        // gives 2.1 s. Unscaled time keeps popups running while the time scale is zero.
        popup.HideAt = Time.unscaledTime + Mathf.Max(VisibleSeconds, BounceDuration + .1f);
        popup.Anchor.gameObject.SetActive(true);
        PositionPopup(popup);
        popup.Bounce.PlayTextBounce();
    }

    void LateUpdate()
    {
        foreach (Popup popup in pool)
        {
            if (popup.Anchor == null || !popup.Anchor.gameObject.activeSelf) continue;
            // Card popups close as soon as their card is destroyed or inactive in the hierarchy;
            // hook popups end only on timeout or an explicit hide.
            bool cardClosed = !popup.AtHook && (popup.Card == null ||
                !popup.Card.gameObject.activeInHierarchy);
            if (Time.unscaledTime >= popup.HideAt || cardClosed)
                popup.Anchor.gameObject.SetActive(false);
            else PositionPopup(popup);
        }
    }

    void PositionPopup(Popup popup)
    {
        Camera camera; Vector2 screen, local; Canvas rootCanvas;
        if (popup.AtHook)
        {
            // The hook is seen through the hook camera when one exists.
            if (Qte == null || Qte.Cast == null || Qte.Cast.Hook == null)
            { popup.Anchor.gameObject.SetActive(false); return; }
            // Projects through the hook camera when one is set, otherwise through the main camera;
            // with neither, the popup keeps its last position.
            camera = Qte.Cast.HookCamera != null ? Qte.Cast.HookCamera.GetComponent<Camera>() : Camera.main;
            if (camera == null) return;
            Vector3 cameraScreen = camera.WorldToScreenPoint(Qte.Cast.Hook.position);
            // A hook behind the camera (z ≤ 0) hides the popup instead of mirroring it onto the
            // screen.
            if (cameraScreen.z <= 0f) { popup.Anchor.gameObject.SetActive(false); return; }
            screen = cameraScreen;
        }
        else
        {
            if (popup.Card == null) return;
            popup.Card.GetWorldCorners(corners);
            Canvas cardCanvas = popup.Card.GetComponentInParent<Canvas>();
            // Screen-space overlay canvases have to pass a null camera to WorldToScreenPoint.
            camera = cardCanvas != null && cardCanvas.renderMode != RenderMode.ScreenSpaceOverlay ? cardCanvas.worldCamera : null;
            // Corners 1 and 2 are top-left and top-right, so the popup is anchored at the middle
            // of the card's top edge.
            screen = RectTransformUtility.WorldToScreenPoint(camera, (corners[1] + corners[2]) * .5f);
        }
        rootCanvas = GetComponent<Canvas>().rootCanvas;
        Camera overlayCamera = rootCanvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : rootCanvas.worldCamera;
        // If the conversion fails, the popup keeps its previous position.
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(overlay, screen, overlayCamera, out local))
            return;
        local += popup.AtHook ? HookOffset : CardOffset;
        // The half size uses the peak bounce scale (at least 1), so the largest frame stays
        // inside. A 94×49 popup at 2.5 with padding 12 needs 129.5 by 73.25 clear of each edge.
        Vector2 halfSize = popup.Anchor.sizeDelta * (Mathf.Max(1f, PeakScale) * .5f) +
            new Vector2(ScreenPadding, ScreenPadding);
        Rect bounds = overlay.rect;
        local.x = Mathf.Clamp(local.x, bounds.xMin + halfSize.x, bounds.xMax - halfSize.x);
        local.y = Mathf.Clamp(local.y, bounds.yMin + halfSize.y, bounds.yMax - halfSize.y);
        popup.Anchor.anchoredPosition = local;
    }

    void HideHookPopup()
    {
        // Only the hook popup is hidden; "+1" popups on cards keep running.
        if (hookPopup != null) hookPopup.Anchor.gameObject.SetActive(false);
    }
}
