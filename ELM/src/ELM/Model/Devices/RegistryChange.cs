/*
 * Kind of change reported for an entry in a device registry.
 */
namespace ELM.Model.Devices
{
	public enum RegistryChange
	{
		Added,
		Updated,
		Removed
	}
}
