using System.Collections.Generic;
using Acn.Rdm;
using ELM.Model.Devices;
using Xunit;

namespace ELM.Tests.Devices
{
    public class DeviceNameNoticeTests
    {
        [Fact]
        public void ModelNameAndLabelFilledAfterListingAnnounceTheDisplayLabel()
        {
            // Discovery lists a device by its UID, then fills ModelName and Label on the same
            // object (in the order DeviceRegistry copies them).
            var device = new Device(new RdmUid(0x1234, 7));
            var shown = new List<string>();
            device.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Device.DisplayLabel)) shown.Add(device.DisplayLabel);
            };

            device.ModelName = "Pixel Bar";
            device.Label = "Stage left";

            Assert.Equal(new[] { "Pixel Bar", "Stage left" }, shown);
        }
    }
}
