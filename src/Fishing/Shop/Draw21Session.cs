/*
 * A full deck of ranks 1 to 13 per suit is shuffled from the seed; then up to three rounds are
 * played. Hit draws the top card and may end the round by a bust or by reaching the point limit
 * exactly, Stand ends it with StandScore, and NextRound clears the hand after a resolved round.
 * Resolve adds each round's score to BankedScore and ends the session as Succeeded once the bank
 * reaches Target, or Failed after the last round. Draw21Modifiers, fixed at construction, change
 * the limit, hand size and scoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fishing.Shop
{
    /// <summary>Mechanism-card bonuses fixed when a bargain starts.</summary>
    public sealed class Draw21Modifiers
    {
        public int Flat;
        /// <summary>
        /// Applied after the card values, flat and bonus points are summed.
        /// </summary>
        public decimal Multiplier = 1m;
        public int FirstBustBonus;
        public int FourCardBonus;
        public int PointLimit = 21;
        /// <summary>
        /// Base hand size; the session adds one for a prepared extra slot and caps the result at 7.
        /// </summary>
        public int MaxHandCards = 3;
        public bool SameRankBonus, SamePointDifferentSuitBonus, FaceBonus, TigerBonus;
        public bool LastStandBonus, InnerCalmBonus, PearlTreasureBonus;
        public bool ExtraHandSlot, KeepInReserve, PlannedRankBonus;
        /// <summary>
        /// A negative value makes the first card in hand the planned rank.
        /// </summary>
        public int PlannedRank = -1;
    }

    public sealed class Draw21Card
    {
        internal readonly PlayingSuit Suit;
        internal readonly int Rank;
        internal Draw21Card(PlayingSuit suit, int rank) { Suit = suit; Rank = rank; }
        /// <summary>
        /// Face cards count 10 and an ace, rank 1, counts 1; a queen, rank 12, gives 10.
        /// </summary>
        internal int Points { get { return Math.Min(Rank, 10); } }
        /// <summary>
        /// Each suit takes 13 consecutive indices; for a suit whose enum value is 1, an ace gives
        /// 13.
        /// </summary>
        public int SpriteIndex { get { return (int)Suit * 13 + Rank - 1; } }
        internal bool IsFace { get { return Rank > 10; } }
    }

    /// <summary>The 21-point bargaining game: start empty-handed, draw or stand, at most three rounds,
    /// no discards. The deck order depends on the seed alone, so a saved bargain replays from its actions.</summary>
    public sealed class Draw21Session
    {
        const int Rounds = 3;
        const int ExactBonus = 10;
        readonly Draw21Modifiers modifiers;
        readonly List<Draw21Card> deck = new List<Draw21Card>();
        readonly List<Draw21Card> hand = new List<Draw21Card>();
        /// <summary>
        /// bustSeen limits FirstBustBonus to the first real bust of the session; reserveUsed and
        /// extraSlotUsed allow one use per session; extraSlotThisRound is cleared by NextRound.
        /// </summary>
        bool bustSeen, reserveUsed, extraSlotUsed, extraSlotThisRound;

        public Draw21Session(int target, int seed) : this(target, seed, new Draw21Modifiers()) { }

        public Draw21Session(int target, int seed, Draw21Modifiers modifiers)
        {
            Target = target;
            this.modifiers = modifiers;
            foreach (PlayingSuit suit in Enum.GetValues(typeof(PlayingSuit)))
                for (int rank = 1; rank <= 13; rank++) deck.Add(new Draw21Card(suit, rank));
            var random = new Random(seed);
            // Fisher-Yates: Next(i + 1) picks j from 0 to i, so the order depends only on the seed
            // and the suit order.
            for (int i = deck.Count - 1; i > 0; i--) { int j = random.Next(i + 1); var card = deck[i]; deck[i] = deck[j]; deck[j] = card; }
            Round = 1;
            Phase = Draw21Phase.AwaitingAction;
        }

        public int Target { get; private set; }
        public int Round { get; private set; }
        public Draw21Phase Phase { get; private set; }
        public IReadOnlyList<Draw21Card> Hand { get { return hand; } }
        public int BankedScore { get; private set; }
        public int LastRoundScore { get; private set; }
        public bool LastRoundBusted { get; private set; }
        public int RemainingCards { get { return deck.Count; } }
        public int PointLimit { get { return modifiers.PointLimit; } }
        /// <summary>
        /// With the default 3 and a prepared slot this gives 4 for the current round.
        /// </summary>
        public int MaxHandCards { get { return Math.Min(7, modifiers.MaxHandCards + (extraSlotThisRound ? 1 : 0)); } }
        public int PointTotal { get { return hand.Sum(c => c.Points); } }
        public bool IsComplete { get { return Phase == Draw21Phase.Succeeded || Phase == Draw21Phase.Failed; } }
        public bool CanStand { get { return Phase == Draw21Phase.AwaitingAction && hand.Count > 0; } }
        /// <summary>
        /// Usable once per session, at any point while the round awaits an action, as long as the
        /// size is below the cap.
        /// </summary>
        public bool CanPrepareExtraSlot { get { return modifiers.ExtraHandSlot && !extraSlotUsed && Phase == Draw21Phase.AwaitingAction && MaxHandCards < 7; } }

        /// <summary>What the current hand banks on a safe stand now.</summary>
        public int StandScore
        {
            get
            {
                // An empty hand banks 0.
                if (hand.Count == 0) return 0;
                int faces = hand.Count(c => c.IsFace);
                int plannedRank = modifiers.PlannedRank >= 0 ? modifiers.PlannedRank : hand[0].Rank;
                decimal score = 0m;
                foreach (Draw21Card card in hand)
                {
                    decimal value = card.Points;
                    // The count includes the card itself, so a pair gives 2 for each of its cards.
                    int sameRank = hand.Count(c => c.Rank == card.Rank);
                    if (modifiers.SameRankBonus && sameRank >= 2) value *= 1.5m;
                    // With both bonuses, each card of three of a kind is worth 1.5 × 2 = 3 times
                    // its points.
                    if (modifiers.PearlTreasureBonus && sameRank >= 3) value *= 2m;
                    // Needs another card with equal points but a different rank and suit, such as
                    // a 10 and a king of different suits.
                    if (modifiers.SamePointDifferentSuitBonus && hand.Any(c => c.Points == card.Points && c.Rank != card.Rank && c.Suit != card.Suit)) value *= 2m;
                    // With two or more faces the tiger doubling replaces the face bonus rather
                    // than adding to it.
                    if (card.IsFace && modifiers.TigerBonus && faces >= 2) value *= 2m;
                    else if (card.IsFace && modifiers.FaceBonus) value *= 1.5m;
                    if (modifiers.PlannedRankBonus && card.Rank == plannedRank) value *= 2m;
                    score += value;
                }
                score += modifiers.Flat;
                // With limit 21 and a total of 19 the gap is 2, which earns the +5.
                int gap = PointLimit - PointTotal;
                if (modifiers.InnerCalmBonus && gap >= 1 && gap <= 3) score += 5;
                if (hand.Count >= 4) score += modifiers.FourCardBonus;
                score *= modifiers.Multiplier;
                // Only a stand in the third round gets the extra 1.5.
                if (modifiers.LastStandBonus && Round == Rounds) score *= 1.5m;
                // Example: a pair of 7s with SameRankBonus gives 10.5 + 10.5 = 21 before rounding,
                // with no flat and a multiplier of 1.
                return TradeDraft.RoundCoins(score);
            }
        }

        public bool Hit()
        {
            // Drawing is refused once the hand holds MaxHandCards, or outside the action phase.
            if (Phase != Draw21Phase.AwaitingAction || hand.Count >= MaxHandCards) return false;
            hand.Add(deck[0]);
            deck.RemoveAt(0);
            if (PointTotal > PointLimit)
            {
                // The reserve is spent on the first bust only: the busting card is removed and the
                // round resolves as a stand with the rest. bustSeen stays false, so a later real
                // bust can still earn FirstBustBonus.
                if (modifiers.KeepInReserve && !reserveUsed)
                {
                    reserveUsed = true;
                    hand.RemoveAt(hand.Count - 1);
                    Resolve(StandScore, false);
                    return true;
                }
                // A real bust scores only FirstBustBonus, and only the first time in the session;
                // every later bust scores 0.
                int score = !bustSeen ? modifiers.FirstBustBonus : 0;
                bustSeen = true;
                Resolve(score, true);
            }
            else if (PointTotal == PointLimit) Resolve(StandScore + ExactBonus, false);
            return true;
        }

        public bool Stand()
        {
            if (!CanStand) return false;
            Resolve(StandScore, false);
            return true;
        }

        public bool NextRound()
        {
            // Only a resolved round can advance; a succeeded or failed session stays ended.
            if (Phase != Draw21Phase.RoundResolved) return false;
            Round++;
            hand.Clear();
            LastRoundBusted = false;
            extraSlotThisRound = false;
            Phase = Draw21Phase.AwaitingAction;
            return true;
        }

        public bool PrepareExtraCardSlot()
        {
            if (!CanPrepareExtraSlot) return false;
            extraSlotUsed = true;
            extraSlotThisRound = true;
            return true;
        }

        void Resolve(int score, bool busted)
        {
            LastRoundScore = score;
            BankedScore += score;
            LastRoundBusted = busted;
            // Success is checked first, so with Target 30 the rounds 12, 0 and 20 reach 32 in
            // round 3 and succeed rather than fail.
            Phase = BankedScore >= Target ? Draw21Phase.Succeeded : Round >= Rounds ? Draw21Phase.Failed : Draw21Phase.RoundResolved;
        }
    }
}
