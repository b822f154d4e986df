namespace ELM.ViewModel.Sequences
{
    /// <summary>
    /// Names of the undoable edits made on a sequence's steps.
    /// </summary>
    internal static class ViewResources
    {
        public const string Edit = "Edit";
    }
}
