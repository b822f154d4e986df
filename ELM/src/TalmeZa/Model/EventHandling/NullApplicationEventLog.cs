/*
 * Logs each event by writing its ToString text as one line to standard output.
 */
using System;

namespace TalmeZa.Model.EventHandling
{
	public class NullApplicationEventLog : ApplicationEventLog
	{
		public void log(ApplicationEventDesc desc)
		{
			System.Console.Out.WriteLine(desc.ToString());
		}
	}
}
