/*
 * Stores tunable playtest numbers for the shop scene as a ScriptableObject asset, along with a
 * table of card rules identified by string Id. Each rule pairs an effect kind with an Amount whose
 * meaning depends on that effect. For example, FlatScore uses 2 as points to add, while
 * ScoreMultiplier uses 1.15 as a factor. Rule(id) finds an entry by its Id.
 */
using System;
using UnityEngine;

namespace Fishing.Shop
{
    /// <summary>
    /// Marked Serializable so that Unity stores the CardRules array in the asset and shows it in
    /// the inspector.
    /// </summary>
    [Serializable]
    public sealed class PlaytestCardRule
    {
        public string Id;
        public string Description;
        public PlaytestCardEffect Effect;
        public float Amount;
    }

    /// <summary>
    /// Adds an entry to the Create Asset menu for making a settings asset.
    /// </summary>
    [CreateAssetMenu(menuName = "Fishing/Shop/Manual scene playtest settings")]
    public sealed class Scene4PlaytestConfig : ScriptableObject
    {
        [Header("Playtest parameters, not approved economy balance")]
        [Range(0, 100)] public int GearResalePercent = 50;
        [Range(0, 100)] public int CardResalePercent = 50;
        /// <summary>
        /// The inspector range keeps this value between 50 and 60.
        /// </summary>
        [Range(50, 60)] public int FailurePercent = 60;
        public int[] FirstFiveTargets = { 10, 12, 14 };
        /// <summary>
        /// Min(1) keeps the step positive in the inspector.
        /// </summary>
        [Min(1)] public int PressureOverflowStep = 8;
        public int[] PhaseTargets = { 31, 46, 61, 42, 63, 84, 58, 86, 115, 73, 110, 146 };
        public int[] PointLimits = { 21, 31, 41, 51 };
        /// <summary>
        /// These initialisers give the defaults for a newly created asset. A saved asset keeps its
        /// own serialized values instead. Two entries share ExtraHandSlot, so only Id tells them
        /// apart.
        /// </summary>
        public PlaytestCardRule[] CardRules = {
            new PlaytestCardRule { Id = "draw_slot", Description = "消耗后永久提高每轮可抽牌上限1张，最多6张", Effect = PlaytestCardEffect.ExtraHandSlot, Amount = 1 },
            new PlaytestCardRule { Id = "gloves", Description = "安全收手时本轮 +2 分", Effect = PlaytestCardEffect.FlatScore, Amount = 2 },
            new PlaytestCardRule { Id = "steady_hand", Description = "安全收手得分 ×1.15", Effect = PlaytestCardEffect.ScoreMultiplier, Amount = 1.15f },
            new PlaytestCardRule { Id = "shoal_effect", Description = "相同牌面等级组点数 ×1.5", Effect = PlaytestCardEffect.SameRankBonus, Amount = 1.5f },
            new PlaytestCardRule { Id = "fair_wind", Description = "同点数、不同牌面等级且花色不同的组合点数贡献 ×2", Effect = PlaytestCardEffect.SamePointDifferentSuitBonus, Amount = 2f },
            new PlaytestCardRule { Id = "regular_customer", Description = "J/Q/K 鱼牌点数贡献 ×1.5", Effect = PlaytestCardEffect.FaceBonus, Amount = 1.5f },
            new PlaytestCardRule { Id = "tiger_descent", Description = "至少两张人头牌时其贡献 ×2", Effect = PlaytestCardEffect.TigerBonus, Amount = 2f },
            new PlaytestCardRule { Id = "prepared", Description = "每笔可选一轮：该轮可抽牌上限+1，最多7张", Effect = PlaytestCardEffect.ExtraHandSlot, Amount = 1 },
            new PlaytestCardRule { Id = "keep_in_reserve", Description = "新牌爆点时取消该牌并安全收手", Effect = PlaytestCardEffect.KeepInReserve, Amount = 1 },
            new PlaytestCardRule { Id = "last_stand", Description = "第三轮安全收手得分 ×1.5", Effect = PlaytestCardEffect.LastStandBonus, Amount = 1.5f },
            new PlaytestCardRule { Id = "well_planned", Description = "首张牌面等级的点数贡献 ×2", Effect = PlaytestCardEffect.PlannedRankBonus, Amount = 2f },
            new PlaytestCardRule { Id = "inner_calm", Description = "接近阶段上限安全收手额外 +5 分", Effect = PlaytestCardEffect.InnerCalmBonus, Amount = 5f },
            new PlaytestCardRule { Id = "pearl_treasure", Description = "三张相同牌面等级组点数 ×2", Effect = PlaytestCardEffect.PearlTreasureBonus, Amount = 2f }
        };

        /// <summary>
        /// Array.Find returns the first rule with a matching Id. It returns null when there is no
        /// match.
        /// </summary>
        public PlaytestCardRule Rule(string id) { return Array.Find(CardRules, r => r.Id == id); }
    }
}
