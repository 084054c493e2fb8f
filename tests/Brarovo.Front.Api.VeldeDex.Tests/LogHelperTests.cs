/*
 * Checks the text that PluginLogger writes to the host log: level, then the logger name and
 * calling method in brackets, then the message and an order tag. It also checks how ToTrimString
 * shortens a Guid. The tag shortens ids with ToTrimString, so the expected lines are built from
 * it.
 */
using System;
using System.Linq;
using Brarovo.Front.Api.VeldeDex.Extensions;
using Brarovo.Front.Api.VeldeDex.Logger;
using Stubs.Pos;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    [Collection("plugin")]
    public class LogHelperTests
    {
        private readonly PluginFixture f;

        public LogHelperTests(PluginFixture f)
        {
            this.f = f;
        }

        [Fact]
        public void PluginLogger_TagsLinesWithTheCallerAndTheOrder()
        {
            // The name given here appears before the calling method's name in every line.
            var logger = new PluginLogger("Tests");
            Order order = f.Host.CreateOrder(10);
            Guid kitchenOrder = Guid.Parse("0badc0de-1111-2222-3333-444455556666");
            string id = order.Id.ToTrimString();

            // A full order adds "(O #number-trimmedId)" after the message.
            logger.InfoOrder("Paid", order);
            Assert.Equal("INFO [Tests:PluginLogger_TagsLinesWithTheCallerAndTheOrder] Paid (O #" + order.Number + "-" + id + ")", Last());
            // With an empty message, the line holds only "O-" and the trimmed id, without
            // parentheses.
            logger.InfoOrder("", (Guid?)order.Id);
            Assert.Equal("INFO [Tests:PluginLogger_TagsLinesWithTheCallerAndTheOrder] O-" + id, Last());
            // A null id adds no tag.
            logger.WarnOrder("No id", (Guid?)null);
            Assert.Equal("WARN [Tests:PluginLogger_TagsLinesWithTheCallerAndTheOrder] No id", Last());
            // A kitchen order id uses the KO- prefix with the default four characters kept at each
            // end.
            logger.InfoKOrderId("Cooked", kitchenOrder);
            Assert.Equal("INFO [Tests:PluginLogger_TagsLinesWithTheCallerAndTheOrder] Cooked (KO-0bad..6666)", Last());
            // The exception's type and message follow the order tag.
            logger.ErrorOrder("Failed", order, new InvalidOperationException("boom"));
            Assert.StartsWith("ERROR [Tests:PluginLogger_TagsLinesWithTheCallerAndTheOrder] Failed (O #" + order.Number + "-" + id + ") System.InvalidOperationException: boom", Last());
        }

        private string Last()
        {
            // Filters on the logger name so other log lines are ignored.
            return f.Host.Log.Lines.Last(line => line.Contains("[Tests:"));
        }

        [Fact]
        public void ToTrimString_KeepsFirstAndLastCharacters_OrTheWholeGuidOutsideItsRange()
        {
            var id = Guid.Parse("3f2a0000-1111-2222-3333-444455559c1b");

            // The default keeps 4 characters at each end.
            Assert.Equal("3f2a..9c1b", id.ToTrimString());
            Assert.Equal("3f..1b", id.ToTrimString(2));
            // 17 from each end is 34 of the 36 characters, so the Guid is still cut; at 18 the two
            // ends would cover all of it, so the whole Guid comes back, as it also does for 0 and
            // -1.
            Assert.Equal("3f2a0000-1111-222..3333-444455559c1b", id.ToTrimString(17));
            Assert.Equal(id.ToString(), id.ToTrimString(18));
            Assert.Equal(id.ToString(), id.ToTrimString(0));
            Assert.Equal(id.ToString(), id.ToTrimString(-1));
        }
    }
}
