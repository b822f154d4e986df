using System.Windows.Input;

namespace ELM.View
{
    /**
        A keyboard handler that does not handle any key events.
    */
    public class NullKeyboardHandler: KeyboardHandler
    {
        /**
            Handle and gobble a key down event. Returns true if the event was handled.
        */
        public bool onKeyDown(KeyEventArgs e)
        {
            // Always returns false, so key events continue to their normal handlers.
            return false;
        }
    }
}
