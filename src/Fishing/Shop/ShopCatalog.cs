/*
 * Asset that stores the shop's fish, products, mechanism card pool and card face sprites, together
 * with preview economy numbers and daily market swing bounds. Each Find method scans its array in
 * order and returns the first non-null entry whose Id equals the argument, or null when none does.
 */
using System;
using UnityEngine;

namespace Fishing.Shop
{
    [CreateAssetMenu(menuName = "Fishing/Shop/Scene4 Catalog", fileName = "Scene4Catalog")]
    public sealed class ShopCatalog : ScriptableObject
    {
        public MarketFish[] Fish = Array.Empty<MarketFish>();
        public ShopProduct[] Products = Array.Empty<ShopProduct>();
        public MechanismCardInfo[] MechanismPool = Array.Empty<MechanismCardInfo>();
        public Sprite[] PlayingCardFaces = new Sprite[52];

        [Header("Isolated preview economy; not a validated balance table")]
        public int PreviewCoins = 600;
        public int PreviewMaintenance = 45;
        public int PreviewReserve = 180;
        public int PreviewCardDrawPrice = 60;

        [Header("Daily market price movement")]
        [Range(0.5f, 1f)] public float MarketSwingMin = 0.85f;
        [Range(1f, 1.5f)] public float MarketSwingMax = 1.15f;
        [Tooltip("Integration targets only. New-rule onboarding balance is still pending.")]
        public int[] PreviewTargets = { 24, 30, 36 };

        public MarketFish FindFish(string id)
        {
            return Array.Find(Fish, item => item != null && item.Id == id);
        }

        public ShopProduct FindProduct(string id)
        {
            return Array.Find(Products, item => item != null && item.Id == id);
        }

        public MechanismCardInfo FindMechanism(string id)
        {
            return Array.Find(MechanismPool, item => item != null && item.Id == id);
        }
    }
}
