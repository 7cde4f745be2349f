/*
 * Checks the terrain and risk helpers on their own, with the plug-in not started, against the test
 * world's wall and a thin wall that one test builds. Two tests push points out of colliders on the
 * terrain mask and check that the result is clear and on the expected side. The other two set a
 * character's data fields by hand, then evaluate how lethal a fall would be and how far the
 * character can reach on a climb. The reach found is then handed to the terrain scanner, which
 * must find a ledge inside it.
 */
using PeakCompanion.Core;
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    public class TerrainTests
    {
        // The example world's wall: x -5..5, y 0..6, z 8..10, on the terrain layer.
        private const float WallFrontZ = 8f;

        [Fact]
        public void PointInsideAWallIsPushedOutOfIt()
        {
            using (var host = new TestHost(startPlugin: false))
            {
                // The point is 0.2 m behind the wall's front face, so a 0.3 m sphere there
                // overlaps the wall.
                var inside = new Vector3(0f, 3f, WallFrontZ + 0.2f);
                Assert.True(Physics.CheckSphere(inside, 0.3f, TerrainClearanceHelper.GetTerrainMask()));

                // With no safe point given, only the Vector3.back hint steers the push, and the
                // nearest way out is through the front face.
                Vector3 pushed = TerrainClearanceHelper.PushOutOfTerrain(inside, null, Vector3.back, 0.3f);

                // 0.29 is slightly less than the 0.3 radius used for the push, so a point left
                // exactly on the surface still passes.
                Assert.False(Physics.CheckSphere(pushed, 0.29f, TerrainClearanceHelper.GetTerrainMask()));
                // Out through the near face, not through the top or the far side.
                Assert.InRange(pushed.z, WallFrontZ - 0.6f, WallFrontZ - 0.29f);
                Assert.InRange(pushed.y, 2.5f, 3.5f);
            }
        }

        [Fact]
        public void PathFromASafePointThroughAThinWallStopsOnTheNearSide()
        {
            using (var host = new TestHost(startPlugin: false))
            {
                // A thin wall, x 19.9..20.1; the target behind it is itself clear of terrain.
                var wall = new GameObject("ThinWall");
                wall.layer = 6;
                wall.transform.position = new Vector3(20f, 2f, 0f);
                wall.AddComponent<BoxCollider>().size = new Vector3(0.2f, 4f, 4f);
                var safe = new Vector3(18.5f, 2f, 0f);
                var behind = new Vector3(21f, 2f, 0f);

                // The target behind the wall is already clear of terrain, so pushing alone would
                // leave it there. The safe point makes the helper keep the path from it clear,
                // which pulls the result back to the near side.
                Vector3 result = TerrainClearanceHelper.PushOutOfTerrain(behind, safe, Vector3.left, 0.3f);

                // The upper bound, 19.6, is the wall's near face (19.9) minus the 0.3 radius.
                Assert.InRange(result.x, 19.2f, 19.9f - 0.3f);
                Assert.True(TerrainClearanceHelper.IsSegmentUnobstructed(safe, result));
            }
        }

        [Fact]
        public void LongFallOntoTheGroundIsLethalAndAShortOneIsNot()
        {
            using (var host = new TestHost(startPlugin: false))
            {
                host.Run(0.1f);
                Character local = host.Local;
                local.data.isGrounded = false;

                // At 3 m up the reported clearance is checked at 3.4 to 3.7 m, and a drop of that
                // size is not lethal.
                local.transform.position = new Vector3(0f, 3f, -4f);
                FallRiskAssessment shortFall = FallLethalityEstimator.Evaluate(local);
                Assert.True(shortFall.HitGround);
                Assert.InRange(shortFall.GroundClearanceMeters, 3.4f, 3.7f);
                Assert.False(shortFall.IsLethal);

                local.transform.position = new Vector3(0f, 100f, -4f);
                FallRiskAssessment longFall = FallLethalityEstimator.Evaluate(local);
                Assert.True(longFall.HitGround);
                // The failure message prints the predicted injury, impact speed and fall time, so
                // a changed threshold can be read from the output.
                Assert.True(longFall.IsLethal, $"injury {longFall.PredictedFallInjury}, {longFall.EstimatedImpactSpeed} m/s after {longFall.EstimatedFallSeconds} s");

                // The same long fall with the companion's glider open is harmless.
                Assert.False(FallLethalityEstimator.Evaluate(local, companionHasGlider: true).IsLethal);
            }
        }

        [Fact]
        public void TiredClimberOnTheWallFindsTheLedgeBeyondItsReachButWithinAPull()
        {
            using (var host = new TestHost(startPlugin: false))
            {
                host.Run(0.1f);
                Character local = host.Local;
                // Hanging on the wall's face 2 m up (centre 3 m), facing it, with 30% stamina.
                local.transform.position = new Vector3(0f, 2f, WallFrontZ - 0.35f);
                // The position written just above puts the player 0.35 m in front of the face.
                // These flags make the character count as airborne and climbing that face.
                local.data.isGrounded = false;
                local.data.isClimbing = true;
                local.data.climbNormal = Vector3.back;
                local.data.lookDirection_Flat = Vector3.forward;
                local.data.currentStamina = 0.3f;

                // The height passed to Evaluate (2.7) is used as it stands; the bounds below are
                // checked against the reach it returns.
                ClimbReachAssessment reach = ClimbReachEstimator.Evaluate(local, 2.7f);
                // The out reason becomes the assertion message, so a failure to find a ledge says
                // why.
                Assert.True(TerrainScanner.TryFindNearbyHelpingLedge(local, null, reach, true, out TerrainScanner.HelpingLedgeCandidate ledge, out string reason), reason);

                // The ledge is the wall's top, 3 m above the centre: out of reach alone, within
                // reach with a pull.
                Assert.InRange(ledge.HeightAboveCenter, 2.7f, 3.3f);
                // Together these two checks place the ledge above a solo climb but no higher than
                // the cap that allows for a pull.
                Assert.True(reach.RegularSoloClimbHeightMeters < ledge.HeightAboveCenter);
                Assert.True(reach.EffectiveLedgeCapMeters >= ledge.HeightAboveCenter);
            }
        }
    }
}
