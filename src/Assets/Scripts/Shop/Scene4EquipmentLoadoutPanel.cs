/*
 * Keeps one persistent loadout bar that shows the equipped rod, line, hook, bait and special item,
 * saves the non-bait choices as JSON for the selected profile, and pushes the equipped stats into
 * the fishing scene. Bait id and count are not stored here; they are read from the ledger state
 * that ResolveLedger returns. Awake builds the UI, loads the loadout (writing the starter set when
 * a claim is pending) and listens for scene loads. Entering the fishing scene runs BeginVoyage,
 * which finds the scene's FishingEquipment and FishZoneSpawner; RefreshSlots then calls
 * ApplyToFishingScene. Shop drops reach TryEquipItem through TryDrop, and completed catches spend
 * bait through NotifyFishCaught.
 */
using System.Collections.Generic;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Fishing.Shop
{
    [DisallowMultipleComponent]
    public sealed class Scene4EquipmentLoadoutPanel : MonoBehaviour
    {
        /// <summary>
        /// The single surviving instance: Awake destroys any later copy and OnDestroy clears this.
        /// The static TryDrop reaches the panel through it.
        /// </summary>
        public static Scene4EquipmentLoadoutPanel Active { get; private set; }
        /// <summary>
        /// Evaluated on every access from the currently selected profile, so Load and Save use
        /// whichever profile is selected at the moment they run.
        /// </summary>
        private static string SavePath => GameSaveProfiles.LoadoutPath(GameSaveProfiles.Selected);
        public ShopCatalog Catalog;
        public Scene4PlaytestConfig Settings;
        public Sprite PanelSprite, SlotSprite;
        public TMP_FontAsset Font;
        /// <summary>
        /// Overwritten from the scene's FishingEquipment in BeginVoyage; outside a voyage it only
        /// feeds the fallback branch of QteLevel.
        /// </summary>
        [Range(0f, 100f)] public float Proficiency;
        /// <summary>
        /// Copied into mealUses only in Awake; each BeginVoyage replaces mealUses with the saved
        /// SpecialUses.
        /// </summary>
        public int DailyMealUses = 3;
        public FishingEquipment.PowerWeights QteWeights = new FishingEquipment.PowerWeights();
        /// <summary>
        /// Indexed by slot number (0 rod, 1 line, 2 hook, 3 bait, 4 special), the same order GetId,
        /// SetId and TryEquipItem use. The label is shown whenever a slot has nothing to display.
        /// </summary>
        private static readonly string[] Labels = { "鱼竿", "鱼线", "鱼钩", "饵料", "特殊物品" };
        /// <summary>
        /// Serialized with JsonUtility. Bait is absent because the ledger owns bait id and count;
        /// SpecialUses counts the meal charges left and is reset to 3 whenever the special slot is
        /// set.
        /// </summary>
        [System.Serializable] private sealed class LoadoutData
        {
            public string Rod, Line, Hook, Bait, Special;
            public int SpecialUses = 3;
        }
        /// <summary>
        /// Null until Load runs; LateUpdate and RefreshSlots do nothing while it is null.
        /// </summary>
        private LoadoutData data;
        private Image[] slotIcons = new Image[5];
        private TMP_Text[] slotLabels = new TMP_Text[5];
        public int BaitCount => ResolveLedger().State.EquippedBaitCount;
        /// <summary>
        /// Set when Load used the backup or met an unreadable file. The next Save then passes the
        /// ".unreadable" suffix instead of ".bak" to the commit and clears the flag.
        /// </summary>
        private bool recoveredLoadoutBackup;
        private TMP_Text baitCountText;
        private TMP_Text qteLevelText;
        private Scene4Ledger ledger;
        /// <summary>
        /// The ledger state seen at the last refresh; LateUpdate compares it with != to notice when
        /// the ledger holds a different state.
        /// </summary>
        private Scene4LedgerState observedState;
        private FishingEquipment fishingEquipment;
        private FishZoneSpawner catchSource;
        /// <summary>
        /// baitTemplate is the scene's own bait asset. runtimeBait is a clone whose Level is set
        /// from the equipped bait, so changes are made on the copy rather than on the template.
        /// </summary>
        private FishingBaitDefinition baitTemplate, runtimeBait;
        /// <summary>
        /// Catalog bait id the current clone was made for; a different id forces a fresh clone.
        /// </summary>
        private string appliedBaitId;
        private RectTransform panelRect, tooltipRect;
        private Image tooltipIcon;
        private TMP_Text tooltipTitle, tooltipTier, tooltipDescription;
        private Canvas canvas;
        /// <summary>
        /// Reused buffer for GetWorldCorners, so hovering does not allocate a new array each time.
        /// </summary>
        private readonly Vector3[] tooltipSlotCorners = new Vector3[4];
        /// <summary>
        /// Keyed by fish and spawn version: a recycled fish with a new version can spend bait
        /// again, but repeated callbacks for the same spawn cannot. Cleared by DetachFishing.
        /// </summary>
        private readonly HashSet<(Fish fish, int version)> consumedCatches = new HashSet<(Fish fish, int version)>();
        /// <summary>
        /// During a voyage this asks FishingEquipment for its power with an argument of 0.
        /// Otherwise it combines the rod's power level (0 if the rod is not owned or not in the
        /// catalog), the bait's power level (0 when BaitCount is 0), Proficiency and QteWeights.
        /// With no rod and no bait that is CalculateCompositeLevel(0, 0, Proficiency, QteWeights).
        /// </summary>
        public float QteLevel => fishingEquipment != null ? fishingEquipment.CalculatePower(0f) : FishingEquipment.CalculateCompositeLevel((ResolveLedger().OwnedCount(data.Rod)>0?Catalog.FindProduct(data.Rod):null)?.Stats?.PowerLevel??0f, (BaitCount>0 ? Catalog.FindProduct(ResolveLedger().State.EquippedBaitId)?.Stats?.PowerLevel : null)??0, Proficiency, QteWeights);
        /// <summary>
        /// Prefers the wallet's ledger when it uses the default save path, otherwise keeps the
        /// cached one if its path is the default, otherwise builds a new ledger. The result
        /// therefore always has DefaultSavePath.
        /// </summary>
        private Scene4Ledger ResolveLedger()
        {
            var active = PersistentWallet.Active != null ? PersistentWallet.Active.Ledger : null;
            if (active != null && active.SavePath == Scene4Ledger.DefaultSavePath) ledger = active;
            if (ledger == null || ledger.SavePath != Scene4Ledger.DefaultSavePath)
                ledger = new Scene4Ledger(Catalog, Settings, Scene4Ledger.DefaultSavePath);
            return ledger;
        }
        /// <summary>
        /// Returns 0 or 1. A meal counts while it has charges left in the loadout, because
        /// equipping consumed it from inventory; any other special counts only if the given ledger
        /// still owns it.
        /// </summary>
        public int CarriedSpecialItemCount(Scene4Ledger ledger)
        { if (data == null || Catalog == null || ledger == null) return 0; var product = Catalog.FindProduct(data.Special); if (product == null || product.Kind != ShopProductKind.Special) return 0; return product.IconFamily == "meal" ? (data.SpecialUses > 0 ? 1 : 0) : (ledger.OwnedCount(product.Id) > 0 ? 1 : 0); }
        private void Awake()
        {
            // A duplicate panel, for example from a reloaded scene that holds another copy,
            // removes its own GameObject before building anything.
            if (Active != null && Active != this)
            {
                Destroy(gameObject);
                return;
            }
            Active = this;
            // Surviving scene loads is what lets OnSceneLoaded react to the fishing scene.
            DontDestroyOnLoad(gameObject);
            // Order matters: BuildUi fills slotIcons, Load sets data, and RefreshSlots needs both.
            // If Load throws, the remaining statements, including the sceneLoaded subscription,
            // are skipped.
            BuildUi(); Load();
            mealUses = DailyMealUses;
            RefreshSlots();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }
        private SceneHandle lastVoyageSceneHandle;
        private bool hasStartedVoyage;
        private int mealUses;
        private void Start()
        {
            // The voyage scene may already be active when this panel is
            // created, so OnSceneLoaded cannot catch that first scene change.
            var current = SceneManager.GetActiveScene();
            if (current.path == GameSceneFlow.FishingScene)
                BeginVoyage(current);
        }
        /// <summary>
        /// Unsubscribes from both the catch event and the scene event so a destroyed panel receives
        /// no callbacks.
        /// </summary>
        private void OnDestroy()
        {
            DetachFishing(); SceneManager.sceneLoaded -= OnSceneLoaded; if (Active == this) Active = null;
        }
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Any scene other than the fishing scene drops the fishing references, so
            // ApplyToFishingScene stops writing to objects from the old scene.
            if (scene.path == GameSceneFlow.FishingScene) { BeginVoyage(scene); return; }
            DetachFishing(); RefreshSlots();
        }
        /// <summary>
        /// Redraws when the ledger's state differs from the one last seen, for example after a shop
        /// change. The QTE text is rewritten every frame because FishingEquipment power can change
        /// without any ledger change.
        /// </summary>
        private void LateUpdate() { if (data == null) return; var ledger = ResolveLedger(); if (observedState != ledger.State) RefreshSlots(); if (qteLevelText != null) qteLevelText.text = $"QTE 等级 {QteLevel:0.0}"; }
        private void BuildUi()
        {
            // The overlay canvas at sorting order 120 draws over scene UI with a lower order; the
            // scaler, when added, scales against 1920×1080.
            canvas = GetComponent<Canvas>(); if (canvas == null) canvas = gameObject.AddComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 120;
            if (GetComponent<CanvasScaler>() == null) { var s = gameObject.AddComponent<CanvasScaler>(); s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize; s.referenceResolution = new Vector2(1920, 1080); s.matchWidthOrHeight = .5f; }
            if (GetComponent<GraphicRaycaster>() == null) gameObject.AddComponent<GraphicRaycaster>();
            // The panel is anchored at bottom centre, raised 10 units and shrunk to 0.68 scale.
            var panel = Child(transform, "LoadoutPanel"); panelRect = (RectTransform)panel.transform; panelRect.anchorMin = panelRect.anchorMax = panelRect.pivot = new Vector2(.5f, 0f); panelRect.anchoredPosition = new Vector2(0, 10); panelRect.sizeDelta = new Vector2(950, 230); panelRect.localScale = Vector3.one * .68f;
            var image = panel.GetComponent<Image>(); if (image == null) image = panel.AddComponent<Image>(); image.sprite = PanelSprite; image.type = Image.Type.Sliced; image.raycastTarget = false;
            Text(panel.transform, "Title", "出海装备", 27, new Vector2(-220, 65), new Vector2(240, 36)).alignment = TextAlignmentOptions.Center;
            qteLevelText = Text(panel.transform, "QteLevel", "QTE 等级 0.0", 27, new Vector2(190, 65), new Vector2(360, 36));
            qteLevelText.fontStyle = FontStyles.Bold;
            // Five compact slots still fit the same wooden panel while leaving
            // the center fishing viewport unobscured.
            for (int i = 0; i < 5; i++)
            {
                // Slot centres sit 166 apart around the middle one: i=0 gives -332 and i=4 gives
                // 332. Each slot is 150 wide, leaving a 16-unit gap.
                float cx = (i - 2) * 166f;
                var slot = Child(panel.transform, "Slot_" + i); var r = (RectTransform)slot.transform; r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f); r.anchoredPosition = new Vector2(cx, -12); r.sizeDelta = new Vector2(150, 104); r.localScale = Vector3.one * .9f;
                var img = slot.GetComponent<Image>(); if (img == null) img = slot.AddComponent<Image>(); img.sprite = SlotSprite; img.type = Image.Type.Sliced; img.raycastTarget = true;
                var itemObject = Child(slot.transform, "Item"); var itemRect = (RectTransform)itemObject.transform; itemRect.anchorMin = itemRect.anchorMax = itemRect.pivot = new Vector2(.5f, .5f); itemRect.anchoredPosition = new Vector2(0, 4); itemRect.sizeDelta = new Vector2(78, 70);
                var icon = itemObject.GetComponent<Image>(); if (icon == null) icon = itemObject.AddComponent<Image>(); icon.preserveAspect = true; icon.raycastTarget = false; slotIcons[i] = icon;
                var label = Text(slot.transform, "Label", Labels[i], 18, new Vector2(0, -39), new Vector2(142, 24)); label.alignment = TextAlignmentOptions.Center; slotLabels[i] = label;
                // Only the bait slot gets a quantity counter, placed at its upper right.
                if (i == 3)
                {
                    baitCountText = Text(slot.transform, "Quantity", "", 24, new Vector2(43, 32), new Vector2(62,30));
                    baitCountText.alignment = TextAlignmentOptions.MidlineRight; baitCountText.fontStyle = FontStyles.Bold; baitCountText.color = Color.white;
                    var quantityShadow = baitCountText.gameObject.AddComponent<Shadow>(); quantityShadow.effectColor = new Color32(65,38,18,255); quantityShadow.effectDistance = new Vector2(1,-1);
                }
                // Each slot gets a LoadoutSlotHover carrying this panel and the slot index.
                var hover = slot.AddComponent<LoadoutSlotHover>(); hover.Owner = this; hover.Index = i;
            }
            // Anchored and pivoted at the canvas's top-left, so ShowTooltip sets its position as
            // offsets from that corner. It starts hidden.
            var tooltip = Child(transform, "LoadoutTooltip");
            tooltipRect = (RectTransform)tooltip.transform; tooltipRect.anchorMin = tooltipRect.anchorMax = tooltipRect.pivot = new Vector2(0,1);
            tooltipRect.sizeDelta = new Vector2(400,250);
            var tooltipBackground = tooltip.AddComponent<Image>(); tooltipBackground.sprite = PanelSprite; tooltipBackground.type = Image.Type.Sliced; tooltipBackground.raycastTarget = false;
            tooltip.SetActive(false);
            var iconObject = Child(tooltip.transform, "Icon");
            Rect((RectTransform)iconObject.transform, new Vector2(35,-36), new Vector2(70,70));
            tooltipIcon = iconObject.AddComponent<Image>(); tooltipIcon.preserveAspect = true; tooltipIcon.raycastTarget = false;
            tooltipTitle = Text(tooltip.transform, "Name", "", 21, new Vector2(160,-25), new Vector2(235,32));
            tooltipTier = Text(tooltip.transform, "Level", "", 17, new Vector2(160,-55), new Vector2(235,28));
            tooltipDescription = Text(tooltip.transform, "Description", "", 15, new Vector2(170,-111), new Vector2(300,75));
            tooltipDescription.alignment = TextAlignmentOptions.TopLeft;
            // These calls replace the centred layout that Text gave the tooltip texts with
            // top-left anchored rectangles.
            Rect(tooltipTitle.rectTransform, new Vector2(120,-34), new Vector2(242,32));
            Rect(tooltipTier.rectTransform, new Vector2(120,-70), new Vector2(242,56));
            Rect(tooltipDescription.rectTransform, new Vector2(36,-132), new Vector2(328,64));
            tooltipTitle.alignment = tooltipTier.alignment = TextAlignmentOptions.MidlineLeft;
        }
        /// <summary>
        /// Creates a centred TextMeshPro child in the panel's brown text colour with wrapping on
        /// and raycasts off, so text never blocks slot hovering.
        /// </summary>
        private TMP_Text Text(Transform parent, string name, string value, float size, Vector2 pos, Vector2 dims)
        { var go = Child(parent, name); var r = (RectTransform)go.transform; r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f,.5f); r.anchoredPosition = pos; r.sizeDelta = dims; var t = go.AddComponent<TextMeshProUGUI>(); t.text = value; t.font = Font; t.fontSize = size; t.color = new Color32(75, 48, 29, 255); t.raycastTarget = false; t.textWrappingMode = TextWrappingModes.Normal; t.alignment = TextAlignmentOptions.Center; return t; }
        private static GameObject Child(Transform parent, string name) { var go = new GameObject(name, typeof(RectTransform)); go.transform.SetParent(parent, false); return go; }
        private static void Rect(RectTransform rect, Vector2 pos, Vector2 size)
        { rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0,1); rect.anchoredPosition = pos; rect.sizeDelta = size; }
        /// <summary>
        /// Tries the main file, then ".bak"; the first one that parses to non-null wins. If the
        /// main file is corrupt and the backup is good, damaged is true, data comes from the backup
        /// and the flag is set. If both are missing, data is empty and no warning is logged. If
        /// both are corrupt, a warning is logged, data is empty and the flag is set.
        /// </summary>
        private void Load()
        {
            data = null;
            bool damaged = false;
            foreach (string path in new[] { SavePath, SavePath + ".bak" })
                if (File.Exists(path)) { try { data = JsonUtility.FromJson<LoadoutData>(File.ReadAllText(path)); if (data == null) throw new System.IO.InvalidDataException("Empty equipment save"); recoveredLoadoutBackup = damaged || path != SavePath; } catch (System.Exception) { damaged = true; continue; } break; }
            if (damaged && data == null) Debug.LogWarning("装备存档及备份无法读取，原文件已保留，请重新选择装备。", this);
            recoveredLoadoutBackup |= damaged;
            if (data == null) data = new LoadoutData();
            var ledger = ResolveLedger();
            if (ledger.State.StarterLoadoutPending)
            {
                // Save the starter equipment before marking the starter claim
                // as complete.
                data = new LoadoutData { Rod = "rod_basic", Line = "basic_line", Hook = "hook_basic", Bait = "basic_bait" };
                Save();
                // The starter loadout is written before the claim is completed. If completion
                // fails, the IOException escapes Awake.
                if (!ledger.CompleteStarterLoadout(out string reason))
                    throw new IOException(reason);
            }
        }
        /// <summary>
        /// Writes to a ".tmp" file first, then hands the temporary path, the target path and the
        /// backup path to GameSaveFiles.Commit. The flag is cleared only if every step succeeds.
        /// </summary>
        private void Save() { Directory.CreateDirectory(Path.GetDirectoryName(SavePath)); string temporary = SavePath + ".tmp"; File.WriteAllText(temporary, JsonUtility.ToJson(data, true)); GameSaveFiles.Commit(temporary, SavePath, SavePath + (recoveredLoadoutBackup ? ".unreadable" : ".bak")); recoveredLoadoutBackup = false; }
        public string EquippedItemId(int index) => GetId(index);
        /// <summary>
        /// The bait slot reads the ledger and returns null when no bait is left. Every other slot
        /// reads the loadout data.
        /// </summary>
        private string GetId(int index) => index == 0 ? data.Rod : index == 1 ? data.Line : index == 2 ? data.Hook : index == 3 ? (BaitCount>0?ResolveLedger().State.EquippedBaitId:null) : data.Special;
        /// <summary>
        /// Every index other than 0 to 2 writes Special and resets charges to 3. Bait never comes
        /// here, because TryEquipItem sends slot 3 to the ledger.
        /// </summary>
        private void SetId(int index, string id) { if (index == 0) data.Rod = id; else if (index == 1) data.Line = id; else if (index == 2) data.Hook = id; else { data.Special = id; data.SpecialUses = 3; } }
        /// <summary>
        /// Records the ledger state, pushes the loadout into the fishing scene if one is attached,
        /// then redraws the slots and the QTE text.
        /// </summary>
        private void RefreshSlots()
        {
            if (data == null || slotIcons == null || slotIcons.Length == 0) return;
            var ledger = ResolveLedger();
            observedState = ledger.State;
            if (fishingEquipment != null) ApplyToFishingScene(ledger);
            // Slots other than bait show an item only while it is owned. A meal in the special
            // slot is shown without ownership because equipping consumed it, and its label gets
            // ×charges appended.
            for (int i = 0; i < slotIcons.Length; i++) { var p = Catalog != null ? Catalog.FindProduct(GetId(i)) : null; if (i != 3 && !(i == 4 && p?.IconFamily == "meal") && ledger.OwnedCount(GetId(i)) <= 0) p = null; slotIcons[i].sprite = p?.Icon; slotIcons[i].enabled = p != null && p.Icon != null; string text = p == null ? Labels[i] : p.DisplayName; if (i == 4 && p != null && p.IconFamily == "meal") text += $" ×{data.SpecialUses}"; slotLabels[i].text = text; }
            // The bait counter is hidden when the count is 0.
            baitCountText.text = "×" + BaitCount; baitCountText.gameObject.SetActive(BaitCount>0);
            qteLevelText.text = $"QTE 等级 {QteLevel:0.0}"; HideTooltip();
        }
        /// <summary>
        /// corners[1] is the slot's top-left and corners[2] its top-right, both converted into
        /// canvas space. The tooltip is placed 12 units right of the slot and flips to the left if
        /// it would pass the right margin. Example: with xMax 960, slotMax.x 800 and width 400, 812
        /// + 400 exceeds 948, so x becomes slotMin.x - 412. The tooltip top lines up with the slot
        /// top, clamped within 12-unit margins, and the position is rounded.
        /// </summary>
        internal void ShowTooltip(int index, RectTransform slot)
        {
            if (Catalog == null) return;
            var product = Catalog.FindProduct(GetId(index)); if (product == null) return;
            tooltipIcon.sprite = product.Icon;
            tooltipTitle.text = product.DisplayName;
            tooltipTier.text = ShopEquipmentPresentation.LevelText(product);
            tooltipDescription.text = ShopEquipmentPresentation.Description(product);
            if (index==3) tooltipDescription.text += $"\n当前携带：{BaitCount}份";
            var rect = (RectTransform)canvas.transform;
            slot.GetWorldCorners(tooltipSlotCorners);
            var slotMax = (Vector2)rect.InverseTransformPoint(tooltipSlotCorners[2]);
            var slotMin = (Vector2)rect.InverseTransformPoint(tooltipSlotCorners[1]);
            var canvasRect = rect.rect; var size = tooltipRect.rect.size;
            float x = slotMax.x + 12; if (x + size.x > canvasRect.xMax - 12) x = slotMin.x - size.x - 12;
            x = Mathf.Clamp(x, canvasRect.xMin + 12, Mathf.Max(canvasRect.xMin + 12, canvasRect.xMax - size.x - 12));
            float y = Mathf.Clamp(slotMax.y, Mathf.Min(canvasRect.yMax - 12, canvasRect.yMin + size.y + 12), canvasRect.yMax - 12);
            tooltipRect.anchoredPosition = new Vector2(Mathf.Round(x - canvasRect.xMin), Mathf.Round(y - canvasRect.yMax));
            tooltipRect.gameObject.SetActive(true); tooltipRect.SetAsLastSibling();
        }
        internal void HideTooltip() { if (tooltipRect != null) tooltipRect.gameObject.SetActive(false); }
        /// <summary>
        /// Works only while the shop is selling with a session. The drop point must lie inside the
        /// panel, with a null camera for an overlay canvas. The item must exist in the catalog and
        /// be owned in the session. A refusal reason is sent to the shop's "Status" handler if one
        /// exists.
        /// </summary>
        public static bool TryDrop(string id, Vector2 screen, Camera camera)
        {
            var panel = Active; var shop = Scene4PlayableShop.Active;
            if (panel == null || shop == null || !shop.Selling || shop.Session == null || panel.panelRect == null) return false;
            if (!RectTransformUtility.RectangleContainsScreenPoint(panel.panelRect, screen,
                panel.canvas != null && panel.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : camera)) return false;
            if ((panel.Catalog != null ? panel.Catalog.FindProduct(id) : null) == null || shop.Session.OwnedCount(id) <= 0) return false;
            if (!panel.TryEquipItem(shop.Session, id, shop.LoadoutQuantity(id), out string reason))
            {
                shop.SendMessage("Status", reason, SendMessageOptions.DontRequireReceiver);
                return false;
            }
            shop.Refresh();
            // A committed successful drop is a real inventory action; make it
            // audible so it is distinguishable from a rejected target.
            UIAudioPlayer.PlayClick();
            return true;
        }
        /// <summary>
        /// Picks the slot from IconFamily, falling back to Kind for specials. Bait goes to the
        /// ledger with the given quantity. A meal first consumes one owned item. Other slots take a
        /// JSON snapshot, set the id and save, and restore the snapshot if saving throws.
        /// </summary>
        public bool TryEquipItem(Scene4Ledger session, string id, int quantity, out string reason)
        {
            var product = Catalog.FindProduct(id);
            if (product == null || session.OwnedCount(id) < 1) { reason = "背包中没有此物品。"; return false; }
            int slot = product.IconFamily == "rod" ? 0 : product.IconFamily == "line" ? 1 : product.IconFamily == "hook" ? 2 : product.IconFamily == "bait" ? 3 : product.Kind == ShopProductKind.Special ? 4 : -1;
            if (slot < 0) { reason = "该物品不能装入出海装备栏。"; return false; }
            // Cached as the panel's ledger, but ResolveLedger keeps it only if its SavePath is the
            // default one.
            ledger = session;
            if (slot == 3) { if (!session.EquipBait(id, quantity, out reason)) return false; }
            else
            {
                if (slot == 4 && product.IconFamily=="meal" && !session.ConsumeOwned(id, 1, out reason)) return false;
                string beforeEquipment = JsonUtility.ToJson(data);
                SetId(slot, id);
                try { Save(); }
                catch (System.Exception e) { data = JsonUtility.FromJson<LoadoutData>(beforeEquipment); reason = "装备保存失败：" + e.Message; return false; }
                // Keeps this voyage's meal counter in step with the fresh charges.
                if (slot == 4) mealUses = data.SpecialUses;
            }
            RefreshSlots(); reason = ""; return true;
        }
        public void NotifyFishCaught(Fish fish)
        {
            // Fish can be killed for non-catch reasons (bite timeout, failed
            // reward) and recycled.  Require the completed catch and the
            // current spawn version so stale callbacks cannot spend bait.
            if (fish == null || !fish.IsSpawned || fish.State != Fish.FishState.Catched || fishingEquipment == null) return;
            // HashSet.Add returns false for a fish and version pair that has already been handled.
            if (!consumedCatches.Add((fish, fish.SpawnVersion))) return;
            // Refreshing reapplies the loadout, so when the last bait is spent ApplyToFishingScene
            // marks bait unavailable.
            if (ResolveLedger().ConsumeEquippedBait(out string reason)) RefreshSlots();
            // Do not let the voyage continue with the bait while failing to
            // record that it was spent.
            else { fishingEquipment.BaitAvailable = false; if (BaitCount > 0) Debug.LogError("鱼获已完成，但饵料消耗保存失败：" + reason, this); }
        }
        /// <summary>
        /// Called at each voyage start, on leaving the fishing scene and on destroy. It
        /// unsubscribes, drops scene references, destroys the bait clone and forgets handled
        /// catches.
        /// </summary>
        private void DetachFishing() { if (catchSource != null) catchSource.OnFishCaught -= NotifyFishCaught; catchSource = null; fishingEquipment = null; baitTemplate = null; appliedBaitId = null; if (runtimeBait != null) Destroy(runtimeBait); runtimeBait = null; consumedCatches.Clear(); }
        /// <summary>
        /// True only when charges remain, the equipped special is a meal, the fish level is within
        /// 1 of power and the meal's fish matches the fish's species. Example: power 5 accepts
        /// level 5.5 and rejects 6.2. It spends a charge from both counters and clears the slot at
        /// zero. A save failure is only logged and still returns true.
        /// </summary>
        public bool TryGuaranteeMeal(Fish fish, float power)
        {
            if (fish == null || fish.Definition == null || mealUses <= 0) return false;
            var product = Catalog != null ? Catalog.FindProduct(data.Special) : null;
            if (product == null || product.IconFamily != "meal" || Mathf.Abs(fish.Level - power) > 1f) return false;
            // Maps each known meal product id to a catalog fish id for the species check.
            string id = product.Id=="meal_cod"?"Cod":product.Id=="meal_grayling"?"ArcticGrayling":product.Id=="meal_salmon"?"AtlanticSalmon":product.Id=="meal_burbot"?"Burbot":product.Id=="meal_gurnard"?"GreenGurnard":product.Id=="meal_halibut"?"Halibut":product.Id=="meal_wolffish"?"AtlanticWolffish":string.Empty;
            if (Catalog.FindFish(id)?.Species != fish.Definition) return false;
            // Both counters must allow use: mealUses for this voyage and the saved SpecialUses.
            if (data.SpecialUses <= 0) return false;
            data.SpecialUses--; mealUses--; if (data.SpecialUses<=0) data.Special=null;
            try { Save(); }
            catch (System.Exception e) { Debug.LogError("料理次数保存失败：" + e.Message, this); }
            RefreshSlots(); return true;
        }
        /// <summary>
        /// The scene handle guard stops Start and OnSceneLoaded from starting the same voyage
        /// twice. mealUses is reset from the saved charges. The bait template, proficiency and
        /// weights are read from the scene before the loadout is applied. Without Catalog or
        /// Settings, the equipment is kept but no catch listener is added.
        /// </summary>
        private void BeginVoyage(Scene scene)
        {
            if (hasStartedVoyage && lastVoyageSceneHandle == scene.handle) return;
            lastVoyageSceneHandle = scene.handle; hasStartedVoyage = true;
            mealUses = data.SpecialUses; DetachFishing();
            fishingEquipment = FindAnyObjectByType<FishingEquipment>();
            if (fishingEquipment == null) return;
            // Read before ApplyToFishingScene replaces fishingEquipment.Bait with the clone;
            // DetachFishing cleared the previous template.
            baitTemplate = fishingEquipment.Bait;
            Proficiency = fishingEquipment.Proficiency;
            QteWeights = fishingEquipment.Weights;
            if (Catalog == null || Settings == null) { return; }
            catchSource = FindAnyObjectByType<FishZoneSpawner>();
            if (catchSource != null) catchSource.OnFishCaught += NotifyFishCaught;
            RefreshSlots();
        }
        /// <summary>
        /// Each item affects stats only while owned; a missing item writes zeros, or a multiplier
        /// of 1 for rush. Hook percentages become fractions, so 25 becomes 0.25.
        /// </summary>
        private void ApplyToFishingScene(Scene4Ledger ledger)
        {
            if (fishingEquipment == null || Catalog == null) return;
            var rod = ledger.OwnedCount(data.Rod) > 0 ? Catalog.FindProduct(data.Rod) : null;
            if (rod != null && rod.Stats != null) fishingEquipment.RodLevel = rod.Stats.PowerLevel; else fishingEquipment.RodLevel = 0f;
            var line = ledger.OwnedCount(data.Line) > 0 ? Catalog.FindProduct(data.Line) : null;
            fishingEquipment.LineLength = line?.Stats?.LineLength ?? 0;
            fishingEquipment.LineLevel = line != null ? line.Tier : 0;
            var hook = ledger.OwnedCount(data.Hook) > 0 ? Catalog.FindProduct(data.Hook) : null;
            fishingEquipment.HookTapGainBonus = hook != null && hook.Stats != null ? hook.Stats.TapGainPercent / 100f : 0f;
            fishingEquipment.HookMistakeReduction = hook != null && hook.Stats != null ? hook.Stats.MistakeReductionPercent / 100f : 0f;
            fishingEquipment.HookLevel = hook != null ? hook.Tier : 0;
            var special = ledger.OwnedCount(data.Special) > 0 ? Catalog.FindProduct(data.Special) : null;
            // Only a "strong_arm" special shortens rushes. The reduction is clamped to 0–90, so 30
            // gives 0.7 and 120 gives 0.1.
            fishingEquipment.RushDurationMultiplier = special?.IconFamily=="strong_arm" ? 1f-Mathf.Clamp(special.Stats?.RushTimeReductionPercent??0,0,90)/100f : 1f;
            var bait = ledger.State.EquippedBaitCount > 0 ? Catalog.FindProduct(ledger.State.EquippedBaitId) : null;
            if (bait != null && bait.Stats != null && baitTemplate != null)
            {
                // The clone is reused while the bait id stays the same, and only its Level is
                // updated.
                if (runtimeBait == null || appliedBaitId != bait.Id)
                {
                    if (runtimeBait != null) Destroy(runtimeBait);
                    runtimeBait = Instantiate(baitTemplate); runtimeBait.name = baitTemplate.name + " (Loadout)"; appliedBaitId = bait.Id;
                }
                runtimeBait.Level = bait.Stats.PowerLevel;
                fishingEquipment.Bait = runtimeBait; fishingEquipment.BaitAvailable = true;
            }
            else { fishingEquipment.Bait = null; fishingEquipment.BaitAvailable = false; }
        }
    }
}
