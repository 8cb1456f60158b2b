using System.Collections.Generic;
using System.Linq;
using tasker;
using Xunit;

namespace CalvaRex.Tests
{
    /// <summary>
    /// The playback of a recording as AddMethod writes it: its steps and the waits between them.
    /// </summary>
    public class RecordingTests
    {
        [Fact]
        public void RecordingSplitIntoStepsWithTheirWaits()
        {
            var steps = new MethodLibary().getRecordingSteps("1200×LControlKey++C÷1500×10|20÷1520×mlc÷2000×mw-120÷");

            Assert.Equal(new[] { 1200L, 300L, 20L, 480L }, steps.Select(s => s.Key));
            Assert.Equal(new[] { "LControlKey++C", "10|20", "mlc", "mw-120" }, steps.Select(s => s.Value));
        }
    }
}
