/*
 * Serializable catalog records for market fish, gear products and mechanism cards, edited in the
 * inspector, where the Min attributes keep prices, tiers and counts at or above their floor.
 */
using System;
using UnityEngine;

namespace Fishing.Shop
{
    [Serializable]
    public sealed class MarketFish { public string Id; public string DisplayName; public FishSpeciesDefinition Species; public Sprite Icon; [Min(1)]public int UnitPrice; [Min(0)]public int PreviewCount; }
    [Serializable]
    public sealed class ShopProduct
    {
        public string Id, DisplayName, Description;
        public Sprite Icon;
        public string IconFamily;
        [Min(0)] public int Tier;
        public ShopEquipmentStats Stats;
        public ShopProductKind Kind;
        public bool UpgradeByDifference;
        [Min(0)] public int DailyLimit;
        /// <summary>
        /// The controller parses Glyph as an integer seed for the gear slot; Repeatable lets a
        /// product be bought again once owned.
        /// </summary>
        [Min(0)]public int Price; public string Glyph; public bool Repeatable;
    }
    [Serializable]
    public sealed class MechanismCardInfo { public string Id, DisplayName, CollectionText, Description; public Sprite Icon; [Min(0)]public int Price; [Min(0)]public int Tier; }
}
