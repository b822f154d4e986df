/*
 * Keeps a fixed set of English texts as constants in one internal class, so only this assembly
 * reads them and each value is compiled into the code that uses it. Every member is a plain string
 * with no format placeholders, so nothing gets substituted into them.
 */
namespace ELM.View.Config
{
    /// <summary>
    /// The string table the licence and KiNet pages read by member name: localizer ids and the plain texts they spell.
    /// </summary>
    internal static class texts
    {
        public const string ELM_View_Config_KiNetConfigControl_ConfirmAssign_title_AssignController_V_4H = "Assign controller";
        public const string ELM_View_Enum_RequestType_kA1645H = "Request type";
        public const string ELM_View_LicenceConfigControl_setTextBlockBuyLicenseContent_buy_a_license_cRf = "Buy a license";
        public const string ELM_View_LocateUniverseWindow_init_KiNet_iS = "KiNet";
        /// <summary>
        /// The licence values from here on are short English phrases, and some are only openings
        /// such as "Up to" and "An unlimited". None ends with a space or punctuation, so any text
        /// placed after one needs its own separator.
        /// </summary>
        public const string user_interface_licence__manage_commercial_licences_3Y6 = "Manage commercial licences";
        public const string user_interface_licence__you_will_need_to_buy_a_photopic_r_e_7_OH8 = "You will need to buy a licence";
        public const string user_interface_licence_all_licenses_and_errors_will_be_V0w = "All licenses and errors will be removed";
        public const string user_interface_licence_an_unlimited_k9L = "An unlimited";
        public const string user_interface_licence_before_your_licenses_expire_78d = "Before your licenses expire";
        /// <summary>
        /// This is the only value here that starts in lower case, and a caller that puts it at the
        /// start of a sentence shows it lower-case as stored.
        /// </summary>
        public const string user_interface_licence_buy_link_0F4 = "buy";
        public const string user_interface_licence_commercial_licence_will_be_removed_bNE = "The commercial licence will be removed";
        public const string user_interface_licence_delete_all_licences_t9c = "Delete all licences";
        public const string user_interface_licence_delete_b49 = "Delete";
        public const string user_interface_licence_exporting_licence_Ao1 = "Exporting licence";
        public const string user_interface_licence_importing_licence_failure_kF9 = "Importing licence failure";
        public const string user_interface_licence_licence_file_export_success_file_saved_pG5 = "Licence file exported, file saved";
        public const string user_interface_licence_licences_deleted_success_32x = "Licences deleted";
        public const string user_interface_licence_manage_your_licenses_N3h = "Manage your licenses";
        public const string user_interface_licence_please_restart_the_control_software_to_U26 = "Please restart the control software";
        public const string user_interface_licence_to_use_the_remote_control_features_xb7 = "To use the remote control features";
        public const string user_interface_licence_up_to_t2s = "Up to";
        public const string user_interface_licence_you_are_currently_licensed_to_for_1w4 = "You are currently licensed to";
        public const string user_interface_licence_your_e_q75 = "Your licenses";
        /// <summary>
        /// Renaming a member breaks every page that reads it by name at compile time, while
        /// changing a value only changes the text shown there.
        /// </summary>
        public const string user_interface_output_deleting_licence_GaM = "Deleting licence";
        public const string user_interface_outputs_configuration_node_configuration_failure_45p = "Node configuration failure";
    }
}
