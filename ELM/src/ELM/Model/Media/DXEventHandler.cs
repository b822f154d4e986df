/*
 * Callbacks for DirectShow events, with a separate one for error events.
 */
using DirectShowLib;

namespace ELM.Model.Media
{
	public interface DXEventHandler
	{
		void handleDXEvent (EventCode ec);
		void handleDXErrorEvent (EventCode ec);
	}
}
