/*
 * Builds media binding ids; for example, slot 3 and "speed" give "media.3.speed". The prefix keeps
 * its trailing dot, so slot 3 never matches the ids of slot 30.
 */
namespace ELM.Model.Binding
{
    public static class BindingIds
    {
        public static string Media(int slotId, string localId) => "media." + slotId + "." + localId;
        public static string MediaPrefix(int slotId) => "media." + slotId + ".";
    }
}
