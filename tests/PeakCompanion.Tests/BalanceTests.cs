/*
 * Checks how CompanionBalancePolicy.Resolve turns a CompanionConfig into rules: auto mode picks
 * the solo or co-op profile from the number of players in the room, while a mode set by name and
 * the co-op helping-hand setting override it. Each test builds its config on a fresh temporary
 * .cfg file and deletes that file in finally.
 */
using System;
using System.IO;
using BepInEx.Configuration;
using PeakCompanion.Config;
using PeakCompanion.Core;
using Photon.Pun;
using Xunit;

namespace PeakCompanion.Tests
{
    public class BalanceTests
    {
        private static CompanionConfig NewConfig(out string path)
        {
            // A GUID in the file name keeps each test's file apart; the true argument has BepInEx
            // write the file when it is created, so it must be deleted afterwards.
            path = Path.Combine(Path.GetTempPath(), "pc-balance-" + Guid.NewGuid().ToString("N") + ".cfg");
            return new CompanionConfig(new ConfigFile(path, true));
        }

        [Fact]
        public void AutoModeGivesTheSoloRulesAloneAndTheCoopRulesOnceATeammateJoins()
        {
            using (var host = new TestHost(startPlugin: false))
            {
                CompanionConfig config = NewConfig(out string path);
                try
                {
                    Assert.Equal("auto", config.BalanceMode.Value);

                    CompanionBalanceRules solo = CompanionBalancePolicy.Resolve(config);
                    Assert.Equal(CompanionBalanceProfile.SoloPartner, solo.Profile);
                    Assert.Equal(1, solo.PlayerCount);
                    Assert.True(solo.AllowAutoGliderDeploy);
                    Assert.Equal(4, solo.HelpingHandLedgeQuotaPerSegment);

                    // One remote player raises the count from 1 to 2, which switches auto to
                    // CoopBalanced: the auto glider is off and the ledge quota drops from 4 to 2.
                    PhotonNetwork.HostAddRemotePlayer("Mate");
                    CompanionBalanceRules coop = CompanionBalancePolicy.Resolve(config);
                    Assert.Equal(CompanionBalanceProfile.CoopBalanced, coop.Profile);
                    Assert.Equal(2, coop.PlayerCount);
                    Assert.True(coop.IsMultiplayerRoom);
                    Assert.False(coop.AllowAutoGliderDeploy);
                    Assert.Equal(5.5f, coop.HandPlacedToolMaxRange);
                    Assert.Equal(2, coop.HelpingHandLedgeQuotaPerSegment);
                    Assert.Equal(20f, coop.HelpingHandTeammateYieldMeters);

                    // A mode set by name holds whatever the room.
                    config.BalanceMode.Value = " Solo ";
                    // Surrounding spaces and capital letters are accepted: " Solo " still resolves
                    // to SoloPartner with a teammate in the room.
                    Assert.Equal(CompanionBalanceProfile.SoloPartner, CompanionBalancePolicy.Resolve(config).Profile);
                }
                finally
                {
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void CoopTrapOnlyModeAllowsUnstickButNoLedgeLift()
        {
            CompanionConfig config = NewConfig(out string path);
            try
            {
                config.BalanceMode.Value = "coop";
                config.CoopHelpingHandMode.Value = "trap";
                config.HelpingHandTier.Value = "relaxed";

                // Trap-only mode keeps unstick help but removes the ledge lift, so the ledge quota
                // and escort uses are 0 even with the relaxed tier.
                CompanionBalanceRules rules = CompanionBalancePolicy.Resolve(config);

                Assert.Equal(CoopHelpingHandMode.TrapOnly, rules.CoopHelpingHandMode);
                Assert.True(rules.AllowHelpingHand);
                Assert.True(rules.AllowHelpingHandUnstick);
                Assert.False(rules.AllowHelpingHandLedge);
                Assert.Equal(0, rules.HelpingHandLedgeQuotaPerSegment);
                Assert.Equal(0, rules.HelpingHandEscortMaxUses);
                Assert.Equal(10f, rules.HelpingHandUnstickTeammateYieldMeters);
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
