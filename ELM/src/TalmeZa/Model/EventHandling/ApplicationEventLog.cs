/*
 * Single-method sink that records one ApplicationEventDesc per log call.
 */
namespace TalmeZa.Model.EventHandling
{
	public interface ApplicationEventLog
	{
		void log(ApplicationEventDesc desc);
	}
}
