/*
 * Translates the game's Chinese on-screen text into English at runtime while
 * GamePreferences.English is set, and puts the Chinese text back when it is cleared. When Tick is
 * called repeatedly, it rescans the scene for every TMP_Text every 0.4 seconds of unscaled time
 * and passes each label's untranslated source through Translate. Translate tries an exact
 * dictionary match first, then substitutes pieces of the string. A state record for each label
 * keeps its untranslated string and original font sizing, so autosizing can be turned on for
 * English and undone later. When the playable shop and front end are present, the shop's mode and
 * tab buttons also have their sprites swapped and later restored.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using Fishing.Shop;
using UnityEngine;
using UnityEngine.UI;

public static class GameLocale
{
    /// <summary>
    /// Records keyed by label component. Entries for destroyed components are removed only during a
    /// rescan in Tick.
    /// </summary>
    private static readonly Dictionary<TMP_Text, TextState> texts = new Dictionary<TMP_Text, TextState>();
    /// <summary>
    /// Holds each button's original sprite while the English sprite replaces it. An entry exists
    /// only while that swap is in effect.
    /// </summary>
    private static readonly Dictionary<Image, Sprite> spriteLabels = new Dictionary<Image, Sprite>();
    /// <summary>
    /// Label snapshot from the last scan, reused until the next one. Its elements can be destroyed
    /// in between, so the loop checks each one for null.
    /// </summary>
    private static TMP_Text[] visible = System.Array.Empty<TMP_Text>();
    /// <summary>
    /// Unscaled time when the next scan is due. A value of zero makes the next Tick scan.
    /// </summary>
    private static float nextScan;

    /// <summary>
    /// Drops every cached label and sprite without restoring them, and makes the next Tick rescan.
    /// </summary>
    public static void Reset()
    {
        texts.Clear();
        spriteLabels.Clear();
        visible = System.Array.Empty<TMP_Text>();
        nextScan = 0f;
    }

    /// <summary>
    /// Phrase table used in two ways: as a whole-string lookup, and as substring replacements
    /// inside longer text. Short keys such as 个 or 条 are therefore rewritten wherever they appear.
    /// The language name maps to itself so it reads the same in both modes.
    /// </summary>
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        {"开始游戏","Start game"},{"选择存档","Select save"},{"设置","Settings"},{"返回游戏","Resume"},{"返回封面","Main menu"},{"退出游戏","Quit game"},
        {"把今天，交给海风。","Let the sea breeze take today."},{"出海钓鱼 · 议价交易 · 整备新一天","Cast a line · Make a deal · Prepare for tomorrow"},
        {"正在返回封面","Returning to the main menu"},{"无法读取，文件已保留","Unreadable — files preserved"},{"空存档 · 开始新旅程","Empty · Start a new voyage"},
        {"简体中文","简体中文"},{"语言","Language"},{"总音量","Master volume"},{"音乐与环境音","Music & ambience"},{"音效","Sound effects"},
        {"今日市价","Market prices"},{"全选鱼获","Select all"},{"清空柜台","Clear table"},{"选择报价","Choose price"},{"确认回收","Sell item"},
        {"购买合计","Purchase total"},{"回收合计","Resale total"},{"当前余额","Balance"},{"现有","Available"},{"还差","Short by"},{"暂不可购买","Unavailable"},{"结束今天","End day"},
        {"出海装备","Voyage equipment"},{"特殊物品","Special item"},{"特殊商品","Specials"},{"鱼类图鉴","Fish guide"},{"背包","Inventory"},{"商店","Shop"},
        {"渔获","Catch"},{"鱼获","Catch"},{"卡牌","Cards"},{"渔具","Tackle"},{"收手结算","Stand"},{"下一轮","Next round"},{"返回商店","Back to shop"},
        {"继续议价","Resume bargain"},{"确认装卡 · 开始议价","Start bargain"},{"抽卡","Draw"},{"剩余","left"},{"次）"," draws)"},{"（"," ("},{"）",")"},
        {"确认","Confirm"},{"取消","Cancel"},{"返回","Back"},{"关闭","Close"},{"支付","Pay"},{"购买物品","Buy item"},{"今日已售鱼","Sold today"},
        {"今日售鱼已完成，点击左下角“结束今天”进入下一天。","Today's sale is complete. Choose End day to prepare tomorrow."},
        {"这一分类暂时没有物品\n购买后可在背包中查看。","No items in this category.\nPurchased items appear here."},
        {"选择数量后，按住右侧商品拖到这里。\n渔具／卡牌放好后，点击交易按钮确认。","Choose a quantity, then drag an item here.\nPlace tackle or cards, then confirm the trade."},
        {"将渔具拖到下方装备栏，即可添加或更换装备。","Drag tackle into the equipment bar to equip or replace it."},
        {"鱼线长度不足","Fishing line too short"},{"按空格登船","Press SPACE to board"},{"长按空格","Hold SPACE"},{"准备出海","Prepare voyage"},
        {"船只费用","Boat fee"},{"基础费用","Base fee"},{"携带特殊物品","Special items aboard"},{"付款成功","Payment complete"},{"金币不足","Not enough coins"},
        {"出海准备金","Voyage reserve"},{"维护费","Upkeep"},{"结束钓鱼","Finish fishing"},
        {"结束今天？","End this day?"},{"保存进度并进入下一天，返回港口准备出海。","Save and return to the harbour for the next day."},
        {"今天尚未出售鱼获，本次不产生售鱼收入。","No fish have been sold today. You will receive no sale income."},
        {"没有水箱，剩余鱼获进入下一天时会清空。","Without a tank, unsold fish will be discarded tomorrow."},
        {"剩余鱼获按水箱保鲜期限保存，到期清理。","Unsold fish remain fresh for the tank's storage period."},
        {"毛鳞鱼","Capelin"},{"鲱鱼","Herring"},{"黄盖鲽","Flounder"},{"刺虾虎鱼","Goby"},{"褐鳟","Brown trout"},{"鳕鱼","Cod"},
        {"茴鱼","Grayling"},{"大西洋鲑","Atlantic salmon"},{"江鳕","Burbot"},{"绿鳍鱼","Green gurnard"},{"大比目鱼","Halibut"},{"大西洋狼鱼","Wolffish"},
        {"鱼竿","Rod"},{"鱼线","Line"},{"鱼钩","Hook"},{"饵料","Bait"},{"鱼饵","Bait"},{"水箱","Tank"},{"麒麟臂","Mighty arm"},
        {"入门","Starter "},{"轻便","Light "},{"坚韧","Tough "},{"远海","Offshore "},{"大师","Master "},{"基础","Basic "},{"精制","Fine "},
        {"鲜香","Fragrant "},{"特制","Special "},{"专业","Professional "},{"深海","Deep-sea "},{"钢丝","Steel "},{"尼龙","Nylon "},
        {"抽牌槽位卡","Draw-slot upgrade"},{"早有准备","Well prepared"},{"渔夫手套","Fisher's gloves"},{"稳住一手","Steady hand"},
        {"顺风顺水","Smooth sailing"},{"鱼群效应","School effect"},{"留一手","In reserve"},{"计划妥当","Well planned"},{"同舟共济","All aboard"},
        {"大鱼上钩","Big catch"},{"一网打尽","Full haul"},{"虎口拔牙","Risk taker"},{"内心平静","Inner calm"},{"掌上明珠","Hidden pearl"},
        {"安全绳","Safety line"},{"机制卡","Mechanism card"},
        {"等级","level"},{"最大可用深度","Max fishing depth"},{"可达水深","Fishing depth"},{"最大水深","Max depth"},{"线长","Line length"},
        {"保存天数","Storage days"},{"挣扎时间","Struggle duration"},{"售价","Price"},{"回收单价","Resale price"},{"市价合计","Market value"},
        {"市价","Market price"},{"小计","Subtotal"},{"当前手牌上限","Hand limit"},{"手牌上限","Hand limit"},{"桌面点数","Hand total"},
        {"本轮点数","Hand total"},{"累计入账","Banked score"},{"目标","Target"},{"轮次","Round"},{"本轮","This round"},{"总分","Total score"},
        {"得分","Score"},{"爆点","BUST"},{"成功","Success"},{"失败","Failure"},{"回款","Payout"},{"净回款","Net payout"},
        {"直接成交","Direct sale"},{"六档报价","Six offers"},{"低价直接成交，高价进入最多三轮凑点议价。","Low offers settle directly. High offers start a three-round card bargain."},
        {"本轮还没有手牌，点击「抽卡」开始。","Your hand is empty. Choose Draw to begin."},
        {"欢迎光临！选择商品，或点击背包整理物品。","Welcome! Browse the shop or open your inventory."},{"交易完成，已保存试玩进度。","Trade complete. Progress saved."},
        {"独立商店试玩 · 数值可配置","Fishing trade prototype"},{"今日单价 · 上下滚动浏览","Today's prices · Scroll to browse"},
        {"按住可拖到桌面","Hold and drag to the table"},{"选择一个物品查看详情。","Select an item to see its details."},
        {"鱼获已放上桌面，可以选择报价。","Catch is on the table. Choose your offer."},{"请先按住鱼获拖到桌面。","Drag your catch onto the table first."},
        {"本次交易已锁定，点击继续议价。","Trade locked. Choose Resume bargain."},
        {"已有一笔报价锁定的交易，完成议价后可继续买卖。","Complete the locked bargain before starting another sale."},
        {"报价","Offer"},{"浅水层","Shallow water"},{"中水层","Midwater"},{"深水层","Deep water"},{"偏好饵料","Preferred bait"},
        {"活动特点","Behaviour"},{"鱼类档案","Fish profile"},{"栖息水层","Habitat"},{"航行小贴士","Voyage tips"},
        {"正在前往渔场","Heading to the fishing grounds"},{"正在返航","Returning to port"},{"正在前往海上餐厅","Heading to the seaside restaurant"},
        {"新的一天，即将启航","A new day awaits"},{"正在加载","Loading"},{"准备就绪","Ready"},{"加载完成后自动进入","Enter automatically when ready"},
        {"出海前，在背包中将渔具拖到下方装备栏，即可添加或更换装备。","Before sailing, drag tackle from your inventory into the equipment bar."},
        {"支付船费后，在登船点按一下空格即可出发。","Pay the boat fee, then press SPACE at the boarding point."},
        {"每成功钓获一条鱼，会消耗一份已携带的饵料。出海前记得检查数量。","Each successful catch consumes one equipped bait. Check your supply before sailing."},
        {"鱼线决定鱼钩可下潜的最大深度；出现长度不足提示时，可以换用更长的鱼线。","Your equipped line limits fishing depth. Equip a longer line to reach deeper water."},
        {"水箱购买后自动延长鱼获的保存天数，不需要放进出海装备槽。","Purchased tanks automatically preserve fish longer. They need no equipment slot."},
        {"没有水箱时，未售出的鱼获会在结束当天时清空。","Without a tank, unsold fish are discarded at the end of the day."},
        {"议价从空手开始。点击“抽卡”逐张拿牌，也可以及时收手。","Bargaining starts with an empty hand. Draw one card at a time, or stand before you bust."},
        {"议价先判断是否爆点：超过本轮点数上限，本轮得分为零。","Going over the hand limit is a bust: this round scores zero."},
        {"今日市价每天上下浮动，同一天重新查看不会改变价格。","Market prices fluctuate each day, but remain fixed throughout the day."},
        {"钓鱼时查看背包或鱼类图鉴，钓鱼和QTE会暂停；关闭后继续。","Opening your inventory or fish guide pauses fishing and QTEs."},
        {"在背包中先选择饵料数量，再拖进装备栏，饵料槽右上角会显示携带量。","Choose a bait quantity in your inventory, then drag it into the bait slot."},{"在商店确认“结束今天”后，才会进入下一天并返回港口。","Confirm End day in the shop to return to the harbour for the next day."},
        {"金币","coins"},{"数量","Quantity"},{"空存档","Empty save"},{"新的旅程","New voyage"},{"存档","Save"},{"个"," "},{"条鱼"," fish"},{"条"," fish"},{"项物品"," items"},
        {"已放入","On table: "},{"已选","Selected "},{"购买","Buy"},{"出售","Sell"},{"装备","Equip"},{"使用","Use"},{"无","None"},{"米"," m"},{"天"," days"},{"秒"," s"},
        {"交易日","trading day"},{"试玩日","day"}
    };

    /// <summary>
    /// Holds a label's untranslated text (Source), the last string written to it (Output), and its
    /// sizing and enabled flag as first seen, so English changes can be reverted.
    /// </summary>
    private sealed class TextState
    {
        public string Source, Output;
        public bool Enabled, Auto;
        public bool Modified;
        public float Minimum, Maximum, Size;

        /// <summary>
        /// Captures values only when the label is first seen. Sizing changes the game makes later
        /// are not picked up.
        /// </summary>
        public TextState(TMP_Text text)
        { Enabled = text.enabled; Auto = text.enableAutoSizing; Minimum = text.fontSizeMin; Maximum = text.fontSizeMax; Size = text.fontSize; }
    }

    public static string Translate(string source)
    {
        // Null and empty strings, and all text in Chinese mode, are returned unchanged.
        if (string.IsNullOrEmpty(source) || !GamePreferences.English) return source;
        // A whole-string match takes priority, so a full sentence keeps its written translation
        // rather than a word-by-word one.
        if (Words.TryGetValue(source, out var exact)) return exact;
        source = GameLocaleContent.Translate(source);
        // Day numbers are handled before the generic replacements; otherwise 交易日 would become
        // "trading day". For example, 第 3 交易日 becomes Day 3.
        source = Regex.Replace(source, "第\\s*(\\d+)\\s*(交易日|试玩日|天)", "Day $1");
        // Replaces longest keys first. So 当前手牌上限 becomes Hand limit as a whole, instead of 手牌上限
        // being replaced first and leaving 当前 in front.
        foreach (var pair in replacements) source = source.Replace(pair.Key, pair.Value);
        // Converts the full-width punctuation left over after substitution to ASCII punctuation
        // with spacing.
        return source.Replace("，", ", ").Replace("。", ".").Replace("：", ": ").Replace("／", " / ").Replace("；", "; ");
    }

    /// <summary>
    /// Static initializers run in declaration order, so this must stay below Words. Placed above
    /// it, the sort would read a null dictionary.
    /// </summary>
    private static KeyValuePair<string, string>[] replacements = Words.OrderByDescending(p => p.Key.Length).ToArray();

    /// <summary>
    /// Forces a rescan now instead of waiting up to 0.4 s, so a language switch shows at once.
    /// </summary>
    public static void RefreshAll()
    {
        nextScan = 0f;
        Tick();
    }

    public static void Tick()
    {
        // A full scene search is costly, so it runs at most every 0.4 s. Unscaled time keeps scans
        // going while the time scale is zero.
        if (Time.unscaledTime >= nextScan)
        {
            // Includes inactive objects so hidden panels are already translated when they open.
            visible = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            // Unity's equality reports destroyed components as null. Those keys are copied to an
            // array first because the dictionary cannot change while it is being enumerated.
            foreach (var stale in texts.Keys.Where(t => t == null).ToArray()) texts.Remove(stale);
            nextScan = Time.unscaledTime + .4f;
        }
        bool english = GamePreferences.English;
        foreach (var text in visible)
        {
            if (text == null) continue;
            if (!texts.TryGetValue(text, out var state)) texts.Add(text, state = new TextState(text));
            string current = text.text;
            // A string that matches neither the last output nor the stored source was written by
            // the game, so it becomes the new source. This keeps translation working when the game
            // updates a label.
            if (current != state.Output && current != state.Source) state.Source = current;
            string translated = english ? Translate(state.Source) : state.Source;
            // Assigns only on change, so an unchanged label's mesh is not rebuilt every Tick.
            if (current != translated) text.text = translated;
            state.Output = translated;
            if (english && translated != state.Source)
            {
                // Records the enabled flag only on the first English change, so later passes don't
                // overwrite the pre-translation value.
                if (!state.Modified) state.Enabled = text.enabled;
                state.Modified = true;
                text.enableAutoSizing = true;
                // Autosizing can shrink English text down to half the original size. For example,
                // a 36-point label may range from 18 to 36 points.
                text.fontSizeMax = state.Size;
                text.fontSizeMin = state.Size * .5f;
            }
            else if (!english && state.Modified)
            {
                // In Chinese mode, restores sizing and the enabled flag from the values captured
                // in TextState, once per label.
                text.enableAutoSizing = state.Auto;
                text.fontSizeMin = state.Minimum;
                text.fontSizeMax = state.Maximum;
                text.enabled = state.Enabled;
                state.Modified = false;
            }
        }
        // Button sprites are handled only when both the shop and the front end exist, since the
        // front end's settings supply the replacement sprite.
        var shop = Scene4PlayableShop.Active;
        if (shop == null || GameFrontEnd.Active == null) return;
        foreach (var button in new[] { shop.BuyMode, shop.SellMode }.Concat(shop.Tabs ?? System.Array.Empty<Button>()))
        {
            // The extra null check catches a destroyed Image that still matched the type pattern.
            if (button == null || !(button.targetGraphic is Image image) || image == null) continue;
            var label = button.GetComponentInChildren<TMP_Text>(true);
            if (label == null) continue;
            if (english)
            {
                // Saves the original sprite only once, so later Ticks don't store the English
                // sprite over it.
                if (!spriteLabels.ContainsKey(image)) spriteLabels[image] = image.sprite;
                image.sprite = GameFrontEnd.Active.Settings.Button;
                // Forces the label on so the translated text shows on the replacement sprite.
                label.enabled = true;
            }
            else if (spriteLabels.TryGetValue(image, out var sprite))
            {
                // Restores the saved sprite and forgets it, so a later switch to English saves it
                // again.
                image.sprite = sprite;
                spriteLabels.Remove(image);
            }
        }
    }
}
