/*
 * Builds the fishing grounds in code, with the cast controller at the centre of the wiring.
 * Equipment, hook sensor, line, float, cast audio, camera follow, water surface and zone manager
 * all hold references to it or are handed to it. The map has three stacked 30-unit water layers,
 * each with a rock and a fixed share of the twelve fish ids. A spawner creates live fish from one
 * shared prefab. The HUD parts, the QTE, the feedback art, the fish guide and the backpack read
 * the cast, the catch list and the spawner. The scene flow is finally given the departure, the
 * hull, the camera and the catch list, with FishingShipLeaving as its trigger.
 */
using System.Linq;
using Fishing.Shop;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using UnityEngine.UI;
using UI = Fishing.Shop.Scene4PlayableUI;

namespace Play
{
    public static partial class Scenes
    {
        /// <summary>
        /// The order matters: BuildFishing gives the first six ids to the top layer, the next four
        /// to the middle layer and the last two to the bottom layer.
        /// </summary>
        public static readonly string[] FishIds = { "Capelin", "Herring", "Flounder", "Goby", "BrownTrout", "Cod", "ArcticGrayling", "AtlanticSalmon", "Burbot", "GreenGurnard", "Halibut", "AtlanticWolffish" };

        /// <summary>
        /// Resources.Load returns null when no asset is at "Fish/&lt;id&gt;", and the catch list
        /// setup would then fail when it reads DisplayName.
        /// </summary>
        static FishSpeciesDefinition Species(string id) => Resources.Load<FishSpeciesDefinition>("Fish/" + id);

        /// <summary>A fish actor prefab: body, FishBehaviour, an animated visual and its mouth.</summary>
        static GameObject FishPrefab()
        {
            var fish = new GameObject("Fish");
            fish.AddComponent<Rigidbody2D>();
            var actor = fish.AddComponent<Fish>();
            fish.AddComponent<FishBehaviour>();
            var visual = Node("Visual", fish.transform, Vector3.zero).AddComponent<FishAnimatedVisual>();
            // The visual has a single 100 × 50 body part.
            visual.Parts = new[] { Sprite("Body", visual.transform, Vector3.zero, 100, 50) };
            visual.NeutralSize = new Vector2(1f, 0.5f);
            // The mouth sits 0.5 units along x, which is half of the visual's 1-unit neutral
            // width.
            actor.MouthAnchor = Node("Mouth", visual.transform, new Vector3(0.5f, 0f, 0f)).transform;
            // One prefab is made here and shared by all twelve spawner profiles.
            return Engine.MakePrefab(fish);
        }

        /// <summary>A catch card prefab: the card image, its animator and hover trigger, the fish, name and count.</summary>
        static FishCard CardPrefab(TMP_FontAsset font)
        {
            // A RectTransform root with a 300 × 96 size makes the card a UI element, so the catch
            // list and summary layouts can stack it.
            var root = new GameObject("FishCard", typeof(RectTransform));
            ((RectTransform)root.transform).sizeDelta = new Vector2(300f, 96f);
            var card = root.AddComponent<FishCard>();
            // The Animator is read from the root, not added here, and the controller below is
            // assigned to it.
            card.CardAnimator = root.GetComponent<Animator>();
            // The Base and Shake layers each loop an idle state, and OnHover, OnCountAdd and
            // OnShake are triggers rather than stored values.
            card.CardAnimator.runtimeAnimatorController = new RuntimeAnimatorController { name = "FishCard" }
                .AddState("Base Layer.Idle", 1f, true).AddState("Shake.Idle", 1f, true)
                .AddParameter("OnHover", AnimatorControllerParameterType.Trigger).AddParameter("OnCountAdd", AnimatorControllerParameterType.Trigger)
                .AddParameter("OnShake", AnimatorControllerParameterType.Trigger);
            // The x offsets and widths, 8 + 80, 96 + 140 and 236 + 60, lay the image, the name and
            // the count side by side within the 300-wide card.
            card.FishSprite = UI.Art(root.transform, "FishSprite", null, 8, 8, 80, 80);
            card.FishNameText = UI.Text(root.transform, "Text_FishName", "", font, 26, 96, 8, 140, 80);
            card.CountText = UI.Text(root.transform, "Text_Count", "", font, 26, 236, 8, 60, 80);
            return Engine.MakePrefab(card);
        }

        static TMP_SpriteAsset Art(string name)
        {
            var art = ScriptableObject.CreateInstance<TMP_SpriteAsset>();
            art.name = name;
            // A single glyph gives the asset a sprite at index 0, with fixed metrics of 256 × 96.
            art.spriteGlyphTable.Add(new TMP_SpriteGlyph { metrics = new UnityEngine.TextCore.GlyphMetrics { width = 256, height = 96 } });
            return art;
        }

        /// <summary>
        /// The CanvasGroup on the 140 × 140 root is handed out through visibility, and the key
        /// image is returned; callers attach their button component to the image's parent.
        /// </summary>
        static Image KeyButton(Transform parent, string name, string label, Vector2 position, out CanvasGroup visibility)
        {
            RectTransform root = GameMenuUI.Rect(parent, name, position, new Vector2(140f, 140f));
            visibility = root.gameObject.AddComponent<CanvasGroup>();
            Image key = GameMenuUI.Image(root, "Key", Blank(name + "_key", 140, 140), Vector2.zero, new Vector2(140f, 140f), Color.white);
            // raycastTarget lets the key image take pointer input; the label sits 90 units below
            // its centre.
            key.raycastTarget = true;
            GameMenuUI.Text(key.transform, "Label", label, FrontEnd, 24f, new Vector2(0f, -90f), new Vector2(220f, 40f));
            return key;
        }

        /// <summary>The fishing grounds: the ship with the angler, the hook and line, the water, the mapped zones with
        /// their fish, the QTE, catch list and summary, recall and end buttons, the fish guide and the backpack.</summary>
        static void BuildFishing()
        {
            GameFrontEndSettings settings = FrontEnd;
            TMP_FontAsset font = settings.Font;
            var camera = MainCamera(new Vector3(0f, 2f, -10f), 8f);
            // The follow component sits on the camera and later receives the zone manager, and the
            // cast and departure both hold it.
            var follow = camera.gameObject.AddComponent<HookCameraFollow2D>();
            Events();

            var water = Node("WaveSurfaceMesh", null, Vector3.zero);
            water.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "SurfaceMesh", bounds = new Bounds(Vector3.zero, new Vector3(240f, 2f, 0f)) };
            water.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "Wave" };
            var wave = water.AddComponent<WaveSurfaceController>();
            Set(wave, "baseMapSprite", Blank("sea", 2048, 256));
            var boundary = Node("UnderwaterHookBoundary", null, new Vector3(0f, 0.5f, 0f));
            Box(boundary, new Vector2(400f, 1f));
            var waterBoundary = boundary.AddComponent<UnderwaterHookBoundary>();

            // The map: three water layers, one above the other, each with a rock and its resident fish.
            var manager = new GameObject("MapZoneManager").AddComponent<MapZoneManager>();
            var layout = new GameObject("MapLayout").AddComponent<MapZoneAuthoring>();
            manager.EditableLayout = layout; manager.TargetCamera = camera;
            Set(follow, "zoneManager", manager);
            // The six, four and two fish give Capelin to Cod to layer one, ArcticGrayling to
            // GreenGurnard to layer two, and Halibut and AtlanticWolffish to layer three.
            string[][] residents = { FishIds.Take(6).ToArray(), FishIds.Skip(6).Take(4).ToArray(), FishIds.Skip(10).ToArray() };
            for (int layer = 0; layer < 3; layer++)
            {
                var zone = Node("Zone" + (layer + 1), layout.transform, Vector3.zero).AddComponent<MapZone>();
                // EnsureGroups runs before RockGroup is used as the rock's parent.
                zone.EnsureGroups();
                zone.ZoneID = layer + 1;
                // Layer 0 spans y 0 to -30, layer 1 spans -30 to -60 and layer 2 spans -60 to -90,
                // all from x -60 to 60.
                zone.xMin = -60f; zone.xMax = 60f; zone.yMax = -30f * layer; zone.yMin = -30f * (layer + 1);
                // Each rock sits at x 18, half a unit above the bottom of its layer.
                var rock = Sprite("Rock" + (layer + 1), zone.RockGroup, new Vector3(18f, zone.yMin + 0.5f, 0f), 400, 200);
                Box(rock.gameObject, new Vector2(4f, 2f));
                // Spawns alternate direction, step 9 along x from -20, and repeat three heights:
                // in the top layer, fish 4 starts at x 16, y -30 + 3.5 + 1.5 = -25, facing +1.
                zone.FishSpawns = residents[layer].Select((id, i) => new MapZone.FishSpawn
                {
                    Species = Species(id), Direction = i % 2 == 0 ? 1 : -1,
                    WorldPosition = new Vector2(-20f + i * 9f, zone.yMin + 3.5f + (i % 3) * 1.5f),
                }).ToArray();
            }

            // The ship, with the angler on deck.
            var ship = Node("Ship", null, new Vector3(0f, 0.6f, 0f));
            var hull = ship.AddComponent<SpriteRenderer>();
            // The hull's sorting order of 10 sits below the propeller at 11 and the player sprite
            // at 12.
            hull.sprite = Blank("ship_hull", 600, 200); hull.sortingOrder = 10;
            var departure = ship.AddComponent<FishingEndDeparture>();
            departure.ShipHull = hull;
            departure.PropellerAnimator = Animated(Sprite("Propeller", ship.transform, new Vector3(-3f, -0.8f, 0f), 60, 60, 11).gameObject,
                new RuntimeAnimatorController { name = "Propeller" }.AddState("Base Layer.Idle", 1f, true).AddState("Base Layer.PropellerSpin", 0.4f, true));
            departure.PropellerParticles = Node("PropellerParticles", ship.transform, new Vector3(-3.2f, -0.9f, 0f)).AddComponent<ParticleSystem>();
            departure.EngineSource = ship.AddComponent<AudioSource>();
            departure.EngineSource.clip = new AudioClip("engine", 4f);
            departure.CameraFollow = follow;

            var player = Node("Player", ship.transform, new Vector3(0f, 1.4f, 0f));
            Sprite("PlayerSprite", player.transform, Vector3.zero, 60, 120, 12);
            // The paogan state lasts 1.2 s, does not loop and carries an AnimationEvent that calls
            // PlayCastSoundAtRodPeak 0.45 s into it.
            Animator angler = Animated(player, new RuntimeAnimatorController { name = "Angler" }
                .AddState("Base Layer.idle", 1f, true).AddState("Base Layer.idel2", 1.5f, true)
                .AddState("Base Layer.paogan", 1.2f, false, "Base Layer.idel2", new AnimationEvent { functionName = "PlayCastSoundAtRodPeak", time = 0.45f })
                .AddState("Base Layer.shougan", 1f));
            var equipment = player.AddComponent<FishingEquipment>();
            equipment.Rod = Resources.Load<FishingRodDefinition>("Fishing/rod_basic");
            equipment.Bait = Resources.Load<FishingBaitDefinition>("Fishing/basic_bait");
            // The line length comes from the catalog's basic_line product, while the rod and bait
            // are loaded from Resources.
            equipment.LineLength = Catalog.FindProduct("basic_line").Stats.LineLength;
            var cast = player.AddComponent<FishingCastController>();
            // Cast and equipment refer to each other, since the cast's Equipment is also set
            // below.
            equipment.Cast = cast;
            // The recall clip is found by its state name and throws if no clip is called shougan.
            cast.RecallAnimationClip = angler.runtimeAnimatorController.animationClips.First(c => c.name == "shougan");
            // A waterline of 0 matches the water surface object placed at y 0.
            cast.WaterlineY = 0f; cast.HookCamera = follow; cast.ZoneManager = manager; cast.WaterSurface = wave; cast.WaterBoundary = waterBoundary; cast.Equipment = equipment;
            var rodTip = Node("RodTip", player.transform, new Vector3(1.2f, 1f, 0f)).transform;
            // The hook starts 0.1 units below the rod tip, under the player.
            var hook = Node("FishingHook", player.transform, new Vector3(1.2f, 0.9f, 0f));
            hook.AddComponent<Rigidbody2D>();
            Box(hook, new Vector2(0.2f, 0.2f));
            var sensor = hook.AddComponent<FishHookSensor>();
            sensor.Cast = cast; sensor.Equipment = equipment;
            cast.Hook = hook.transform; cast.HookBody = hook.GetComponent<Rigidbody2D>();
            var line = Node("FishingLine", player.transform, Vector3.zero).AddComponent<FishingLineLink>();
            line.RodTip = rodTip; line.HookEye = hook.transform; line.ViewCamera = camera; line.SurfaceWave = wave;
            cast.FishingLine = line;
            // The float rig has no parent and starts at the rod tip's world position as it is at
            // this moment.
            var rig = Node("FishingFloat", null, rodTip.position).AddComponent<FishingFloatRig>();
            rig.Cast = cast; rig.RodTip = rodTip;
            rig.gameObject.AddComponent<SpriteRenderer>().sprite = Blank("float", 20, 40);
            // The rig carries the LineRenderer for the stretch of line between the rod and the
            // float.
            line.FloatAnchor = rig.transform; line.RodFloatRenderer = rig.gameObject.AddComponent<LineRenderer>();
            cast.FloatRig = rig;
            var castAudio = player.AddComponent<FishingCastAudio>();
            castAudio.Cast = cast; castAudio.Source = player.AddComponent<AudioSource>();
            castAudio.Source.clip = new AudioClip("cast", 0.6f);
            // With playOnAwake off, the cast clip plays only when it is requested, which happens
            // through the rod-peak event hooked up next.
            castAudio.Source.playOnAwake = false;
            cast.CastRodPeakReached.AddListener(castAudio.RequestPlay);
            departure.Cast = cast;

            var spawner = new GameObject("FishZoneSpawner").AddComponent<FishZoneSpawner>();
            GameObject fishPrefab = FishPrefab();
            // Every profile uses the same fish prefab and a visual size of 1.5, and only the
            // species definition changes.
            spawner.FishProfiles = FishIds.Select(id => new FishZoneSpawner.FishProfile
            {
                SpeciesName = id, Definition = Species(id), Prefab = fishPrefab, VisualSize = 1.5f,
            }).ToArray();
            spawner.Equipment = equipment; spawner.ZoneManager = manager; spawner.WaveSurface = wave;
            // The hook's collider is handed to the spawner, which keeps at most 24 fish alive.
            spawner.FishingHookCollider = hook.GetComponent<Collider2D>(); spawner.UseLevelLayers = true; spawner.MaximumAliveFish = 24;

            // The HUD: catch list, QTE view, prompts and buttons.
            GameObject hud = Canvas("FishingHud", 60);
            // One card prefab serves both the catch list entries and the summary rows.
            FishCard card = CardPrefab(font);
            var list = hud.AddComponent<CaughtFishList>();
            list.FishSpawner = spawner; list.CardPrefab = card; list.Cast = cast;
            // Each species is loaded twice here, once for the definition and once for its display
            // name, and each gets a 120 × 60 placeholder sprite.
            list.Species = FishIds.Select(id => new CaughtFishList.SpeciesPresentation { Species = Species(id), DisplayName = Species(id).DisplayName, Sprite = Blank("fish_" + id, 120, 60) }).ToArray();
            var listView = hud.AddComponent<CaughtFishScrollView>();
            RectTransform listPanel = UI.Rect(hud.transform, "CaughtFishPanel", 1580, 40, 320, 510);
            listView.Panel = listPanel; listView.List = list;
            listView.ProgressTitle = UI.Text(listPanel, "ProgressTitle", "", font, 24, 0, 0, 320, 40);
            // The scroll view hands out its content rect, which becomes the list's content and
            // gets a vertical layout with 8-unit spacing.
            listView.Scroll = UI.Scroll(listPanel, "CatchScroll", 0, 44, 320, 460, out RectTransform listContent);
            list.Content = listContent; list.ScrollView = listView;
            listContent.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 8f;
            list.EmptyState = UI.Text(listPanel, "EmptyState", "鱼获清单", font, 24, 0, 200, 320, 40).gameObject;

            var summary = hud.AddComponent<CatchSummaryUI>();
            summary.Cast = cast; summary.Source = list; summary.RowPrefab = card;
            // The summary sits on a half-transparent black overlay, whose CanvasGroup the summary
            // uses as its modal.
            GameObject modal = Overlay(hud.transform, "CatchSummary", new Color(0f, 0f, 0f, .5f));
            summary.Modal = modal.AddComponent<CanvasGroup>();
            summary.Panel = GameMenuUI.Rect(modal.transform, "SummaryPanel", Vector2.zero, new Vector2(440f, 690f));
            summary.Panel.gameObject.AddComponent<Image>().sprite = settings.Panel;
            summary.Stats = GameMenuUI.Text(summary.Panel, "Stats", "", settings, 30f, new Vector2(0f, 300f), new Vector2(400f, 50f));
            summary.Scroll = UI.Scroll(summary.Panel, "SummaryScroll", 20, 100, 400, 560, out RectTransform summaryContent);
            summary.Content = summaryContent;
            summaryContent.gameObject.AddComponent<VerticalLayoutGroup>().spacing = 8f;
            summary.EmptyMessage = GameMenuUI.Text(summary.Panel, "EmptyMessage", "", settings, 26f, Vector2.zero, new Vector2(400f, 50f));

            // The recall and end buttons mirror each other at x 820 and -820, both 400 units down.
            Image recallKey = KeyButton(hud.transform, "RecallButton", "收竿", new Vector2(820f, -400f), out CanvasGroup recallVisibility);
            var recall = recallKey.transform.parent.gameObject.AddComponent<FishingRecallButtonUI>();
            recall.Cast = cast; recall.CatchList = list; recall.KeyImage = recallKey; recall.Visibility = recallVisibility;
            // The normal sprite is the key's current one, taken before any press can change it.
            recall.NormalSprite = recall.KeyImage.sprite; recall.PressedSprite = Blank("recall_pressed", 140, 140);
            Image endKey = KeyButton(hud.transform, "EndButton", "结束钓鱼", new Vector2(-820f, -400f), out CanvasGroup endVisibility);
            var end = endKey.transform.parent.gameObject.AddComponent<FishingEndButtonUI>();
            end.Departure = departure; end.KeyImage = endKey; end.Visibility = endVisibility;
            end.NormalSprite = end.KeyImage.sprite; end.PressedSprite = Blank("end_pressed", 140, 140);

            var prompt = hud.AddComponent<FishingCastPromptUI>();
            // The prompt follows the rod tip's world position on the HUD canvas.
            prompt.Cast = cast; prompt.WorldAnchor = rodTip; prompt.Canvas = hud.GetComponent<Canvas>();
            prompt.Anchor = GameMenuUI.Rect(hud.transform, "SpaceKeyAnchor", Vector2.zero, new Vector2(96f, 96f));
            prompt.KeyImage = GameMenuUI.Image(prompt.Anchor, "SpaceKey", Blank("space_key", 96, 96), Vector2.zero, new Vector2(96f, 96f), Color.white);
            prompt.NormalSprite = prompt.KeyImage.sprite; prompt.PressedSprite = Blank("space_key_pressed", 96, 96);
            GameMenuUI.Text(prompt.KeyImage.transform, "Label", "长按空格", settings, 22f, new Vector2(0f, -70f), new Vector2(220f, 40f));

            var qteView = hud.AddComponent<FishingQteView>();
            qteView.Canvas = hud.GetComponent<Canvas>();
            qteView.Panel = GameMenuUI.Rect(hud.transform, "QtePanel", Vector2.zero, new Vector2(360f, 160f));
            // Unlike the other HUD parts, the QTE panel is anchored and pivoted at its bottom-left
            // corner.
            qteView.Panel.anchorMin = qteView.Panel.anchorMax = qteView.Panel.pivot = Vector2.zero;
            qteView.BarTrack = GameMenuUI.Rect(qteView.Panel, "BarTrack", new Vector2(0f, 50f), new Vector2(320f, 24f));
            qteView.Fill = GameMenuUI.Image(qteView.BarTrack, "Fill", Blank("qte_fill", 320, 24), Vector2.zero, new Vector2(320f, 24f), Color.white);
            qteView.Fill.type = Image.Type.Filled;
            // The green zone starts with zero size.
            qteView.GreenZone = GameMenuUI.Rect(qteView.BarTrack, "GreenZone", Vector2.zero, Vector2.zero);
            qteView.SliderMarker = GameMenuUI.Rect(qteView.BarTrack, "SliderMarker", Vector2.zero, new Vector2(6f, 24f));
            // The notice is a legacy Text, which Show reads through its Text branch rather than
            // TMP_Text.
            var notice = GameMenuUI.Rect(qteView.Panel, "EncounterNotice", new Vector2(0f, 100f), new Vector2(360f, 40f)).gameObject.AddComponent<Text>();
            qteView.EncounterNotice = notice;
            string[] arrows = { "→", "↓", "←", "↑" };
            // Five sprites are made: indices 0 to 3 are for the four arrows and index 4 is for W.
            qteView.NormalKeys = Enumerable.Range(0, 5).Select(i => Blank("key_" + i, 64, 64)).ToArray();
            qteView.PressedKeys = Enumerable.Range(0, 5).Select(i => Blank("key_pressed_" + i, 64, 64)).ToArray();
            qteView.ArrowKeys = Enumerable.Range(0, 4).Select(i =>
            {
                // All four arrow keys are placed at the same spot, 60 right and 20 down, and W
                // sits mirrored at 60 left.
                Image key = GameMenuUI.Image(qteView.Panel, "Arrow" + i, qteView.NormalKeys[i], new Vector2(60f, -20f), new Vector2(64f, 64f), Color.white);
                GameMenuUI.Text(key.transform, "Label", arrows[i], settings, 40f, Vector2.zero, new Vector2(64f, 64f)).color = Color.white;
                return key;
            }).ToArray();
            qteView.WKey = GameMenuUI.Image(qteView.Panel, "WKey", qteView.NormalKeys[4], new Vector2(-60f, -20f), new Vector2(64f, 64f), Color.white);
            GameMenuUI.Text(qteView.WKey.transform, "Label", "W", settings, 40f, Vector2.zero, new Vector2(64f, 64f)).color = Color.white;

            // The QTE lives on the hook, and its particles are parented there too.
            var qte = hook.AddComponent<FishingQteTest>();
            qte.Cast = cast; qte.View = qteView; qte.FishSpawner = spawner; qte.Equipment = equipment;
            qte.StruggleParticles = Node("StruggleParticles", hook.transform, Vector3.zero).AddComponent<ParticleSystem>();
            qte.WaterEntryParticles = Node("WaterEntryParticles", hook.transform, Vector3.zero).AddComponent<ParticleSystem>();

            var feedbackCanvas = Canvas("FishingFeedback", 70);
            var feedback = feedbackCanvas.AddComponent<FishingFeedbackUI>();
            feedback.Qte = qte; feedback.CatchList = list; feedback.Font = font;
            // Each feedback art is a one-glyph sprite asset named after the text it stands for.
            feedback.SuccessArt = Art("钓到了"); feedback.FailureArt = Art("鱼跑了"); feedback.ExhaustedArt = Art("鱼累了"); feedback.PlusOneArt = Art("+1");

            // The fish guide and the backpack pause fishing while open.
            var guide = hud.AddComponent<FishingFishGuideUI>();
            guide.Cast = cast; guide.Spawner = spawner; guide.Settings = settings;
            guide.GuideButton = GameMenuUI.Button(hud.transform, "FishGuideButton", "鱼类图鉴", settings, new Vector2(-840f, 470f), new Vector2(200f, 70f));
            // The backpack is a second shop view, built with different arguments from the shop
            // scene's view and with no wallet amount.
            Scene4PlayableShop backpack = ShopView("Backpack", 100, true, null);
            var interaction = hud.AddComponent<Scene2BackpackInteraction>();
            // The interaction holds the backpack, the cast and the guide.
            interaction.BackpackRoot = backpack.gameObject; interaction.BackpackView = backpack; interaction.Cast = cast; interaction.FishGuide = guide;
            interaction.BackpackButton = GameMenuUI.Button(hud.transform, "BackpackButton", "背包", settings, new Vector2(-620f, 470f), new Vector2(200f, 70f));

            var flow = Flow(GameSceneFlow.TransitionTrigger.FishingShipLeaving);
            flow.FishingDeparture = departure; flow.Hull = hull; flow.ViewCamera = camera;
            // The flow also gets the catch list as its source, plus the catalog and the
            // configuration.
            flow.CatchSource = list; flow.Catalog = Catalog; flow.Settings = Config;
        }
    }
}
