/*
 * Runs a shop-and-backpack screen on top of a Scene4Ledger session, which holds coins, inventory,
 * the trading day and any fish trade in progress. Button handlers and drag-and-drop calls change
 * the ledger or the local fish selection and then call Refresh. Refresh trims the selection to
 * current stock, rebuilds the entry list for the current mode and tab, and redraws the product
 * grid, detail panel, cart text and market list. A fish sale picks a quote: a session left Busy
 * after BeginTrade opens the card-drawing board, driven by GameAction and RenderBoard. A receipt
 * id not seen before starts a settlement coroutine that slides the board away, zooms onto the
 * balance, rolls it up and then restores every captured pose. While that runs, IsSettlementPlaying
 * makes every wired button ignore clicks; a bust in the card game plays a separate shake
 * coroutine.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishing.Shop
{
    /// <summary>Three-column Shop UI for scene 4.</summary>
    public sealed class Scene4PlayableShop : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this instance, so a
        /// newer shop that awoke later is not cleared by an older one being destroyed.
        /// </summary>
        public static Scene4PlayableShop Active { get; private set; }
        /// <summary>
        /// Card layout values in canvas units: PlayingCardMaxStep is 224 × 0.6875 = 154, and the
        /// fan spans 20 degrees, so the outermost cards of a hand tilt by up to ±10 degrees.
        /// </summary>
        public const float PlayingCardWidth=224f,PlayingCardHeight=336f,PlayingCardFanTotalAngle=20f,PlayingCardVerticalOffset=34f,PlayingCardMaxStep=PlayingCardWidth*0.68750f,PlayingCardLayoutWidth=1040f;
        /// <summary>
        /// Creates the ledger lazily with the default save path. While playing, it rebinds the
        /// persistent wallet to this shop and session on every call, not only on the one that
        /// creates the session.
        /// </summary>
        public Scene4Ledger EnsureSession()
        { if(Session==null)Session=new Scene4Ledger(Catalog,Settings,Scene4Ledger.DefaultSavePath);if(Application.isPlaying&&PersistentWallet.Active!=null)PersistentWallet.Active.Bind(this,Session);return Session;}
        public ShopCatalog Catalog;
        public Scene4PlaytestConfig Settings;
        public bool StartInBackpack;
        public TMP_FontAsset BodyFont;
        public TMP_FontAsset DisplayFont;
        public TMP_FontAsset SmallFont;
        /// <summary>
        /// FontForSize swaps in SmallFont for any requested size of 28 or less, but only when
        /// SmallFont is assigned.
        /// </summary>
        public const float SmallFontMaxSize=28f;
        public Sprite Paper,ItemFrame,RowPaper,ItemPricePlaque,ItemTooltipFrame,TealButton,YellowButton,GreenBoard,Coin,GearTabLabel,CardTabLabel,CatchTabLabel,SpecialTabLabel;
        public RuntimeAnimatorController ProductMotion;
        public RectTransform ProductContent,MarketContent,CartContent,PlayingHand,DrawnCards;
        public ScrollRect ProductScroll,MarketScroll;
        public Scene4CounterDisplay CounterDisplay;
        public Scene4ItemTooltip ItemTooltip;
        public Scene4NpcHint NpcHint;
        public Scene4CardDrawAnimation CardDraw;
        public TMP_Text BalanceText,StatusText,DetailText,QuantityText,CartText,PageText,ShopTitle,QuoteSummary,BoardTitle,BoardStats,BoardPoints,BoardPayout,BoardMessage,ModalText;
        public TMP_Text[] BoardStatLabels,BoardStatValues;
        public TMP_Text BoardWinAmount,BoardFaultAmount;
        public Button BuyMode,SellMode,Primary,Plus,Minus,SelectAll,ClearSelection,NextDay,QuoteBack,StartButton,HitButton,StandButton,NextRoundButton,ReturnButton,ModalConfirm,ModalCancel;
        public Button[] Tabs,QuoteButtons,MechanismSlots;
        public GameObject QuotePanel,BoardPanel,ModalPanel;
        [Header("Settlement camera presentation")]
        public Camera SettlementCamera;
        public RectTransform SettlementFocus;
        [Min(1)] public float SettlementZoom=2.6f;
        [Min(.05f)] public float SettlementMoveSeconds=.65f;
        [Min(.05f)] public float SettlementCountSeconds=1f;
        [Min(0)] public float SettlementResultSeconds=.45f;
        [Min(0)] public float SettlementHoldSeconds=.45f;
        [Min(.05f)] public float SettlementBoardSlideSeconds=.45f;
        [Min(0)] public float SettlementBoardSlidePadding=80f;
        [Header("Bust feedback")]
        [Min(.05f)] public float BustShakeDuration=.42f;
        [Min(0)] public float BustShakeStrength=.16f;
        [Min(0)] public float BustShakeRotation=1.1f;
        [Min(1)] public float BustShakeFrequency=38f;
        public RectTransform BustShakeRoot;
        /// <summary>
        /// Id of the highlighted grid entry. hasProductSelection separates an explicit click or
        /// drop from the default pick of the first entry that Refresh makes.
        /// </summary>
        string selectedId;
        bool hasProductSelection;
        /// <summary>
        /// Maps fish id to the count placed on the counter. Refresh trims every count to current
        /// stock and removes entries that fall to zero.
        /// </summary>
        readonly Dictionary<string,int> fishSelection=new Dictionary<string,int>();
        /// <summary>
        /// Quantity for the selected entry. For fish it is how many one drop adds; for other items
        /// it mirrors the count shown in the counter preview.
        /// </summary>
        int quantity=1;
        /// <summary>
        /// Receipt and trade ids already handled. A new wallet receipt id starts the settlement
        /// roll, a new board receipt id rolls the board amounts up from zero, and the displayed
        /// trade id decides whether board numbers animate or snap.
        /// </summary>
        string lastWalletReceiptId,lastBoardReceiptId,displayedBoardTradeId;
        /// <summary>
        /// Action waiting on the confirm modal. Confirm replaces it, and it is cleared before it
        /// runs so one confirmation cannot run it twice.
        /// </summary>
        Action confirmAction;
        TMP_Text counterTransactionText;
        /// <summary>
        /// Set once the ledger has advanced the day, so a retry after a failed scene load only
        /// retries the load and does not advance the day a second time.
        /// </summary>
        bool nextDayCommitted;
        /// <summary>
        /// Frame number of the last action DoOnce ran; -1 means none yet.
        /// </summary>
        int actionFrame=-1;
        Coroutine settlementRoutine;
        List<Entry> entries=new List<Entry>();
        readonly Dictionary<string, Scene4ProductFeedback> productViews = new Dictionary<string, Scene4ProductFeedback>();
        /// <summary>
        /// Original positions and scales of every rect the settlement moves, restored when the
        /// settlement ends.
        /// </summary>
        readonly List<SettlementVisualPose> settlementVisuals=new List<SettlementVisualPose>();
        Camera activeSettlementCamera;
        /// <summary>
        /// Camera pose and balance roll duration from before the settlement, restored afterwards.
        /// </summary>
        Vector3 settlementCameraPosition;float settlementCameraSize,previousRollDuration;
        float previousBoardAlpha;CanvasGroup settlementBoardGroup;RectTransform settlementBoardRect;Vector2 settlementBoardPosition;bool settlementBoardCaptured;
        Scene4NumberPop settlementNumber;RectTransform settlementFocusRect;int settlementFinalBalance;bool settlementFocusAtCenter;
        /// <summary>
        /// Camera and HUD pose captured when a bust shake starts, written back when the shake ends
        /// or the component is disabled.
        /// </summary>
        Coroutine bustRoutine;Camera bustCamera;Vector3 bustCameraPosition;
        Vector2 bustUiPosition;Quaternion bustUiRotation;bool bustUiCaptured;
        public TMP_FontAsset FontForSize(float size,TMP_FontAsset requested){return size<=SmallFontMaxSize && SmallFont!=null ? SmallFont : requested;}
        public bool IsSettlementPlaying{get;private set;}
        public bool IsBustShaking{get;private set;}
        public Scene4Ledger Session{get;private set;}
        public bool Selling{get;private set;}
        public int Category{get;private set;}
        /// <summary>
        /// Read-only view of the fish currently placed on the counter.
        /// </summary>
        public IReadOnlyDictionary<string,int> Selection => fishSelection;
        void Awake()
        {
            // Runs before the session exists. Panels start hidden and buttons are wired first, so
            // the UI stays inert if loading fails below.
            Active=this;
            Selling=StartInBackpack;
            QuotePanel.SetActive(false);BoardPanel.SetActive(false);ModalPanel.SetActive(false);
            CounterDisplay?.ClearAll();
            Bind();
            // The current receipt id is recorded before the first Refresh, so a receipt already
            // present in the save does not replay the settlement animation. Canvases are forced to
            // update first so the scroll reset applies to the laid-out content. Any exception
            // shows the load error in the status text, is logged, and disables this component,
            // which also runs OnDisable.
            try{EnsureSession();if(Session.State.Receipt!=null)lastWalletReceiptId=Session.State.Receipt.Id;Refresh();Canvas.ForceUpdateCanvases();ProductScroll.verticalNormalizedPosition=1;ProductScroll.StopMovement();
                // The ledger's load notice takes priority. Otherwise the message tells the player
                // to resume a busy trade, or falls back to the welcome line.
                Status(Session.LoadNotice??(Session.Busy?"有一笔尚未完成的交易，点击继续议价恢复。":"欢迎光临！选择商品，或点击背包整理物品。"));}
            catch(Exception e){StatusText.text="试玩存档加载失败："+e.Message;Debug.LogError(e,this);enabled=false;}
        }
        /// <summary>
        /// Start only sets whether the end-of-day button is usable; Refresh sets it again with the
        /// same rule.
        /// </summary>
        void Start(){NextDay.interactable=!IsSettlementPlaying&&!GameSceneFlow.IsLoading;}
        void OnDestroy(){if(Active==this)Active=null;}
        /// <summary>
        /// Rebuilds a fresh session with a null save path and redraws, for use outside play mode;
        /// the counter and fish selection are cleared first so nothing stale is shown.
        /// </summary>
        public void PreviewInEditor(){fishSelection.Clear();CounterDisplay?.ClearAll();Session=new Scene4Ledger(Catalog,Settings,null);Bind();Refresh();Status("欢迎光临！选择商品，或点击背包整理物品。");}

        /// <summary>
        /// Removes existing listeners so repeated Bind calls do not stack handlers. Every wired
        /// click is dropped while the settlement plays, and otherwise plays the click sound before
        /// the action.
        /// </summary>
        void Wire(Button b,Action a){b.onClick.RemoveAllListeners();b.onClick.AddListener(()=>{if(IsSettlementPlaying)return;UIAudioPlayer.PlayClick();a();});}
        public void Bind()
        {
            ConfigureLabelHover();
            Wire(BuyMode,()=>SetMode(false));Wire(SellMode,()=>SetMode(true));
            // c copies the loop index so each tab's lambda keeps its own category, not the final
            // value of i.
            for(int i=0;i<Tabs.Length;i++){int c=i;Wire(Tabs[i],()=>{Tabs[c].GetComponent<Scene4CategoryFeedback>()?.PlayClick();SetCategory(c);});}
            Wire(Plus,()=>ChangeQuantity(1));Wire(Minus,()=>ChangeQuantity(-1));Wire(Primary,PrimaryAction);
            // Places each fish's whole stock on the counter; fish with no stock are skipped.
            Wire(SelectAll,()=>{fishSelection.Clear();foreach(var f in Catalog.Fish)if(Session.FishCount(f.Id)>0)fishSelection[f.Id]=Session.FishCount(f.Id);Refresh();});
            Wire(ClearSelection,()=>{fishSelection.Clear();CounterDisplay?.ClearAll();Refresh();});
            Wire(QuoteBack,()=>QuotePanel.SetActive(false));
            for(int i=0;i<QuoteButtons.Length;i++){int q=i;Wire(QuoteButtons[i],()=>ConfirmQuote(q));}
            // The action letters are passed straight to Session.Act: H draws, S stands and N
            // starts the next round.
            Wire(HitButton,()=>GameAction('H'));Wire(StandButton,()=>GameAction('S'));Wire(NextRoundButton,()=>GameAction('N'));
            // Every mechanism slot sends the same P action; RenderMechanismSlots decides which
            // slots are shown and clickable.
            if(MechanismSlots!=null)foreach(var slot in MechanismSlots)if(slot!=null)Wire(slot,()=>GameAction('P'));
            Wire(ReturnButton,()=>{BoardPanel.SetActive(false);Refresh();});Wire(ModalCancel,()=>{confirmAction=null;ModalPanel.SetActive(false);});
            // The action is taken and cleared before the modal closes. DoOnce also drops it if
            // another action already ran this frame.
            Wire(ModalConfirm,()=>{var a=confirmAction;confirmAction=null;ModalPanel.SetActive(false);if(a!=null)DoOnce(a);});
            Wire(NextDay,()=>
            {
                // Ending the day is ignored outside the shop scene itself.
                if(gameObject.scene.path!=GameSceneFlow.ShopScene)return;
                // A locked trade has to finish first, so the board is reopened for it.
                if(Session.Busy){Status("还有一笔未完成的议价，请先完成这笔交易再结束今天。");RenderBoard();return;}
                // The extra warning appears only when no fish were sold today. StorageDays chooses
                // between the line about keeping fish until storage expires and the line about
                // fish being cleared.
                string suffix=Session.State.Traded?"":"今天尚未出售鱼获，本次不产生售鱼收入。\n"+(Session.StorageDays>0?"剩余鱼获按水箱保鲜期限保存，到期清理。\n":"没有水箱，剩余鱼获进入下一天时会清空。\n");
                // The confirmed path passes allowWithoutSale=true, so the ledger is asked to
                // advance even on a day without a fish sale.
                Confirm("结束今天？\n"+suffix+"保存进度并进入下一天，返回港口准备出海。",()=>AdvanceToNextTradingDay(true));
            });
        }

        /// <summary>
        /// Runs at most one action per rendered frame. For example, if a modal confirm and a game
        /// button both fire in frame 120, only the first runs.
        /// </summary>
        void DoOnce(Action action)
        {
            if(Time.frameCount==actionFrame)return;
            actionFrame=Time.frameCount;
            action();
        }

        /// <summary>
        /// Returns true only when the harbour scene load has been started. It refuses outside the
        /// shop scene, without a session, during settlement, or while a scene is already loading.
        /// </summary>
        public bool AdvanceToNextTradingDay(bool allowWithoutSale=false)
        {
            if(gameObject.scene.path!=GameSceneFlow.ShopScene||Session==null||IsSettlementPlaying||GameSceneFlow.IsLoading)return false;
            // The load is checked before the day is committed, so a blocked load leaves the ledger
            // on the current day.
            if(!GameSceneFlow.CanLoad(GameSceneFlow.HarbourScene,out string blocked)){Status(blocked);return false;}
            if(!nextDayCommitted)
            {
                // The ledger reports its own reason when it refuses to advance. The counter is
                // cleared only after it agrees.
                if(!Session.NextTradingDay(out string error,allowWithoutSale)){Status(error);return false;}
                nextDayCommitted=true;
                fishSelection.Clear();
                CounterDisplay?.ClearAll();
            }
            // On a failed load nextDayCommitted stays set, so the next call skips NextTradingDay
            // and only retries the load.
            if(!GameSceneFlow.TryLoad(GameSceneFlow.HarbourScene,out string loadError))
            {
                Status(loadError);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Adds hover effects to quote buttons, board buttons and board stat labels, each group
        /// with its own three tuning values; the win and fault amounts get mirrored last values of
        /// .65 and -.65.
        /// </summary>
        public void ConfigureLabelHover()
        {
            if(QuoteButtons!=null)foreach(var button in QuoteButtons)if(button!=null)Scene4LabelHover.Attach(button.transform as RectTransform,1.065f,.36f,.45f);
            foreach(var button in new[]{QuoteBack,HitButton,StandButton,NextRoundButton,ReturnButton,NextDay})
                if(button!=null)Scene4LabelHover.Attach(button.transform as RectTransform,1.085f,.34f,.8f);
            if(BoardStatLabels!=null)foreach(var text in BoardStatLabels)AttachStatHover(text,1.045f,.38f,.35f);
            AttachStatHover(BoardWinAmount,1.065f,.4f,.65f);
            AttachStatHover(BoardFaultAmount,1.065f,.4f,-.65f);
        }
        
        /// <summary>
        /// Skips null labels, so unassigned board amounts are allowed.
        /// </summary>
        static void AttachStatHover(TMP_Text text,float peak,float seconds,float wiggle)
        {
            if(text==null)return;
            // The hover goes on the label's parent, skipping a "HoverVisual" wrapper.
            var label=text.transform.parent;
            if(label.name=="HoverVisual"&&label.parent!=null)label=label.parent;
            Scene4LabelHover.Attach(label as RectTransform,peak,seconds,wiggle);
        }
        /// <summary>
        /// Every user-facing message goes through the single status line, replacing the previous
        /// one.
        /// </summary>
        void Status(string message)=>StatusText.text=message;

        /// <summary>
        /// Clears any counter preview and drag ghost before switching. Selling opens the default
        /// backpack tab, buying always opens tab 0, and selection, quantity and scroll are reset.
        /// </summary>
        public void SetMode(bool selling)
        {
            CounterDisplay?.ClearPreview();CounterDisplay?.CancelGhost();
            Selling=selling;if(selling){if(Session==null)EnsureSession();Category=DefaultBackpackCategory();}else Category=0;selectedId=null;hasProductSelection=false;quantity=1;ProductScroll.verticalNormalizedPosition=1;Refresh();
        }
        /// <summary>
        /// Picks the first backpack tab worth showing: 2 if any product is owned, otherwise 1 if
        /// any mechanism card is owned, otherwise 0, the catch tab.
        /// </summary>
        int DefaultBackpackCategory()
        {
            if(Session==null||Catalog==null)return 0;
            // 背包 is an overview, so the opening tab is fishing rather than a blank market section.
            if(Catalog.Products.Any(p=>p!=null&&Session.OwnedCount(p.Id)>0))return 2;
            if(Catalog.MechanismPool.Any(card=>card!=null&&Session.OwnedCount(card.Id)>0))return 1;
            return 0;
        }
        /// <summary>
        /// Clamps the tab to 0..2, so SetCategory(5) opens tab 2, then resets selection, quantity
        /// and scroll like SetMode.
        /// </summary>
        public void SetCategory(int category){CounterDisplay?.ClearPreview();CounterDisplay?.CancelGhost();Category=Mathf.Clamp(category,0,2);selectedId=null;hasProductSelection=false;quantity=1;ProductScroll.verticalNormalizedPosition=1;Refresh();}
        /// <summary>
        /// Builds display entries for the current mode and tab. Selling on tab 0 lists fish with
        /// stock not yet on the counter. Tab 1 lists mechanism cards: all of them when buying, only
        /// owned ones when selling. Any other case lists catalog products, filtered below.
        /// </summary>
        List<Entry> Entries()
        {
            var result=new List<Entry>();
            // Fish are filtered by remaining stock, but Count shows the full stock and Price the
            // current market price.
            if(Selling&&Category==0){foreach(var fish in Catalog.Fish)if(RemainingFishCount(fish.Id)>0)result.Add(new Entry{Id=fish.Id,Name=fish.DisplayName,Description="先选择数量，再按住鱼获拖到桌面。\n桌外松开取消，放好后选择报价。",Icon=fish.Icon,IsFish=true,Count=Session.FishCount(fish.Id),Price=Session.MarketPrice(fish)});}
            else if(Category==1){foreach(var card in Catalog.MechanismPool)if(!Selling || Session.OwnedCount(card.Id)!=0)result.Add(new Entry{Id=card.Id,Name=card.DisplayName,Description=card.Description ?? Settings.Rule(card.Id)?.Description ?? "效果待定",Icon=card.Icon,IsCard=true,Glyph=6,Tier=card.Tier,Price=Selling?Session.ResalePrice(card.Id):card.Price,Count=Session.OwnedCount(card.Id),Repeatable=card.Id=="draw_slot"});}
            else{foreach(var p in Catalog.Products)
                {
                    // Equipment belongs to 背包/渔具, never parallel buff shelves. Story props are likewise kept separate.
                    bool itemProp=p.Kind==ShopProductKind.Storage||p.Kind==ShopProductKind.Skill||p.Kind==ShopProductKind.Special;
                    // When selling, products appear only on tab 2 and only if owned. When buying,
                    // tab 0 drops storage, skill and special items, and tab 2 keeps only those.
                    // Selling on tab 0 never reaches this branch.
                    if(Selling ? Category!=2||Session.OwnedCount(p.Id)==0 : (Category==0&&itemProp)||(Category==2&&!itemProp))continue;
                    // Glyph is parsed from the product's string and falls back to 0 when it is not
                    // an integer. Repeatable holds only for repeatable products with no daily
                    // limit. Price is the resale price when selling and the purchase price when
                    // buying.
                    result.Add(new Entry{Id=p.Id,Name=p.DisplayName,Description=ShopEquipmentPresentation.Description(p),Icon=p.Icon,Tier=p.Tier,TierText=ShopEquipmentPresentation.LevelText(p),Glyph=int.TryParse(p.Glyph,out int kind)?kind:0,Repeatable=p.Repeatable&&p.DailyLimit==0,Price=Selling?Session.ResalePrice(p.Id):Session.PurchasePrice(p.Id),Count=Session.OwnedCount(p.Id)});
                }}
            return result;
        }
        /// <summary>
        /// Redraws the whole screen from the session. It does nothing until a session exists.
        /// </summary>
        public void Refresh()
        {
            if(Session==null)return;
            // Keys are copied because the dictionary changes inside the loop. For example, 5
            // selected with 3 now in stock becomes 3; with 0 in stock the entry is removed.
            foreach(string id in fishSelection.Keys.ToArray()){fishSelection[id]=Math.Min(fishSelection[id],Session.FishCount(id));if(fishSelection[id]==0)fishSelection.Remove(id);}
            var latest=Session.State.Receipt;
            if(latest!=null && latest.Id!=lastWalletReceiptId)
            {
                // Rebuilds the pre-settlement balance from the receipt. Balance 1200, income 300
                // and maintenance 50 give a starting value of 1200 - 300 + 50 = 950.
                lastWalletReceiptId=latest.Id;int before=latest.Balance-latest.Income+latest.Maintenance;
                // A countdown is presentation, not the authority. If Unity has no playable
                // canvas to present it, still show the committed total immediately.
                if(Application.isPlaying) BeginSettlementPresentation(before,latest.Balance);
                else AnimateNumber(BalanceText,before,latest.Balance);
            }
            else if(!IsSettlementPlaying)
            {
                // When the persistent wallet draws into this same BalanceText, it is left to show
                // the balance itself.
                if(Application.isPlaying&&PersistentWallet.Active!=null&&PersistentWallet.Active.Amount==BalanceText)PersistentWallet.Active.ShowBalance(Session,false);
                else
                {
                    var pop=BalanceText.GetComponent<Scene4NumberPop>();
                    // A roll already in progress is redirected to the new coin total rather than
                    // snapped.
                    if(pop!=null&&pop.IsAnimating)pop.SetRollingNumber(Session.Coins,true);
                    else SetBoardNumber(BalanceText,Session.Coins,"{0}",false);
                }
            }
            ShopTitle.text=(Selling?"背包":"商店")+" · 第 "+Session.State.Day+" 交易日";
            // Tab order follows the categories used in Entries. Selling has catch, cards and gear;
            // buying has gear, cards and special goods. Each array has three elements indexed by
            // tab.
            string[] tabNames=Selling?new[]{"渔获","卡牌","渔具"}:new[]{"渔具","卡牌","特殊商品"};
            Sprite[] tabLabels=Selling?new[]{CatchTabLabel,CardTabLabel,GearTabLabel}:new[]{GearTabLabel,CardTabLabel,SpecialTabLabel};
            for (int i = 0; i < Tabs.Length; i++)
            {
                // The tab's text is hidden when a label sprite exists for it.
                var tabText=Tabs[i].GetComponentInChildren<TMP_Text>(true);tabText.text=tabNames[i];tabText.enabled=tabLabels[i]==null;
                // The shop still owns button behaviour; this component only adds the
                // visual frame/click/hover response and uses the supplied label when present.
                var feedback=Tabs[i].GetComponent<Scene4CategoryFeedback>();
                // The feedback component is added the first time a tab lacks it and reused after
                // that.
                if(feedback==null)feedback=Tabs[i].gameObject.AddComponent<Scene4CategoryFeedback>();
                // Without a label sprite the tab falls back to the RowPaper frame, and the last
                // argument reports whether a label sprite was given.
                feedback.Configure(Tabs[i],tabLabels[i]!=null?tabLabels[i]:RowPaper,tabLabels[i]!=null);
            }
            Scene4PlayableUI.Label(BuyMode,"商店");Scene4PlayableUI.Label(SellMode,"背包");Scene4PlayableUI.Selected(BuyMode,!Selling);Scene4PlayableUI.Selected(SellMode,Selling);
            // The selection survives only if its id is still listed. Otherwise the first entry
            // becomes the default pick, marked as not explicitly selected, with quantity reset to
            // 1.
            entries=Entries();if(!entries.Any(e=>e.Id==selectedId)){selectedId=entries.FirstOrDefault()?.Id;hasProductSelection=false;quantity=1;}
            RenderProducts();RenderDetail();RenderCart();
            Scene4PlayableUI.Label(NextDay,"结束今天");
            // The end-of-day button exists only in the shop scene and is disabled during
            // settlement or while a scene loads.
            NextDay.gameObject.SetActive(gameObject.scene.path==GameSceneFlow.ShopScene);
            NextDay.interactable=!IsSettlementPlaying&&!GameSceneFlow.IsLoading;
            // Select-all and clear only make sense on the backpack catch tab.
            SelectAll.gameObject.SetActive(Selling&&Category==0);ClearSelection.gameObject.SetActive(Selling&&Category==0);RenderMarket();
        }

        /// <summary>
        /// Rebuilds the grid: three columns 164 wide and rows 234 tall, with at least two rows of
        /// height. For example, 7 entries give (7+2)/3 = 3 rows and a height of 702; 0 entries
        /// still give 468.
        /// </summary>
        void RenderProducts()
        {
            // Any open tooltip is cancelled because the buttons it belongs to are about to be
            // destroyed.
            ItemTooltip?.Cancel();
            Scene4PlayableUI.Clear(ProductContent);productViews.Clear();int rows=Math.Max(2,(entries.Count+2)/3);ProductContent.sizeDelta=new Vector2(498f,rows*234);
            for(int i=0;i<entries.Count;i++)
            {
                Entry entry=entries[i];int col=i%3,row=i/3;
                // Entry i goes to column i%3 and row i/3; clicking selects it, and holding hands
                // it to the drag component added next.
                var button=Scene4PlayableUI.Button(ProductContent,"Item_"+entry.Id,"",ItemFrame,BodyFont,18,col*164+4,row*234+3,150,207,()=>SelectProduct(entry.Id));
                var drag=button.gameObject.AddComponent<Scene4ProductDrag>();
                drag.Shop=this;drag.ProductId=entry.Id;drag.Icon=entry.Icon;drag.Glyph=entry.Glyph;
                // The clear button image remains the raycast target; the visual sheet below draws the item.
                var backing=button.GetComponent<Image>();backing.sprite=null;backing.color=Color.clear;button.transition=Selectable.Transition.None;button.GetComponentInChildren<TMP_Text>().gameObject.SetActive(false);
                var artwork=Scene4PlayableUI.Art(button.transform,"Visual",ItemFrame,0,0,150,207);
                // Centers the visual sheet on the button so its animator and shadow act around the
                // card's middle.
                artwork.rectTransform.anchorMin=artwork.rectTransform.anchorMax=artwork.rectTransform.pivot=new Vector2(.5f,.5f);artwork.rectTransform.anchoredPosition=Vector2.zero;
                // The shadow starts disabled and is handed to the feedback component together with
                // the animator.
                var shadow=artwork.gameObject.AddComponent<Shadow>();shadow.effectColor=new Color(.24f,.12f,.05f,.7f);shadow.effectDistance=new Vector2(4,-5);shadow.useGraphicAlpha=true;shadow.enabled=false;
                var animator=artwork.gameObject.AddComponent<Animator>();animator.runtimeAnimatorController=ProductMotion;
                var feedback=button.gameObject.AddComponent<Scene4ProductFeedback>();feedback.Configure(artwork,animator,shadow);
                // Grid views are keyed by entry id, so ids must be unique within one list;
                // Dictionary.Add throws on a repeated key.
                productViews.Add(entry.Id,feedback);
                // The icon sits at (15, 12) inside the sheet, 120 square with its aspect kept;
                // entries without an icon draw a teal glyph instead.
                if(entry.Icon!=null)Scene4PlayableUI.Art(artwork.transform,"ItemSprite",entry.Icon,22-7,108-96,120,120).preserveAspect=true;
                else{var glyph=Scene4PlayableUI.Rect(artwork.transform,"ItemGlyph",32,20,86,104);var g=glyph.gameObject.AddComponent<ShopItemGlyph>();g.Kind=entry.Glyph;g.color=Scene4PlayableUI.Teal;g.raycastTarget=false;}
                Scene4PlayableUI.Text(artwork.transform,"Name",entry.Name,BodyFont,24,3,132,144,34,null,TextAlignmentOptions.Center);
                // Uses the price plaque sprite when assigned, otherwise RowPaper, sliced to
                // 134×34.
                Scene4PlayableUI.Art(artwork.transform,"PricePlaque",ItemPricePlaque!=null?ItemPricePlaque:RowPaper,8,190,134,34).type=Image.Type.Sliced;
                Scene4PlayableUI.Text(artwork.transform,"Price",entry.Price.ToString(),DisplayFont,23,10,189,130,36,null,TextAlignmentOptions.Center);
                // A level badge is shown only for tiers above 0.
                if(entry.Tier>0) Scene4PlayableUI.Text(artwork.transform,"Level","Lv."+entry.Tier,DisplayFont,22,3,0,70,30,Scene4PlayableUI.Teal,TextAlignmentOptions.MidlineLeft);
                if(ItemTooltip!=null)
                {
                    var hover=button.gameObject.AddComponent<Scene4ItemHoverTrigger>();
                    hover.Tooltip=ItemTooltip;hover.Icon=entry.Icon;hover.ItemName=entry.Name;
                    string priceLabel=Selling?"回收单价":"售价";
                    // The draw-slot card's text has its {limit} placeholder replaced with the
                    // current hand card limit. The unit price is appended, labelled as the resale
                    // price when selling and the sale price when buying.
                    hover.ItemDescription=(entry.IsCard&&entry.Id=="draw_slot"?entry.Description.Replace("{limit}",Session.State.HandCardLimit.ToString()):entry.Description)+"\n"+priceLabel+"："+entry.Price+"金币";
                    // Fish and cards use fixed category labels, and only products use their own
                    // tier text.
                    hover.TierText=entry.IsFish?"渔获":entry.IsCard?(entry.Id=="draw_slot"?"抽牌槽位卡":"机制卡"):entry.TierText;
                }
                // Using a card by right-click is offered only in the backpack.
                if(Selling&&entry.IsCard)AddCardUseHandler(button,entry.Id);
                // The count label is created in the backpack or for owned items and stored on the
                // feedback so UpdateProductSelection can rewrite it for fish.
                if(Selling||entry.Count>0)feedback.InventoryCount=Scene4PlayableUI.Text(artwork.transform,"Count","×"+entry.Count,DisplayFont,22,100,0,48,32,null,TextAlignmentOptions.Center);
                if(entry.IsFish) feedback.SelectedCount=Scene4PlayableUI.Text(artwork.transform,"SelectedCount","",BodyFont,22,4,0,95,32,Scene4PlayableUI.Teal,TextAlignmentOptions.Center);
            }
            // Highlights are applied only after every view has been registered in productViews.
            UpdateProductSelection();
            if(entries.Count==0) Scene4PlayableUI.Text(ProductContent,"Empty","这一分类暂时没有物品\n购买后可在背包中查看。",BodyFont,24,20,50,450,160,null,TextAlignmentOptions.Center);
            PageText.text=entries.Count+" 项物品 · 按住可拖到桌面";
        }
        /// <summary>
        /// Adds a PointerClick trigger that reacts only to the right button; a left click still
        /// reaches the Button and selects the item.
        /// </summary>
        void AddCardUseHandler(Button button,string cardId)
        {
            var trigger=button.gameObject.AddComponent<EventTrigger>();var right=new EventTrigger.Entry{eventID=EventTriggerType.PointerClick};
            right.callback.AddListener(data=>{var pointer=(PointerEventData)data;if(IsSettlementPlaying||pointer.button!=PointerEventData.InputButton.Right)return;
                var card=Catalog.FindMechanism(cardId);if(card==null)return;string desc=card.Description ?? Settings.Rule(cardId)?.Description ?? "机制卡效果待定";
                // The draw-slot preview caps the new limit at 6, so with a current limit of 6 it
                // still reads 6. Other cards are described as equipping into a mechanism slot.
                string effect=cardId=="draw_slot"?"使用后手牌抽取上限提升至 "+Mathf.Min(6,Session.State.HandCardLimit+1)+" 张（最高6张）。":"使用后将装备到议价机制槽；最多携带3张。";
                Confirm("使用「"+card.DisplayName+"」？\n"+desc+"\n"+effect,()=>{
                    // The ledger decides whether the card is used. The screen is refreshed in
                    // either case, and the status shows the ledger's message on failure.
                    bool used=Session.UseMechanismCard(cardId,out string message);
                    Refresh();
                    if(used)
                    {
                        if(cardId=="draw_slot")Status("抽牌上限已提升至 "+Session.State.HandCardLimit+" 张。");
                        else Status("已装备机制卡：「"+card.DisplayName+"」。");
                    }else Status(message);
                });
            });
            trigger.triggers.Add(right);
        }
        /// <summary>
        /// Ignores ids not in the current list and fish with nothing left to place.
        /// </summary>
        public void SelectProduct(string id)
        {
            var entry=entries.Find(item=>item.Id==id);if(entry==null||(entry.IsFish&&RemainingFishCount(id)==0))return;
            bool changed=selectedId!=id;selectedId=id;hasProductSelection=true;
            // Fish and backpack bait keep their quantity unless the selection changes. Other items
            // take their quantity from the counter preview when it shows this item, otherwise 1.
            if(entry.IsFish || (Selling&&Catalog.FindProduct(id)?.IconFamily=="bait")){if(changed)quantity=1;} else
                quantity=CounterDisplay!=null && CounterDisplay.PreviewId==id ? CounterDisplay.PreviewCount : 1;
            // At most one non-fish preview stays on the counter, so a preview of another item is
            // dropped.
            if(CounterDisplay!=null && CounterDisplay.PreviewId!=id) CounterDisplay.ClearPreview();
            UpdateProductSelection(id);RenderDetail();RenderCart();
        }

        /// <summary>
        /// Refuses while settling, when the counter's drop zone or drag layer is missing, without a
        /// session, or while any panel is open. Fish also require no locked trade, no sale yet
        /// today, and stock left to place.
        /// </summary>
        public bool CanDragProduct(string id)
        {
            if(IsSettlementPlaying||CounterDisplay==null||CounterDisplay.DropZone==null||CounterDisplay.DragLayer==null||Session==null||QuotePanel.activeInHierarchy||BoardPanel.activeInHierarchy||ModalPanel.activeInHierarchy)return false;
            var entry=entries.Find(item=>item.Id==id);return entry!=null&&(!entry.IsFish||(!Session.Busy&&!Session.State.Traded&&RemainingFishCount(id)>0));
        }

        int RemainingFishCount(string id)
        {
            // Stock minus what is already on the counter, never below zero. For example, 5 in
            // stock with 2 placed leaves 3.
            return Math.Max(0,Session.FishCount(id)-(fishSelection.TryGetValue(id,out int selected)?selected:0));
        }

        /// <summary>
        /// Returns false when dragging is refused or the screen point misses the counter; otherwise
        /// it adds to the counter and plays a click.
        /// </summary>
        public bool DropProductOnCounter(string id,Vector2 screen,Camera camera)
        {
            if(!CanDragProduct(id)||!CounterDisplay.TryDropPoint(screen,camera,out Vector2 localPoint))return false;
            Entry entry=entries.Find(item=>item.Id==id);
            // Ordinary commodities are preview/cargo counters; only fish accumulate.
            int before=entry.IsFish?(fishSelection.TryGetValue(id,out int c)?c:0):(CounterDisplay.PreviewId==id?CounterDisplay.PreviewCount:0);
            // The cap is full stock for fish, owned count for backpack items, and 999 for shop
            // items.
            int available=entry.IsFish?Session.FishCount(id):(Selling?entry.Count:999);
            // With 4 of a fish in stock and 4 already placed, the drop is refused.
            if(before>=available){Status(entry.IsFish?"这类鱼获已全部放上桌面。":"已达到此商品的可选数量。");return false;}
                
            // Selecting first syncs quantity with the selection before it is used below.
            SelectProduct(id);
            // Adds the chosen quantity, clamped to what remains. A quantity of 3 with 2 remaining
            // adds 2. Quantity then resets to 1 and the counter is synced before the fish is
            // positioned.
            if(entry.IsFish){int add=Mathf.Clamp(quantity,1,RemainingFishCount(id));fishSelection[id]=before+add;quantity=1;CounterDisplay.SyncFish(fishSelection);CounterDisplay.PositionFish(id,localPoint);Refresh();}
            else{quantity=before+1;CounterDisplay.ShowPreview(id,entry.Icon,entry.Glyph,quantity,localPoint);UpdateProductSelection();RenderDetail();RenderCart();}
            UIAudioPlayer.PlayClick();
            return true;
        }

        /// <summary>
        /// Updates every grid view. Fish show remaining stock and disable their button at zero.
        /// Each view's selected state follows the explicit selection, and the second flag is true
        /// only for animatedId.
        /// </summary>
        void UpdateProductSelection(string animatedId=null)
        {
            foreach(var pair in productViews)
            {
                var entry=entries.Find(item=>item.Id==pair.Key);
                if(entry!=null&&entry.IsFish){int remaining=RemainingFishCount(pair.Key);if(pair.Value.InventoryCount!=null)pair.Value.InventoryCount.text="×"+remaining;pair.Value.GetComponent<Button>().interactable=remaining>0;}
                pair.Value.SetSelected(hasProductSelection && pair.Key==selectedId,pair.Key==animatedId);
                var count=pair.Value.SelectedCount;
                // The selected-count label is visible only for fish with a positive count on the
                // counter.
                if(count!=null){bool selected=fishSelection.TryGetValue(pair.Key,out int selectedCount)&&selectedCount>0;count.text=selected?"已选 "+selectedCount:"";count.gameObject.SetActive(selected);}
            }
        }
        /// <summary>
        /// Null when nothing is selected or the selected id is no longer listed.
        /// </summary>
        Entry Current => entries.Find(e=>e.Id==selectedId);
        /// <summary>
        /// The chosen quantity is clamped between 1 and the owned count, and never below 1. For
        /// example, quantity 4 with 2 owned gives 2, and nothing owned gives 1.
        /// </summary>
        public int LoadoutQuantity(string id)
        {
            // Only the selected item reports its chosen quantity; everything else counts as one piece.
            return selectedId==id&&hasProductSelection?Mathf.Clamp(quantity,1,Math.Max(1,Session.OwnedCount(id))):1;
        }
        /// <summary>
        /// Same caps as the drop logic: remaining fish, owned backpack count, or 999 in the shop.
        /// </summary>
        int QuantityMax(Entry e)=>e.IsFish?RemainingFishCount(e.Id):(Selling?e.Count:999);
        /// <summary>
        /// Fills the detail panel along one of three paths: a locked fish sale, the catch tab, or
        /// any other item. The counter summary is hidden first and shown again only by
        /// RenderCounterTransaction.
        /// </summary>
        void RenderDetail()
        {
            if(counterTransactionText!=null)counterTransactionText.gameObject.SetActive(false);
            // A locked sale on the catch tab only offers to continue bargaining, with no quantity
            // selector.
            if(Session.Busy && Selling && Category==0)
            {
                DetailText.text="已有一笔报价锁定的售鱼交易，可继续议价；商店购买与旧装备回收仍可使用。";
                SetQuantitySelectorVisible(false);
                Scene4PlayableUI.Label(Primary,"继续议价");Primary.interactable=true;
                return;
            }
            Entry e=Current;
            if(Selling && Category==0)
            {
                // Quantity becomes 0 when nothing of the selected fish remains, otherwise it is
                // clamped into 1..max.
                int max=e!=null?QuantityMax(e):0;quantity=max>0?Mathf.Clamp(quantity,1,max):0;QuantityText.text=quantity.ToString();
                Plus.interactable=quantity<max;Minus.interactable=quantity>1;
                SetQuantitySelectorVisible(e!=null);
                DetailText.text=e!=null?e.Name+" · 市价 "+e.Price+" · 小计 "+(e.Price*quantity):
                    fishSelection.Count>0?"鱼获已放上桌面，可以选择报价。":"请先按住鱼获拖到桌面。";
                // The primary button is usable only before today's sale and with fish on the
                // counter.
                Scene4PlayableUI.Label(Primary,Session.State.Traded?"今日已售鱼":"选择报价");Primary.interactable=!Session.State.Traded&&fishSelection.Count>0;return;
            }
            // Without a selection, the detail, quantity and primary button are cleared and
            // disabled.
            if(e==null){DetailText.text="选择一个物品查看详情。";QuantityText.text="0";Primary.interactable=false;SetQuantitySelectorVisible(false);return;}
            // The minimum drops to 0 only for fish with nothing left. Math.Max keeps the upper
            // bound at or above the minimum.
            int m=QuantityMax(e);int minimum=e.IsFish&&m==0?0:1;quantity=Mathf.Clamp(quantity,minimum,Math.Max(minimum,m));
            string priceLabel=Selling?(e.IsFish?"市价":"回收单价"):"售价";
            DetailText.text=e.Name+(e.Tier>0?" Lv."+e.Tier:"")+" · "+priceLabel+" "+e.Price+(e.IsFish?" · 小计 "+e.Price*quantity:"")+(e.IsCard?"\n"+e.Description:"");
            QuantityText.text=quantity.ToString();Plus.interactable=quantity<m;Minus.interactable=quantity>minimum;
            // The quantity selector appears for fish, repeatable items and backpack bait.
            bool stackableCommodity=e.IsFish || e.Repeatable || (Selling && Catalog.FindProduct(e.Id)?.IconFamily=="bait");
            // Backpack bait shows its selector only after it has been clicked or dropped, not as
            // the default pick.
            if(Selling && Catalog.FindProduct(e.Id)?.IconFamily=="bait")stackableCommodity=hasProductSelection;
            SetQuantitySelectorVisible(stackableCommodity);
            Scene4PlayableUI.Label(Primary,Selling?(e.IsFish?(Session.State.Traded?"今日已售鱼":"选择报价"):"确认回收"):"购买物品");
            // For non-fish items the button starts enabled; the checks below may disable it.
            Primary.interactable=!e.IsFish||(!Session.Busy&&!Session.State.Traded&&fishSelection.Count>0);
            // A resale price of 0 marks an item that cannot be sold back.
            if(Selling && !e.IsFish && e.Price==0)
            {
                Primary.interactable=false;Scene4PlayableUI.Label(Primary,"不可回收");DetailText.text+="\n该物品不支持回收，可查看说明并按其规则使用。";
            }
            string buyWarning=null;
            // Cards are checked against coins using long arithmetic. A price of 600 × 4 = 2400
            // against 2000 coins disables the purchase.
            if(!Selling && e.IsCard && (long)e.Price*quantity>Session.Coins)
            {
                Primary.interactable=false;buyWarning="金币不足";DetailText.text+="\n金币不足。";
            }
            else if(!Selling && !e.IsCard && !Session.CanBuy(e.Id,quantity,out string buyReason))
            {
                Primary.interactable=false;buyWarning=buyReason;DetailText.text+="\n"+buyReason;
            }
            // A disabled buy button shows its reason, or a generic unavailable label.
            if(!Selling && !Primary.interactable)Scene4PlayableUI.Label(Primary,buyWarning??"暂不可购买");
            RenderCounterTransaction(e,buyWarning);
        }

        /// <summary>
        /// Shown only when the counter preview holds this entry with a positive count; the text is
        /// created once, on first need.
        /// </summary>
        void RenderCounterTransaction(Entry e,string unavailableReason)
        {
            if(CounterDisplay==null || CounterDisplay.PreviewId!=e.Id || CounterDisplay.PreviewCount<=0)return;
            if(counterTransactionText==null)
            {
                // A single label above the primary button shows the total and the reason it is unavailable.
                counterTransactionText=Scene4PlayableUI.Text(Primary.transform,"CounterTransactionSummary","",BodyFont,22,0,0,440,74,Scene4PlayableUI.Ink,TextAlignmentOptions.MidlineRight);
                // Anchored to the button's top-right corner with a bottom pivot, so it sits 10
                // units above the button.
                var rect=counterTransactionText.rectTransform;rect.anchorMax=new Vector2(1,1);rect.anchorMin=new Vector2(1,1);rect.pivot=new Vector2(1,0);rect.anchoredPosition=new Vector2(0,10);
            }
            long total=(long)e.Price*quantity;
            counterTransactionText.text=e.Name+" ×"+quantity+" · "+(Selling?"回收合计 ":"购买合计 ")+total;
            // When buying, the line shows the shortfall. A total of 1500 against 1200 coins
            // reports 300 missing; otherwise it shows the balance or the reason for being
            // unavailable.
            if(!Selling)counterTransactionText.text+="\n"+(total>Session.Coins?"金币不足：现有 "+Session.Coins+"，还差 "+(total-Session.Coins):(string.IsNullOrEmpty(unavailableReason)?"当前余额 "+Session.Coins:unavailableReason));
            else if(e.Price==0)counterTransactionText.text+="\n该物品不支持回收";
            counterTransactionText.gameObject.SetActive(true);
        }
        /// <summary>
        /// Uses the same bounds as RenderDetail. For non-fish items the counter preview count
        /// follows the new quantity.
        /// </summary>
        public void ChangeQuantity(int delta){Entry e=Current;if(e==null)return;int m=QuantityMax(e);int minimum=e.IsFish&&m==0?0:1;quantity=Mathf.Clamp(quantity+delta,minimum,Math.Max(minimum,m));if(!e.IsFish)CounterDisplay?.SetPreviewQuantity(e.Id,quantity);RenderDetail();}

        /// <summary>
        /// Visibility is set on the GameObjects and on any CanvasGroup, so hidden parts cannot take
        /// clicks.
        /// </summary>
        void SetQuantitySelectorVisible(bool visible)
        {
            foreach(var part in new[]{Plus.gameObject,Minus.gameObject,QuantityText.gameObject})
            {
                part.SetActive(visible);
                var group=part.GetComponent<CanvasGroup>();
                if(group!=null)
                {
                    group.alpha=visible?1:0;
                    group.interactable=visible;
                    group.blocksRaycasts=visible;
                }
            }
        }
        /// <summary>
        /// One 94-tall row per fish at a 104 step, with content height at least 464; 6 fish give
        /// 6×104-10 = 614.
        /// </summary>
        void RenderMarket()
        {
            Scene4PlayableUI.Clear(MarketContent);MarketContent.sizeDelta=new Vector2(338,Mathf.Max(464,Catalog.Fish.Length*104-10));int row=0;
            // row is incremented before the hover values are computed, so the first row gets .34 +
            // 1×.015 = .355 seconds and a wiggle of -.55, and the wiggle sign alternates from row
            // to row.
            foreach(var f in Catalog.Fish){var r=Scene4PlayableUI.Art(MarketContent,"Market_"+f.Id,RowPaper,0,row++*104,338,94);Scene4PlayableUI.Art(r.transform,"Sprite",f.Icon,7,18,76,58).preserveAspect=true;var name=Scene4PlayableUI.Text(r.transform,"Name",f.DisplayName,BodyFont,28,12+77,8,156,78,null,TextAlignmentOptions.MidlineLeft);name.textWrappingMode=TextWrappingModes.NoWrap;var price=Scene4PlayableUI.Text(r.transform,"Price",Session.MarketPrice(f).ToString(),DisplayFont,34,253,8,78,78,null,TextAlignmentOptions.Center);price.textWrappingMode=TextWrappingModes.NoWrap;Scene4LabelHover.Attach(r.transform as RectTransform,1.055f,.34f+row%3*.015f,(row%2==0?1:-1)*.55f);}
        }
        /// <summary>
        /// Fills the cart hint from the fish on the counter and today's trade state.
        /// </summary>
        void RenderCart()
        {
            int value=Session.MarketValue(fishSelection);
            CartText.text="选择数量后，按住右侧商品拖到这里。\n"+(fishSelection.Count>0?"已放入 "+fishSelection.Values.Sum()+" 条鱼 · 市价合计 "+value+" · 选择报价后出售":Session.State.Traded?"今日售鱼已结算，仍可购买商品或回收旧装备；准备好后点击“结束今天”。":"渔具／卡牌放好后，点击交易按钮确认。");
            // A locked sale on the catch tab replaces whatever was written above.
            if(Session.Busy&&Selling&&Category==0)CartText.text="本次售鱼已锁定，点击继续议价；商店仍可购买商品。";
            CounterDisplay?.SyncFish(fishSelection);
                
            // The hint text shows only while the counter is empty and no NPC hint is present.
            bool hasCargo=fishSelection.Count>0||(CounterDisplay!=null&&CounterDisplay.PreviewCount>0);
            // hasCargo counts fish and any non-fish preview on the counter.
            CartText.gameObject.SetActive(NpcHint==null && !hasCargo);
            // The primary button appears only when the counter holds something or a trade is
            // locked.
            Primary.gameObject.SetActive(hasCargo||Session.Busy);
        }
        /// <summary>
        /// The catch tab either reopens a locked trade or opens the quotes after a fresh Refresh.
        /// Any other tab confirms buying or reselling the selected item.
        /// </summary>
        void PrimaryAction()
        {
            if(Session.Busy&&Selling&&Category==0){RenderBoard();return;}
            if(Selling&&Category==0){if(fishSelection.Count==0){Status("请先按住鱼获拖到桌面。");return;}Refresh();ShowQuotes();return;}
            // id, quantity and mode are captured now, so changing tabs before confirming does not
            // change what is traded. The checked product throws OverflowException instead of
            // wrapping.
            Entry e=Current;if(e==null)return;string id=e.Id;int n=quantity;bool sell=Selling;int total=checked(e.Price*n);
            Confirm((sell?"回收 ":"购买 ")+e.Name+" ×"+n+"？\n"+(sell?"获得 ":"支付 ")+total+"\n"+
                (sell?(e.IsCard?"机制卡按配置回收比例计价。":"鱼竿、鱼线和鱼钩按实付金额的 "+Settings.GearResalePercent+"% 回收。"):"只要当前金币足额即可购买；购买不预留船费或维护费。"),
                ()=>{bool ok=sell?Session.SellOwned(id,n,out string msg):e.IsCard?Session.BuyMechanismCard(id,n,out msg):Session.Buy(id,n,out msg);if(ok)CounterDisplay?.ClearPreview();Refresh();Status(ok?(string.IsNullOrEmpty(msg)?"交易完成，已保存试玩进度。":msg):msg);});
        }
        /// <summary>
        /// Refuses during a locked trade, after today's sale, or with an empty counter, then labels
        /// the six quote buttons.
        /// </summary>
        public void ShowQuotes()
        {
            ItemTooltip?.Cancel();
            if(Session.Busy){Status("请点击继续议价，完成已锁定的交易。");return;}
            if(Session.State.Traded){Status("今日售鱼已完成，点击左下角“结束今天”进入下一天。");return;}
            int market=Session.MarketValue(fishSelection);if(market<=0){Status("请先选鱼。");return;}
            QuoteSummary.text="市价合计 "+market+" · 六档报价\n低价直接成交，高价进入最多三轮凑点议价。";
            for(int i=0;i<6;i++)
            {
                // Each preview is market × quote percent / 100, rounded by TradeDraft. For
                // example, a market of 500 at 120 gives RoundCoins(600).
                long preview=TradeDraft.RoundCoins((decimal)market*Scene4Ledger.Quotes[i]/100m);
                // The first three buttons are labelled as direct deals. The others show the target
                // score and the failure payout, market × quote × FailurePercent / 10000; 500, 120
                // and 50 give RoundCoins(300).
                Scene4PlayableUI.Label(QuoteButtons[i],Scene4Ledger.Quotes[i]+"%\n"+preview+"\n"+(i<3?"直接成交":"目标 "+Session.Target(i)+" 分\n失败 "+TradeDraft.RoundCoins((decimal)market*Scene4Ledger.Quotes[i]*Settings.FailurePercent/10000m)));
            }
            QuotePanel.SetActive(true);
        }

        /// <summary>
        /// Recomputes the value from the current selection, so the confirm text matches what
        /// BeginTrade receives.
        /// </summary>
        void ConfirmQuote(int index)
        {
            int value=Session.MarketValue(fishSelection);
            long preview=TradeDraft.RoundCoins((decimal)value*Scene4Ledger.Quotes[index]/100m);
            Confirm("确认 "+Scene4Ledger.Quotes[index]+"% 报价？\n"+(index<3?"直接回款 "+preview:"成功 "+preview+" · 失败 "+TradeDraft.RoundCoins((decimal)value*Scene4Ledger.Quotes[index]*Settings.FailurePercent/10000m)+"\n目标 "+Session.Target(index)+" 分，确认后锁定交易")+"\n维护费 "+Session.State.Maintenance+" 只在结算时扣一次。",()=>
            {
                // After a successful start the counter is cleared. A Busy session moves on to the
                // card board; otherwise the ledger has settled at once and the receipt's net
                // income minus maintenance is reported.
                if(Session.BeginTrade(fishSelection,index,out string error)){QuotePanel.SetActive(false);fishSelection.Clear();Refresh();if(Session.Busy)RenderBoard();else{var receipt=Session.State.Receipt;Status("直接成交：回款 "+receipt.Income+" · 维护费 "+receipt.Maintenance+" · 净回款 "+(receipt.Income-receipt.Maintenance)+"。进度已保存。");}}else Status(error);
            });
        }

        /// <summary>
        /// Forwards a board action to the ledger once per frame, then shows any newly drawn card
        /// before redrawing.
        /// </summary>
        void GameAction(char action)
        {
            if(IsSettlementPlaying)return;
            // Input is blocked while the card draw or the board entrance is still animating.
            if((CardDraw!=null&&CardDraw.IsAnimating)||(BoardPanel.GetComponent<Scene4BoardEntrance>()?.IsAnimating??false))return;
            DoOnce(()=>{
                if(Session.Act(action,out string error))
                {
                    // Only a draw can cause a bust, read from the game state after Act.
                    bool busted=action=='H'&&Session.Game!=null&&Session.Game.LastRoundBusted;
                    if(action=='H'&&CardDraw!=null)
                    {
                        // Reveal the last card of the current hand, or of the final receipt.
                        int[] revealCards=Session.Game!=null
                            ?Session.Game.Hand.Select(c=>c.SpriteIndex).ToArray()
                            :Session.State.Receipt?.Cards;
                        // When the hand is empty and no receipt cards exist, the animation is
                        // skipped and the board redraws at once.
                        if(revealCards!=null&&revealCards.Length>0)
                        {
                            // The newest card animates, with the card count passed along. The
                            // redraw and any bust shake wait for the animation's callback, and the
                            // early return stops a second redraw.
                            CardDraw.Play(Catalog.PlayingCardFaces[revealCards[revealCards.Length-1]],revealCards.Length,()=>{Refresh();RenderBoard();if(busted)PlayBustFeedback();});
                            return;
                        }
                    }
                    // Path taken without a draw animation: redraw right away and shake on a bust.
                    Refresh();RenderBoard();if(busted)PlayBustFeedback();
                }
                else Status(error);
            });
        }

        /// <summary>
        /// Reuses the label's number animator or adds one, so each label has at most one.
        /// </summary>
        static Scene4NumberPop NumberAnimation(TMP_Text label)
        {
            var pop=label.GetComponent<Scene4NumberPop>();
            return pop!=null?pop:label.gameObject.AddComponent<Scene4NumberPop>();
        }

        /// <summary>
        /// Null labels are ignored; animate chooses between rolling and snapping to the value.
        /// </summary>
        static void SetBoardNumber(TMP_Text label,int value,string format,bool animate)
        {
            if(label==null)return;
            var pop=NumberAnimation(label);
            if(animate)pop.SetNumber(value,format);
            else pop.SetImmediate(value,format);
        }

        /// <summary>
        /// Shows the board and draws the pending trade or the final receipt. It returns early while
        /// a card draw animates, because that animation's callback calls it again.
        /// </summary>
        public void RenderBoard()
        {
            // Wait for the card draw to finish; its callback renders the board.
            if(CardDraw!=null&&CardDraw.IsAnimating)return;
            // Read before the panel is shown, because animateBoard depends on whether the board
            // was already open.
            bool wasActive=BoardPanel.activeSelf;
            ItemTooltip?.Cancel();
            // Only a freshly opened board plays the entrance.
            if(Application.isPlaying&&!BoardPanel.activeSelf)
            {
                // With an entrance component the board slides in to the origin; without one it is
                // placed there and activated directly.
                var enter=BoardPanel.GetComponent<Scene4BoardEntrance>();
                if(enter!=null)enter.Show(Vector2.zero);else{((RectTransform)BoardPanel.transform).anchoredPosition=Vector2.zero;BoardPanel.SetActive(true);}
            }
            else BoardPanel.SetActive(true);
            string status=null;
            // A pending trade that has not started is started here. An error is kept so the board
            // shows a retry state below.
            if(Session.State.Pending!=null && !Session.State.Pending.Started)
            {
                if(Session.StartBargain(out string error))Refresh();else {status=error;Status(error);}
            }
            var pending=Session.State.Pending;var game=Session.Game;var receipt=Session.State.Receipt;
            string tradeId=pending!=null?pending.Id:receipt!=null?receipt.Id:null;
            // Numbers animate only when the board was already open on the same trade, so opening
            // it or switching to a new trade snaps them.
            bool animateBoard=Application.isPlaying && wasActive && tradeId!=null && tradeId==displayedBoardTradeId;
            displayedBoardTradeId=tradeId;
            // Payouts come from the pending trade, else from the receipt, else 0.
            SetBoardPayouts(pending!=null?pending.Success:receipt!=null?receipt.QuotedSuccess:0,pending!=null?pending.Failure:receipt!=null?receipt.QuotedFailure:0);
            bool playing=pending!=null && pending.Started;
            // Both card areas are cleared every time; the hand is shown only while a trade is
            // being played.
            Scene4PlayableUI.Clear(PlayingHand);Scene4PlayableUI.Clear(DrawnCards);DrawnCards.gameObject.SetActive(false);PlayingHand.gameObject.SetActive(playing);
            StartButton.gameObject.SetActive(false);BoardPayout.gameObject.SetActive(false);
            RenderMechanismSlots(playing);
            // Draw and stand appear only while the game awaits an action; stand is enabled only
            // when the game allows it.
            HitButton.gameObject.SetActive(playing&&game.Phase==Draw21Phase.AwaitingAction);
            StandButton.gameObject.SetActive(playing&&game.Phase==Draw21Phase.AwaitingAction);
            StandButton.interactable=playing&&game.CanStand;
            // The draw button shows the draws left. A maximum of 5 cards with 2 in hand reads 3.
            if(playing&&game.Phase==Draw21Phase.AwaitingAction){int remaining=Mathf.Max(0,game.MaxHandCards-game.Hand.Count);Scene4PlayableUI.Label(HitButton,"抽卡（剩余 "+remaining+" 次）");}
            NextRoundButton.gameObject.SetActive(playing&&game.Phase==Draw21Phase.RoundResolved);
            // Returning is offered once no trade is pending, or when starting it failed.
            ReturnButton.gameObject.SetActive(pending==null||status!=null);
            if(status!=null)
            {
                BoardTitle.text="议价暂未开始";BoardPoints.text="请重试";
                SetBoardStats(new[]{"交易目标","累计入账","当前轮次"},new[]{pending.Target+" 分","0 分","0 / 3"});
                BoardMessage.text=status+"\n返回后再次点击出售可重试，交易不会重复结算。";return;
            }
            // During a bargain the title, stats, point total and a phase-dependent message follow
            // the live game.
            if(pending!=null)
            {
                BoardTitle.text="凑点议价";
                SetGameBoardStats(pending.Target,game.BankedScore,game.Round,animateBoard);
                SetBoardNumber(BoardPoints,game.PointTotal,"桌面点数 {0} / "+game.PointLimit,animateBoard);
                BoardMessage.text=(game.Phase==Draw21Phase.AwaitingAction&&game.Hand.Count==0)?
                    "本轮还没有手牌，点击「抽卡」开始。":
                    (game.Phase==Draw21Phase.AwaitingAction?
                    "现在收手可得 "+game.StandScore+" 分\n达到 "+game.PointLimit+" 点自动收手；超过上限爆点。":
                    (game.LastRoundBusted?"爆点！本轮 "+game.LastRoundScore+" 分":"本轮已入账 "+game.LastRoundScore+" 分")+"\n此前累计保留，开始下一轮。");
                // The hint about the extra slot is added only while the game allows it.
                if(game.CanPrepareExtraSlot)BoardMessage.text+="\n点击顶部「早有准备」卡，本轮可多抽1张。";
                RenderPlayingCards(game.Hand.Select(c=>c.SpriteIndex).ToArray(),"PlayingCard_");
            }
            else if(receipt!=null)
            {
                // A target of 0 marks a direct sale, with a fixed text instead of a point total.
                BoardTitle.text=receipt.Target==0?"直接成交":receipt.Success?"议价成功":"议价结束";
                // Direct sales have no card total to show.
                if(receipt.Target==0)NumberAnimation(BoardPoints).SetStaticText("鱼获已经成交");
                else SetBoardNumber(BoardPoints,receipt.PointTotal,"桌面 {0} / "+receipt.PointLimit+" · 累计 "+receipt.Score+" / "+receipt.Target+" 分",animateBoard);
                SetBoardStats(new[]{"本笔回款","维护费","净回款"},new[]{receipt.Income.ToString(),receipt.Maintenance.ToString(),(receipt.Income-receipt.Maintenance).ToString()});
                // Roll the three amounts up from zero only once per new receipt.
                if(receipt.Id!=lastBoardReceiptId)
                {
                    // Recording the id here limits the roll from zero to the first time a receipt
                    // is shown.
                    lastBoardReceiptId=receipt.Id;AnimateNumber(BoardStatValues[0],0,receipt.Income);
                    AnimateNumber(BoardStatValues[1],0,receipt.Maintenance);AnimateNumber(BoardStatValues[2],0,receipt.Income-receipt.Maintenance);
                }
                BoardMessage.text=receipt.Success?"成交！返回商店继续选购。":"三轮累计未达目标，按公开失败价成交。\n失败只降低本笔回款，不扣除其他库存。";
                // The final hand is shown only when the receipt recorded cards.
                PlayingHand.gameObject.SetActive(receipt.Cards!=null&&receipt.Cards.Length>0);
                if(receipt.Cards!=null)RenderPlayingCards(receipt.Cards,"FinalCard_");
            }
        }

        /// <summary>
        /// Only the first three slots can show equipped cards; every slot beyond that or without a
        /// card is hidden.
        /// </summary>
        void RenderMechanismSlots(bool playing)
        {
            for(int i=0;i<MechanismSlots.Length;i++)
            {
                var slot=MechanismSlots[i];
                bool equipped=playing&&i<3&&i<Session.EquippedMechanisms.Count;
                slot.gameObject.SetActive(equipped);
                if(i>=3||!equipped)continue;
                var card=Catalog.FindMechanism(Session.EquippedMechanisms[i]);
                // Cards missing from the catalog leave the slot visible but unchanged.
                if(card==null)continue;
                var image=slot.GetComponent<Image>();
                if(image!=null){image.sprite=card.Icon;image.preserveAspect=true;image.color=Color.white;}
                var label=slot.GetComponentInChildren<TMP_Text>(true);
                if(label!=null)label.text=card.DisplayName;
                // Only the "prepared" card can be clicked, and only while an extra slot can be prepared.
                slot.interactable=card.Id=="prepared"&&Session.Game!=null&&Session.Game.CanPrepareExtraSlot;
            }
        }

        /// <summary>
        /// Writes the win and failure payouts, skipping labels that are not assigned.
        /// </summary>
        void SetBoardPayouts(int success,int failure)
        {
            if(BoardWinAmount!=null)BoardWinAmount.text=success.ToString();
            if(BoardFaultAmount!=null)BoardFaultAmount.text=failure.ToString();
        }
        void SetBoardStats(string[] labels,string[] values)
        {
            // Without exactly three labels and three values, the stats are joined as text into the
            // single BoardStats label.
            if(BoardStatLabels==null||BoardStatValues==null||BoardStatLabels.Length!=3||BoardStatValues.Length!=3)
            {
                if(BoardStats!=null)BoardStats.text=string.Join("\n\n",labels.Select((label,i)=>label+"\n"+values[i]));
                return;
            }
            for(int i=0;i<3;i++)
            {
                // A value that is still rolling under the same label keeps rolling; a new label or
                // an idle value shows the static text.
                bool sameItem=BoardStatLabels[i].text==labels[i];
                BoardStatLabels[i].text=labels[i];
                var pop=NumberAnimation(BoardStatValues[i]);
                // Keep an in-progress roll moving through periodic refreshes,
                // otherwise restore the same row without breaking a custom value.
                if(!sameItem||!pop.IsAnimating)pop.SetStaticText(values[i]);
            }
        }

        /// <summary>
        /// The target always snaps, while score and round may animate. It falls back to the text
        /// layout under the same three-slot condition.
        /// </summary>
        void SetGameBoardStats(int target,int score,int round,bool animate)
        {
            if(BoardStatLabels==null||BoardStatValues==null||BoardStatLabels.Length!=3||BoardStatValues.Length!=3)
            {SetBoardStats(new[]{"交易目标","累计入账","当前轮次"},new[]{target+" 分",score+" 分",round+" / 3"});return;}
            BoardStatLabels[0].text="交易目标";BoardStatLabels[1].text="累计入账";BoardStatLabels[2].text="当前轮次";
            SetBoardNumber(BoardStatValues[0],target,"{0} 分",false);
            SetBoardNumber(BoardStatValues[1],score,"{0} 分",animate);
            SetBoardNumber(BoardStatValues[2],round,"{0} / 3",animate);
        }

        /// <summary>
        /// An idle label first snaps to from and then rolls to to; a label already rolling is just
        /// redirected to the new target.
        /// </summary>
        static void AnimateNumber(TMP_Text label,int from,int to)
        {
            if(label==null)return;
            var pop=NumberAnimation(label);
            if(!pop.IsAnimating)pop.SetImmediate(from,"{0}");
            pop.SetRollingNumber(to,true);
        }
        /// <summary>
        /// Spreads the cards evenly across 1040 with a step of at most 154. With 3 cards the step
        /// is min(154, 816/2) = 154, the left offset is (816-308)/2 = 254, and x is 254, 408 and
        /// 562. With 7 cards the step is 816/6 = 136 and the offset is 0. y is always -34.
        /// </summary>
        public static Vector2 PlayingCardPosition(int index,int count)
        {
            // Bad input is clamped instead of failing: count becomes at least 1 and index stays
            // within range.
            count=Mathf.Max(1,count);index=Mathf.Clamp(index,0,count-1);
            float step=count<=1?0:Mathf.Min(PlayingCardMaxStep,(PlayingCardLayoutWidth-PlayingCardWidth)/(count-1));
            return new Vector2(Mathf.Max(0,(PlayingCardLayoutWidth-PlayingCardWidth-(count-1)*step)/2)+index*step,-PlayingCardVerticalOffset);
        }
        /// <summary>
        /// Adds half the card size. Card 0 of 3 has its center at (254+112, -34-168) = (366, -202).
        /// </summary>
        public static Vector2 PlayingCardCenterPosition(int index,int count){return PlayingCardPosition(index,count)+new Vector2(PlayingCardWidth/2,-PlayingCardHeight/2);}
        /// <summary>
        /// Tilts cards linearly across the fan. With 3 cards the center is 1, so the cards get 10,
        /// 0 and -10 degrees. With 2 cards the divisor is raised to 1, so they tilt only 5 and -5.
        /// </summary>
        public static float PlayingCardRotation(int index,int count)
        {
            if(count<=1)return 0;float center=(count-1)*.5f;return -((index-center)/Mathf.Max(1,center))*(PlayingCardFanTotalAngle/2);
        }
        /// <summary>
        /// Draws nothing for an empty array. Each card face is looked up by the array's value in
        /// PlayingCardFaces.
        /// </summary>
        void RenderPlayingCards(int[] cards,string prefix)
        {
            if(cards.Length==0)return;
            for(int i=0;i<cards.Length;i++)
            {
                Vector2 position=PlayingCardCenterPosition(i,cards.Length);
                // The center's y is negated into a positive offset, the form the other Art calls
                // in this class use.
                var card=Scene4PlayableUI.Art(PlayingHand,prefix+i,Catalog.PlayingCardFaces[cards[i]],position.x,-position.y,PlayingCardWidth,PlayingCardHeight);
                card.preserveAspect=true;card.raycastTarget=true;card.rectTransform.pivot=new Vector2(.5f,.5f);
                card.rectTransform.localRotation=Quaternion.Euler(0,0,PlayingCardRotation(i,cards.Length));
                // The hover component receives the card's base tilt as well as its rect.
                card.gameObject.AddComponent<Scene4PlayingCardHover>().Configure(card.rectTransform,PlayingCardRotation(i,cards.Length));
            }
        }
        /// <summary>
        /// Ignored while a settlement is already playing. The final balance and the current roll
        /// duration are saved, and the balance snaps to the old value before anything moves.
        /// </summary>
        void BeginSettlementPresentation(int before,int after)
        {
            if(IsSettlementPlaying)return;
            IsSettlementPlaying=true;settlementFinalBalance=after;
            settlementNumber=NumberAnimation(BalanceText);previousRollDuration=settlementNumber.RollDuration;settlementNumber.SetImmediate(before);
            // Tooltips, the drag ghost and the NPC hint are dismissed so nothing overlaps the
            // presentation.
            ItemTooltip?.Cancel();CounterDisplay?.CancelGhost();NpcHint?.Hide();
            settlementRoutine=StartCoroutine(PresentSettlement());
        }
        /// <summary>
        /// Runs the settlement in order: pause, capture poses, slide the board out, move the focus
        /// and zoom the camera, roll the balance, hold, then move back. The finally block restores
        /// everything when the sequence ends or throws; OnDisable calls the restore itself after
        /// stopping the routine.
        /// </summary>
        IEnumerator PresentSettlement()
        {
            try{
            // Uses SettlementCamera if assigned, otherwise the canvas's world camera, and saves
            // its pose for the restore.
            Canvas.ForceUpdateCanvases();var canvas=GetComponent<Canvas>();activeSettlementCamera=SettlementCamera!=null?SettlementCamera:canvas.worldCamera;
            if(activeSettlementCamera!=null){settlementCameraPosition=activeSettlementCamera.transform.position;settlementCameraSize=activeSettlementCamera.orthographicSize;}
            // All waits use real time, so a time scale of 0 does not stall the settlement.
            yield return new WaitForSecondsRealtime(Mathf.Max(0,SettlementResultSeconds));
            settlementFocusRect=SettlementFocus!=null?SettlementFocus:BalanceText.rectTransform;
            // Captures the focus, the balance text and a sibling named BalanceCoin; a rect already
            // captured is skipped, so the focus and balance are not stored twice.
            if(settlementFocusRect!=null){CaptureSettlementVisual(settlementFocusRect);CaptureSettlementVisual(BalanceText.rectTransform);if(settlementFocusRect.parent!=null&&settlementFocusRect.parent.Find("BalanceCoin") is RectTransform coin)CaptureSettlementVisual(coin);}
            CaptureSettlementBoard();
            if(settlementBoardRect!=null)yield return SlideSettlementBoardOut();
            // Zooming and panning apply only to orthographic cameras; otherwise the balance is
            // enlarged in place further down.
            if(activeSettlementCamera!=null&&activeSettlementCamera.orthographic)
            {
                // Zoom is at least 1. A size of 5 with zoom 2.6 becomes about 1.92.
                float zoom=Mathf.Max(1,SettlementZoom),size=settlementCameraSize/zoom;
                // Project the focus point to the screen, then move the camera so that point lands at the center.
                var focusCanvas=settlementFocusRect!=null?settlementFocusRect.GetComponentInParent<Canvas>():null;
                // Screen-space overlay canvases are converted with a null camera, as
                // RectTransformUtility requires.
                Camera uiCamera=focusCanvas!=null&&focusCanvas.renderMode!=RenderMode.ScreenSpaceOverlay?focusCanvas.worldCamera:null;
                Vector2 targetScreen=settlementFocusRect!=null?RectTransformUtility.WorldToScreenPoint(uiCamera,settlementFocusRect.TransformPoint(settlementFocusRect.rect.center)):new Vector2(Screen.width*.5f,Screen.height*.5f);
                float worldZ=-activeSettlementCamera.transform.position.z;
                Vector3 targetWorld=activeSettlementCamera.ScreenToWorldPoint(new Vector3(targetScreen.x,targetScreen.y,worldZ));
                Vector3 centerWorld=activeSettlementCamera.ScreenToWorldPoint(new Vector3(Screen.width*.5f,Screen.height*.5f,worldZ));
                Vector3 right=activeSettlementCamera.transform.right,up=activeSettlementCamera.transform.up,delta=centerWorld-targetWorld;
                // The camera moves only along its own right and up axes by the offset between the
                // focus and the screen center, so its depth is kept.
                var destination=settlementCameraPosition+right*Vector3.Dot(delta,right)+up*Vector3.Dot(delta,up);
                // When the focus's parent can map the screen center, the focus first slides there
                // at 1.12 scale, before the camera moves.
                if(settlementFocusRect!=null&&settlementFocusRect.parent is RectTransform focusParent&&RectTransformUtility.ScreenPointToLocalPointInRectangle(focusParent,new Vector2(Screen.width*.5f,Screen.height*.5f),uiCamera,out Vector2 center))
                {
                    RectTransformUtility.ScreenPointToLocalPointInRectangle(focusParent,targetScreen,uiCamera,out Vector2 target);
                    yield return MoveSettlementFocus(center-target,1.12f);
                }
                yield return MoveSettlementCamera(settlementCameraPosition,settlementCameraSize,destination,size);
            }
            // Enlarge the balance in place when it was not moved to the center.
            if(settlementFocusRect!=null&&!settlementFocusAtCenter)yield return MoveSettlementFocus(Vector2.zero,1.12f);
            // The roll lasts at least .05 seconds; the loop waits until the number stops
            // animating.
            settlementNumber.RollDuration=Mathf.Max(.05f,SettlementCountSeconds);UIAudioPlayer.PlaySettlement();settlementNumber.SetRollingNumber(settlementFinalBalance);
            while(settlementNumber.IsAnimating)yield return null;
            yield return new WaitForSecondsRealtime(Mathf.Max(0,SettlementHoldSeconds));
            // The camera moves back from wherever it ended up to the saved pose.
            if(activeSettlementCamera!=null&&activeSettlementCamera.orthographic)yield return MoveSettlementCamera(activeSettlementCamera.transform.position,activeSettlementCamera.orthographicSize,settlementCameraPosition,settlementCameraSize);
            // With restore set, every captured rect is written back to its captured pose.
            if(settlementVisuals.Count>0)yield return MoveSettlementFocus(Vector2.zero,1,true);
            }
            finally{RestoreSettlementPresentation();}
        }

        /// <summary>
        /// A CanvasGroup is added if the board lacks one, and its alpha is saved for the restore.
        /// </summary>
        void CaptureSettlementBoard()
        {
            if(BoardPanel==null)return;
            settlementBoardRect=BoardPanel.transform as RectTransform;if(settlementBoardRect==null)return;
            settlementBoardPosition=settlementBoardRect.anchoredPosition;settlementBoardCaptured=true;
            settlementBoardGroup=BoardPanel.GetComponent<CanvasGroup>();
            if(settlementBoardGroup==null)settlementBoardGroup=BoardPanel.AddComponent<CanvasGroup>();
            previousBoardAlpha=settlementBoardGroup.alpha;
        }

        /// <summary>
        /// The board slides straight down by its own scaled height plus its parent's height plus
        /// the padding. A 600-tall board in a 1080-tall parent with padding 80 moves 1760 down.
        /// </summary>
        IEnumerator SlideSettlementBoardOut()
        {
            if(!settlementBoardCaptured||settlementBoardRect==null)yield break;
            var parent=settlementBoardRect.parent as RectTransform;
            float boardHeight=Mathf.Abs(settlementBoardRect.rect.height*settlementBoardRect.localScale.y);
            float parentHeight=parent!=null?Mathf.Abs(parent.rect.height):0;
            float travel=boardHeight+parentHeight+Mathf.Max(0,SettlementBoardSlidePadding);
            // Travel is never shorter than the padding.
            if(travel<SettlementBoardSlidePadding)travel=SettlementBoardSlidePadding;
            Vector2 target=settlementBoardPosition+Vector2.down*travel;
            float elapsed=0,duration=Mathf.Max(.05f,SettlementBoardSlideSeconds);
            while(elapsed<duration)
            {
                elapsed+=Time.unscaledDeltaTime;
                float t=Mathf.SmoothStep(0,1,Mathf.Clamp01(elapsed/duration));
                settlementBoardRect.anchoredPosition=Vector2.LerpUnclamped(settlementBoardPosition,target,t);
                yield return null;
            }
            // The end position is set exactly, whatever the last frame's time.
            settlementBoardRect.anchoredPosition=target;
        }

        /// <summary>
        /// Each rect is captured at most once, so its first pose is the one restored.
        /// </summary>
        void CaptureSettlementVisual(RectTransform rect)
        {
            if(rect==null||settlementVisuals.Exists(p=>p.Rect==rect))return;
            settlementVisuals.Add(new SettlementVisualPose
            {Rect=rect,Position=rect.anchoredPosition,Scale=rect.localScale});
        }

        /// <summary>
        /// Offsets are applied from the captured poses, not the current ones. The focus counts as
        /// centered only for a non-restore move longer than 0.1 units (squared length above .01).
        /// </summary>
        IEnumerator MoveSettlementFocus(Vector2 delta,float scale,bool restore=false)
        {
            if(settlementFocusRect==null)yield break;
            settlementFocusAtCenter=!restore && delta.sqrMagnitude>.01f;
            float elapsed=0,duration=Mathf.Max(.05f,SettlementMoveSeconds);
            while(elapsed<duration)
            {
                elapsed+=Time.unscaledDeltaTime;float t=Mathf.SmoothStep(0,1,Mathf.Clamp01(elapsed/duration));
                ApplySettlementVisuals(delta,scale,restore,t);yield return null;
            }
            ApplySettlementVisuals(delta,scale,restore,1);
        }
        /// <summary>
        /// Interpolates each pose from its captured values; destroyed rects are skipped.
        /// </summary>
        void ApplySettlementVisuals(Vector2 delta,float scale,bool restore,float t)
        {
            foreach(var pose in settlementVisuals)
            {
                if(pose.Rect==null)continue;
                Vector2 endPosition=restore?pose.Position:pose.Position+delta;
                Vector3 endScale=restore?pose.Scale:pose.Scale*scale;
                pose.Rect.anchoredPosition=Vector2.LerpUnclamped(pose.Position,endPosition,t);
                pose.Rect.localScale=Vector3.LerpUnclamped(pose.Scale,endScale,t);
            }
        }
        /// <summary>
        /// Stops early if the camera is destroyed. The last pass clamps t to 1, so the camera lands
        /// on the target without a separate snap.
        /// </summary>
        IEnumerator MoveSettlementCamera(Vector3 from,float fromSize,Vector3 to,float toSize)
        {
            float elapsed=0,duration=Mathf.Max(.05f,SettlementMoveSeconds);
            while(elapsed<duration && activeSettlementCamera!=null)
            {
                elapsed+=Time.unscaledDeltaTime;float t=Mathf.SmoothStep(0,1,Mathf.Clamp01(elapsed/duration));
                activeSettlementCamera.transform.position=Vector3.LerpUnclamped(from,to,t);
                activeSettlementCamera.orthographicSize=Mathf.LerpUnclamped(fromSize,toSize,t);
                yield return null;
            }
        }

        // A bust plays a sound and a short camera/HUD shake.
        void PlayBustFeedback()
        {
            // Skipped outside play mode and during settlement; a running shake is stopped before a
            // new one starts.
            if(!Application.isPlaying||IsSettlementPlaying)return;
            if(bustRoutine!=null)StopCoroutine(bustRoutine);
            UIAudioPlayer.PlayBomb();
            bustRoutine=StartCoroutine(BustShake());
        }

        /// <summary>
        /// Shakes the camera and the HUD root with a blend of two sines per axis, fading out with a
        /// smooth curve. x stays within ±1. The camera moves by Strength world units, the UI by
        /// Strength × 55, with a tilt of (x-y) × BustShakeRotation degrees; .16 gives about 8.8
        /// units on the UI.
        /// </summary>
        IEnumerator BustShake()
        {
            IsBustShaking=true;
            // Falls back to the main camera when no settlement camera is assigned.
            bustCamera=SettlementCamera!=null?SettlementCamera:Camera.main;
            if(bustCamera!=null)bustCameraPosition=bustCamera.transform.localPosition;
            // Falls back to this component's own RectTransform when no shake root is assigned.
            RectTransform root=BustShakeRoot!=null?BustShakeRoot:transform as RectTransform;
            bustUiCaptured=root!=null;
            if(bustUiCaptured){bustUiPosition=root.anchoredPosition;bustUiRotation=root.localRotation;}
            float elapsed=0,duration=Mathf.Max(.05f,BustShakeDuration);
            while(elapsed<duration)
            {
                elapsed+=Time.unscaledDeltaTime;
                float fade=1-Mathf.SmoothStep(0,1,Mathf.Clamp01(elapsed/duration));
                float phase=elapsed*Mathf.Max(1,BustShakeFrequency);
                float x=Mathf.Sin(phase*1.17f)*.82f+Mathf.Sin(phase*2.31f)*.18f;
                float y=Mathf.Cos(phase*1.43f)*.72f+Mathf.Sin(phase*2.07f)*.28f;
                if(bustCamera!=null)bustCamera.transform.localPosition=bustCameraPosition+new Vector3(x,y,0)*BustShakeStrength*fade;
                if(bustUiCaptured&&root!=null)
                {
                    root.anchoredPosition=bustUiPosition+new Vector2(x,y)*BustShakeStrength*55f*fade;
                    root.localRotation=bustUiRotation*Quaternion.Euler(0,0,(x-y)*BustShakeRotation*fade);
                }
                yield return null;
            }
            // Puts the captured poses back and clears the shake state.
            if(bustCamera!=null)bustCamera.transform.localPosition=bustCameraPosition;
            if(bustUiCaptured&&root!=null){root.anchoredPosition=bustUiPosition;root.localRotation=bustUiRotation;}
            bustCamera=null;bustRoutine=null;IsBustShaking=false;
        }
        /// <summary>
        /// Returns at once unless a settlement is playing, so repeated calls are harmless.
        /// Otherwise it resets the camera, number, rects, board position and alpha, and snaps the
        /// balance to the final value.
        /// </summary>
        void RestoreSettlementPresentation()
        {
            if(!IsSettlementPlaying)return;
            if(activeSettlementCamera!=null){activeSettlementCamera.transform.position=settlementCameraPosition;activeSettlementCamera.orthographicSize=settlementCameraSize;}
            activeSettlementCamera=null;if(settlementNumber!=null){settlementNumber.SetImmediate(settlementFinalBalance);settlementNumber.RollDuration=previousRollDuration;}
            foreach(var pose in settlementVisuals)if(pose.Rect!=null){pose.Rect.anchoredPosition=pose.Position;pose.Rect.localScale=pose.Scale;}
            settlementVisuals.Clear();settlementFocusRect=null;settlementFocusAtCenter=false;
            if(settlementBoardCaptured&&settlementBoardRect!=null)settlementBoardRect.anchoredPosition=settlementBoardPosition;
            settlementBoardRect=null;settlementBoardCaptured=false;
            if(settlementBoardGroup!=null)settlementBoardGroup.alpha=previousBoardAlpha;
            settlementBoardGroup=null;
            // After a finished sale with no trade still locked, the board is closed.
            if(BoardPanel!=null&&Session!=null&&!Session.Busy&&Session.State.Traded)BoardPanel.SetActive(false);
            settlementNumber=null;settlementRoutine=null;IsSettlementPlaying=false;
            // With IsSettlementPlaying false, the detail and cart are redrawn and the end-of-day
            // button is enabled again unless a scene is loading.
            if(Session!=null){RenderDetail();RenderCart();}
            if(NextDay!=null)NextDay.interactable=!GameSceneFlow.IsLoading;
            Canvas.ForceUpdateCanvases();
        }
        /// <summary>
        /// Stops both coroutines, then restores the settlement and shake poses by hand, since a
        /// stopped coroutine does not return them.
        /// </summary>
        void OnDisable()
        {
            if(settlementRoutine!=null)StopCoroutine(settlementRoutine);
            if(bustRoutine!=null)StopCoroutine(bustRoutine);
            RestoreSettlementPresentation();
            if(bustCamera!=null)bustCamera.transform.localPosition=bustCameraPosition;
            if(BustShakeRoot!=null&&bustUiCaptured){BustShakeRoot.anchoredPosition=bustUiPosition;BustShakeRoot.localRotation=bustUiRotation;}
            bustRoutine=null;bustCamera=null;IsBustShaking=false;
        }

        /// <summary>
        /// Opening a new confirmation replaces any pending action.
        /// </summary>
        void Confirm(string text,Action action)
        {
            ItemTooltip?.Cancel();
            ModalText.text=text;confirmAction=action;ModalPanel.SetActive(true);
        }
        /// <summary>
        /// One displayed grid item, built by Entries for the current mode and tab.
        /// </summary>
        sealed class Entry{public string Id,Name,Description,TierText;public int Price,Count,Glyph,Tier;public Sprite Icon;public bool IsCard,IsFish,Repeatable;}
        /// <summary>
        /// A rect's anchored position and scale captured before the settlement moves it.
        /// </summary>
        sealed class SettlementVisualPose{public RectTransform Rect;public Vector2 Position;public Vector3 Scale;}
    }
}
