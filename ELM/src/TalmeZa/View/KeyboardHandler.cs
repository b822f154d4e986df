/*
 * Single-method contract that takes a WPF key-down event and returns a bool.
 */
using System.Windows;

namespace TalmeZa.View
{
	public interface KeyboardHandler
	{
		bool onKeyDown(System.Windows.Input.KeyEventArgs e);
	}
}
