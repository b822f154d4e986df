/*
 * Contract for reporting application events at info, important-info, warning and error levels,
 * with details given as text or as an exception. Listeners subscribe through Event, and a separate
 * log interface takes event descriptions.
 */
using System;
using ELM.View;

namespace ELM.Model.EventHandling
{
	public interface ApplicationEventHandler
	{
		void onInfo (string title, string details);

		void onImportantInfo (string title, string details);

		void onWarning (string title, Exception details);
		void onWarning (string title, string details);

		void onError (string title, string details);
		void onError (string title, Exception details);

		event ApplicationEventListener Event;
	}

	public delegate void ApplicationEventListener(ApplicationEventDesc desc);

	public interface ApplicationEventLog
	{
		void log(ApplicationEventDesc desc);
	}
}
