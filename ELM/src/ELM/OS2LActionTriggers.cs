/*
 * Keeps the OS2L action triggers, each pairing a message description with an action identifier,
 * and saves them to and loads them from XML under the names in Loc. The list is never changed in
 * place: add, remove and load each build a new list and assign it to Triggers. Incoming messages
 * go through onMessage, which offers each message to every trigger in list order and raises events
 * for the ones that fire.
 */
using ELM.Model.OS2L;
using static ELM.Model.OS2L.OS2LManager;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ELM
{
    using ELM.Model;

    namespace ViewModel.Shortcuts
    {
        /// <summary>
        /// The element and attribute names the OS2L action triggers are saved under.
        /// </summary>
        internal static class Loc
        {
            public const string xActionTrigger = "ActionTrigger";
            public const string xMessageInfo = "MessageInfo";
            public const string featureId = "featureId";
            public const string actionId = "actionId";
            public const string type = "type";
            public const string name = "name";
            public const string page = "page";
            public const string id = "id";
        }

        public class OS2LActionTriggers
        {
            /// <summary>
            /// Starts empty. Because each change swaps in a whole new list, a loop already going
            /// over the old list, such as the one in onMessage, keeps running over that snapshot.
            /// </summary>
            public IReadOnlyList<OS2LActionTrigger> Triggers { get; private set; } = Array.Empty<OS2LActionTrigger>();

            public void add(OS2LActionTrigger trigger)
            {
                List<OS2LActionTrigger> ll = Triggers.ToList();
                ll.Add(trigger);
                // Re-sorts by EvaluationOrder, highest first. The sort is stable, so with existing
                // orders 5, 3, 3, a new trigger of order 3 lands after both existing 3s.
                Triggers = ll.OrderByDescending(a => a.EvaluationOrder).ToList();
            }
            public void remove(OS2LActionTrigger trigger)
            {
                List<OS2LActionTrigger> ll = Triggers.ToList();
                // Removes only the first equal entry and leaves the contents unchanged when none
                // matches. The remaining order is kept, so no re-sort is needed.
                ll.Remove(trigger);
                Triggers = ll.ToList();
            }
            public void save(XmlNode node)
            {
                // Writes one ActionTrigger element per trigger in the current list order, with the
                // action identity as attributes and the message fields on a MessageInfo child.
                foreach (var t in Triggers)
                {
                    XmlNode child = node.createChild(Loc.xActionTrigger);
                    child.setAttribute(Loc.featureId, t.Action.FeatureId);
                    child.setAttribute(Loc.actionId, t.Action.Id);
                    XmlNode messageNode = child.createChild(Loc.xMessageInfo);
                    messageNode.setAttribute(Loc.type, t.MessageTrigger.type.ToString());
                    messageNode.setAttribute(Loc.name, t.MessageTrigger.name);
                    messageNode.setAttribute(Loc.page, t.MessageTrigger.page);
                    messageNode.setAttribute(Loc.id, t.MessageTrigger.id);
                }
            }

            public void load(XmlNode node)
            {
                // Children with other names are skipped. The triggers keep the document's order,
                // which is the order save wrote them in, and they replace the current list rather
                // than being merged into it.
                List<OS2LActionTrigger> triggers = new List<OS2LActionTrigger>();
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    if (childNode.Name == Loc.xActionTrigger)
                    {
                        string featureId = childNode.getMandatoryAttributeAsString(Loc.featureId);
                        string actionId = childNode.getMandatoryAttributeAsString(Loc.actionId);
                        XmlNode messageNode = childNode.getMandatoryChild(Loc.xMessageInfo);
                        MessageType type = messageNode.getMandatoryAttributeAsEnum<MessageType>(Loc.type, MessageType.btn);
                        string name = messageNode.getMandatoryAttributeAsString(Loc.name);
                        string page = messageNode.getMandatoryAttributeAsString(Loc.page);
                        int id = messageNode.getMandatoryAttributeAsInt(Loc.id);
                        var msg = new OS2LManager.MessageInfo
                        {
                            type = type, name = name, page = page, id = id
                        };
                        triggers.Add(new OS2LActionTrigger(msg, new ActionIdentifier(featureId, actionId)));
                    }
                }

                Triggers = triggers;
            }
            
            public OS2LActionTrigger tryFind(ActionIdentifier action)
            {
                // Returns the first trigger whose Action equals the given identifier, or the
                // default value when none matches.
                return Triggers.FirstOrDefault(a => action.Equals(a.Action));
            }

            public event EventHandler<OS2LManager.MessageInfo> MessageReceived;
            public event EventHandler<IActionTrigger> Fired;
            
            public bool onMessage(OS2LManager.MessageInfo e)
            {
                bool fired = false;
                // Every trigger is offered the message, and a firing trigger does not end the
                // loop, so one message can raise Fired several times, in list order.
                foreach (var t in Triggers)
                {
                    if (t.onMessage(e))
                    {
                        fired = true;
                        Fired?.Invoke(this, t);
                    }
                }
                // Raised after all triggers are checked, whether or not any fired.
                MessageReceived?.Invoke(this, e);
                return fired;
            }
        }
    }    
}
