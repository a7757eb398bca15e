/*
 * Enums for the shop: phases of a Draw21 round, playing card suits, card effect kinds, shop pages
 * and product kinds. Every member has an explicit value, so reordering members keeps stored
 * integers stable, and the zero member of each is what an unset field holds.
 */
namespace Fishing.Shop
{
    public enum Draw21Phase
    {
        AwaitingAction = 0,
        RoundResolved = 1,
        Succeeded = 2,
        Failed = 3
    }

    public enum PlayingSuit
    {
        Clubs = 0,
        Diamonds = 1,
        Hearts = 2,
        Spades = 3
    }

    public enum PlaytestCardEffect
    {
        FlatScore = 0,
        ScoreMultiplier = 1,
        FirstBust = 2,
        FourCards = 3,
        ValueMultiplier = 4,
        SameRankBonus = 5,
        SamePointDifferentSuitBonus = 6,
        FaceBonus = 7,
        TigerBonus = 8,
        ExtraHandSlot = 9,
        KeepInReserve = 10,
        LastStandBonus = 11,
        PlannedRankBonus = 12,
        InnerCalmBonus = 13,
        PearlTreasureBonus = 14
    }

    public enum ShopPage
    {
        Catch = 0,
        Gear = 1,
        Cards = 2
    }

    public enum ShopProductKind
    {
        Gear = 0,
        Supply = 1,
        Storage = 2,
        Skill = 3,
        Special = 4
    }
}
