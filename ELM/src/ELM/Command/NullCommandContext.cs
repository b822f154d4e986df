/*
 * Does-nothing context that the command keeper uses by default and in place of null.
 */
namespace ELM.Command
{
    public class NullCommandContext : CommandContext
    {
        public void restore()
        {
        }
    }
}
