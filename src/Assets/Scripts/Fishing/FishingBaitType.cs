/// <summary>饵料种类。</summary>
public enum FishingBaitType
{
    /// <summary>
    /// Zero member, so a default-initialised bait type reads as Universal.
    /// </summary>
    Universal = 0,
    Plankton = 1,
    Worm = 2,
    Shrimp = 3,
    SmallFish = 4,
    FishChunk = 5,
    Shellfish = 6,
    Lure = 7
}
