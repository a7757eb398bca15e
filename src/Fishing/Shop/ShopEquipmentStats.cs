/*
 * Serializable stat block attached to a shop product, plus static helpers that turn a product into
 * Chinese UI text. Both helpers switch on the product's IconFamily string and read the stats only
 * when Stats is present and Configured. Otherwise Description returns the product's own
 * Description and LevelText returns just the tier and family line. Line depth comes from
 * FishingEquipment.MaximumDepthForLine and is printed as a whole number.
 */
using System;
using UnityEngine;

namespace Fishing.Shop
{
    [Serializable]
    public sealed class ShopEquipmentStats
    {
        /// <summary>
        /// Gate for the text helpers: while false, every other field here is ignored.
        /// </summary>
        public bool Configured;
        [Range(0, 14)] public int PowerLevel;
        [Range(0, 100)] public int PowerWeightPercent;
        [Min(0)] public int TapGainPercent;
        [Range(0, 100)] public int MistakeReductionPercent;
        [Min(0)] public int LineLength;
        [Min(0)] public int SuccessfulCatches;
        [Min(0)] public int Capacity;
        [Tooltip("Number of extra trading days after the catch day; tank ownership activates storage automatically.")]
        [Min(0)] public int MaxStorageDays;
        [Range(0, 100)] public int FreshnessLossReductionPercent;
        public bool RevealsNextDayDemand;
        [Min(0)] public int MaintenanceCredit;
        [Range(0, 90)] public int RushTimeReductionPercent;
    }

    public static class ShopEquipmentPresentation
    {
        /// <summary>
        /// Expects a non-null product, since Stats is read without a check; families with no case,
        /// such as meal, fall back to the product's own Description.
        /// </summary>
        public static string Description(ShopProduct product)
        {
            ShopEquipmentStats stats = product.Stats;
            if (stats == null || !stats.Configured) return product.Description;
            switch (product.IconFamily)
            {
                case "rod":
                    return "渔力等级" + stats.PowerLevel + "，按" + stats.PowerWeightPercent + "%权重影响综合渔力与钓鱼难度。";
                case "hook":
                    // A hook whose two percentages are both zero gets the standard-QTE text
                    // instead of a +0% line.
                    if (stats.TapGainPercent != 0 || stats.MistakeReductionPercent != 0)
                        return "QTE有效按键收益+" + stats.TapGainPercent + "%，误按惩罚减少" + stats.MistakeReductionPercent + "%。";
                    return "QTE采用标准按键收益与误按惩罚，无额外加成。";
                case "bait":
                    return "饵料等级" + stats.PowerLevel + "，渔力权重" + stats.PowerWeightPercent + "%；先选数量再拖入装备栏，每成功钓获一条消耗一份。";
                case "line":
                    // The "0" format drops decimals by rounding, so a depth of 12.6 prints as 13.
                    return "线长" + stats.LineLength + "米，最大作钓深度"
                        + FishingEquipment.MaximumDepthForLine(stats.LineLength).ToString("0")
                        + "米；达到上限无法继续下潜，耐用" + stats.SuccessfulCatches + "次。";
                case "tank":
                    return "购买即生效，不占装备槽；不限鱼数，可跨日保鲜" + stats.MaxStorageDays + "天，到期清空。";
                case "strong_arm":
                    return "装备到特殊物品槽后，QTE前每次挣扎时间缩短" + stats.RushTimeReductionPercent + "%；不缩短操作窗口。";
                case "backpack":
                    return "每次出海鱼获上限" + stats.Capacity + "条；跨日保存需水箱，无水箱每日清空。";
                case "repair":
                    // The daily limit comes from the product, not from the stats block.
                    return "抵扣" + stats.MaintenanceCredit + "金币维护费；每日限购" + product.DailyLimit + "份。";
                default:
                    return product.Description;
            }
        }

        /// <summary>
        /// Builds a first line from an optional tier prefix plus a family label, and adds one
        /// family-specific second line when the stats are configured.
        /// </summary>
        public static string LevelText(ShopProduct product)
        {
            string family;
            switch (product.IconFamily)
            {
                case "rod": family = "鱼竿"; break;
                case "hook": family = "鱼钩"; break;
                case "bait": family = "鱼饵"; break;
                case "line": family = "鱼线"; break;
                case "tank": family = "水箱"; break;
                case "backpack": family = "背包"; break;
                case "meal": family = "料理 · 对应鱼种QTE保障"; break;
                case "strong_arm": family = "特殊装备 · 麒麟臂"; break;
                default:
                    // Unlisted families are labelled by Kind: Skill and Supply get their own
                    // labels, and Gear, Storage and Special all get the storage label.
                    family = product.Kind == ShopProductKind.Skill ? "技能 · 逐级付费"
                        : product.Kind == ShopProductKind.Supply ? "补给" : "储物";
                    break;
            }
            // Tier 0 or below omits the prefix; Tier 2 on a rod gives "Lv.2 · 鱼竿".
            string level = (product.Tier > 0 ? "Lv." + product.Tier + " · " : "") + family;
            ShopEquipmentStats stats = product.Stats;
            if (stats != null && stats.Configured)
            {
                // Only these seven families get a second line; meal and unlisted families return
                // the first line alone even when configured.
                if (product.IconFamily == "rod") return level + "\n渔力等级 " + stats.PowerLevel;
                if (product.IconFamily == "bait") return level + "\n饵料等级 " + stats.PowerLevel;
                if (product.IconFamily == "hook") return level + "\nQTE操作加成";
                if (product.IconFamily == "line")
                    return level + "\n最大水深 " + FishingEquipment.MaximumDepthForLine(stats.LineLength).ToString("0") + " 米";
                if (product.IconFamily == "tank") return level + "\n自动保鲜 " + stats.MaxStorageDays + " 天 · 不限鱼数";
                if (product.IconFamily == "strong_arm")
                    return level + "\n装备后挣扎时间 -" + stats.RushTimeReductionPercent + "%";
                if (product.IconFamily == "backpack") return level + "\n本次鱼获上限 " + stats.Capacity;
            }
            return level;
        }
    }
}
