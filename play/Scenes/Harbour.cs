/*
 * Builds the harbour scene in code, in the order a scene file would hold it: collision layers,
 * camera and event system, the scrolling sky and backdrop, the bridge with its jump trigger, the
 * ship with its departure effects, and the player. PlayerBoardingController is the hub: it
 * receives the bridge, jump zone, landing zone, renderers and departure sequence, and later the
 * backpack interaction and payment prompt that point back at it. The wallet is created before the
 * backpack, because the backpack reuses the wallet's amount text as its balance. The HUD parts are
 * wired after the boarding controller exists, since each one takes it as a reference.
 */
using Fishing.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Play
{
    public static partial class Scenes
    {
        public const int BridgeLayer = 8, BoardingLayer = 9;

        /// <summary>The harbour: the player on the wooden bridge, the jump zone and fee prompt, the ship that departs.</summary>
        static void BuildHarbour()
        {
            GameFrontEndSettings settings = FrontEnd;
            LayerMask.Define(BridgeLayer, "WoodenBridge");
            LayerMask.Define(BoardingLayer, "PlayerBoarding");
            // Turns off collisions between the two layers, so any body on the boarding layer
            // passes through the bridge collider instead of landing on it.
            Physics2D.IgnoreLayerCollision(BoardingLayer, BridgeLayer);
            Camera camera = MainCamera(new Vector3(0f, 0f, -10f), 5f);
            // The event system is needed for the HUD buttons below to receive clicks.
            Events();

            var sky = Sprite("Sky", null, new Vector3(0f, 3f, 5f), 1920, 600, -20);
            sky.gameObject.AddComponent<SkyBackgroundScroller>();
            var backdrop = Sprite("Backdrop", null, new Vector3(0f, -3f, 4f), 2048, 512, -10).gameObject.AddComponent<SurfaceBackdropLayer>();
            // The backdrop spans x from −12 to 12, which is 24 world units. Tiles 8 units wide
            // cover that width three times.
            backdrop.TargetCamera = camera; backdrop.BottomY = -5f; backdrop.LayerHeight = 3f; backdrop.WorldLeft = -12f; backdrop.WorldRight = 12f; backdrop.TileWorldWidth = 8f;

            var bridge = Sprite("wooden_bridge", null, new Vector3(-3f, -1f, 0f), 800, 40, 5);
            bridge.gameObject.layer = BridgeLayer;
            // The bridge sits at x = −3 with a collider 8 wide, so it reaches from −7 to 1. Its
            // top edge is at −1 + 0.2 = −0.8.
            BoxCollider2D bridgeCollider = Box(bridge.gameObject, new Vector2(8f, 0.4f));
            // A trigger from x 0.2 to 1.0 near the bridge's far end. It is handed to the boarding
            // controller as the zone where a jump can start.
            BoxCollider2D jumpZone = Box(Node("JumpZone", null, new Vector3(0.6f, -0.3f, 0f)), new Vector2(0.8f, 1f), true);

            // The ship waits below the end of the bridge and leaves to the left.
            var ship = Node("Ship", null, new Vector3(1.5f, -2.2f, 0f));
            // A Rigidbody2D on the ship root, so the hull and its child effects move as one body.
            ship.AddComponent<Rigidbody2D>();
            var hull = Sprite("Hull", ship.transform, Vector3.zero, 400, 150, 10);
            var splashes = new RuntimeAnimatorController { name = "ShipEffects" }
                .AddState("Base Layer.Idle", 1f, true).AddState("Base Layer.ship_shaking", 0.6f)
                .AddState("Base Layer.BoardingSplash", 0.5f).AddState("Base Layer.BoardingSplash_Boat", 0.7f)
                .AddState("Base Layer.Startup", 0.8f).AddState("Base Layer.PropellerSpin", 0.4f, true);
            // Creates a child sprite at sorting order 11, one above the hull's 10, with its own
            // Animator on the shared controller. This keeps splashes and the propeller drawn over
            // the boat.
            Animator Effect(string name) => Animated(Sprite(name, ship.transform, Vector3.zero, 200, 100, 11).gameObject, splashes);
            var departure = ship.AddComponent<ShipDepartureSequence>();
            // These fields are filled through reflection, because Set writes private serialized
            // fields as a loaded scene would.
            Set(departure, "boatVisual", hull.transform);
            Set(departure, "shakeAnimator", Animated(hull.gameObject, splashes));
            Set(departure, "boardingSplashAnimator", Effect("BoardingSplash"));
            Set(departure, "boatSplashAnimator", Effect("BoatSplash"));
            Set(departure, "forwardSplashAnimator", Effect("ForwardSplash"));
            Set(departure, "propellerAnimator", Effect("Propeller"));
            Set(departure, "shakeClip", new AnimationClip { name = "ship_shaking", length = 0.6f });
            Set(departure, "boardingSplashClip", new AnimationClip { name = "BoardingSplash", length = 0.5f });
            Set(departure, "boatSplashClip", new AnimationClip { name = "BoardingSplash_Boat", length = 0.7f });
            Set(departure, "propellerParticles", Node("PropellerParticles", ship.transform, new Vector3(2f, -0.5f, 0f)).AddComponent<ParticleSystem>());
            departure.EngineSource = ship.AddComponent<AudioSource>();
            departure.EngineSource.clip = new AudioClip("engine", 4f);
            var follower = ship.AddComponent<ShipWaveFollower2D>();
            // BaseHeight equals the ship's starting y of −2.2, so the wave follower starts it
            // where it was placed. A noise amplitude of zero leaves only the 0.05 wave motion.
            follower.BaseHeight = -2.2f; follower.WaveAmplitude = 0.05f; follower.NoiseAmplitude = 0f;
            // The landing zone sits 0.6 above the ship's origin, at world y −1.6, and is 3 wide,
            // so it spans x 0 to 3 under the bridge's end.
            BoxCollider2D landing = Box(Node("LandingZone", ship.transform, new Vector3(0f, 0.6f, 0f)), new Vector2(3f, 0.2f), true);

            // The player starts at x = −5, on the bridge. A capsule 1 tall centred at −0.3 has its
            // bottom at −0.8, the bridge collider's top.
            var player = Node("Player", null, new Vector3(-5f, -0.3f, 0f));
            player.AddComponent<Rigidbody2D>();
            player.AddComponent<CapsuleCollider2D>().size = new Vector2(0.5f, 1f);
            // The Speed float parameter is what the idle and walk states are driven by.
            Animated(player, new RuntimeAnimatorController { name = "Player" }
                .AddState("Base Layer.idle", 1f, true).AddState("Base Layer.walk", 0.8f, true).AddState("Base Layer.jump", 0.5f)
                .AddParameter("Speed", AnimatorControllerParameterType.Float));
            player.AddComponent<SortingGroup>();
            var movement = player.AddComponent<PlayerController2D>();
            var boarding = player.AddComponent<PlayerBoardingController>();
            Set(boarding, "jumpZone", jumpZone); Set(boarding, "bridgeCollider", bridgeCollider); Set(boarding, "shipLandingZone", landing);
            // The boarding controller gets both renderers along with the colliders and the
            // departure sequence.
            Set(boarding, "shipSequence", departure); Set(boarding, "bridgeRenderer", bridge); Set(boarding, "boatRenderer", hull);
            var audio = player.AddComponent<Scene1PlayerAudio>();
            audio.Movement = movement;
            audio.EffectsSource = player.AddComponent<AudioSource>();
            audio.WaterSource = Node("Water", null, Vector3.zero).AddComponent<AudioSource>();
            audio.WaterClip = new AudioClip("water", 12f); audio.JumpClip = new AudioClip("jump", 0.4f); audio.FootstepClip = new AudioClip("footstep", 0.2f);

            var flow = Flow(GameSceneFlow.TransitionTrigger.ShipLeavingHarbour);
            // The camera is assigned directly, overriding the Camera.main lookup that Flow
            // performs.
            flow.Departure = departure; flow.Hull = hull; flow.ViewCamera = camera;

            PersistentWallet wallet = Wallet();
            Loadout();
            // The backpack view is created with the wallet's amount text, so ShopView reuses it
            // instead of creating its own balance label.
            Scene4PlayableShop backpack = ShopView("Backpack", 100, true, wallet.Amount);

            GameObject hud = Canvas("Hud", 50);
            var interaction = hud.AddComponent<Scene1BackpackInteraction>();
            interaction.BackpackRoot = backpack.gameObject; interaction.BackpackView = backpack; interaction.Boarding = boarding;
            interaction.BackpackButton = GameMenuUI.Button(hud.transform, "BackpackButton", "背包", settings, new Vector2(-840f, -470f), new Vector2(180f, 80f));
            interaction.EquipmentHint = GameMenuUI.Text(hud.transform, "EquipmentHint", "将渔具拖到下方装备栏，即可添加或更换装备。", settings, 26f, new Vector2(0f, -250f), new Vector2(900f, 50f)).gameObject;
            // The back-reference closes the loop between boarding and backpack, which the day
            // display and payment prompt below also read.
            boarding.BackpackInteraction = interaction;

            var day = hud.AddComponent<Scene1DayDisplay>();
            day.Backpack = interaction;
            day.DayText = GameMenuUI.Text(hud.transform, "DayText", "", settings, 34f, new Vector2(-760f, 480f), new Vector2(300f, 60f));

            var payment = hud.AddComponent<Scene1DeparturePayment>();
            payment.Boarding = boarding; payment.Backpack = interaction;
            RectTransform prompt = GameMenuUI.Rect(hud.transform, "Prompt", Vector2.zero, new Vector2(560f, 260f));
            prompt.gameObject.AddComponent<Image>().sprite = settings.Panel;
            payment.Prompt = prompt.gameObject;
            payment.Message = GameMenuUI.Text(prompt, "Message", "", settings, 24f, new Vector2(0f, 30f), new Vector2(520f, 180f));
            payment.PayButton = GameMenuUI.Button(prompt, "PayButton", "支付", settings, new Vector2(0f, -95f), new Vector2(220f, 60f));
            // The boarding controller is given the payment prompt, so boarding can go through the
            // fee prompt, whose Pay button is wired here.
            boarding.DeparturePayment = payment;

            var key = hud.AddComponent<FishingCastPromptUI>();
            key.Boarding = boarding; key.WorldAnchor = player.transform; key.Canvas = hud.GetComponent<Canvas>();
            key.Anchor = GameMenuUI.Rect(hud.transform, "SpaceKeyAnchor", Vector2.zero, new Vector2(96f, 96f));
            key.KeyImage = GameMenuUI.Image(key.Anchor, "SpaceKey", Blank("space_key", 96, 96), Vector2.zero, new Vector2(96f, 96f), Color.white);
            // The prompt keeps both sprites, taking the normal one from the image just created, so
            // it can swap between them.
            key.NormalSprite = key.KeyImage.sprite; key.PressedSprite = Blank("space_key_pressed", 96, 96);
            GameMenuUI.Text(key.KeyImage.transform, "Label", "按空格登船", settings, 22f, new Vector2(0f, -70f), new Vector2(260f, 40f));
        }
    }
}
