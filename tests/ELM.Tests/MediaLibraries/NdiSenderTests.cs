using System;
using ELM.Model.Media.NDI;
using Xunit;

namespace ELM.Tests.MediaLibraries
{
    public class NdiSenderTests
    {
        /// <summary>
        /// With no NDI runtime on the machine the sender refuses to start instead of handing out
        /// a sender with no native instance.
        /// </summary>
        [Fact]
        public void SenderWithoutNdiRuntimeFailsToInitialize()
        {
            Assert.Throws<InvalidOperationException>(() => new Sender("ELM monitor", false, false, null));
        }
    }
}
