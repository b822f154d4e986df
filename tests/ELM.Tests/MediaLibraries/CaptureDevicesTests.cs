using ELM.Model.Media.DirectShow;
using ELM.Model.Media.Vlc;
using Xunit;

namespace ELM.Tests.MediaLibraries
{
    public class CaptureDevicesTests
    {
        /// <summary>
        /// Without a capture API on the machine the device list is empty, so the picker shows "no device".
        /// </summary>
        [Fact]
        public void NoCaptureApiListsNoDevice()
        {
            Assert.Equal(0, new FilterInfoCollection(FilterCategory.VideoInputDevice).Count);
            Assert.False(DshowDeviceEnumerator.HasDeviceWithFriendlyName("USB camera"));
        }
    }
}
