using System;
using HarmonyLib;
using UnityEngine;

namespace Guilds
{
    /// <summary>
    /// Guild permissions, as a bitmask.
    /// </summary>
    [Flags]
    public enum Perm
    {
        None = 0,
        Invite = 1 << 0,
        Kick = 1 << 1,
        Promote = 1 << 2,
        EditInfo = 1 << 3,
        ManageRanks = 1 << 4,
        VaultDeposit = 1 << 5,
        VaultItems = 1 << 6,
        VaultCoins = 1 << 7,
        ViewLog = 1 << 8,
        WardAccess = 1 << 9,
        BindWard = 1 << 10,
        Chat = 1 << 11,
        Banner = 1 << 12,
        MapPins = 1 << 13,
        Buildings = 1 << 14,
        Diplomacy = 1 << 15,
        /// <summary>
        /// All sets every bit from 0 to 15, i.e. 0xFFFF; a permission added at bit 16 or above is
        /// not covered by All until this value changes.
        /// </summary>
        All = (1 << 16) - 1
    }

    /// <summary>
    /// Guild logbook entry kinds.
    /// </summary>
    public enum LogKind
    {
        Created,
        Joined,
        Left,
        Kicked,
        Promoted,
        Demoted,
        Leader,
        Info,
        Ranks,
        ItemIn,
        ItemOut,
        CoinsIn,
        CoinsOut,
        Invited,
        Applied,
        Declined,
        Knowledge,
        Renamed,
        LevelUp,
        Upgrade,
        Achievement,
        Donation,
        BannerPlaced,
        BannerLost,
        BossFirst,
        Building,
        Diplomacy
    }

    /// <summary>Diplomatic state between two guilds.</summary>
    public enum Relation
    {
        Neutral,
        Ally,
        War
    }

    /// <summary>
    /// Pending diplomatic proposal between two guilds.
    /// </summary>
    public enum Proposal
    {
        None,
        Alliance,
        Peace
    }

    /// <summary>
    /// Cross-guild diplomatic action.
    /// </summary>
    public enum DiploOp
    {
        ProposeAlliance,
        Cancel,
        Accept,
        Decline,
        BreakAlliance,
        DeclareWar,
        OfferPeace
    }

    /// <summary>
    /// Rank mutation.
    /// </summary>
    public enum RankOp
    {
        Save,
        Add,
        Remove,
        MoveUp,
        MoveDown
    }

    /// <summary>
    /// Guild language.
    /// </summary>
    public enum GuildLanguage
    {
        English,
        Polish
    }
}
