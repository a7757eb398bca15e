/*
 * Builds two scenes in code. The arrival scene gets a ship with a rigidbody, a hull sprite,
 * animated propeller, splash and shake effects, particles and engine audio. All of these are wired
 * into a Scene3ArrivalSequence, and a scene flow with the ShipDocked trigger gets the sequence,
 * the hull and the camera. The shop scene gets a wallet, a loadout and a shop view that starts
 * from the wallet's amount. Its item tooltip, shopkeeper hint and card-draw animation are attached
 * to the view's root and board panel and assigned back onto the shop, and background music sits on
 * a separate object.
 */
using System.Linq;
using Fishing.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UI = Fishing.Shop.Scene4PlayableUI;

namespace Play
{
    public static partial class Scenes
    {
        /// <summary>The arrival: the ship comes in from the left, brakes and docks.</summary>
        static void BuildArrival()
        {
            Camera camera = MainCamera(new Vector3(0f, 0f, -10f), 5f);
            Events();
            var ship = Node("Ship", null, new Vector3(0f, -2f, 0f));
            ship.AddComponent<Rigidbody2D>();
            var hull = Sprite("Hull", ship.transform, Vector3.zero, 400, 150, 10);
            // All four effect animators share this one controller, so each of them has all six
            // states. The lookups below find clips by the state name without its layer, so
            // renaming a state here must be matched there.
            var effects = new RuntimeAnimatorController { name = "ShipEffects" }
                .AddState("Base Layer.Idle", 1f, true).AddState("Base Layer.SailingShake", 0.8f).AddState("Base Layer.DockingShake", 1.2f)
                .AddState("Base Layer.Startup", 0.8f, true).AddState("Base Layer.BoardingSplash", 0.5f)
                .AddState("Base Layer.PropellerSpin", 0.4f, true);
            // The sequence is added first and its fields are filled in afterwards; every part it
            // drives hangs under the ship.
            var arrival = ship.AddComponent<Scene3ArrivalSequence>();
            arrival.Hull = hull; arrival.ViewCamera = camera; arrival.BoatVisual = hull.transform;
            arrival.SailingShakeAnimator = Animated(hull.gameObject, effects);
            arrival.PropellerAnimator = Animated(Sprite("Propeller", ship.transform, new Vector3(-2f, -0.6f, 0f), 60, 60, 11).gameObject, effects);
            arrival.PropellerParticles = Node("PropellerParticles", ship.transform, new Vector3(-2.2f, -0.7f, 0f)).AddComponent<ParticleSystem>();
            arrival.SailingSplashAnimator = Animated(Sprite("SailingSplash", ship.transform, new Vector3(2f, -0.6f, 0f), 200, 100, 11).gameObject, effects);
            arrival.DockingSplashAnimator = Animated(Sprite("DockingSplash", ship.transform, new Vector3(0f, -0.6f, 0f), 200, 100, 11).gameObject, effects);
            // First throws InvalidOperationException when no clip has the name, so a missing state
            // fails while the scene is built.
            arrival.DockingShakeClip = effects.animationClips.First(c => c.name == "DockingShake");
            // The docking splash clip is the BoardingSplash state's clip, not one named
            // DockingSplash.
            arrival.DockingSplashClip = effects.animationClips.First(c => c.name == "BoardingSplash");
            arrival.EngineSource = ship.AddComponent<AudioSource>();
            arrival.EngineSource.clip = new AudioClip("engine", 4f);
            var player = Node("Player", ship.transform, new Vector3(0f, 1.2f, 0f));
            // The player's controller declares a float Speed parameter next to its single looping
            // idle state.
            arrival.PlayerAnimator = Animated(player, new RuntimeAnimatorController { name = "Player" }
                .AddState("Base Layer.idle", 1f, true).AddParameter("Speed", AnimatorControllerParameterType.Float));
            // The flow waits for ShipDocked and is given the same arrival, hull and camera objects
            // that the sequence uses.
            var flow = Flow(GameSceneFlow.TransitionTrigger.ShipDocked);
            flow.Arrival = arrival; flow.Hull = hull; flow.ViewCamera = camera;
        }

        /// <summary>The shop at the seaside restaurant: the whole shop view with its counter, tooltip, NPC hint and card
        /// draw, the wallet and the loadout panel, and its music.</summary>
        static void BuildShop()
        {
            GameFrontEndSettings settings = FrontEnd;
            TMP_FontAsset font = settings.Font;
            Camera camera = MainCamera(new Vector3(0f, 0f, -10f), 5f);
            Events();
            Flow(GameSceneFlow.TransitionTrigger.NextTradingDay);
            PersistentWallet wallet = Wallet();
            Loadout();
            // The shop view starts from the amount held in the wallet created just above.
            Scene4PlayableShop shop = ShopView("Shop", 0, false, wallet.Amount);
            shop.SettlementCamera = camera;
            // Everything added below is parented to the shop's root transform.
            Transform root = shop.transform;

            var tooltip = root.gameObject.AddComponent<Scene4ItemTooltip>();
            // The tooltip is bounded by the shop's own root rect, which the popup is also placed
            // under.
            tooltip.Shop = shop; tooltip.Bounds = (RectTransform)root;
            tooltip.Popup = UI.Rect(root, "ItemTooltip", 0, 0, 400, 250);
            tooltip.Popup.gameObject.AddComponent<Image>().sprite = shop.ItemTooltipFrame;
            tooltip.Icon = UI.Art(tooltip.Popup, "Icon", null, 10, 10, 70, 70);
            tooltip.Title = UI.Text(tooltip.Popup, "Title", "", font, 24, 90, 10, 300, 34);
            tooltip.Tier = UI.Text(tooltip.Popup, "Tier", "", font, 20, 90, 46, 300, 56);
            tooltip.Description = UI.Text(tooltip.Popup, "Description", "", font, 18, 10, 110, 380, 130, null, TextAlignmentOptions.TopLeft);
            // The popup starts inactive.
            tooltip.Popup.gameObject.SetActive(false);
            shop.ItemTooltip = tooltip;

            var npc = UI.Art(root, "Shopkeeper", Blank("shopkeeper", 300, 420), 1300, 560, 220, 300);
            // Turning raycastTarget on lets the shopkeeper art receive pointer input, which the
            // hint's click area relies on.
            npc.raycastTarget = true;
            var hint = npc.gameObject.AddComponent<Scene4NpcHint>();
            // The click area is 220 × 300, the same size the shopkeeper art is given.
            hint.Shop = shop; hint.ClickArea = new Rect(0f, 0f, 220f, 300f);
            hint.Bubble = UI.Rect(root, "HintBubble", 980, 520, 340, 140);
            hint.Bubble.gameObject.AddComponent<Image>().sprite = shop.Paper;
            hint.Message = UI.Text(hint.Bubble, "HintMessage", "", font, 22, 10, 10, 320, 120);
            shop.NpcHint = hint;

            RectTransform deck = UI.Rect(shop.BoardPanel.transform, "Deck", 60, 560, 160, 240);
            var draw = shop.BoardPanel.AddComponent<Scene4CardDrawAnimation>();
            draw.Shop = shop; draw.Deck = deck; draw.Back = Blank("card_back", 224, 336);
            // Five back-facing cards are stacked in the deck, each 5 units further along than the
            // one before, so the top card, DeckCard4, sits at 20, 20.
            draw.Stack = Enumerable.Range(0, 5).Select(i => UI.Art(deck, "DeckCard" + i, draw.Back, i * 5, i * 5, 150, 225)).ToArray();
            shop.CardDraw = draw;

            var music = new GameObject("BackgroundMusic").AddComponent<Scene4BackgroundMusic>();
            // The music component lives on its own object rather than under the shop's root.
            music.Clip = new AudioClip("shop_music", 120f);
        }
    }
}
