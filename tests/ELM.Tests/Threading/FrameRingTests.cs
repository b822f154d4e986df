/*
 * Uses a ring of reusable frames, filled through a helper that takes a write slot, stamps a number
 * and publishes it. The tests show that a reader's lease pins its frame while the writer publishes
 * newer ones, that acquiring again gives the newest, and that the writer gets no slot while the
 * rest are pinned or published.
 */
using ELM.Model.Threading;
using Xunit;

namespace ELM.Tests.Threading
{
    public class FrameRingTests
    {
        private sealed class Frame { public int Number; }

        private static void write(FrameRing<Frame> ring, int number)
        {
            // This assumes a free slot; TryBeginWrite can return null, as the second test shows.
            ring.TryBeginWrite().Number = number;
            ring.Publish();
        }

        [Fact]
        public void ReaderKeepsItsLeasedFrameWhileTheWriterPublishes()
        {
            var ring = new FrameRing<Frame>(() => new Frame());
            // Before any publish, a lease carries no frame.
            Assert.False(ring.AcquireLatest().HasFrame);

            write(ring, 1);
            using (var lease = ring.AcquireLatest())
            {
                for (int n = 2; n <= 5; n++) write(ring, n);
                // After four more publishes the leased frame still holds 1.
                Assert.Equal(1, lease.Frame.Number);
                using var latest = ring.AcquireLatest();
                Assert.Equal(5, latest.Frame.Number);
            }
            // PublishCount counts all five publishes.
            Assert.Equal(5, ring.PublishCount);
        }

        [Fact]
        public void WriterGetsNoSlotWhenEveryOtherSlotIsPinned()
        {
            var ring = new FrameRing<Frame>(() => new Frame());
            write(ring, 1);
            var first = ring.AcquireLatest();
            write(ring, 2);
            var second = ring.AcquireLatest();
            write(ring, 3);
            // Slot of 3 is published, 1 and 2 are pinned.
            Assert.Null(ring.TryBeginWrite());
            first.Dispose();
            // Releasing the first lease frees its slot for the writer.
            Assert.NotNull(ring.TryBeginWrite());
            second.Dispose();
        }
    }
}
