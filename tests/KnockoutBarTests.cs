using System.Threading.Tasks;
using TASKS;
using Xunit;

namespace Tests
{
    public class KnockoutBarTests
    {
        //The bar of the war image: a share of the points in the first 15 hours, then a ratio that the war's advance weighs
        [Theory]
        [InlineData(4000, 0, 5, 24)]
        [InlineData(0, 2000, 5, -18)]
        [InlineData(1500, 1500, 40, 0)]
        [InlineData(3000, 1000, 20, 33)]
        [InlineData(1000, 5000, 30, -102)]
        public async Task KnockoutBarFollowsTheLeadingAlliance(long attacker, long defender, int hours, int expected)
        {
            // Positive when the attacker leads, negative when the defender does. Equal points give
            // 0, and 1000 against 5000 at 30 hours goes past -100.
            Assert.Equal(expected, await new Tasks().CalculateKnockoutBar(attacker, defender, hours));
        }
    }
}
