namespace PeakCompanion.Core;

/// <summary>
/// Result of <see cref="FallLethalityEstimator.Evaluate"/>: whether the current airborne segment
/// would end in lethal fall damage, and the figures that decided it.
/// </summary>
public sealed class FallRiskAssessment
{
    public int Ascent;
    public float FallDamageMultiplier;
    public bool HasParachute;
    public float PermanentStatusSum;
    /// <summary>Distance down to the ground below the player (the ray length when nothing was hit).</summary>
    public float GroundClearanceMeters;
    public bool HitGround;
    public float EstimatedFallSeconds;
    public float EstimatedImpactSpeed;
    public float PredictedFallInjury;
    /// <summary>Permanent status sum after the predicted injury; 1 or more is death.</summary>
    public float ProjectedPermanentSum;
    public bool IsLethal;
}
