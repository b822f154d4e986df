/*
 * Lets a command report the first step id it covers and test whether another step id belongs to
 * it.
 */
namespace ELM.Command.Stage
{
	public interface IStagesSnapshotCommand
	{
		int FirstStepId { get; }
		bool IsStepInCommand (int stepId);
	}
}
