/*
 * Implements ApplicationEventHandler with methods that do nothing, so info, warning and error
 * reports can be sent when nothing should act on them.
 */
using System;

namespace TalmeZa.Model.EventHandling
{
    public class NullApplicationEventHandler : ApplicationEventHandler
    {
        public void onInfo(string title, string detail) { }
        public void onWarning(string title, string detail) { }
        public void onWarning(string title, Exception detail) { }
        public void onError(string title, string detail) { }
        public void onError(string title, Exception detail) { }
        public event ApplicationEventListener Event;
    }
}
