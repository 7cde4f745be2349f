namespace PeakCompanion.Core
{
    /// <summary>
    /// 「拉一把」一次会话的阶段。PhaseName 对外报作 "flying" / "waiting" / "pulling" / "unsticking" / "idle"。
    /// </summary>
    public enum HelpingHandPhase
    {
        /// <summary>No session; the controller does not drive the companion body.</summary>
        Idle,
        /// <summary>Flying up to the chosen ledge.</summary>
        FlyingToLedge,
        /// <summary>Holding out a hand at the ledge until the player grabs it or the wait runs out.</summary>
        WaitingAtLedge,
        /// <summary>Pulling the player up onto the ledge.</summary>
        PullingPlayer,
        /// <summary>Pulling the player free of a trap (web, flytrap).</summary>
        UnstickRescue
    }
}
