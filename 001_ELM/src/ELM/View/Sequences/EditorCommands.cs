using System.Windows.Input;

namespace ELM.View
{
    /// <summary>
    /// Selection commands an editor's list handles itself (PerformControl binds them to its group
    /// list); the key gestures make them reachable from the keyboard.
    /// </summary>
    public static class EditorCommands
    {
        public static RoutedUICommand SelectAll { get; } = new RoutedUICommand("Select all", nameof(SelectAll), typeof(EditorCommands),
            new InputGestureCollection { new KeyGesture(Key.A, ModifierKeys.Control) });

        public static RoutedUICommand DeselectAll { get; } = new RoutedUICommand("Deselect all", nameof(DeselectAll), typeof(EditorCommands),
            new InputGestureCollection { new KeyGesture(Key.A, ModifierKeys.Control | ModifierKeys.Shift) });

        public static RoutedUICommand InvertSelection { get; } = new RoutedUICommand("Invert selection", nameof(InvertSelection), typeof(EditorCommands),
            new InputGestureCollection { new KeyGesture(Key.I, ModifierKeys.Control) });
    }
}
