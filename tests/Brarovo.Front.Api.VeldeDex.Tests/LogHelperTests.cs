using System;
using Brarovo.Front.Api.VeldeDex.Extensions;
using Xunit;

namespace Brarovo.Front.Api.VeldeDex.Tests
{
    public class LogHelperTests
    {
        [Fact]
        public void ToTrimString_KeepsFirstAndLastCharacters_OrTheWholeGuidOutsideItsRange()
        {
            var id = Guid.Parse("3f2a0000-1111-2222-3333-444455559c1b");

            Assert.Equal("3f2a..9c1b", id.ToTrimString());
            Assert.Equal("3f..1b", id.ToTrimString(2));
            Assert.Equal("3f2a0000-1111-222..3333-444455559c1b", id.ToTrimString(17));
            Assert.Equal(id.ToString(), id.ToTrimString(18));
            Assert.Equal(id.ToString(), id.ToTrimString(0));
            Assert.Equal(id.ToString(), id.ToTrimString(-1));
        }
    }
}
