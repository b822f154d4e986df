using System.Collections.Generic;
using ELM.Model;
using ELM.ViewModel.Config;
using Xunit;

namespace ELM.Tests.Settings
{
    /// <summary>
    /// The status tile's refresh: an error that appears on the status object recolours the dot.
    /// </summary>
    public class StatusTileTests
    {
        [Fact]
        public void RefreshRaisesStatusColorWhenAnErrorAppears()
        {
            var status = new SubsystemStatus();
            var tile = new StatusMonitorViewModel(status, () => true, () => false);
            tile.refresh();
            var raised = new List<string>();
            tile.PropertyChanged += (s, e) => raised.Add(e.PropertyName);

            status.Error = new SubsystemStatus.Event(SubsystemStatus.EventClass.Error, "fault", "details");
            tile.refresh();

            Assert.True(tile.HasErrors);
            Assert.Contains("StatusColor", raised);
        }
    }
}
