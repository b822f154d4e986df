/*
 * A KeyboardHandler whose onKeyDown always returns false for every key.
 */
using System.Windows.Input;

namespace TalmeZa.View
{
    public class NullKeyboardHandler : KeyboardHandler
    {
        public bool onKeyDown(KeyEventArgs e)
        {
            return false;
        }
    }
}
