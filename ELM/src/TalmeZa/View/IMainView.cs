/*
 * Contract for the application's main view. It covers stage and settings modes, project new, load,
 * save and quit, confirmation dialogs, licensing, recent projects, update checks and keyboard
 * shortcuts. Both confirmation methods are asynchronous. The plain one yields a bool, while the
 * one with a cancel option yields a nullable bool, so a third result besides true and false is
 * possible. UI commands are added through registerUICommand and read back through UICommands.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using TalmeZa.Model;
using TalmeZa.ViewModel.Stage;
using TalmeZa.Model.EventHandling;
using System.Threading.Tasks;
using TalmeZa.Model.Licence;

namespace TalmeZa.View
{
	public interface IMainView
	{
		bool IsInStageMode
		{
			get;
			set;
		}

		bool IsInSettingsMode
		{
			get;
			set;
		}

		bool RunAtStartup
		{
			get;
			set;
		}

		bool HasBeenModified
		{
			get;
			set;
		}

		void OpenBigLivePreview(StageViewModel viewModel);

		bool importLicense();

		Task<bool> showConfirmMessage(String title, String question, String okText);

		/// <summary>
		/// The nullable result leaves room for an answer that is neither ok nor no.
		/// </summary>
		Task<bool?> showConfirmMessageWithCancel(String title, String question, String okText, String noText);

		bool DisplayArtnetHexadecimal
		{
			get;
			set;
		}

		TalmeZa.Model.Console Console
		{
			get;
		}

		StagesViewModel StagesViewModel
		{
			get;
		}

		StageViewModel CurStage
		{
			get;
			set;
		}

		ApplicationEventHandler EventHandler
		{
			get;
		}

		Window MainWindow
		{
			get;
		}

		KeyboardHandler KeyboardHandler
		{
			get;
			set;
		}

		void handleShortcutKey(ModifierKeys modifiers, Key key);
		void saveAs();
		void save();
		void load();
		/// <summary>
		/// Overload of load that takes an explicit path instead of none.
		/// </summary>
		void load(string path);
		void newProject();
		void quit(bool force);
		void checkForUpdate();
		void openWebLink(string url);

		void showLicenseWindow();

		List<string> RecentProjects
		{
			get;
		}

		bool AutoCheckForUpdate
		{
			get;
			set;
		}

		string Title
		{
			get;
			set;
		}

		LicenceManager LicenceManager
		{
			get;
		}

		List<UICommand> UICommands
		{
			get;
		}

		void registerUICommand(UICommand command);

		/// <summary>
		/// Takes a Window, so input bindings can be added to windows other than MainWindow.
		/// </summary>
		void addInputBindings(Window window);
	}
}
