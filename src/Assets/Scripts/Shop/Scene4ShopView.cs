/*
 * Passive view for the harbour shop: it holds the UI references wired in the inspector and has no
 * state of its own. The controller writes most fields directly, and ShowBargaining redraws the
 * whole bargaining panel from a Draw21Session and its trade draft. The panel includes the score
 * progress bar, which buttons are visible for the current phase, a status line chosen by priority,
 * and the card layout in the hand.
 */
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace Fishing.Shop
{
    public sealed class Scene4ShopView : MonoBehaviour
    {
        public ShopProductSlotView[] ProductSlots;
        public Button[] PageButtons;
        public Button[] QuoteButtons;
        public TMP_Text[] QuoteAmounts;
        public TMP_Text WalletText, ReserveText, MaintenanceText, InventoryText, MarketText, QuoteDetails, QuoteHint, StatusText, ProductHint, PreviewBadge;
        public Button ConfirmTradeButton, PurchaseButton, SelectAllButton, PreviousPageButton, NextPageButton;
        public TMP_Text SlotPageText, ConfirmTradeLabel, PurchaseLabel;
        public GameObject EmptyStock;
        public Color Paper = new Color32(241, 214, 169, 255), Selected = new Color32(181, 207, 163, 255), Accent = new Color32(55, 120, 111, 255);
        public GameObject Modal; public TMP_Text ModalTitle, ModalBody, ModalConfirmLabel; public Button ModalConfirm, ModalCancel;
        public GameObject Bargaining; public TMP_Text BargainQuote, BargainPayouts, TargetText, BankedText, RoundText, StandValueText, PointsText, RoundStatus, DeckText, StandButtonText, NextButtonText;
        public Image ProgressFill; public Image[] HandImages; public RectTransform HandArea;
        public Button HitButton, StandButton, NextButton, ReturnButton;

        public void ShowBargaining(Draw21Session session, TradeDraft draft, ShopCatalog catalog)
        {
            Bargaining.SetActive(true);
            BargainQuote.text = "凑点议价   ·   报价 " + draft.SuccessCoins + " G";
            BargainPayouts.text = "成功 " + draft.SuccessCoins + " G    失败 " + draft.FailureCoins + " G";
            TargetText.text = session.Target.ToString();
            BankedText.text = session.BankedScore + " / " + session.Target;
            RoundText.text = session.Round + " / 3";
            // While waiting for an action this shows what standing now would score; otherwise it
            // shows the score of the round just resolved.
            StandValueText.text = (session.Phase == Draw21Phase.AwaitingAction ? session.StandScore : session.LastRoundScore) + " 分";
            PointsText.text = session.PointTotal + " / 21";
            DeckText.text = "牌堆 " + session.RemainingCards;
            // The bar fills with the banked fraction of the target, clamped to 0 to 1. The same
            // fraction also scales the image horizontally, so the bar shrinks even for a sprite
            // that does not support filling.
            ProgressFill.fillAmount = Mathf.Clamp01((float)session.BankedScore / session.Target);
            ProgressFill.rectTransform.localScale = new Vector3(ProgressFill.fillAmount, 1f, 1f);
            bool awaiting = session.Phase == Draw21Phase.AwaitingAction;
            HitButton.gameObject.SetActive(awaiting);
            // Draws left before the hand reaches its limit, never negative.
            int remainingDraws = Mathf.Max(0, session.MaxHandCards - session.Hand.Count);
            var hitLabel = HitButton.GetComponentInChildren<TMP_Text>(true);
            if (hitLabel != null) hitLabel.text = "抽卡（剩余 " + remainingDraws + " 次）";
            StandButton.gameObject.SetActive(awaiting);
            StandButton.interactable = session.CanStand;
            NextButton.gameObject.SetActive(session.Phase == Draw21Phase.RoundResolved);
            ReturnButton.gameObject.SetActive(session.IsComplete);
            StandButtonText.text = "收手结算  +" + session.StandScore;
            NextButtonText.text = "开始第 " + (session.Round + 1) + " 轮";
            // Ordered checks: end states come first, then an empty hand, then a busted last round,
            // then a resolved round, and finally the in-hand fallback.
            if (session.Phase == Draw21Phase.Succeeded) RoundStatus.text = "议价成功！累计得分已达标";
            else if (session.Phase == Draw21Phase.Failed) RoundStatus.text = "本次议价结束，按已显示的失败价结算";
            else if (session.Hand.Count == 0) RoundStatus.text = "本轮尚未抽牌，点击抽卡开始";
            else if (session.LastRoundBusted) RoundStatus.text = "爆点，本轮 0 分；此前累计得分保留";
            else if (!awaiting) RoundStatus.text = session.PointTotal == 21 ? "恰好 21！额外 +10，本轮已入账" : "本轮 +" + session.LastRoundScore + " 分，已计入累计";
            else RoundStatus.text = "超过 21，本轮 0 分；收手后才计入累计";
            LayoutHand(session, catalog);
        }

        private void LayoutHand(Draw21Session session, ShopCatalog catalog)
        {
            int count = session.Hand.Count;
            // A rect narrower than one card, such as before layout has run, falls back to a
            // 1030-unit width.
            float width = HandArea.rect.width; if (width < 164f) width = 1030f;
            // The gap between card centres is capped at 190 and shrinks to fit. For example, 5
            // cards in 1030 get min(190, 866 / 4) = 190, while 8 cards get 866 / 7, about 123.7.
            float step = count <= 1 ? 0f : Mathf.Min(190f, (width - 164f) / (count - 1));
            // Total width from the first card's left edge to the last card's right edge. The loop
            // centres it by starting at -span / 2 plus half a card, 82.
            float span = 164f + Mathf.Max(0, count - 1) * step;
            for (int i = 0; i < HandImages.Length; i++)
            {
                // Unused images are hidden. Hands longer than HandImages show only as many cards
                // as there are images.
                Image image = HandImages[i]; image.gameObject.SetActive(i < count); if (i >= count) continue;
                image.sprite = catalog.PlayingCardFaces[session.Hand[i].SpriteIndex];
                RectTransform rect = image.rectTransform; rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f);
                rect.sizeDelta = new Vector2(164f, 246f); rect.anchoredPosition = new Vector2(-span * .5f + 82f + i * step, 0f);
            }
        }
    }
}
