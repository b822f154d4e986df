/*
 * Checks that RdmPollConfigSerializer writes an RDM poll config into an XML element and reads it
 * back into a fresh store with the same values.
 */
using System.Xml;
using ELM.Model.Devices;
using Xunit;

namespace ELM.Tests.Devices
{
    public class RdmPollSettingsTests
    {
        [Fact]
        public void PollSettingsSurviveSaveAndLoad()
        {
            var saved = new RdmPollConfigStore();
            RdmPollConfig c = saved.Config;
            c.Enabled = true;
            c.IntervalSeconds = 45;
            c.MonitoringWindowEnabled = true;
            // 20 * 60 = 1200.
            c.WindowStartMinutes = 20 * 60;
            c.CancelQueuedOnStop = false;

            var doc = new XmlDocument();
            XmlElement model = doc.CreateElement("model");
            doc.AppendChild(model);
            RdmPollConfigSerializer.Write(model, saved);

            var loaded = new RdmPollConfigStore();
            // Reads from the same in-memory element, with no save to text in between.
            RdmPollConfigSerializer.Read(model, loaded);
            RdmPollConfig r = loaded.Config;
            Assert.True(r.Enabled);
            Assert.Equal(45, r.IntervalSeconds);
            Assert.True(r.MonitoringWindowEnabled);
            Assert.Equal(20 * 60, r.WindowStartMinutes);
            Assert.False(r.CancelQueuedOnStop);
        }
    }
}
