/*
 * Internal sink that takes a single integer code to report.
 */
namespace ELM.Model.Integrity
{
	internal interface ITamperTelemetry
	{
		void Report (int code);
	}
}
