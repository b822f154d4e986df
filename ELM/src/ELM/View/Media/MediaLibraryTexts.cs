/*
 * Nests one static class per media-library dialog inside Localizer.D.MediaLibraryControl, and each
 * holds public constants that callers pass on for display. Because the members are public
 * constants, their values are compiled into every caller, so a changed text only shows once those
 * callers are rebuilt. The same text recurs under many dialogs, for example "Error", "Yes" and
 * "No". Each copy is a separate member, so changing one leaves the others as they are.
 */
namespace ELM.View
{
    public partial class Localizer
    {
        /// <summary>
        /// The text ids the media library passes to T, by dialog; each holds the plain text its
        /// name spells, which T returns while no translation is loaded.
        /// </summary>
        public static class D
        {
            /// <summary>
            /// Callers reach a member through the enclosing types, for example
            /// Localizer.D.MediaLibraryControl.ClearAllPopup.yesButton. That outer path is part of
            /// every caller's reference, so moving a class breaks those references.
            /// </summary>
            public static class MediaLibraryControl
            {
                /// <summary>
                /// transcodedSuffix holds the same text as
                /// VideoTranscodeOptionsPopup.transcodedPostfix, but the two are separate constants
                /// and drift apart if only one is edited.
                /// </summary>
                public static class BatchTranscodePopup
                {
                    public const string errorTitle = "Error";
                    public const string noMedia = "No media";
                    public const string progressTitle = "Progress";
                    public const string selectTitle = "Select";
                    public const string title = "Batch transcode";
                    public const string transcodedSuffix = "transcoded";
                }
                public static class ClearAllPopup
                {
                    public const string error = "Error";
                    public const string noButton = "No";
                    public const string question = "Question";
                    public const string title = "Clear all";
                    public const string yesButton = "Yes";
                }
                /// <summary>
                /// This class name starts in lower case, as do effectAudio, effectError,
                /// effectNoSlot, ndiPopup, renameMediaDialog, spoutPopup and the two update
                /// dialogs, and callers must spell them exactly so. None of these texts has a {0}
                /// slot, so String.Format over them inserts no stage, layer or step name.
                /// </summary>
                public static class clearSlotResult
                {
                    public const string compositeLayer = "Composite layer";
                    public const string inStage = "In stage";
                    public const string inStageSuffix = "In stage suffix";
                    public const string inUse = "In use";
                    public const string inUseQuestion = "In use question";
                    public const string inUseQuestion2 = "In use question 2";
                    public const string sequenceStep = "Sequence step";
                    public const string stage = "Stage";
                    public const string title = "Clear slot result";
                    public const string usageOnly = "Usage only";
                    public const string yesButton = "Yes";
                }
                public static class ColorAnalyzerSelectedPopup
                {
                    public const string title = "Color analyzer selected";
                }
                public static class ConsolidateConfirmDialog
                {
                    public const string errorTitle = "Error";
                    public const string noButton = "No";
                    public const string question = "Question";
                    public const string title = "Consolidate confirm";
                    public const string yesButton = "Yes";
                }
                /// <summary>
                /// The two consolidate classes here each hold just a title.
                /// ConsolidateConfirmDialog above carries its own error title and button texts.
                /// </summary>
                public static class ConsolidateFinishedWarningDialog
                {
                    public const string title = "Consolidate finished warning";
                }
                public static class ConsolidateInProgressDialog
                {
                    public const string title = "Consolidate in progress";
                }
                public static class DecklinkSelectedPopup
                {
                    public const string title = "Decklink selected";
                }
                public static class DisplayCaptureSelectedPopup
                {
                    public const string title = "Display capture selected";
                }
                public static class DMXMapSelectedPopup
                {
                    public const string title = "DMX map selected";
                }
                /// <summary>
                /// effectAudio and effectNoSlot each pair a title with a message. effectError pairs
                /// a title with selectTitle and has no message member.
                /// </summary>
                public static class effectAudio
                {
                    public const string message = "Message";
                    public const string title = "Effect audio";
                }
                public static class effectError
                {
                    public const string selectTitle = "Select";
                    public const string title = "Effect error";
                }
                public static class effectNoSlot
                {
                    public const string message = "Message";
                    public const string title = "Effect no slot";
                }
                public static class IPCameraInputDialog
                {
                    public const string errorTitle = "Error";
                    public const string title = "IP camera input";
                }
                public static class MediaOffsetDialog
                {
                    public const string remove = "Remove";
                    public const string title = "Media offset";
                }
                public static class MediaTypePopup
                {
                    public const string errorTitle = "Error";
                    public const string selectTitle = "Select";
                    /// <summary>
                    /// Text is nested one level deeper, so its only member is read as
                    /// MediaTypePopup.Text.defaultText.
                    /// </summary>
                    public static class Text
                    {
                        public const string defaultText = "Default text";
                    }
                }
                public static class MediaWarningsDialog
                {
                    public const string title = "Media warnings";
                }
                public static class ndiPopup
                {
                    public const string title = "NDI";
                }
                /// <summary>
                /// fileExists holds only the words "File exists", with no slot for the name that
                /// clashes.
                /// </summary>
                public static class renameMediaDialog
                {
                    public const string errorTitle = "Error";
                    public const string fileExists = "File exists";
                    public const string title = "Rename media";
                }
                public static class SlotListFullPopup
                {
                    public const string cancelButton = "Cancel";
                    public const string insertButton = "Insert";
                    /// <summary>
                    /// insertQuestion holds one fixed text with no placeholder for a count or a
                    /// name, like question in ClearAllPopup and the confirm dialogs.
                    /// </summary>
                    public const string insertQuestion = "Insert question";
                    public const string title = "Slot list full";
                }
                public static class spoutPopup
                {
                    public const string title = "Spout";
                }
                public static class updateMediaDialog
                {
                    public const string errorTitle = "Error";
                    public const string title = "Update media";
                }
                public static class updateMultipleMediaDialog
                {
                    public const string cancelButton = "Cancel";
                    public const string noButton = "No";
                    public const string question = "Question";
                    public const string title = "Update multiple media";
                    public const string yesButton = "Yes";
                }
                /// <summary>
                /// duplicate and duplicateWarning are two separate texts, and neither includes the
                /// name of the duplicate.
                /// </summary>
                public static class UserDialog
                {
                    public const string duplicate = "Duplicate";
                    public const string duplicateWarning = "Duplicate warning";
                    public const string title = "User";
                }
                public static class VideoTranscodeFinishedPopup
                {
                    public const string title = "Video transcode finished";
                }
                public static class VideoTranscodeOptionsPopup
                {
                    /// <summary>
                    /// Unlike most of its siblings, this class has no title member.
                    /// </summary>
                    public const string fileLocked = "File locked";
                    public const string transcodedPostfix = "transcoded";
                    /// <summary>
                    /// Unlike transcodedPostfix above it, this value starts with an underscore, so
                    /// the two give different results wherever they are joined to other text.
                    /// </summary>
                    public const string videoTranscodePrefix = "_transcoded";
                }
                public static class WorkProgressDialog
                {
                    public const string title = "Work progress";
                }
            }
        }
    }
}
