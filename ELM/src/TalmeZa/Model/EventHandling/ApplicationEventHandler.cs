/*
 * Receives info, warning and error reports, each with a title and either a text or an exception,
 * and raises an Event that hands listeners an ApplicationEventDesc.
 */
using System;

namespace TalmeZa.Model.EventHandling
{
	public delegate void ApplicationEventListener(ApplicationEventDesc desc);

	public interface ApplicationEventHandler
	{
		void onInfo(string title, string details);
		void onWarning(string title, Exception details);
		void onWarning(string title, string details);
		void onError(string title, string details);
		void onError(string title, Exception details);

		event ApplicationEventListener Event;
	}
}
