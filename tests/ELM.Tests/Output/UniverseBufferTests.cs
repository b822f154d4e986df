using ELM.Model.Output;
using Xunit;

namespace ELM.Tests.Output
{
    /// <summary>
    /// A universe buffer decides which frames go out: only changed ones, over the changed range.
    /// </summary>
    public class UniverseBufferTests
    {
        private static readonly byte[] s_header = { 0xAA, 0xBB, 0xCC };

        [Fact]
        public void UnchangedFrameIsSkippedAndAChangeSendsUpToTheLastChangedChannel()
        {
            var buffer = new UniverseBuffer(s_header);
            buffer.incrementFixtures();
            // A new fixture forces the whole universe out once.
            Assert.True(buffer.isDirty());
            Assert.Equal(512, buffer.NbChannels);
            buffer.cleanDirty();

            Assert.False(buffer.isDirty());

            buffer.setBytes(10, 1, 2, 3);
            Assert.True(buffer.isDirty());
            Assert.Equal(13, buffer.NbChannels);
            // Channel data sits after the header, which stays as given.
            Assert.Equal(new byte[] { 0xAA, 0xBB, 0xCC }, buffer.Buffer[..3]);
            Assert.Equal(new byte[] { 1, 2, 3 }, buffer.Buffer[13..16]);
        }

        [Fact]
        public void UniverseWithoutFixturesGoesOutOnceAfterItsLastFixtureAndThenNoMore()
        {
            var buffer = new UniverseBuffer(s_header);
            buffer.incrementFixtures();
            buffer.cleanDirty();

            buffer.decrementFixtures();
            buffer.setAllChannelsToZero();
            Assert.True(buffer.isDirty());
            buffer.cleanDirty();

            buffer.setByte(0, 255);
            Assert.False(buffer.IsInUse);
            Assert.False(buffer.isDirty());
        }

        [Fact]
        public void SixteenBitValuesGoHighByteFirst()
        {
            var buffer = new UniverseBuffer(s_header);
            buffer.setShorts(4, 0x1234, 0xABCD, 0x00FF, 0xFF00);
            Assert.Equal(new byte[] { 0x12, 0x34, 0xAB, 0xCD, 0x00, 0xFF, 0xFF, 0x00 }, buffer.Buffer[7..15]);
        }
    }
}
