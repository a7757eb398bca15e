/*
 * Registers each game scene path with the engine together with a builder method, and provides the
 * shared helpers those builders call. The helpers create nodes, placeholder sprites, colliders,
 * animators, cameras, canvases and the scene-flow object. Set writes serialized fields by
 * reflection, private ones included, so components can be configured exactly as a scene file would
 * configure them. Register clears the cached catalog and config, so each registration starts them
 * afresh. FrontEnd fills any missing font or art in the loaded settings with blanks.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Play
{
    /// <summary>Registers the game's scenes in build order, each with the builder that creates what its scene
    /// file would hold, and the blank placeholder art they use.</summary>
    public static partial class Scenes
    {
        public const string Cover = "Assets/Scenes/scene0.unity";
        /// <summary>
        /// These paths come from GameSceneFlow's own constants, so the names registered here match
        /// the ones the flow loads.
        /// </summary>
        public const string Harbour = GameSceneFlow.HarbourScene;
        public const string Fishing = GameSceneFlow.FishingScene;
        public const string Arrival = GameSceneFlow.ArrivalScene;
        public const string Shop = GameSceneFlow.ShopScene;

        public static void Register()
        {
            // Clearing both caches makes the next Catalog access re-apply its references, and the
            // next Config access create a new instance.
            catalog = null; config = null;
            Engine.RegisterScene(Cover, BuildCover);
            Engine.RegisterScene(Harbour, BuildHarbour);
            Engine.RegisterScene(Fishing, BuildFishing);
            Engine.RegisterScene(Arrival, BuildArrival);
            Engine.RegisterScene(Shop, BuildShop);
            Engine.RegisterScene(ShopPreview, BuildShopPreview);
        }

        /// <summary>The front-end settings asset with blank placeholder art.</summary>
        public static GameFrontEndSettings FrontEnd
        {
            get
            {
                // The asset is loaded on every access. Fields already set are kept, so only the
                // missing ones get placeholders.
                var settings = Resources.Load<GameFrontEndSettings>("FrontEnd/GameFrontEndSettings");
                // The chained assignment also makes this font TextMeshPro's default, so texts
                // created without an explicit font use it too.
                if (settings.Font == null) settings.Font = TMP_Settings.defaultFontAsset = ScriptableObject.CreateInstance<TMP_FontAsset>();
                if (settings.Button == null) settings.Button = Blank("button", 256, 96);
                if (settings.Panel == null) settings.Panel = Blank("panel", 512, 512);
                return settings;
            }
        }

        public static Sprite Blank(string name, int width, int height, float pixelsPerUnit = 100f) => new Sprite(name, width, height, pixelsPerUnit);

        /// <summary>Sets a serialized field, private ones too, as a scene file does.</summary>
        static T Set<T>(T target, string field, object value) where T : Object
        {
            // The search walks up the type hierarchy because GetField with NonPublic does not
            // return private fields declared on a base class.
            for (System.Type type = target.GetType(); type != null; type = type.BaseType)
            {
                var info = type.GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (info != null) { info.SetValue(target, value); return target; }
            }
            // The method throws if no type in the chain has the field, so a misspelled field name
            // fails at build time rather than leaving a reference empty.
            throw new System.ArgumentException(target.GetType().Name + " has no field " + field);
        }

        static GameObject Node(string name, Transform parent, Vector3 localPosition)
        {
            var go = new GameObject(name);
            // Passing false keeps the local transform, so the local position set next is relative
            // to the parent. A null parent leaves the node at the root.
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPosition;
            return go;
        }

        static SpriteRenderer Sprite(string name, Transform parent, Vector3 localPosition, int width, int height, int order = 0)
        {
            var renderer = Node(name, parent, localPosition).AddComponent<SpriteRenderer>();
            // Each sprite is a blank named after its node, with the given pixel size at 100 pixels
            // per unit. For example, 800 × 40 pixels gives 8 × 0.4 units.
            renderer.sprite = Blank(name, width, height);
            renderer.sortingOrder = order;
            return renderer;
        }

        static BoxCollider2D Box(GameObject go, Vector2 size, bool trigger = false)
        {
            var box = go.AddComponent<BoxCollider2D>();
            box.size = size;
            box.isTrigger = trigger;
            return box;
        }

        static Animator Animated(GameObject go, RuntimeAnimatorController controller)
        {
            var animator = go.AddComponent<Animator>();
            animator.runtimeAnimatorController = controller;
            return animator;
        }

        static Camera MainCamera(Vector3 position, float size)
        {
            var camera = new GameObject("Main Camera").AddComponent<Camera>();
            camera.transform.position = position;
            camera.orthographicSize = size;
            return camera;
        }

        static EventSystem Events() => new GameObject("EventSystem").AddComponent<EventSystem>();

        static GameObject Canvas(string name, int order)
        {
            // The root is created with a RectTransform so GameMenuUI.Canvas can turn it into a UI
            // canvas.
            var root = new GameObject(name, typeof(RectTransform));
            GameMenuUI.Canvas(root, order);
            return root;
        }

        static GameSceneFlow Flow(GameSceneFlow.TransitionTrigger trigger)
        {
            var flow = new GameObject("GameSceneFlow").AddComponent<GameSceneFlow>();
            flow.Trigger = trigger;
            // The camera is picked up through Camera.main. A builder holding its own camera can
            // override it afterwards, as the harbour does.
            flow.ViewCamera = Camera.main;
            return flow;
        }

        static void BuildCover()
        {
            GameFrontEndSettings settings = FrontEnd;
            MainCamera(new Vector3(0f, 0f, -10f), 5f);
            Events();
            GameObject canvas = Canvas("Canvas", 0);
            GameMenuUI.Text(canvas.transform, "Title", "把今天，交给海风。", settings, 72f, new Vector2(0f, 280f), new Vector2(1400f, 110f));
            GameMenuUI.Text(canvas.transform, "Subtitle", "出海钓鱼 · 议价交易 · 整备新一天", settings, 34f, new Vector2(0f, 180f), new Vector2(1200f, 60f));
            var music = canvas.AddComponent<AudioSource>();
            // The clip is attached but not played on awake.
            music.playOnAwake = false;
            music.clip = new AudioClip("cover-music", 90f);
            var cover = canvas.AddComponent<Scene0Cover>();
            cover.Settings = settings;
            cover.StartButton = GameMenuUI.Button(canvas.transform, "StartButton", "开始游戏", settings, new Vector2(0f, -20f), new Vector2(420f, 90f));
            cover.SaveButton = GameMenuUI.Button(canvas.transform, "SaveButton", "选择存档", settings, new Vector2(0f, -130f), new Vector2(420f, 90f));
            cover.SelectedSaveText = GameMenuUI.Text(canvas.transform, "SelectedSaveText", "", settings, 30f, new Vector2(0f, -230f), new Vector2(900f, 56f));
        }

    }
}
