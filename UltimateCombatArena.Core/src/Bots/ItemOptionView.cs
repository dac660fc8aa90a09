/*
 * Holds what a bot sees of one offered item and the pick it returns: an index, a reroll flag, the
 * best score found and a reason.
 */
using System.Collections.Generic;
using UltimateCombatArena.Core.Chests;

namespace UltimateCombatArena.Core.Bots
{
    public sealed class ItemOptionView
    {
        public ItemOptionView(DropCategory category, string key, IReadOnlyCollection<string> tags, int owned)
        {
            Category = category;
            Key = key;
            // Tags keeps the given collection itself; it is not copied here.
            Tags = tags;
            Owned = owned;
        }

        public DropCategory Category { get; }
        public string Key { get; }
        public IReadOnlyCollection<string> Tags { get; }
        /// <summary>
        /// The owned count passed in by the caller.
        /// </summary>
        public int Owned { get; }
    }

    public sealed class ItemPick
    {
        public ItemPick(int index, bool reroll, double bestScore, string reason)
        {
            Index = index;
            Reroll = reroll;
            BestScore = bestScore;
            Reason = reason;
        }

        public int Index { get; }
        public bool Reroll { get; }
        public double BestScore { get; }
        public string Reason { get; }
    }
}
