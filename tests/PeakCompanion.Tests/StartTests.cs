/*
 * Starts the plug-in through the test host, moves the player about 7.2 m away, and checks that
 * within 3 s the companion exists and has closed to between 0.5 and 3.5 m.
 */
using UnityEngine;
using Xunit;

namespace PeakCompanion.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartsThePlugInAndTheCompanionFollowsTheMovedPlayer()
        {
            using (var host = new TestHost())
            {
                host.Run(1f);
                Assert.NotNull(TestHost.Companion);

                host.Local.transform.position = new Vector3(6f, 0f, -4f);
                host.Run(3f);

                float distance = Vector3.Distance(TestHost.Companion.transform.position, host.Local.transform.position);
                Assert.InRange(distance, 0.5f, 3.5f);
            }
        }
    }
}
