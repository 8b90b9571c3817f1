/*
 * Checks that when two shutdown steps are started without a name and both throw, the result lists
 * each finished step and keeps both failures under the one shared name.
 */
using System;
using Sellevan.Dashboard.Engine.Lifecycle;
using Xunit;

namespace Dashboard.Tests.Engine
{
    public class ShutdownTests
    {
        [Fact]
        public void FailedStepsSharingANameAreAllReported()
        {
            ShutdownCoordinator steps = new ShutdownCoordinator(TimeSpan.FromSeconds(5));
            steps.Begin(null, () => { throw new InvalidOperationException("first"); });
            steps.Begin(null, () => { throw new InvalidOperationException("second"); });

            ShutdownResult result = steps.WaitAll();

            // Both unnamed steps are expected to be reported under the name step.
            Assert.Equal(new[] { "step", "step" }, result.Finished);
            Assert.Contains("first", result.Failed["step"]);
            Assert.Contains("second", result.Failed["step"]);
        }
    }
}
