using ASTROMIRA_WPF;
using Xunit;

namespace AstroMira.Tests
{
    public class FocusStepTests
    {
        [Fact]
        public void FocusFileLineListsTheStepFieldsInOrder()
        {
            // WriteAllSteps writes one such line per step into Focusing/focus.txt.
            FocusStep step = new FocusStep(10400, 2, "IN", 14000, 400, 9000000, 22500, 1200);

            Assert.Equal("10400;2;IN;14000;400;9000000;22500;1200", step.ToString());
        }
    }
}
