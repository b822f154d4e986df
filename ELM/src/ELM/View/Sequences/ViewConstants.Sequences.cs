namespace ELM.View;

/// <summary>
/// The texts and formats the sequence and scheduler screens read from ViewConstants.
/// </summary>
partial class ViewConstants
{
   public const string STATUS_COMMA = ", ";
   public const string SUGGEST_TITLE_CAPTURE_LAYERS = "Capture layers";
   public const string SUGGEST_MSG_CAPTURED_LAYERS_PREFIX = "The layers of these stages were merged into one media before the snapshot: ";
   public const string SUGGEST_LIST_SEP = ", ";
   public const string SUGGEST_MSG_CAPTURED_LAYERS_SUFFIX = ".";
   public const string LangShortMonthDayYear = "MMM d, yyyy";
}
