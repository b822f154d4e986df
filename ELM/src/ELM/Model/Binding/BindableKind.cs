/*
 * Classifies the kind of value a bindable target carries.
 */
namespace ELM.Model.Binding
{
	public enum BindableKind
	{
		Continuous,
		Integer,
		Toggle,
		Choice,
		Trigger
	}
}
