/*
 * Receives DirectShow event codes, with normal events and error events arriving through separate
 * methods.
 */
using DirectShowLib;

namespace TalmeZa.Model.Media
{
	public interface DXEventHandler
	{
		void handleDXEvent(EventCode ec);

		void handleDXErrorEvent(EventCode ec);
	}
}
