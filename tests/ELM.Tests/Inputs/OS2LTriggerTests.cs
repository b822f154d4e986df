/*
 * Checks that an OS2L button trigger survives a save to XML and a load into a fresh collection,
 * and that the loaded copy fires its bound action only for a message whose page matches.
 */
using System.Xml;
using ELM.Model.OS2L;
using ELM.ViewModel.Shortcuts;
using Xunit;

namespace ELM.Tests.Inputs
{
    public class OS2LTriggerTests
    {
        [Fact]
        public void AnOS2LButtonFiresOnlyTheActionBoundToIt()
        {
            // Kept in the shortcuts file and read back, as EditShortcutsWindow saves them.
            var triggers = new OS2LActionTriggers();
            triggers.add(new OS2LActionTrigger(new OS2LManager.MessageInfo { type = OS2LManager.MessageType.btn, name = "strobe", page = "fx" }, new ActionIdentifier("Group_Strobe", "turnOn")));
            var doc = new XmlDocument();
            var node = doc.AppendChild(doc.CreateElement("OS2LActionTriggers"));
            triggers.save(node);
            var loaded = new OS2LActionTriggers();
            loaded.load(node);

            IActionTrigger fired = null;
            loaded.Fired += (s, t) => fired = t;
            // Same button name on another page: onMessage returns false and Fired is not raised.
            Assert.False(loaded.onMessage(new OS2LManager.MessageInfo { type = OS2LManager.MessageType.btn, name = "strobe", page = "other", state = true }));
            Assert.Null(fired);
            Assert.True(loaded.onMessage(new OS2LManager.MessageInfo { type = OS2LManager.MessageType.btn, name = "strobe", page = "fx", state = true }));
            Assert.Equal(new ActionIdentifier("Group_Strobe", "turnOn"), fired.Action);
            // A pressed button, state true, arrives as a full activation of 1.0.
            Assert.Equal(1.0, fired.Activation);
        }
    }
}
