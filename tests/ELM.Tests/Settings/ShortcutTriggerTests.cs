/*
 * Saves one MIDI trigger into an XML node and loads it into a new collection from that node. Two
 * control messages are then sent. The first differs only in id and must fire nothing. The second
 * matches and must fire the loaded trigger with its action and full activation.
 */
using System.Collections.Generic;
using System.Xml;
using ELM.Model.Midi;
using ELM.ViewModel.Shortcuts;
using Xunit;

namespace ELM.Tests.Settings
{
    /// <summary>
    /// The shortcut map's MIDI triggers: what is saved loads back and fires on its own message only.
    /// </summary>
    public class ShortcutTriggerTests
    {
        [Fact]
        public void SavedMidiTriggersLoadBackAndFireOnlyOnTheirMessage()
        {
            var saved = new MidiActionTriggers();
            // The trigger maps control 7 on channel 0 to the action.
            saved.add(new MidiActionTrigger(MidiManager.MessageType.controls, 0, 7, new ActionIdentifier("Master", "absolute")));
            var doc = new XmlDocument();
            XmlNode node = doc.AppendChild(doc.CreateElement("Shortcuts"));
            saved.save(node);

            var loaded = new MidiActionTriggers();
            loaded.load(node);
            var fired = new List<IActionTrigger>();
            loaded.Fired += (s, t) => fired.Add(t);

            // Id 8 differs from the saved trigger only in id, so nothing may fire.
            loaded.onMessage(new MidiManager.MessageInfo { type = MidiManager.MessageType.controls, channel = 0, id = 8, intensity = 127 });
            Assert.Empty(fired);
            loaded.onMessage(new MidiManager.MessageInfo { type = MidiManager.MessageType.controls, channel = 0, id = 7, intensity = 127 });
            var trigger = Assert.IsType<MidiActionTrigger>(Assert.Single(fired));
            Assert.Equal(new ActionIdentifier("Master", "absolute"), trigger.Action);
            // Intensity 127, the top of the 7-bit MIDI range, gives an activation of 1.0.
            Assert.Equal(1.0, trigger.Activation);
        }
    }
}
