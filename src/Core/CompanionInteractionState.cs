namespace PeakCompanion.Core
{
    /// <summary>
    /// 伴侣的主行为状态。名字以小写形式出现在状态快照里（"hovering"、"griprescue"…）。
    /// </summary>
    public enum CompanionInteractionState
    {
        /// <summary>Hovering beside the player; the default state.</summary>
        Hovering,
        /// <summary>Held by the player (hug, first-person corner).</summary>
        Attached,
        /// <summary>In flight after the player threw it.</summary>
        Thrown,
        /// <summary>Flying back to the player after a throw, ping or stun.</summary>
        Returning,
        /// <summary>Flying to and looking at a ping (also the brief spot visit).</summary>
        PingInspecting,
        /// <summary>Leading the player along terrain-scan waypoints.</summary>
        Guiding,
        /// <summary>A move mode other than follow (ahead, high, orbit).</summary>
        MoveMode,
        /// <summary>Lending a hand at a ledge or pulling the player free of a trap.</summary>
        HelpingHand,
        /// <summary>Knocked about as a physics body after a hit.</summary>
        StunnedPhysics,
        /// <summary>Clutching a wall to catch a falling player.</summary>
        GripRescue,
        /// <summary>Merged into the player after the sacrifice revive.</summary>
        Merged
    }
}
