using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace ELM.ViewModel.Shortcuts
{
    /// <summary>
    /// A binding trigger that performs the actual action in its own classes
    /// </summary>
    public interface IActionTrigger
    {
        ActionIdentifier Action { get; }
        /// <summary>
        /// Name and Action identify the trigger. EvaluationOrder sets where this trigger runs
        /// relative to others.
        /// </summary>
        string Name { get; }
        double Activation { get; set; }
        bool IsAlwaysActive { get; }
        int EvaluationOrder { get; }
    }
    /// <summary>
    /// A binding trigger that calls execute() on an other class (shortcut) which decides on what to do
    /// </summary>
    public interface IFeatureShortcut
    {
        ELM.View.LocalizedString Name { get; }
        /// <summary>Stable key for UI selection and persisted shortcut config.</summary>
        string Id { get; }
        /// <summary>
        /// When true, the shortcut targets the current group instead of one fixed object.
        /// </summary>
        bool ApplyToCurrentGroup { get; }
        IReadOnlyList<IFeatureShortcutAction> Actions { get; }
    }
    /// <summary>
    /// An action performed by a shortcut
    /// </summary>
    public interface IFeatureShortcutAction
    {
        ELM.View.LocalizedString Name { get; }
        /// <summary>
        /// Stable key for UI selection and persisted shortcut config.
        /// </summary>
        string Id { get; }
        IFeatureShortcut Feature { get; set; }
        /// <summary>
        /// Activation and the always-active flag come from the trigger, and this action decides
        /// what to do with them.
        /// </summary>
        void execute(double activation, bool isAlwaysActive);
        double LastActivation { get; }
    }
}namespace ELM.View
{
    /// <summary>
    /// Interface for the Mainview as used by the viewmodels which shouldn't reference MainView directly
    /// </summary>
    public interface IMainView
    {
        /// <summary>
        /// Property to expose whether the view is in stage view mode
        /// </summary>
        bool IsInStageMode { get; set; }

        /// <summary>
        /// Property to expose whether the view is in live preview mode
        /// </summary>
        bool IsInLiveMode { get; set; }

        /// <summary>
        /// Property to expose whether the view is in configuration mode
        /// </summary>
        bool IsInSettingsMode { get; set; }

        bool RunAtStartup { get; set; }

        ERunAtStartupMode RunAtStartupMode { get; set; }

        bool HasBeenModified { get; set; }

        /// <summary>
        /// open the preview for big screens with the corresponding view model
        /// </summary>
        /// <param name="viewModel"></param>
        void OpenBigLivePreview(ELM.ViewModel.Stage.StageViewModel viewModel);

        void SetBigLivePreviewVisible(string stageID, bool visible);

        bool importLicense();

        event EventHandler BeforeShowingConfirmMessage;
        event EventHandler AfterShowingConfirmMessage;

        void beforeShowingMessage();
        void afterShowingMessage();

        /// <summary>
        /// Asynchronous; true means the user confirmed.
        /// </summary>
        Task<bool> showConfirmMessage(string localizerId, string title, string question, string okText);

        /// <summary>
        /// The nullable result has three states: true for OK, false for no, null for cancel.
        /// </summary>
        Task<bool?> showConfirmMessageWithCancel(string localizerId, string title, string question,
            string okText, string noText);

        bool DisplayArtnetHexadecimal { get; set; }

        double MediaLiveThumbnailSize { get; set; }

        event EventHandler LiveShowControlsInPreviewChanged;

        bool LiveShowControlsInPreview { get; set; }

        event EventHandler LivePreviewSquareSizeChanged;

        double LivePreviewSquareSize { get; set; }

        ELM.Model.Console Console { get; }

        Localizer Localizer { get; }

        ELM.ViewModel.Stage.StagesViewModel StagesViewModel { get; }

        ELM.ViewModel.Config.RemoteControlConfigViewModel RemoteControlConfigViewModel { get; }

        /// <summary>
        /// UI Timer ticked each UIThreadFPS frames per second
        /// </summary>
        event EventHandler UITimerFired;

        event EventHandler<ELM.ViewModel.Stage.StageViewModel> CurStageChanged;
        ELM.ViewModel.Stage.StageViewModel CurStage { get; set; }

        /// <summary>
        /// View event handler helper, used by Stageviewmodel to register to mouse events through their user controls in the main visual tree for dragging etc
        /// </summary>
        ELM.Model.EventHandling.ApplicationEventHandler EventHandler { get; }

        Window MainWindow { get; }

        Window PerformerWindow { get; }

        void showPerformer();

        void saveAs();
        void save();
        void load();
        void load(string path);
        void newProject();
        Task<bool> newProjectAsync();
        void openDeviceManagerProject();
        void quit(bool force);

        void checkForUpdate();
        void openWebLink(string url);
        void openBuyLicense();
        void showLicenseWindow();
        List<String> RecentProjects { get; }
        bool AutoCheckForUpdate { get; set; }
        string Title { get; set; }
        ELM.Model.Licence.LicenceManager LicenceManager { get; }
    }
}
