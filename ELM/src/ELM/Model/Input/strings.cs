/*
 * Constant attribute names under which InputManager saves and loads its DMX, CITP, OSC, HTTP and
 * OS2L input settings, followed by its English error texts. Only the string values reach a
 * settings file, so a constant can be renamed freely, but changing its text changes which
 * attribute is read from existing files.
 */
namespace ELM.Model.Input
{
    /// <summary>
    /// The attribute names InputManager saves its settings under, and its error texts. Names that
    /// the older single-mode settings used keep their old spelling, so old files still load and the
    /// universe offset written for older versions is the one they read.
    /// </summary>
    internal static class strings
    {
        /// <summary>
        /// Each value is the exact attribute text a settings file holds.
        /// </summary>
        public const string IDS_DMXInputMode = "inputMode";
        public const string IDS_DMXAddress = "dmxAddress";
        public const string IDS_DMXValueMode = "dmxValueMode";
        public const string IDS_DMXControlMode = "controlMode";
        /// <summary>
        /// Count and offset share the text dmxUniverse, so both constants name one attribute.
        /// </summary>
        public const string IDS_DMXInputUniverseCount = "dmxUniverse";
        public const string IDS_DMXInputUniverseOffset = "dmxUniverse";
        public const string IDS_MediaUniverseOffset = "mediaUniverseOffset";
        public const string IDS_DMXIsUsingAllStages = "dmxIsUsingAllStages";
        public const string IDS_DMXSelectedStages = "dmxSelectedStages";
        public const string IDS_DMXSelectedStage = "dmxSelectedStage";
        public const string IDS_Id = "id";
        public const string IDS_CITPInputEnabled = "citpInputEnabled";
        public const string IDS_OSCInputEnabled = "oscInputEnabled";
        public const string IDS_OSCPort = "oscPort";
        public const string IDS_OSCSendFeedback = "oscSendFeedback";
        public const string IDS_OSCFeedbackPort = "oscFeedbackPort";
        public const string IDS_HTTPInputEnabled = "httpInputEnabled";
        public const string IDS_HTTPPort = "httpPort";
        public const string IDS_HTTPInputIsBasicAuthEnabled = "httpAuthEnabled";
        public const string IDS_HTTPInputUserName = "httpUserName";
        public const string IDS_HTTPInputPassword = "httpPassword";
        public const string IDS_HTTPInputReleaseRemoteControlAfterInactivity = "httpReleaseRemoteControlAfterInactivity";
        public const string IDS_OS2LInputEnabled = "os2lInputEnabled";
        public const string IDS_OS2LPort = "os2lPort";

        /// <summary>
        /// From here on the texts are messages, not attribute names.
        /// </summary>
        public const string IDS_ErrorCommunicatingDMXInput = "Error communicating with the DMX input.";
        /// <summary>
        /// Ends with a space, so text appended to it stays separated.
        /// </summary>
        public const string IDS_ErrorProcessingDMXInputFor = "Error processing the DMX input for stage ";
        public const string IDS_ErrorStartingOSCInputServer = "Error starting the OSC input server.";
        public const string IDS_ErrorStartingHTTPInputServer = "Error starting the HTTP input server.";
    }
}
