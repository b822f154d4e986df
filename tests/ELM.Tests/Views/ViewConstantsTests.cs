using ELM.View;
using Xunit;

namespace ELM.Tests.Views
{
    /// <summary>
    /// The naming rules run on strings only and touch no WPF type.
    /// </summary>
    public class ViewConstantsTests
    {
        [Fact]
        public void ATakenNameGetsTheNextFreeNumberAfterItsOwn()
        {
            var name = ViewConstants.findUniqueItemNameIfDuplicated("Strip3", new[] { "Strip3", "Strip4" }, out int index);

            Assert.Equal("Strip5", name);
            Assert.Equal(5, index);
        }

        [Fact]
        public void AFreeNameIsKeptAsItIs()
        {
            Assert.Equal("Stage", ViewConstants.findUniqueItemNameIfDuplicated("Stage", new[] { "Stage1" }, out int index));
            Assert.Equal(0, index);
        }
    }
}
