using System;
using LE2.Model.Sound;
using Xunit;

namespace ELM.Tests.MediaLibraries
{
    public class AsioRecorderTests
    {
        /// <summary>
        /// A driver that is not installed gives no capture: start fails and leaves the error in
        /// Status, which AudioInput reads to report the device as not connected.
        /// </summary>
        [Fact]
        public void StartingAMissingDriverFailsWithAnErrorInStatus()
        {
            var recorder = new ASIORecorder { Driver = "No such ASIO driver" };
            Assert.ThrowsAny<Exception>(() => recorder.start(0));
            Assert.True(recorder.Status.HasErrors);
            Assert.Equal(0, recorder.SampleRate);
        }
    }
}
