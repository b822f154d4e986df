/*
 * Engine phase names and log levels; Debug has the lowest numeric level.
 */
namespace ELM.Model.Diagnostics
{
	public enum EnginePhase
	{
		Lock,
		Show,
		Media,
		Sample,
		Merge,
		Write,
		Gate,
		Output
	}

	public enum LogLevel
	{
		Debug,
		Info,
		Warn,
		Error
	}
}
