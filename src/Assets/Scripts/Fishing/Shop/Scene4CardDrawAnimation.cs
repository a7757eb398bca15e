/*
 * Plays the draw of one card from a five-card deck stack into the player's hand, and reports
 * completion through a callback. Play captures all start state, including the hand cards' current
 * positions, the start and end points in this object's local space, and the interactable flag. It
 * then spawns a flying card and a refill card. Update runs three overlapping phases on unscaled
 * time: the move of the card and the hand, the deck refill, and the flip. Cleanup is the single
 * exit path, used both on finish and on disable.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(CanvasGroup))]
    public sealed class Scene4CardDrawAnimation : MonoBehaviour
    {
        [Min(0.1f)] public float MoveSeconds = 0.55f;
        [Min(0.1f)] public float FlipSeconds = 0.32f;
        [Min(0.1f)] public float RefillSeconds = 0.42f;
        public Vector2 StackOffset = new Vector2(5f, 5f);
        public Scene4PlayableShop Shop;
        public RectTransform Deck;
        public Sprite Back;
        public Image[] Stack;

        CanvasGroup group;
        RectTransform[] existing;
        Vector2[] origins;
        Vector3 start;
        Vector3 end;
        Vector2 deckSize;
        Sprite face;
        Action completed;
        float elapsed;
        int handCount;
        bool previousInteractable;
        bool refilled;

        public bool IsAnimating { get; private set; }
        public Image FlyingCard { get; private set; }
        public Image RefillCard { get; private set; }

        public void Play(Sprite drawnFace, int newHandCount, Action onComplete)
        {
            // A call made while a draw is running returns without ever invoking its onComplete.
            if (IsAnimating) return;
            // With an incomplete setup, the callback still fires at once so that callers are not
            // left waiting. The stack must hold exactly five images, and the last one is treated
            // as the top card.
            if (Shop == null || Deck == null || Back == null || Stack == null || Stack.Length != 5 || Stack.Any(c => c == null))
            {
                if (onComplete != null) onComplete();
                return;
            }

            group = GetComponent<CanvasGroup>();
            previousInteractable = group.interactable;
            // Input on this group stays blocked for the whole draw, and Cleanup restores the value
            // saved here.
            group.interactable = false;
            face = drawnFace;
            handCount = newHandCount;
            completed = onComplete;
            elapsed = 0f;
            refilled = false;
            IsAnimating = true;

            // The existing cards are taken as the active children of the hand, in sibling order.
            // Their index i is later used as their slot among handCount cards.
            existing = Shop.PlayingHand.Cast<Transform>().Where(t => t.gameObject.activeSelf).Select(t => (RectTransform)t).ToArray();
            origins = existing.Select(t => t.anchoredPosition).ToArray();
            RectTransform source = Stack[Stack.Length - 1].rectTransform;
            deckSize = source.rect.size;
            // The start and end points are converted into this object's local space because the
            // flying card is parented here, not to the deck or the hand.
            start = transform.InverseTransformPoint(source.TransformPoint(source.rect.center));
            // The new card takes the last slot, newHandCount-1, of the hand laid out for
            // newHandCount cards.
            Vector2 target = Scene4PlayableShop.PlayingCardCenterPosition(newHandCount - 1, newHandCount);
            end = transform.InverseTransformPoint(Shop.PlayingHand.TransformPoint(target));

            FlyingCard = CreateImage(transform, "DrawingCard", Back, deckSize);
            FlyingCard.rectTransform.localPosition = start;
            FlyingCard.rectTransform.localRotation = Quaternion.Euler(0f, 0f, 0f);
            // The real top card is hidden, so the flying card appears to be lifted off the deck.
            Stack[Stack.Length - 1].gameObject.SetActive(false);

            RefillCard = CreateImage(Deck, "RefillCard", Back, deckSize);
            // Making the refill card the first sibling draws it behind the rest of the deck. It
            // starts one deck height plus 24 units below the deck.
            RefillCard.transform.SetAsFirstSibling();
            RefillCard.rectTransform.anchoredPosition = Vector2.down * (deckSize.y + 24f);
        }

        static Image CreateImage(Transform parent, string name, Sprite sprite, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;
            Image image = go.GetComponent<Image>();
            image.sprite = sprite;
            image.preserveAspect = true;
            image.raycastTarget = false;
            return image;
        }

        void Update()
        {
            if (!IsAnimating) return;
            elapsed += Time.unscaledDeltaTime;
            float moveT = Mathf.Clamp01(elapsed / MoveSeconds);
            float eased = Mathf.SmoothStep(0f, 1f, moveT);
            // The sine term adds an arc that is zero at both ends and peaks at 38 units at the
            // middle of the move.
            FlyingCard.rectTransform.localPosition = Vector3.Lerp(start, end, eased) + Vector3.up * (Mathf.Sin(moveT * Mathf.PI) * 38f);
            FlyingCard.rectTransform.sizeDelta = Vector2.Lerp(deckSize, new Vector2(Scene4PlayableShop.PlayingCardWidth, Scene4PlayableShop.PlayingCardHeight), eased);
            for (int i = 0; i < existing.Length; i++)
            {
                if (existing[i] == null) continue;
                existing[i].anchoredPosition = Vector2.Lerp(origins[i], Scene4PlayableShop.PlayingCardCenterPosition(i, handCount), eased);
                // Rotation is set to the final fan angle at once, while position is eased.
                existing[i].localRotation = Quaternion.Euler(0f, 0f, Scene4PlayableShop.PlayingCardRotation(i, handCount));
            }
            if (!refilled)
            {
                float fill = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / RefillSeconds));
                RefillCard.rectTransform.anchoredPosition = Vector2.Lerp(Vector2.down * (deckSize.y + 24f), Vector2.zero, fill);
                // Cards 0 to 3 each slide one StackOffset step toward the next slot up, filling
                // the gap left by the top card. ResetStack then snaps them back to their own slots
                // and shows the top card again.
                for (int i = 0; i < Stack.Length - 1; i++)
                    Stack[i].rectTransform.anchoredPosition = Vector2.Lerp(StackOffset * i, StackOffset * (i + 1), fill);
                if (elapsed >= RefillSeconds)
                {
                    ResetStack();
                    Remove(RefillCard);
                    RefillCard = null;
                    refilled = true;
                }
            }
            // The flip starts only after the move has finished, so a draw lasts MoveSeconds plus
            // FlipSeconds.
            if (elapsed < MoveSeconds) return;
            float flipT = Mathf.Clamp01((elapsed - MoveSeconds) / FlipSeconds);
            // The X scale is |cos(πt)|, which is 1 at t=0, 0 at t=0.5 and 1 at t=1. The sprite
            // therefore swaps to the face exactly when the card is edge-on. For example, at t=0.25
            // the back shows at about 0.71 width, and at t=0.75 the face shows at about 0.71
            // width. The 0.002 floor avoids a zero scale.
            FlyingCard.sprite = flipT < 0.5f ? Back : face;
            FlyingCard.rectTransform.localScale = new Vector3(Mathf.Max(0.002f, Mathf.Abs(Mathf.Cos(flipT * Mathf.PI))), 1f, 1f);
            FlyingCard.rectTransform.localRotation = Quaternion.Euler(0f, 0f, Scene4PlayableShop.PlayingCardRotation(handCount - 1, handCount));
            if (flipT >= 1f)
            {
                // The callback is copied first because Cleanup clears it. It runs after cleanup,
                // so it may start a new Play.
                Action done = completed;
                Cleanup();
                if (done != null) done();
            }
        }

        void ResetStack()
        {
            if (Stack == null) return;
            for (int i = 0; i < Stack.Length; i++)
            {
                if (Stack[i] == null) continue;
                Stack[i].gameObject.SetActive(true);
                Stack[i].rectTransform.anchoredPosition = StackOffset * i;
                Stack[i].rectTransform.localScale = Vector3.one;
            }
        }

        static void Remove(Image image)
        {
            if (image == null) return;
            // Deactivating hides the object at once, since Destroy in play mode only takes effect
            // later in the frame.
            image.gameObject.SetActive(false);
            if (Application.isPlaying) Destroy(image.gameObject); else DestroyImmediate(image.gameObject);
        }

        void Cleanup()
        {
            Remove(FlyingCard);
            Remove(RefillCard);
            FlyingCard = null;
            RefillCard = null;
            ResetStack();
            // The interactable flag is restored only if a draw was running. A disable while idle
            // therefore leaves the group's current value untouched.
            if (IsAnimating && group != null) group.interactable = previousInteractable;
            IsAnimating = false;
            completed = null;
        }

        void OnDisable() { Cleanup(); }
    }
}
