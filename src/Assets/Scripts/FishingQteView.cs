/*
 * Drives the fish-fight panel for one FishingQteTest owner. Show binds the owner and resets the
 * flash clock, Hide and ShowNotice clear it, and LateUpdate feeds unscaled time to
 * AdvancePresentation. AdvancePresentation runs only while the owner is struggling. It restarts
 * the flash clock whenever the input-window flag flips, then Refresh copies session progress,
 * held-W state and the current direction onto the bar and key images. Refresh ends by placing the
 * panel beside the owner's projected world position, clamped inside the canvas.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 搏斗面板：显示进度条、W 键与当前方向键提示，并跟随鱼钩在屏幕上的位置。
/// </summary>
[DefaultExecutionOrder(1200)]
public sealed class FishingQteView : MonoBehaviour
{
    public Canvas Canvas;
    public RectTransform Panel;
    public RectTransform BarTrack;
    public Image Fill;
    public RectTransform GreenZone;
    public RectTransform SliderMarker;
    public Text EncounterNotice;
    public Image WKey;
    public Image[] ArrowKeys = new Image[4];
    public Sprite[] NormalKeys = new Sprite[5];
    public Sprite[] PressedKeys = new Sprite[5];
    /// <summary>
    /// Canvas-unit offset added after the owner's position is projected, so the panel sits up and
    /// to the right of it.
    /// </summary>
    public Vector2 HookScreenOffset = new Vector2(28f, 26f);
    /// <summary>
    /// IsFlashOn also floors the interval at 0.05, so values set from code below that still cannot
    /// divide by zero.
    /// </summary>
    [Min(0.05f)] public float WFlashInterval = 0.3f;
    [Min(0.05f)] public float ArrowFlashInterval = 0.18f;
    /// <summary>
    /// Minimum gap PositionAtHook keeps between the panel and every canvas edge.
    /// </summary>
    [Min(0f)] public float ScreenPadding = 12f;

    /// <summary>
    /// Null while hidden, and every per-frame method returns early on null, so Hide freezes the
    /// view.
    /// </summary>
    FishingQteTest owner;
    /// <summary>
    /// Unscaled seconds since Show or since the input window last toggled; IsFlashOn reads it.
    /// </summary>
    float flashTime;
    bool wasInputWindow;

    public bool IsVisible => Panel != null && Panel.gameObject.activeSelf;

    void Awake() => Hide();

    public void Show(FishingQteTest source)
    {
        owner = source;
        flashTime = 0f;
        // Seeded from the owner so the first AdvancePresentation does not see a spurious toggle
        // and restart the flash.
        wasInputWindow = source != null && source.IsInputWindow;
        if (EncounterNotice != null) EncounterNotice.gameObject.SetActive(false);
        if (Panel != null) Panel.gameObject.SetActive(true);
        Refresh();
    }

    public void Hide()
    {
        if (Panel != null) Panel.gameObject.SetActive(false);
        if (EncounterNotice != null) EncounterNotice.gameObject.SetActive(false);
        owner = null;
    }

    public void ShowNotice(string message)
    {
        // Hiding first clears the owner, so the notice is the only visible element and later
        // frames do not refresh or move the panel.
        Hide();
        if (EncounterNotice == null) return;
        EncounterNotice.text = message;
        EncounterNotice.gameObject.SetActive(true);
    }

    void LateUpdate() => AdvancePresentation(Time.unscaledDeltaTime);

    public void AdvancePresentation(float deltaTime)
    {
        if (owner == null || !owner.IsStruggling) return;
        if (wasInputWindow != owner.IsInputWindow)
        {
            wasInputWindow = owner.IsInputWindow;
            // Restarting at zero makes each toggle begin with one interval of the normal sprite.
            flashTime = 0f;
        }
        // Negative deltas are ignored so the flash clock never runs backward.
        flashTime += Mathf.Max(0f, deltaTime);
        Refresh();
    }

    public void Refresh()
    {
        if (owner == null || owner.Session == null || Panel == null) return;
        var session = owner.Session;
        var rules = session.Rules;
        bool arrowMode = rules.Mode == FishingQteSession.InputMode.HoldWAndMashArrows;

        if (Fill != null)
        {
            Fill.fillAmount = session.Progress;
            // Progress below 0.4 tints the fill reddish, otherwise yellowish: 0.39 is red, 0.4 is
            // yellow.
            Fill.color = session.Progress < 0.4f
                ? new Color(1f, 0.45f, 0.34f)
                : new Color(1f, 0.89f, 0.53f);
        }

        if (WKey != null)
        {
            WKey.gameObject.SetActive(true);
            // Index 4 of both sprite arrays is the W key and indices 0–3 are the arrows. W looks
            // pressed while actually held, or on flash-on beats during the input window.
            bool pressed = session.HoldingW || (owner.IsInputWindow && IsFlashOn(WFlashInterval));
            WKey.sprite = pressed ? PressedKeys[4] : NormalKeys[4];
            // Outside arrow mode the W key stays visible but is drawn at 30% alpha.
            WKey.color = arrowMode ? Color.white : new Color(1f, 1f, 1f, 0.3f);
        }

        for (int i = 0; i < ArrowKeys.Length && i < 4; i++)
        {
            var key = ArrowKeys[i];
            if (key == null) continue;
            // Only the arrow whose index equals the session Direction cast to int is shown, so the
            // ArrowKeys order must match that enum. Arrows are hidden while an automatic catch is
            // pending.
            bool shown = arrowMode && !owner.IsAutomaticCatchPending && i == (int)session.Direction;
            key.gameObject.SetActive(shown);
            if (!shown) continue;
            bool pressed = owner.IsInputWindow && IsFlashOn(ArrowFlashInterval);
            key.sprite = pressed ? PressedKeys[i] : NormalKeys[i];
            key.color = owner.IsInputWindow ? Color.white : new Color(1f, 1f, 1f, 0.4f);
        }

        if (GreenZone != null)
        {
            // The zone stays inactive but its anchors still follow the rules. Min and max accept a
            // reversed range: (0.7, 0.3) becomes anchors 0.3 to 0.7.
            GreenZone.gameObject.SetActive(false);
            GreenZone.anchorMin = new Vector2(
                Mathf.Clamp01(Mathf.Min(rules.GreenRange.x, rules.GreenRange.y)), 0f);
            GreenZone.anchorMax = new Vector2(
                Mathf.Clamp01(Mathf.Max(rules.GreenRange.x, rules.GreenRange.y)), 1f);
            // Zero offsets make the rect span exactly the anchor range.
            GreenZone.offsetMin = GreenZone.offsetMax = Vector2.zero;
        }

        if (SliderMarker != null)
        {
            SliderMarker.gameObject.SetActive(false);
            SliderMarker.anchorMin = new Vector2(session.SliderPosition, 0f);
            SliderMarker.anchorMax = new Vector2(session.SliderPosition, 1f);
            SliderMarker.anchoredPosition = Vector2.zero;
        }

        PositionAtHook();
    }

    /// <summary>
    /// Odd-numbered intervals are "on". With interval 0.3, flashTime 0.45 gives floor 1, which is
    /// on; 0.65 gives 2, which is off.
    /// </summary>
    bool IsFlashOn(float interval) =>
        Mathf.FloorToInt(flashTime / Mathf.Max(0.05f, interval)) % 2 == 1;

    void PositionAtHook()
    {
        if (Canvas == null) return;
        var cast = owner.Cast;
        // Uses the Camera on the cast's HookCamera when one exists, otherwise Camera.main.
        Camera view = cast != null && cast.HookCamera != null
            ? cast.HookCamera.GetComponent<Camera>()
            : Camera.main;
        if (view == null) return;

        var canvasRect = Canvas.transform as RectTransform;
        Vector3 viewport = view.WorldToViewportPoint(owner.transform.position);
        // A point behind the camera has z ≤ 0, so the panel is hidden; a later frame re-shows it
        // once the point is in front again.
        if (viewport.z <= 0f)
        {
            if (Panel.gameObject.activeSelf) Panel.gameObject.SetActive(false);
            return;
        }
        if (!Panel.gameObject.activeSelf) Panel.gameObject.SetActive(true);

        Rect area = canvasRect.rect;
        // Maps the viewport point linearly onto the canvas rect. On a 1920-wide canvas with xMin
        // -960, viewport x 0.5 gives 0, plus 28 gives 28.
        Vector2 position = new Vector2(
            area.xMin + viewport.x * area.width,
            area.yMin + viewport.y * area.height) + HookScreenOffset;
        // The upper bounds subtract the panel size, which treats the position as the panel's
        // lower-left corner so the whole panel stays inside the padding.
        position.x = Mathf.Clamp(position.x, area.xMin + ScreenPadding,
            area.xMax - Panel.rect.width - ScreenPadding);
        position.y = Mathf.Clamp(position.y, area.yMin + ScreenPadding,
            area.yMax - Panel.rect.height - ScreenPadding);
        Panel.anchoredPosition = position;
    }
}
