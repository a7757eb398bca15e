/*
 * Translates Chinese UI strings to English, builds Unity menu widgets in code, and keeps player
 * settings and save-slot files on disk. Translation first tries an exact phrase, then fills
 * sentence templates with regular expressions, and finally swaps any remaining known phrases
 * inside the text. Preferences are loaded lazily into one cached object; its slot number decides
 * which set of ledger, loadout and checkpoint paths the save-profile methods use. Every write goes
 * to a ".tmp" file first, and GameSaveFiles.Commit then moves it into place, keeping a ".bak" copy
 * of the previous file.
 */
using System; using System.Collections.Generic; using System.Reflection; using System.Text.RegularExpressions; using TMPro; using UnityEngine; using UnityEngine.SceneManagement; using UnityEngine.UI;
public static class GameLocaleContent
{
 /// <summary>
 /// Maps whole Chinese strings and short fragments to English. A key found here as a whole string
 /// is returned directly by Translate; otherwise the same keys are replaced as substrings, in order
 /// of key length, by way of Ordered.
 /// </summary>
 private static readonly Dictionary<string,string> Phrases=new Dictionary<string,string>{
  {"QTE采用标准按键收益与误按惩罚，无额外加成。","Standard QTE input gains and mistake penalties. No additional bonus."},
  {"先选择数量，再按住鱼获拖到桌面。\n桌外松开取消，放好后选择报价。","Choose a quantity, then drag your catch to the table.\nRelease outside to cancel. Place it, then choose an offer."},
  {"使用后将装备到议价机制槽；最多携带3张。","Use to equip a bargain mechanism. You may equip up to three."},
  {"消耗后永久提高每轮可抽牌上限1张，从3张最多提升到6张。","Consume to permanently increase the hand limit by one, from three up to six cards."},
  {"安全收手时本轮+2分，爆点不加分。","Standing safely adds 2 points this round. No bonus on a bust."},
  {"安全收手后本轮得分×1.15。","Multiply this round's score by 1.15 when standing safely."},
  {"同牌面等级的组合点数贡献×1.5。","Matching ranks contribute 1.5 times their points."},
  {"同点数、不同牌面等级且花色不同的组合点数贡献×2。","Cards with equal points but different ranks and suits contribute double points."},
  {"J/Q/K鱼牌的点数贡献×1.5。","J/Q/K face cards contribute 1.5 times their points."},
  {"至少两张J/Q/K时，鱼牌点数贡献×2，不与老熟客叠乘。","With at least two J/Q/K cards, face cards contribute double points. Does not multiply with Old friend."},
  {"每笔可选一轮，该轮扩大手牌上限至7张。","Once per bargain, choose a round with a seven-card hand limit."},
  {"每笔一次：新牌将爆点时取消该牌并立即安全收手。","Once per bargain: cancel a card that would cause a bust and immediately stand safely."},
  {"第三轮安全收手时，本轮得分×1.5。","Standing safely in round three multiplies that round's score by 1.5."},
  {"每轮发牌前选一个牌面等级，该等级的点数贡献×2。","Before each round, choose a rank. Its cards contribute double points."},
  {"在阶段上限前1至3点安全收手，本轮+5分。","Stand safely 1–3 points below the limit to gain 5 extra points this round."},
  {"出现三张相同牌面等级时，这组点数贡献×2。","A set of three matching ranks contributes double points."},
  {"作钓提示：保持鱼钩稳定，搭配合适的饵料；\n前往更深水层前，请先检查装备鱼线的深度上限。","Fishing tip: keep the hook steady and choose suitable bait.\nCheck your line's maximum depth before going deeper."},
  {"请先完成未结算的交易。","Please finish the pending bargain first."},
  {"今日交易已结束，请返回商店点击“结束今天”。","Today's trade is complete. Return to the shop and choose End day."},
  {"本轮还没有手牌，点击「抽卡」开始。","Your hand is empty. Choose Draw to begin."},
  {"此前累计保留，开始下一轮。","Your banked score is safe. Start the next round."},
  {"点击顶部「早有准备」卡，本轮可多抽1张。","Use Well prepared above to draw one extra card this round."},
  {"成交！返回商店继续选购。","Deal! Return to the shop to continue browsing."},
  {"三轮累计未达目标，按公开失败价成交。\n失败只降低本笔回款，不扣除其他库存。","The three-round total fell short. The published failure payout applies.\nOther inventory is not deducted."},
  {"渔具／卡牌放好后，点击交易按钮确认。","Place tackle or cards, then confirm the trade."},
  {"今日售鱼已结算，可点击左下角“结束今天”返回港口。","Today's fish sale is settled. Choose End day to return to the harbour."},
  {"卡牌／渔具回收价为试玩参数。","Card and tackle resale prices are prototype values."},
  {"金币不足，请留足准备金与维护费。","Not enough coins. Keep enough for the voyage reserve and upkeep."},
  {"还有一笔未完成的议价，请先完成这笔交易再结束今天。","Finish the pending bargain before ending this day."},
  {"请点击继续议价，完成已锁定的交易。","Choose Resume bargain to finish the locked trade."},
  {"有一笔尚未完成的交易，点击继续议价恢复。","A bargain is pending. Choose Resume bargain to continue."},
  {"返回后再次点击出售可重试，交易不会重复结算。","Return and choose Sell to retry. The trade will not settle twice."},
  {"这类鱼获已全部放上桌面。","All fish of this kind are on the table."},
  {"已达到此商品的可选数量。","You have reached the available quantity."},
  {"当前手牌上限与背包槽位卡已达到6张。","Your hand limit and owned slot upgrades already reach six cards."},
  {"鱼获已经成交","Catch sold"},{"议价暂未开始","Bargain not started"},{"请重试","Please retry"},{"议价成功","Bargain won"},{"议价结束","Bargain complete"},
  {"凑点议价","Draw & stand"},{"交易目标","Target score"},{"当前轮次","Current round"},{"本笔回款","Trade payout"},{"本次费用","Voyage fee"},{"出海船费","Boat fee"},{"余额","Balance"},{"栖息区域","Habitat"},{"活动方式","Behaviour"},
  {"密集结群","Tight schools"},{"松散结群","Loose schools"},{"独自活动","Solitary"},{"最大饵料体型","Maximum bait size"},{"警觉程度","Wariness"},{"偏好饵速","Preferred bait speed"},{"较低","Low"},{"中等","Medium"},{"较高","High"},
  {"浮游饵","Plankton"},{"蚯蚓","Worm"},{"虾饵","Shrimp"},{"小鱼饵","Small fish"},{"鱼肉块","Fish chunk"},{"贝肉","Shellfish"},{"拟饵","Lure"},{"通用饵","General bait"},{"全部鱼种","All species"},{"点击左侧查看资料","Choose a fish on the left"},
  {"种"," species"},{"级"," level"},{"渔力等级","Power level"},{"饵料等级","Bait level"},{"最大作钓深度","Max fishing depth"},{"本次鱼获上限","Voyage catch limit"},{"自动保鲜","Automatic storage"},{"不限鱼数","No fish count limit"},
  {"装备后挣扎时间","Equipped struggle duration"},{"QTE操作加成","QTE input bonus"},{"料理 · 对应鱼种QTE保障","Meal · QTE guarantee for its fish"},{"特殊装备 · 麒麟臂","Special equipment · Mighty arm"},{"技能 · 逐级付费","Skill · Pay per level"},
  {"补给","Supplies"},{"储物","Storage"},{"精选号","Fine"},{"精选","Selected "},{"珍藏","Premium "},{"加固","Reinforced "},{"耐磨","Durable "},{"保鲜","Freshness "},{"观潮","Tidewatch "},{"扩容","Expanded "},{"大号","Large "},
  {"机械师","Mechanic"},{"海钓大师","Sea angler"},{"识货","Keen eye"},{"老练船长","Veteran skipper"},{"盘货员","Stock keeper"},{"节俭保养","Frugal upkeep"},{"老熟客","Old friend"},{"猛虎下山","Tiger strike"},{"最后一搏","Last stand"},{"珍珠秘宝","Pearl treasure"},
  {"再抽一张","Extra draw"},{"鳕鱼浓汤","Cod chowder"},{"茴鱼熏拼","Smoked grayling"},{"鲑鱼刺身","Salmon sashimi"},{"江鳕暖锅","Burbot hotpot"},{"绿鲂鮄香烤","Grilled gurnard"},{"比目鱼黄油排","Butter halibut"},{"狼鱼宴烤","Roast wolffish"},{"绿鲂鮄","Green gurnard"},
  {"收竿","Reel in"},{"抛竿","Cast"},{"鱼获清单","Catch list"},{"已支付","Paid"},{"尚需支付","Amount due"},{"有未完成的议价，先完成交易后再出海。","Finish the pending bargain before sailing."},{"远行","Voyager "},{"修理箱","Repair kit"},
  {"当前携带","Equipped quantity"},{"内心宁静","Inner calm"},
  {"选择数量后，按住右侧商品拖到这里。","Choose a quantity, then drag an item here."},{"选择报价后出售","Choose an offer to sell"},{"已装备机制卡","Mechanism equipped"},{"抽牌上限已提升至","Hand limit increased to"}};
 /// <summary>
 /// Built once from Phrases when the class initializes, so phrases added to Phrases at runtime
 /// would not reach the substring pass.
 /// </summary>
 private static readonly KeyValuePair<string,string>[] Ordered=SortedPhrases();
 /// <summary>
 /// Sorts longest keys first so a longer phrase is replaced before a shorter key it contains. For
 /// example "绿鲂鮄香烤" becomes "Grilled gurnard" before "绿鲂鮄" could turn its first three characters
 /// into "Green gurnard", and "精选号" wins over "精选".
 /// </summary>
 private static KeyValuePair<string,string>[] SortedPhrases(){var list=new List<KeyValuePair<string,string>>(Phrases);list.Sort((a,b)=>b.Key.Length.CompareTo(a.Key.Length));return list.ToArray();}
 public static string Translate(string source){
  // An exact match returns the full translation and skips every later pass, so a whole-string
  // entry is never broken up by substring replacement.
  string value; if(Phrases.TryGetValue(source,out value)) return value;
  // Each template runs in turn, and a pattern that does not match leaves the string unchanged. The
  // captured numbers are copied into the English text through $1, $2 and $3. These run before the
  // phrase pass, so a full sentence such as "已支付 120，按一下空格即可登船。" becomes "Paid 120. Press SPACE to
  // board." rather than having "已支付" translated on its own.
  source=Regex.Replace(source,"渔力等级(\\d+)，按(\\d+)%权重影响综合渔力与钓鱼难度。","Power level $1. Contributes $2% to combined fishing power and difficulty.");
  source=Regex.Replace(source,"QTE有效按键收益\\+(\\d+)%，误按惩罚减少(\\d+)%。","QTE input gain +$1%; mistake penalty reduced by $2%.");
  source=Regex.Replace(source,"饵料等级(\\d+)，渔力权重(\\d+)%；先选数量再拖入装备栏，每成功钓获一条消耗一份。","Bait level $1, weighted $2% in fishing power. Choose a quantity and equip it. Each successful catch uses one bait.");
  source=Regex.Replace(source,"线长(\\d+)米，最大作钓深度(\\d+)米；达到上限无法继续下潜，耐用(\\d+)次。","Line length $1 m; maximum fishing depth $2 m. Cannot descend further. Durability: $3 catches.");
  source=Regex.Replace(source,"购买即生效，不占装备槽；不限鱼数，可跨日保鲜(\\d+)天，到期清空。","Active on purchase, no equipment slot required. Preserves any number of fish for $1 extra days, then discards them.");
  source=Regex.Replace(source,"装备到特殊物品槽后，QTE前每次挣扎时间缩短(\\d+)%；不缩短操作窗口。","Equip in the special slot to reduce each pre-QTE struggle by $1%. QTE input windows remain unchanged.");
  source=Regex.Replace(source,"每次出海鱼获上限(\\d+)条；跨日保存需水箱，无水箱每日清空。","Catch limit: $1 fish per voyage. A tank is required to keep fish between days.");
  source=Regex.Replace(source,"抵扣(\\d+)金币维护费；每日限购(\\d+)份。","Offsets $1 coins of upkeep. Limit: $2 per day.");
  // The lazy (.*?) captures the dish or fish name in front of "料理", and the non-capturing group
  // accepts either "鱼种" or any other text before "且". The captured name is still Chinese here and
  // is translated later by the phrase pass.
  source=Regex.Replace(source,"(.*?)料理。对应(?:鱼种|.*?)且渔力差不超过1级时，保障最多3次QTE成功。","$1 meal. Guarantees up to three QTE successes for the matching fish when the power difference is no greater than one level.");
  source=Regex.Replace(source,"现在收手可得 (\\d+) 分\\n达到 (\\d+) 点自动收手；超过上限爆点。","Stand now for $1 points.\nAt $2 points you stand automatically; going over is a bust.");
  source=Regex.Replace(source,"已支付 (\\d+)，按一下空格即可登船。","Paid $1. Press SPACE to board.");
  source=Regex.Replace(source,"尚需支付 (\\d+)，余额不足，请调整携带或整理资产。","$1 still due. Not enough coins; adjust your equipment or inventory.");
  source=Regex.Replace(source,"携带量已增加，需补付 (\\d+)","Extra items aboard: pay $1 more");
  source=Regex.Replace(source,"请先支付 (\\d+)，再按空格登船。","Pay $1, then press SPACE to board.");
  source=Regex.Replace(source,"使用后手牌抽取上限提升至 (\\d+) 张（最高6张）。","Use to increase your hand limit to $1 cards (maximum six).");
  source=Regex.Replace(source,"燃油费降低(\\d+)%，只影响燃油支出。","Fuel costs reduced by $1%. Applies only to fuel spending.");
  source=Regex.Replace(source,"燃油费降低(\\d+)%，升级价格单独支付。","Fuel costs reduced by $1%. Each upgrade is paid separately.");
  source=Regex.Replace(source,"燃油费降低(\\d+)%，燃油总减免上限(\\d+)%。","Fuel costs reduced by $1%. Total fuel discount is capped at $2%.");
  source=Regex.Replace(source,"消耗一条真实鱼制作(\\d+)至(\\d+)份饵料，每日最多(\\d+)次。","Use one owned fish to make $1–$2 bait. Up to $3 times per day.");
  source=Regex.Replace(source,"提前(\\d+)天查看需求涨价提示，不改变市场价格。","See demand price alerts $1 day(s) early. Does not change market prices.");
  source=Regex.Replace(source,"提前(\\d+)天查看需求涨价提示，方便安排售卖。","See demand price alerts $1 day(s) early to plan your sales.");
  source=Regex.Replace(source,"每日出海时间增加(\\d+)%，总增时上限(\\d+)%。","Daily voyage time increased by $1%. Total increase is capped at $2%.");
  source=Regex.Replace(source,"交易前可退回(\\d+)张非固有机制卡再抽(\\d+)张，每笔限一次。","Before trading, return $1 non-innate mechanism cards and draw $2 replacements. Once per bargain.");
  source=Regex.Replace(source,"渔具维护费降低(\\d+)%，外海解锁。","Tackle upkeep reduced by $1%. Unlocks offshore.");
  source=Regex.Replace(source,"渔具维护费降低(\\d+)%，总费用至少保留(\\d+)%。","Tackle upkeep reduced by $1%. At least $2% of the original cost remains.");
  // Runs last, over whatever Chinese is left after the templates, including names captured by
  // them. The English that the templates produce contains none of the Chinese keys, so it is not
  // changed again.
  foreach(var c in Ordered) source=source.Replace(c.Key,c.Value);
  return source;
 }
}
public static class GameMenuUI
{
 /// <summary>
 /// Dark brown text colour that is applied to every label created by Text.
 /// </summary>
 public static readonly Color Ink=new Color32(67,40,22,255);
 /// <summary>
 /// Reuses a Canvas, CanvasScaler or GraphicRaycaster already on root and adds only the missing
 /// ones, so calling it twice on the same object does not stack components.
 /// </summary>
 public static Canvas Canvas(GameObject root,int order)
 {
  Canvas c=root.GetComponent<Canvas>();if(c==null)c=root.AddComponent<Canvas>();c.renderMode=RenderMode.ScreenSpaceOverlay;c.sortingOrder=order;
  // The layout targets 1920x1080 and scales evenly between width and height (0.5), so positions
  // given to the other helpers are in reference pixels.
  CanvasScaler s=root.GetComponent<CanvasScaler>();if(s==null)s=root.AddComponent<CanvasScaler>();s.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;s.referenceResolution=new Vector2(1920,1080);s.matchWidthOrHeight=.5f;
  if(root.GetComponent<GraphicRaycaster>()==null)root.AddComponent<GraphicRaycaster>();return c;
 }
 public static RectTransform Rect(Transform parent,string name,Vector2 position,Vector2 size)
 {
  // Passing false to SetParent keeps the new object's local values rather than its world position.
  // Anchors and pivot are centred, so position is an offset from the parent's centre.
  GameObject o=new GameObject(name,typeof(RectTransform));o.transform.SetParent(parent,false);RectTransform r=(RectTransform)o.transform;r.pivot=r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.anchoredPosition=position;r.sizeDelta=size;return r;
 }
 /// <summary>
 /// Images are not raycast targets by default, so decorative art does not block clicks; Button and
 /// Modal switch this back on where input must be caught.
 /// </summary>
 public static Image Image(Transform parent,string name,Sprite sprite,Vector2 pos,Vector2 size,Color color)
 {Image i=Rect(parent,name,pos,size).gameObject.AddComponent<Image>();i.sprite=sprite;i.color=color;i.raycastTarget=false;return i;}
 /// <summary>
 /// Auto-sizing lets the text shrink to 72% of the requested size to fit its box. For a size of 30,
 /// the font can shrink to 21.6 but never grows above 30.
 /// </summary>
 public static TMP_Text Text(Transform parent,string name,string text,GameFrontEndSettings settings,float size,Vector2 pos,Vector2 dimensions,TextAlignmentOptions align=TextAlignmentOptions.Center)
 {TextMeshProUGUI t=Rect(parent,name,pos,dimensions).gameObject.AddComponent<TextMeshProUGUI>();t.font=settings.Font;t.fontSize=size;t.color=Ink;t.alignment=align;t.text=text;t.raycastTarget=false;t.fontStyle=FontStyles.Bold;t.enableAutoSizing=true;t.fontSizeMin=size*.72f;t.fontSizeMax=size;return t;}
 /// <summary>
 /// The label's anchors cover the whole button with a 15-pixel inset at the sides and 4 pixels at
 /// the top and bottom, which replaces the size the Text call gave it. A hover scale effect and the
 /// click sound are attached to every button made here.
 /// </summary>
 public static Button Button(Transform parent,string name,string text,GameFrontEndSettings settings,Vector2 pos,Vector2 size)
 {Image image=Image(parent,name,settings.Button,pos,size,Color.white);image.raycastTarget=true;Button button=image.gameObject.AddComponent<Button>();button.targetGraphic=image;ColorBlock colors=button.colors;colors.highlightedColor=new Color(.88f,.82f,.69f);colors.pressedColor=new Color(.74f,.66f,.52f);button.colors=colors;RectTransform label=Text(image.transform,"Label",text,settings,30f,Vector2.zero,size-new Vector2(30,8)).rectTransform;label.anchorMin=Vector2.zero;label.anchorMax=Vector2.one;label.offsetMin=new Vector2(15,4);label.offsetMax=new Vector2(-15,-4);Fishing.Shop.Scene4LabelHover.Attach(image.rectTransform,1.065f,.3f,.3f);button.onClick.AddListener(UIAudioPlayer.PlayClick);return button;}
 /// <summary>
 /// The full-screen root is a 62%-opaque black layer that catches clicks so nothing behind the
 /// dialog can be used. The returned body is the panel that callers fill. Its background is drawn
 /// larger than size, so 800x500 gives a 1000x680 frame.
 /// </summary>
 public static GameObject Modal(Transform parent,string name,GameFrontEndSettings settings,Vector2 size,out RectTransform body)
 {RectTransform root=Rect(parent,name,Vector2.zero,Vector2.zero);root.anchorMin=Vector2.zero;root.anchorMax=Vector2.one;root.offsetMin=root.offsetMax=Vector2.zero;Image b=root.gameObject.AddComponent<Image>();b.color=new Color(0,0,0,.62f);b.raycastTarget=true;body=Rect(root,"Panel",Vector2.zero,size);Image frame=Image(body,"Background",settings.Panel,Vector2.zero,Vector2.Scale(size,new Vector2(1.25f,1.36f)),Color.white);frame.raycastTarget=true;return root.gameObject;}
}
public static class GamePreferences
{
 /// <summary>
 /// Defaults: master and effects at full volume, music at 0.7, Chinese, slot 1.
 /// </summary>
 [Serializable] public sealed class Data{public float Master=1,Music=.7f,Effects=1;public string Language="zh";public int Slot=1;}
 private static Data data;
 /// <summary>
 /// When set, replaces the normal settings path.
 /// </summary>
 public static string ValidationPath;
 /// <summary>
 /// Loads on first access and caches the result. A missing file, a parse error or a null result
 /// each give default data. Values are then normalised: volumes are clamped to 0..1, the slot to
 /// 1..3, and any language other than "en" becomes "zh". The audio levels are applied straight
 /// away.
 /// </summary>
 public static Data Current{get{if(data==null){try{data=System.IO.File.Exists(PathName)?JsonUtility.FromJson<Data>(System.IO.File.ReadAllText(PathName)):new Data();}catch(Exception e){Debug.LogWarning("Settings fallback: "+e.Message);data=new Data();}if(data==null)data=new Data();data.Master=Mathf.Clamp01(data.Master);data.Music=Mathf.Clamp01(data.Music);data.Effects=Mathf.Clamp01(data.Effects);data.Slot=Mathf.Clamp(data.Slot,1,3);if(data.Language!="en")data.Language="zh";PublishAudio();}return data;}}
 public static string PathName{get{return ValidationPath??System.IO.Path.Combine(Application.persistentDataPath,"GameSettings","preferences-v1.json");}}
 public static bool English{get{return Current.Language=="en";}}
 public static string Text(string zh,string en){return English?en:zh;}
 /// <summary>
 /// Does nothing until Current has loaded data, so it never triggers a disk read itself.
 /// </summary>
 public static void PublishAudio(){if(data==null)return;AudioListener.volume=data.Master;MusicGain=data.Music;EffectsGain=data.Effects;}
 /// <summary>
 /// Writes a complete temporary file before replacing the real one, so an interrupted write leaves
 /// the previous settings in place.
 /// </summary>
 public static void Save(){PublishAudio();System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(PathName));string temporaryPath=PathName+".tmp";System.IO.File.WriteAllText(temporaryPath,JsonUtility.ToJson(Current,true));GameSaveFiles.Commit(temporaryPath,PathName,PathName+".bak");}
 /// <summary>
 /// Normalises the value before saving, then calls GameLocale.RefreshAll once the new language is
 /// stored.
 /// </summary>
 public static void SetLanguage(string language){Current.Language=language=="en"?"en":"zh";Save();GameLocale.RefreshAll();}
 /// <summary>
 /// Drops the cache and reads the file again at once, which also reapplies the audio levels.
 /// </summary>
 public static void Reload(){data=null;_=Current;}
 /// <summary>
 /// Volatile, so a read on another thread sees the latest value written here.
 /// </summary>
 public static volatile float MusicGain=0.7f,EffectsGain=1f;
}
public static class GameSaveFiles
{
 public static void Commit(string temporaryPath,string destinationPath,string backupPath)
 {
  // On the first save File.Move puts the temporary file in place. After that, File.Replace swaps
  // it in and keeps the old file at backupPath. The temporary file must exist in both cases.
  if(!System.IO.File.Exists(destinationPath))System.IO.File.Move(temporaryPath,destinationPath);
  else System.IO.File.Replace(temporaryPath,destinationPath,backupPath);
 }
}

public static class GameSaveProfiles
{
 /// <summary>
 /// Written for each slot by WriteCheckpoint and read by ResumeScene; UpdatedUtc is stored as a
 /// round-trip "O" timestamp.
 /// </summary>
 [Serializable] public sealed class Checkpoint{public string Scene="Assets/Scenes/SampleScene.unity",UpdatedUtc;}
 public static string ValidationRoot;
 public static string Root{get{return ValidationRoot??Application.persistentDataPath;}}
 /// <summary>
 /// Every path method that is not given a slot follows the slot saved in preferences.
 /// </summary>
 public static int Selected{get{return GamePreferences.Current.Slot;}}
 /// <summary>
 /// Slot 1 keeps its ledger under Scene4Playtest; slots 2 and 3 use SaveSlots/slot-N.
 /// </summary>
 public static string LedgerPath(int slot){return slot==1?System.IO.Path.Combine(Root,"Scene4Playtest","shop-v2.json"):System.IO.Path.Combine(Root,"SaveSlots","slot-"+slot,"shop-v2.json");}
 public static string LoadoutPath(int slot){return slot==1?System.IO.Path.Combine(Root,"FishingLoadout","loadout-v1.json"):System.IO.Path.Combine(Root,"SaveSlots","slot-"+slot,"loadout-v1.json");}
 /// <summary>
 /// Unlike the ledger and loadout, checkpoints use SaveSlots/slot-N for every slot, including slot
 /// 1.
 /// </summary>
 private static string CheckpointPath(int slot){return System.IO.Path.Combine(Root,"SaveSlots","slot-"+slot,"checkpoint.json");}
 /// <summary>
 /// A slot counts as existing if either the ledger or its backup is present, even when neither can
 /// be read.
 /// </summary>
 public static bool Exists(int slot){return System.IO.File.Exists(LedgerPath(slot))||System.IO.File.Exists(LedgerPath(slot)+".bak");}
 public static Fishing.Shop.Scene4LedgerState Summary(int slot)
 {
  // Tries the main ledger and then its backup. A file is accepted only if it parses with Version 2
  // and a positive Day. Read and parse errors are swallowed, and the method returns null when
  // neither file qualifies.
  foreach(string path in new[]{LedgerPath(slot),LedgerPath(slot)+".bak"})try{if(!System.IO.File.Exists(path))continue;var snapshot=JsonUtility.FromJson<Fishing.Shop.Scene4LedgerState>(System.IO.File.ReadAllText(path));if(snapshot!=null&&snapshot.Version==2&&snapshot.Day>0)return snapshot;}catch(Exception){}return null;
 }
 public static string ResumeScene(int slot)
 {
  var ledger=Summary(slot);
  // A pending bargain with a non-empty Id, or a ledger marked Traded, always resumes in scene4,
  // whatever the checkpoint says.
  if(ledger!=null&&((ledger.Pending!=null&&!string.IsNullOrEmpty(ledger.Pending.Id))||ledger.Traded))return "Assets/Scenes/scene4.unity";
  // A checkpoint is used only when it names scene4. Any other value, an unreadable file or a
  // missing file falls through to SampleScene.
  try{if(System.IO.File.Exists(CheckpointPath(slot))){var saved=JsonUtility.FromJson<Checkpoint>(System.IO.File.ReadAllText(CheckpointPath(slot)));if(saved!=null&&saved.Scene=="Assets/Scenes/scene4.unity")return saved.Scene;}}catch(Exception){}
  return "Assets/Scenes/SampleScene.unity";
 }
 public static bool IsValidation{get{return false;}}
 public static void MarkCheckpoint(string scene)
 {
  // Scenes other than the four listed are ignored.
  if(IsValidation||(scene!="Assets/Scenes/SampleScene.unity"&&scene!="Assets/Scenes/scene2_streaming.unity"&&scene!="Assets/Scenes/scene3.unity"&&scene!="Assets/Scenes/scene4.unity"))return;
  // Scenes are grouped into two resume points: scene3 and scene4 record scene4, while SampleScene
  // and scene2_streaming record SampleScene.
  WriteCheckpoint(scene=="Assets/Scenes/scene4.unity"||scene=="Assets/Scenes/scene3.unity"?"Assets/Scenes/scene4.unity":"Assets/Scenes/SampleScene.unity");
 }
 private static void WriteCheckpoint(string scene)
 {
  // Always writes to the slot currently selected in preferences.
  string path=CheckpointPath(Selected);System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));Checkpoint checkpoint=new Checkpoint{Scene=scene,UpdatedUtc=DateTime.UtcNow.ToString("O")};string temporaryPath=path+".tmp";System.IO.File.WriteAllText(temporaryPath,JsonUtility.ToJson(checkpoint,true));GameSaveFiles.Commit(temporaryPath,path,path+".bak");
 }
 public static bool CaptureCurrent(out string reason)
 {
  reason="";
  try
  {
   string scene=UnityEngine.SceneManagement.SceneManager.GetActiveScene().path;
   // During a voyage, the voyage itself is saved first. If a GameSceneFlow is found and its save
   // fails, the method stops with that reason and writes nothing. If none is found, the checkpoint
   // is written anyway.
   if(scene=="Assets/Scenes/scene2_streaming.unity")
   {
    var flow=UnityEngine.Object.FindAnyObjectByType<GameSceneFlow>();
    if(flow!=null&&!flow.SaveCurrentVoyage(out reason))return false;
    // Writes scene4 directly, because MarkCheckpoint would map scene2_streaming to SampleScene.
    if(!IsValidation)WriteCheckpoint("Assets/Scenes/scene4.unity");
   }
   else MarkCheckpoint(scene);
   // Preferences are saved on every successful capture, including scenes that MarkCheckpoint
   // ignores.
   GamePreferences.Save();
   return true;
  }
  catch(Exception saveError){reason=saveError.Message;return false;}
 }
 public static bool Select(int slot,out string reason)
 {
  reason="";if(slot<1||slot>3){reason="Invalid save slot";return false;}
  // Slots can only be changed from scene0, so paths do not change while a save is in use.
  if(UnityEngine.SceneManagement.SceneManager.GetActiveScene().path!="Assets/Scenes/scene0.unity"){reason="Select saves from the cover.";return false;}
  // Files that exist but cannot be read block the switch and are left untouched. The message
  // follows the current language.
  if(Exists(slot)&&Summary(slot)==null){reason=GamePreferences.Text("该存档及备份无法读取，原文件已保留。","This save and its backup cannot be read. Files have been preserved.");return false;}
  // Changing Slot redirects Selected and every default path to the new slot's files.
  GamePreferences.Current.Slot=slot;GamePreferences.Save();return true;
 }
}
