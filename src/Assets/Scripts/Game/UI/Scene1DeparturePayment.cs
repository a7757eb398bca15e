/*
 * Handles the daily departure fee the player must pay before boarding. Each frame RefreshPayment
 * shows a prompt while the boarding point is reachable and fills it with fee, balance and status
 * text from the ledger obtained in Start. When the amount due exceeds the coins, it opens the
 * bankruptcy screen instead. Pay either charges the ledger or, once the day's trading is done,
 * loads the shop scene. CanBoard reports whether today's fee covers the current count of carried
 * special items, and LateUpdate keeps the prompt pinned beside the player.
 */
using System;
using Fishing.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
public sealed class Scene1DeparturePayment : MonoBehaviour
{
    [Min(1), Tooltip("近岸预算：船租30＋燃油45＋港费25；维护和耗材不重复收取。")]
    public int BaseFee = 100;
    [Header("人物右上方提示位置")] public Vector2 PromptOffset = new Vector2(12f, 8f);
    public PlayerBoardingController Boarding;
    public Scene1BackpackInteraction Backpack;
    public GameObject Prompt;
    public TMP_Text Message;
    public Button PayButton;

    private string failure;
    private Scene4Ledger ledger;
    private TMP_Text payLabel;

    public Scene4Ledger Ledger { get { return ledger; } }
    /// <summary>
    /// This is zero when no loadout panel is active, so the fee is then computed as if nothing
    /// special were carried.
    /// </summary>
    public int CarriedSpecialItems { get { return Scene4EquipmentLoadoutPanel.Active != null ? Scene4EquipmentLoadoutPanel.Active.CarriedSpecialItemCount(ledger) : 0; } }
    public bool CanBoard { get { return !BankruptcyScreen.IsActive && isActiveAndEnabled && ledger != null && !ledger.Busy && !ledger.State.Traded && ledger.HasPaidDeparture(BaseFee, CarriedSpecialItems); } }
    public bool CannotAffordDeparture { get { return ledger != null && !ledger.Busy && !ledger.State.Traded && ledger.DepartureAmountDue(BaseFee, CarriedSpecialItems) > ledger.Coins; } }

    private void Start()
    {
        // Any failure is kept in failure and shown in the prompt instead of stopping the
        // component; ledger then stays null, so paying stays disabled.
        try { if (Backpack == null || Backpack.BackpackView == null) throw new InvalidOperationException("未绑定背包账本。 "); ledger = Backpack.BackpackView.EnsureSession(); }
        catch (Exception exception) { failure = "无法读取出海账本：" + exception.Message; Debug.LogError(failure, this); }
        BindButton(); RefreshPayment();
    }
    private void OnEnable() { BindButton(); }
    private void BindButton()
    {
        if (PayButton != null)
        {
            payLabel = PayButton.GetComponentInChildren<TMP_Text>(true);
            // Removing before adding keeps OnEnable and Start from stacking two runtime listeners.
            PayButton.onClick.RemoveListener(Pay);
            // If the Inspector already wires Pay to this component, the runtime listener is
            // skipped so that one click pays only once.
            for (int i = 0; i < PayButton.onClick.GetPersistentEventCount(); i++) if (PayButton.onClick.GetPersistentTarget(i) == this && PayButton.onClick.GetPersistentMethodName(i) == "Pay") return;
            PayButton.onClick.AddListener(Pay);
        }
    }
    private void Update() { RefreshPayment(); }
    private void LateUpdate() { if (Prompt != null && Prompt.activeInHierarchy) PositionPrompt(); }

    public void PositionPrompt()
    {
        if (Prompt == null || Boarding == null || Camera.main == null) return;
        RectTransform rectTransform = Prompt.transform as RectTransform;
        RectTransform parent = rectTransform != null ? rectTransform.parent as RectTransform : null;
        Canvas canvas = rectTransform != null ? rectTransform.GetComponentInParent<Canvas>() : null;
        if (parent == null || canvas == null) return;
        Collider2D collider = Boarding.GetComponent<Collider2D>();
        // The prompt anchors at the top-right corner of the player's collider bounds, or at the
        // transform position when there is no collider.
        Vector3 anchorWorld = collider != null ? new Vector3(collider.bounds.max.x, collider.bounds.max.y, Boarding.transform.position.z) : Boarding.transform.position;
        Vector2 screen = RectTransformUtility.WorldToScreenPoint(Camera.main, anchorWorld);
        // Screen-space overlay canvases need a null camera for the conversion; other render modes
        // use the root canvas's world camera.
        Canvas root = canvas.rootCanvas; Camera eventCamera = root.renderMode == RenderMode.ScreenSpaceOverlay ? null : root.worldCamera;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, eventCamera, out Vector2 positionInParent)) return;
        positionInParent += PromptOffset;
        Vector2 scaledSize = Vector2.Scale(rectTransform.rect.size, new Vector2(rectTransform.localScale.x, rectTransform.localScale.y));
        // This keeps a 12-unit margin inside the parent. With a parent spanning -400 to 400 and a
        // prompt 200 wide at scale 1, x is clamped to -388..188. The Max stops the upper bound
        // dropping below the lower one when the prompt is wider than the parent.
        positionInParent.x = Mathf.Clamp(positionInParent.x, parent.rect.xMin + 12f, Mathf.Max(parent.rect.xMin + 12f, parent.rect.xMax - scaledSize.x - 12f));
        positionInParent.y = Mathf.Clamp(positionInParent.y, parent.rect.yMin + 12f, Mathf.Max(parent.rect.yMin + 12f, parent.rect.yMax - scaledSize.y - 12f));
        // The local point is relative to the parent's pivot; subtracting the rect's centre turns
        // it into an offset from the parent's middle.
        Vector2 pivotShift = Vector2.Lerp(parent.rect.min, parent.rect.max, 0.5f);
        rectTransform.anchoredPosition = positionInParent - pivotShift;
    }

    public void RefreshPayment()
    {
        bool near = !BankruptcyScreen.IsActive && Boarding != null && Boarding.CanReachBoardingPoint && !GameSceneFlow.IsLoading;
        if (Prompt != null && Prompt.activeSelf != near) Prompt.SetActive(near);
        if (!near || Message == null || PayButton == null) return;
        PositionPrompt();
        if (ledger == null) { Message.text = failure ?? "正在读取出海费用……"; PayButton.interactable = false; return; }
        int special = CarriedSpecialItems;
        int fee = ledger.DepartureFee(BaseFee, special);
        int amount = ledger.DepartureAmountDue(BaseFee, special);
        // Being unable to pay ends the flow here: the bankruptcy screen takes over and the prompt
        // is hidden.
        if (CannotAffordDeparture) { BankruptcyScreen.Show(Message != null ? Message.font : null); if (Prompt != null) Prompt.SetActive(false); return; }
        bool boarding = CanBoard;
        // A payment recorded on an earlier day counts as nothing paid today.
        int paidToday = ledger.State.DeparturePaidDay == ledger.State.Day ? ledger.State.DeparturePaidAmount : 0;
        // After paying today, the prompt shows the base fee recorded at payment time rather than
        // the current BaseFee.
        int baseOwed = paidToday > 0 ? ledger.State.DepartureBaseFee : BaseFee;
        string details = "出海船费 · 第" + ledger.State.Day + "天\n" +
                         "基础 " + baseOwed + "  ·  特殊物品 " + special + " 件（+" + special * 20 + "%）\n" +
                         "本次费用 " + fee + "  ·  余额 " + ledger.Coins + "\n";
        if (boarding) details += "已支付 " + paidToday + "，按一下空格即可登船。";
        else if (ledger.State.Traded) details += "今日交易已结束，请返回商店点击“结束今天”。";
        else if (ledger.Busy) details += "请先完成未结算的交易。";
        else details += (paidToday > 0 ? "携带量已增加，需补付 " : "请先支付 ") + amount + "，再按空格登船。";
        if (!string.IsNullOrEmpty(failure)) details += "\n" + failure;
        if (Message.text != details) Message.text = details;
        string label = ledger.State.Traded ? "返回商店" : "支付";
        if (payLabel != null && payLabel.text != label) payLabel.text = label;
        PayButton.gameObject.SetActive(!boarding);
        // After trading, the button returns to the shop, so coins don't matter. Otherwise it needs
        // a positive amount due that the balance covers.
        PayButton.interactable = !ledger.Busy && (ledger.State.Traded || (amount > 0 && ledger.Coins >= amount));
    }

    public void Pay()
    {
        if (BankruptcyScreen.IsActive || !isActiveAndEnabled || ledger == null || Boarding == null || !Boarding.CanReachBoardingPoint || GameSceneFlow.IsLoading) return;
        if (CannotAffordDeparture) { BankruptcyScreen.Show(Message != null ? Message.font : null); return; }
        UIAudioPlayer.PlayClick();
        // Once the day has been traded, the button leaves for the shop scene instead of paying,
        // and a failed load keeps its reason in failure.
        if (ledger.State.Traded) { if (ledger.Busy) failure = "请先完成未结算的交易。"; else failure = GameSceneFlow.TryLoad(GameSceneFlow.ShopScene, out string switchFailure) ? null : switchFailure; RefreshPayment(); return; }
        int before = ledger.Coins;
        if (!ledger.PayDeparture(BaseFee, CarriedSpecialItems, out string paymentFailure)) failure = paymentFailure;
        else { failure = null; if (ledger.Coins != before) PersistentWallet.Active?.ShowBalance(ledger, true); }
        // The backpack view is redrawn when open so that it follows the payment.
        RefreshPayment(); if (Backpack.BackpackRoot.activeInHierarchy) Backpack.BackpackView.Refresh();
    }
    private void OnDisable() { if (PayButton != null) PayButton.onClick.RemoveListener(Pay); if (Prompt != null) Prompt.SetActive(false); }
}
