using System;
using System.Threading;
using Xunit;

namespace Dashboard.Tests.Driver
{
    /// <summary>Tests that use the processor's own paths (the token file, the database) run one at a time.</summary>
    [CollectionDefinition("Processor", DisableParallelization = true)]
    public class ProcessorCollection { }

    internal static class Wait
    {
        /// <summary>Polls until the condition holds, failing after the timeout.</summary>
        public static void For(Func<bool> condition, string what, int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }
    }
}
