/*
 * Turns keyboard, MIDI and OS2L input into triggers that name a feature and an action through
 * ActionIdentifier and carry an activation value. Each trigger checks incoming input, stores an
 * activation between 0 and 1 and reports whether it matched. The keyboard and MIDI collections
 * raise Fired for matching triggers, keep their lists sorted by EvaluationOrder on add, and save
 * and load them as XML child nodes. Trigger lists are replaced with new lists on every change
 * rather than edited in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using ELM.Model;
using ELM.Model.Midi;
using ELM.Model.OS2L;

namespace ELM.ViewModel.Shortcuts
{
    /// <summary>
    /// Identifies an action by feature id and action id with value equality, so identifiers read
    /// from XML match ones built elsewhere when compared or used as keys.
    /// </summary>
    public class ActionIdentifier
    {
        public ActionIdentifier(string featureId, string actionId)
        {
            FeatureId = featureId;
            Id = actionId;
        }

        public ActionIdentifier(string feature)
        {
            FeatureId = feature;
            Id = "";
        }

        public string FeatureId { get; set; }
        public string Id { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ActionIdentifier;
            return other != null && other.FeatureId == FeatureId && other.Id == Id;
        }

        public override int GetHashCode()
        {
            // Hashes the same two fields that Equals compares, so equal identifiers give equal
            // hash codes.
            return Tuple.Create(FeatureId, Id).GetHashCode();
        }
    }

    public class KeyboardActionTrigger : IActionTrigger
    {
        private double m_activation;
        private Key[] m_keys;

        public KeyboardActionTrigger(Key[] keys, ActionIdentifier action)
        {
            m_keys = keys;
            Action = action;
        }

        public Key[] Keys => m_keys;

        /// <summary>
        /// Joins the key names with " + ", e.g. "LeftCtrl + A"; Aggregate without a seed throws on
        /// an empty key array.
        /// </summary>
        public string Name => m_keys.Select(a => a.ToString()).Aggregate((sum, a) => sum + " + " + a);
        public bool IsAlwaysActive => false;

        /// <summary>
        /// Fires only when the pressed key is the last one of the combination and every earlier key
        /// is already held. For LeftCtrl, A, pressing A while LeftCtrl is down gives activation 1,
        /// but pressing LeftCtrl while A is down does not. Last also throws on an empty key array.
        /// </summary>
        public bool onKeyDown(Key k)
        {
            if (k == m_keys.Last())
            {
                var preceding = m_keys.Take(m_keys.Length - 1);
                if (preceding.All(a => Keyboard.IsKeyDown(a)))
                {
                    Activation = 1;
                    return true;
                }
            }

            return false;
        }

        public bool onKeyUp(Key k)
        {
            // An inactive trigger ignores releases, so each press is reported as released at most
            // once.
            if (Activation == 0)
                return false;
            // Releasing any key of the combination, not only the last one, ends the activation.
            if (m_keys.Contains(k))
            {
                Activation = 0;
                return true;
            }

            return false;
        }

        public double Activation
        {
            get => m_activation;
            set => m_activation = value;
        }

        public override string ToString()
        {
            return Action.FeatureId + "/" + Action.Id + " triggered by " + Name;
        }

        public ActionIdentifier Action { get; }

        public int EvaluationOrder
        {
            // Longer combinations get a higher order, so the sorted collection tries them first.
            get => m_keys.Length;
        }
    }

    /// <summary>
    /// Holds keyboard triggers sorted by descending key count and turns key events into Fired
    /// events.
    /// </summary>
    public class KeyboardActionTriggers
    {
        public IReadOnlyList<KeyboardActionTrigger> Triggers { get; private set; } =
            Array.Empty<KeyboardActionTrigger>();

        public void add(KeyboardActionTrigger trigger)
        {
            var list = Triggers.ToList();
            list.Add(trigger);
            // OrderByDescending is stable, so triggers with equal key counts keep their insertion
            // order.
            Triggers = list.OrderByDescending(a => a.EvaluationOrder).ToList();
        }

        public void remove(KeyboardActionTrigger trigger)
        {
            var list = Triggers.ToList();
            list.Remove(trigger);
            // Removing an item leaves the remaining triggers in their sorted order, so no re-sort
            // is needed.
            Triggers = list.ToList();
        }

        public void save(System.Xml.XmlNode node)
        {
            foreach (var trigger in Triggers)
            {
                var child = XmlHelpers.createChild(node, "KeyboardTrigger");
                XmlHelpers.setAttribute(child, "FeatureId", trigger.Action.FeatureId);
                XmlHelpers.setAttribute(child, "ActionId", trigger.Action.Id);
                // Keys are saved separated by ", "; load splits on that and on '+'.
                XmlHelpers.setAttribute(child, "Keys", trigger.Keys.Select(a => a.ToString()).Aggregate((sum, a) => sum + ", " + a));
            }
        }

        public void load(System.Xml.XmlNode node)
        {
            var l = new List<KeyboardActionTrigger>();
            foreach (System.Xml.XmlNode child in node.ChildNodes)
            {
                if (child.Name == "KeyboardTrigger")
                {
                    // Unparseable names become Key.None and are dropped.
                    var keys = XmlHelpers.getMandatoryAttributeAsString(child, "Keys")
                        .Split('+', ',').Select(a => Enum.TryParse<Key>(a, out var r) ? r : Key.None).Where(a => a != Key.None)
                        .ToArray();
                    var feature = XmlHelpers.getMandatoryAttributeAsString(child, "FeatureId");
                    var action = XmlHelpers.getMandatoryAttributeAsString(child, "ActionId");
                    l.Add(new KeyboardActionTrigger(keys, new ActionIdentifier(feature, action)));
                }
            }

            // The loaded list keeps document order, and save writes that order from the sorted
            // list.
            Triggers = l;
        }

        public KeyboardActionTrigger tryFind(ActionIdentifier action)
        {
            // Returns the first trigger bound to the action, or null when there is none.
            return Triggers.FirstOrDefault(a => action.Equals(a.Action));
        }

        public event EventHandler<IActionTrigger> Fired;

        public void onKeyDown(Key k)
        {
            // Stops at the first match: with triggers LeftCtrl+A and A, pressing A while LeftCtrl
            // is held fires only the two-key trigger, because it is checked first.
            foreach (var trigger in Triggers)
                if (trigger.onKeyDown(k))
                {
                    Fired?.Invoke(this, trigger);
                    break;
                }
        }

        public void onKeyUp(Key k)
        {
            // There is no early exit here, so every active trigger that contains the released key
            // reports its release.
            foreach (var trigger in Triggers)
                if (trigger.onKeyUp(k))
                    Fired?.Invoke(this, trigger);
        }
    }

    public class MidiActionTrigger : IActionTrigger
    {
        private double m_activation;

        public MidiActionTrigger(MidiManager.MessageType type, int channel, int index, ActionIdentifier action)
        {
            MessageType = type;
            Channel = channel;
            Index = index;
            Action = action;
        }

        public MidiManager.MessageType MessageType { get; }

        public int Channel { get; }

        public int Index { get; }

        public string Name
        {
            get
            {
                // Messages that are not control changes are labelled as notes, and channel and
                // index are shown counted from 1, e.g. channel 0, index 59 reads "Note1/60".
                var prefix = MessageType == MidiManager.MessageType.controls ? "CC" : "Note";
                return $"{prefix}{Channel + 1}/{Index + 1}";
            }
        }

        /// <summary>
        /// Control changes count as always active, so their actions run even at value 0.
        /// </summary>
        public bool IsAlwaysActive => MessageType == MidiManager.MessageType.controls;

        public bool onMessage(MidiManager.MessageInfo m)
        {
            if (m.type == MessageType)
                if (m.channel == Channel && m.id == Index)
                {
                    // Scales the 0..127 intensity to 0..1, e.g. 127 gives 1 and 64 gives about
                    // 0.504.
                    Activation = m.intensity / 127d;
                    return true;
                }

            return false;
        }

        public double Activation
        {
            get => m_activation;
            set => m_activation = value;
        }

        public override string ToString()
        {
            return Action.FeatureId + "/" + Action.Id + " triggered by " + Name;
        }

        public ActionIdentifier Action { get; }

        /// <summary>
        /// With a constant order, the sort keeps MIDI triggers in insertion order.
        /// </summary>
        public int EvaluationOrder => 1;
    }

    public class MidiActionTriggers
    {
        public IReadOnlyList<MidiActionTrigger> Triggers { get; private set; } = Array.Empty<MidiActionTrigger>();

        public void add(MidiActionTrigger trigger)
        {
            var list = Triggers.ToList();
            list.Add(trigger);
            Triggers = list.OrderByDescending(a => a.EvaluationOrder).ToList();
        }

        public void remove(MidiActionTrigger trigger)
        {
            var list = Triggers.ToList();
            list.Remove(trigger);
            Triggers = list.ToList();
        }

        public void save(System.Xml.XmlNode node)
        {
            foreach (var trigger in Triggers)
            {
                var child = XmlHelpers.createChild(node, "MIDITrigger");
                XmlHelpers.setAttribute(child, "FeatureId", trigger.Action.FeatureId);
                XmlHelpers.setAttribute(child, "ActionId", trigger.Action.Id);
                XmlHelpers.setAttribute(child, "Type", trigger.MessageType.ToString());
                XmlHelpers.setAttribute(child, "Channel", trigger.Channel);
                XmlHelpers.setAttribute(child, "Index", trigger.Index);
            }
        }

        public void load(System.Xml.XmlNode node)
        {
            var l = new List<MidiActionTrigger>();
            foreach (System.Xml.XmlNode child in node.ChildNodes)
            {
                if (child.Name == "MIDITrigger")
                {
                    var feature = XmlHelpers.getMandatoryAttributeAsString(child, "FeatureId");
                    var action = XmlHelpers.getMandatoryAttributeAsString(child, "ActionId");
                    var category = XmlHelpers.getMandatoryAttributeAsEnum<MidiManager.MessageType>(child, "Type",
                        MidiManager.MessageType.notes);
                    var channel = XmlHelpers.getMandatoryAttributeAsInt(child, "Channel");
                    var index = XmlHelpers.getMandatoryAttributeAsInt(child, "Index");
                    l.Add(new MidiActionTrigger(category, channel, index, new ActionIdentifier(feature, action)));
                }
            }

            Triggers = l;
        }

        public MidiActionTrigger tryFind(ActionIdentifier action)
        {
            return Triggers.FirstOrDefault(a => action.Equals(a.Action));
        }

        public event EventHandler<MidiManager.MessageInfo> MessageReceived;

        public void onMessage(MidiManager.MessageInfo e)
        {
            // Every matching trigger fires, and then MessageReceived is raised for each message
            // whether or not a trigger matched.
            foreach (var trigger in Triggers)
                if (trigger.onMessage(e))
                    Fired?.Invoke(this, trigger);
            MessageReceived?.Invoke(this, e);
        }

        public event EventHandler<IActionTrigger> Fired;
    }

    public class OS2LActionTrigger : IActionTrigger
    {
        private double m_activation;

        public OS2LActionTrigger(OS2LManager.MessageInfo messageTrigger, ActionIdentifier action)
        {
            MessageTrigger = messageTrigger;
            Action = action;
        }

        public OS2LManager.MessageInfo MessageTrigger { get; }

        public string Name
        {
            get
            {
                if (MessageTrigger.type == OS2LManager.MessageType.btn)
                {
                    // A button with a page reads as page, " button " and name; without a page only
                    // the name follows the prefix.
                    var p = !string.IsNullOrEmpty(MessageTrigger.page) ? MessageTrigger.page + " button " : "";
                    return "X-TOUCH " + p + MessageTrigger.name;
                }

                if (MessageTrigger.type == OS2LManager.MessageType.cmd)
                    return $"X-TOUCH fader {MessageTrigger.id}";
                return "Unknown source";
            }
        }

        /// <summary>
        /// Command messages count as always active, so faders act even at zero.
        /// </summary>
        public bool IsAlwaysActive => MessageTrigger.type == OS2LManager.MessageType.cmd;

        public bool onMessage(OS2LManager.MessageInfo m)
        {
            if (m.type == MessageTrigger.type)
            {
                if (m.type == OS2LManager.MessageType.btn)
                {
                    // Pages match when they are equal or when both are null or empty, so a null
                    // page and an empty page are treated alike; the name must match in either
                    // case.
                    if ((string.IsNullOrEmpty(m.page) && string.IsNullOrEmpty(MessageTrigger.page) ||
                         m.page == MessageTrigger.page) && m.name == MessageTrigger.name)
                    {
                        // A press gives activation 1 and a release gives 0.
                        Activation = m.state ? 1 : 0;
                        return true;
                    }
                }
                else if (m.type == OS2LManager.MessageType.cmd && m.id == MessageTrigger.id)
                {
                    // Divides the command parameter by 100, e.g. 50 gives 0.5.
                    Activation = m.param / 100d;
                    return true;
                }
            }

            return false;
        }

        public double Activation
        {
            get => m_activation;
            set => m_activation = value;
        }

        public override string ToString()
        {
            return Action.FeatureId + "/" + Action.Id + " triggered by " + Name;
        }

        public ActionIdentifier Action { get; }
        public int EvaluationOrder => 1;
    }
}
