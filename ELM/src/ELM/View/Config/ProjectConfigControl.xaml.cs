/*
 * Backs a project settings panel that edits the open project and reports on it. The constructor
 * wires the buttons and switches, but `init` must supply the main view and player before most
 * handlers run, since they go through `m_mainView`. Switches write to the console or main view.
 * Console and player change events flow back through `Dispatcher.BeginInvoke`, and
 * `m_isUpdatingSettings` is raised while code sets a switch so its handler ignores the echo.
 * Import handlers load another project file as XML and copy stages, media or one output protocol's
 * settings into the current project. Other handlers save, load, set firewall rules or write an
 * HTML patch report, and failures go to the main view's `EventHandler`.
 */
using Acn;
using CommunityToolkit.Mvvm.Messaging;
using ELM.Model;
using ELM.Model.ThreeD;
using ELM.View.Stage;
using ELM.ViewModel;
using ELM.ViewModel.Config;
using ELM.ViewModel.Stage;
using Microsoft.Win32;
using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace ELM.View.Config
{
	public partial class ProjectConfigControl
	{
		/// <summary>
		/// Raised while code copies model values into switches, so the `Toggled` handlers of
		/// `lockStagesBox` and `activeBox` return early instead of writing the value back or asking
		/// for lock confirmation.
		/// </summary>
		bool m_isUpdatingSettings;
		/// <summary>
		/// XPath queries run against a loaded project document: the stages path selects every stage
		/// node, each output path selects one protocol's node, and the media path selects the media
		/// section.
		/// </summary>
		const string XML_STAGES_PATH = "//console/model/stages/stage";
		const string XML_ARTNET_PATH = "//console/model/outputmanager/artnet";
		const string XML_SACN_PATH = "//console/model/outputmanager/sAcn";
		const string XML_KINETV1_PATH = "//console/model/outputmanager/kinetV1";
		/// <summary>
		/// The node read for KiNET v2 is named "kinet", while v1 has its own "kinetV1" node.
		/// </summary>
		const string XML_KINETV2_PATH = "//console/model/outputmanager/kinet";
		const string XML_MEDIA_PATH = "//console/model/media";
		/// <summary>
		/// Wraps `updateStats` so the visibility handler can schedule a second refresh after the
		/// immediate one.
		/// </summary>
		DeferredAction m_deferredUpdate;
		IMainView m_mainView;
		/// <summary>
		/// Supplies the desired frame rate for the rate entry and the status object for the CPU
		/// monitor.
		/// </summary>
		ELM.Model.Player m_player;
	
		public ProjectConfigControl()
		{
			InitializeComponent();
			saveBtn.Click += saveBtn_Click;
			saveAsBtn.Click += saveAsBtn_Click;
			loadBtn.Click += loadBtn_Click;
			importBtn.Click += ImportBtn_Click;
			openRecentBtn.Click += OpenRecentBtn_Click;
			newBtn.Click += newBtn_Click;
			// The import flow for a new show is awaited inside the lambda and reads `m_mainView`
			// only when clicked, so `init` must have run by then.
			newFromPixelDesignerBtn.Click += async (a, b) => await PixelDesignerImportFlow.promptAndImportAsync(m_mainView, PixelDesignerImportTarget.NewShow);
			exportPatchBtn.Click += ExportPatchBtn_Click;
			configureFirewallBtn.Click += ConfigureFirewallBtn_Click;
			outputRateBox.ValueChanged += outputRateBox_ValueChanged;
			autoLoadBox.Toggled += AutoLoadBox_IsCheckedChanged;
			lockStagesBox.Toggled += LockStagesBox_IsCheckedChanged;
			activeBox.Toggled += ActiveBox_Toggled;
			// Caps the frame-rate entry at 240; `outputRateBox_ValueChanged` copies the entry's
			// value to the player.
			outputRateBox.MaxValue = 240;
			IsVisibleChanged += ProjectConfigControl_IsVisibleChanged;
			m_deferredUpdate = DeferredAction.Create(() => updateStats());
		}

		/// <summary>
		/// Changing firewall rules needs elevation: without it the handler warns and stops,
		/// otherwise it asks for confirmation and then creates or updates four named rules.
		/// </summary>
		async void ConfigureFirewallBtn_Click(object sender, RoutedEventArgs a)
		{
			try
			{
				if (!ViewConstants.isRunAsAdmin())
				{
					m_mainView.EventHandler.onWarning(Localizer.T("The action cannot be executed because this app is not running with elevated privileges", "L'action ne peut pas être éxécutée car cette application ne s'exécute pas avec des privilèges élevés"), "");
					return;
				}
				if (!await m_mainView.showConfirmMessage("Automatically configures the Windows firewall to allow ELM to communicate over the network (UDP, and TCP on the configured web port)", "Automatically configure the firewall", "Configure now", "Cancel"))
				{
					return;
				}
				// The first three rules pass the all-addresses value; the HTTP rule passes instead
				// the input manager's port, written with the invariant culture so it has no group
				// separators.
				FirewallHelpers.addOrModifyRule("ELM broadcast outputs", FirewallHelpers.EDirection.outbound, FirewallHelpers.EProtocol.udp, $"{ELM.Model.FirewallHelpers.ALL_ADDRESSES}", false);
				FirewallHelpers.addOrModifyRule("ELM broadcast inputs", FirewallHelpers.EDirection.inbound, FirewallHelpers.EProtocol.udp, $"{ELM.Model.FirewallHelpers.ALL_ADDRESSES}", false);
				FirewallHelpers.addOrModifyRule("ELM web inputs", FirewallHelpers.EDirection.inbound, FirewallHelpers.EProtocol.tcp, $"{ELM.Model.FirewallHelpers.ALL_ADDRESSES}", false);
				FirewallHelpers.addOrModifyRule("ELM http server inputs", FirewallHelpers.EDirection.inbound, FirewallHelpers.EProtocol.tcp, m_mainView.Console.InputManager.HTTPPort.ToString(System.Globalization.CultureInfo.InvariantCulture), true);
				// Removes any rule named after the entry executable's file name, then the rule
				// named after the assembly title when that attribute is present.
				FirewallHelpers.removeRule(System.IO.Path.GetFileName(System.Reflection.Assembly.GetEntryAssembly().Location));
				var consoleProduct = System.Reflection.Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(System.Reflection.AssemblyTitleAttribute), false);
				// `GetCustomAttributes` returns an empty array when the title attribute is absent,
				// so the length check skips that removal.
				if (consoleProduct != null && consoleProduct.Length > 0)
				{
					FirewallHelpers.removeRule(((System.Reflection.AssemblyTitleAttribute)consoleProduct[0]).Title);
				}
				m_mainView.EventHandler.onInfo(Localizer.T("Done", "Configuré"), "");
			}
			catch (Exception e)
			{
				// A failure from the elevation check, the dialog or any rule call is reported here
				// instead of escaping the async void handler.
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot configure the firewall", "Impossible de configurer le pare-feu"), e);
			}
		}

		void ImportBtn_Click(object sender, RoutedEventArgs a)
		{
			// The import menu is a resource of this control; it is anchored to the button and
			// opened, and marking the event handled stops the click from going further.
			var m = FindResource("importPopupContextMenu") as ContextMenu;
			m.PlacementTarget = importBtn;
			m.IsOpen = true;
			a.Handled = true;
		}
		void OpenRecentBtn_Click(object sender, RoutedEventArgs a)
		{
			// The recent-projects menu is built by `StagesView` and anchored to this button.
			StagesView.showRecentProjectsContextMenu(m_mainView, openRecentBtn);
			a.Handled = true;
		}

		async void LockStagesBox_IsCheckedChanged(object sender, RoutedEventArgs a)
		{
			// Skips the change while `init` or the visibility handler restores the switch, so
			// loading a locked state never prompts or marks the project modified.
			if (m_isUpdatingSettings)
			{
				return;
			}
			// When access is restricted and stages are locked, the switch cannot be turned off
			// here. It is forced back on, stage mode is entered and the user is told the admin
			// password is needed first. Turning it on in that state changes nothing.
			if (m_mainView.Console.IsStagesAccessRestricted && m_mainView.Console.IsStagesLocked)
			{
				if (!lockStagesBox.IsOn)
				{
					// If setting `IsOn` raises `Toggled` again, the nested call finds the switch
					// on and leaves through the same branch.
					lockStagesBox.IsOn = true;
					m_mainView.IsInStageMode = true;
					m_mainView.EventHandler.onImportantInfo(Localizer.T("You need to enter the administrator password to exit the stage mode", "Vous devez entrer le mot de passse administrateur afin de modifier le mode scène"), Localizer.T("And then, 'Lock scenes' must be turned off", "'Verrouiller les scènes' devra être désactivé"));
				}
				return;
			}
			if (lockStagesBox.IsOn)
			{
				// Locking needs confirmation, and on cancel the switch goes back off; unlocking is
				// stored without a prompt.
				if (!await m_mainView.showConfirmMessage("The scene configuration won't be modifiable anymore", "Lock scene", "Lock", "Cancel"))
				{
					lockStagesBox.IsOn = false;
					return;
				}
			}
			// The switch state becomes the console's restriction flag, and the project is flagged
			// as changed so the setting is saved with it.
			m_mainView.Console.IsStagesAccessRestricted = lockStagesBox.IsOn;
			m_mainView.HasBeenModified = true;
		}

		/// <summary>
		/// Stores the run-at-startup choice through the main view and shows the mode list only
		/// while it is on. This handler does not check `m_isUpdatingSettings`, so if the assignment
		/// in `init` raises `Toggled`, the same value is written back.
		/// </summary>
		void AutoLoadBox_IsCheckedChanged(object sender, RoutedEventArgs a)
		{
			try
			{
				m_mainView.RunAtStartup = autoLoadBox.IsOn;
				// The mode list's visibility is read back from the main view after the write, so
				// it follows the stored value rather than the switch alone.
				autoLoadMode.Visibility = ViewConstants.visibilityToBool(m_mainView.RunAtStartup);
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot update the auto-load setting", "Impossible de mettre à jour l'activation du chargement"), e);
			}
		}

		/// <summary>
		/// Writes the chosen startup mode to the main view; it is subscribed only at the end of
		/// `init`, after the stored mode is selected.
		/// </summary>
		void AutoLoadMode_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs a)
		{
			try
			{
				// `SelectedItem` holds one of the three modes put in `ItemsSource` by `init`; the
				// cast unboxes it, so a null selection throws and is reported below.
				m_mainView.RunAtStartupMode = (ERunAtStartupMode)autoLoadMode.SelectedItem;
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot update the auto-load mode setting", "Impossible de mettre à jour le mode de chargement"), e);
			}
		}
		/// <summary>
		/// Refreshes switches and counts each time the panel becomes visible; before `init` has
		/// run, `m_mainView` is null and nothing happens.
		/// </summary>
		void ProjectConfigControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs a)
		{
			if (m_mainView == null)
			{
				return;
			}
			if (IsVisible)
			{
				// The flag brackets both switch writes so their `Toggled` handlers ignore them.
				m_isUpdatingSettings = true;
				lockStagesBox.IsOn = m_mainView.Console.IsStagesAccessRestricted;
				activeBox.IsOn = IsDMXOutputActive;
				updateStats();
				m_isUpdatingSettings = false;
				// Asks the deferred action to run `updateStats` again after three seconds, on top
				// of the immediate refresh above.
				m_deferredUpdate.Defer(TimeSpan.FromSeconds(3));
			}
		}
	
		/// <summary>
		/// Fills the summary fields. Stages count user stages plus voxel stages, and strips count
		/// fixtures across user stages plus every slice of every voxel stage. For example, two
		/// stages with 3 and 4 fixtures and one voxel stage with two slices of 5 fixtures each give
		/// 3 stages and 17 strips. LEDs are summed the same way, and patch export is enabled only
		/// when there is at least one LED.
		/// </summary>
		void updateStats()
		{
			// Any exception while reading the model is swallowed so a refresh never disrupts the
			// UI; fields already set before the failure keep their new text.
			try
			{
				// Returns quietly until `init` has supplied a main view that has a console.
				if (m_mainView == null)
				{
					return;
				}
				if (m_mainView.Console == null)
				{
					return;
				}
				var stages = m_mainView.Console.UserStages;
				var voxelStages = m_mainView.Console.VoxelStages;
				nbStagesBox.Text = (stages.Count + voxelStages.Count).ToString(System.Globalization.CultureInfo.CurrentCulture);
				nbStripsBox.Text = (stages.Sum(a => a.Fixtures.Count()) + voxelStages.Sum(a => a.SliceStages.Sum(b => b.Fixtures.Count()))).ToString(System.Globalization.CultureInfo.CurrentCulture);
				// The universe field shows the used universe count followed by the channel count
				// in brackets, for example "3 (512 channels used)" in English.
				nbUniversesBox.Text = (m_mainView.Console.NbUsedDMXUniverses).ToString(System.Globalization.CultureInfo.CurrentCulture) + " (" + Localizer.T("{0} channels used", "{0} canaux utilisés", m_mainView.Console.NbUsedDMXChannels) + ")";
				var nbLeds = stages.Sum(a => a.NbLeds) + voxelStages.Sum(a => a.SliceStages.Sum(a => a.NbLeds));
				nbLedsBox.Text = nbLeds.ToString(System.Globalization.CultureInfo.CurrentCulture);
				exportPatchBtn.IsEnabled = nbLeds > 0;
			}
			catch
			{ }
		}
		/// <summary>
		/// Must run before the panel is used: it stores the main view and player, builds the status
		/// monitors, subscribes to frame-rate and DMX-output changes, and loads settings into the
		/// controls. Each call adds the event subscriptions again.
		/// </summary>
		public void init(IMainView mainView, ELM.Model.Player player)
		{
			m_mainView = mainView;
			m_player = player;
			initStatusMonitors();
			player.DesiredFramesPerSecondChanged += player_DesiredFramesPerSecondChanged;
			mainView.Console.IsDMXOutputActiveChanged += Console_IsDMXOutputActiveChanged;
			outputRateBox.Value = player.DesiredFramesPerSecond;
			autoLoadBox.IsOn = mainView.RunAtStartup;
			autoLoadMode.Visibility = ViewConstants.visibilityToBool(autoLoadBox.IsOn);
			autoLoadMode.ItemsSource = new ERunAtStartupMode[] { ERunAtStartupMode.normal, ERunAtStartupMode.minimized, ERunAtStartupMode.live };
			autoLoadMode.SelectedItem = mainView.RunAtStartupMode;
			// Only the lock switch is guarded here, because its handler would otherwise go through
			// the locked-state or confirmation path when the stored state is on.
			m_isUpdatingSettings = true;
			lockStagesBox.IsOn = m_mainView.Console.IsStagesAccessRestricted;
			m_isUpdatingSettings = false;
			// Subscribing after `SelectedItem` is set keeps the initial selection from being
			// written back to the main view.
			autoLoadMode.SelectionChanged += AutoLoadMode_SelectionChanged;
			// XAML bindings on this control resolve against the stages view model.
			DataContext = mainView.StagesViewModel;
		}
		/// <summary>
		/// Passes straight through to the console, so reads and writes need `init` to have set
		/// `m_mainView`.
		/// </summary>
		public bool IsDMXOutputActive
		{
			get { return m_mainView.Console.IsDMXOutputActive; }
			set { m_mainView.Console.IsDMXOutputActive = value; }
		}
		/// <summary>
		/// Sends the switch state to the console unless code raised `m_isUpdatingSettings` while
		/// setting it.
		/// </summary>
		void ActiveBox_Toggled(object sender, RoutedEventArgs a)
		{
			if (m_isUpdatingSettings)
			{
				return;
			}
			IsDMXOutputActive = activeBox.IsOn;
		}
		void Console_IsDMXOutputActiveChanged(object sender, bool a)
		{
			// The console may change from a remote input off the UI thread; the switch follows it
			// without writing back.
			Dispatcher.BeginInvoke(() =>
			{
				m_isUpdatingSettings = true;
				activeBox.IsOn = a;
				m_isUpdatingSettings = false;
			});
		}
		/// <summary>
		/// Player frame-rate changes are marshalled onto the UI thread before updating the entry,
		/// since the event may come from another thread.
		/// </summary>
		void player_DesiredFramesPerSecondChanged(int fps)
		{
			Dispatcher.BeginInvoke(() => { outputRateBox.Value = fps; });
		}
		/// <summary>
		/// Builds one status row per server or input and hands the list to the overall status
		/// control. Each row takes a bilingual label, a status object, two boolean lambdas and two
		/// `LocalizedString` values. Because the lambdas are called later, they read the console's
		/// state at that time rather than at construction.
		/// </summary>
		void initStatusMonitors()
		{
			var serverMonitors = new List<StatusMonitorViewModel>();
			// For CPU the first text is empty and the randomly chosen line fills the second slot;
			// the line is picked once, when the monitors are built.
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("CPU", "CPU"), m_player.Status, () => true, () => true, new LocalizedString("", getCPUOkMessage()), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("HTTP server", "Serveur HTTP"), m_mainView.Console.MediaManager.Status, () => true, () => true, new LocalizedString(), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("Art-Net server", "Serveur Art-Net"), m_mainView.Console.OutputManager.ArtnetOutputServer.Status, () => true, () => m_mainView.Console.OutputManager.ArtnetOutputServer.IsOutputActive, new LocalizedString("Sending...", "En cours d'envoi..."), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("sACN server", "Serveur sACN"), m_mainView.Console.OutputManager.ACNOutputServer.Status, () => true, () => m_mainView.Console.OutputManager.ACNOutputServer.IsOutputActive, new LocalizedString("Sending...", "En cours d'envoi..."), new LocalizedString()));
			// KiNET counts as sending when either `KiNetServer` or `KiNetV1Server` reports active
			// output.
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("KiNET server", "Serveur KiNET"), m_mainView.Console.OutputManager.KiNetStatus, () => true, () => (m_mainView.Console.OutputManager.KiNetServer.IsOutputActive || m_mainView.Console.OutputManager.KiNetV1Server.IsOutputActive), new LocalizedString("Sending...", "En cours d'envoi..."), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("NDI outputs", "Sorties NDI"), m_mainView.StagesViewModel.NDIOutputsStatus, () => m_mainView.StagesViewModel.IsNDIOutputActive, () => m_mainView.StagesViewModel.IsNDIOutputSending, new LocalizedString("Active", "Active"), new LocalizedString()));
			// The audio row's second text is a random line from `getConnectedAudioMessage`, also
			// chosen once here.
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("Audio analysis", "Analyse audio"), m_mainView.Console.AudioInput.Status, () => m_mainView.Console.AudioInput.IsActive, () => m_mainView.Console.AudioInput.IsConnected, new LocalizedString("Waiting for audio signal", getConnectedAudioMessage()), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("MIDI server", "Serveur MIDI"), m_mainView.Console.MidiManager.Status, () => true, () => m_mainView.Console.MidiManager.IsConnected, new LocalizedString("Connected", "Connecté"), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("HTTP inputs", "Entrées HTTP"), m_mainView.Console.InputManager.Status, () => m_mainView.Console.InputManager.IsActive, () => m_mainView.Console.InputManager.IsReceiving, new LocalizedString("Listening", "En écoute"), new LocalizedString()));
			serverMonitors.Add(new StatusMonitorViewModel(new LocalizedString("CITP inputs", "Entrées CITP"), m_mainView.Console.InputManager.CITPServer.Status, () => m_mainView.Console.InputManager.CITPServer.IsEnabled, () => m_mainView.Console.InputManager.CITPServer.IsActive, new LocalizedString("Enabled", "Activé"), new LocalizedString()));
			overallStatusMonitorControl.init(serverMonitors);
		}

		/// <summary>
		/// Draws 0 to 7 from `Random.Shared`. Values 0 to 4 each map to their own line, while 5, 6
		/// and 7 all fall to the default, which therefore comes back three times in eight.
		/// </summary>
		string getConnectedAudioMessage()
		{
			switch (Random.Shared.Next(0, 8))
			{
				case 0:
					return "Connected, and receiving audio signal";
				case 1:
					return "Great, everything is working!";
				case 2:
					return "The audio analysis is working";
				case 3:
					return "Everything works as expected";
				case 4:
					return "Maybe try singing :)";
				default:
					return "Great configuration!";
			}
		}
		string getCPUOkMessage()
		{
			switch (Random.Shared.Next(0, 8))
			{
				case 0:
					return "Your computer is an animal!";
				case 1:
					return "Your computer isn't even out of breath!";
				case 2:
					return "You don't even need to seat down!";
				case 3:
					return "Your computer is having fun!";
				case 4:
					return "Your computer is alive!";
				default:
					return "Ok";
			}
		}
		/// <summary>
		/// The entry's value is cast to int for the player, which truncates any fraction (59.9
		/// becomes 59), and the project is flagged as modified.
		/// </summary>
		void outputRateBox_ValueChanged(NumericEntryControl control)
		{
			m_player.DesiredFramesPerSecond = (int)outputRateBox.Value;
			m_mainView.HasBeenModified = true;
		}
		/// <summary>
		/// Load, save, save-as and new project are carried out by the main view; these handlers
		/// only report a failure with their own title.
		/// </summary>
		void loadBtn_Click(object sender, RoutedEventArgs a)
		{
			try
			{
				m_mainView.load();
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot reload the project file", "Impossible de recharger le fichier de projet"), e);
			}
		}
		void saveAsBtn_Click(object sender, RoutedEventArgs a)
		{
			try
			{
				m_mainView.saveAs();
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot save the project file", "Impossible de sauvegarder le fichier de projet"), e);
			}
		}
		void saveBtn_Click(object sender, RoutedEventArgs a)
		{
			try
			{
				m_mainView.save();
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot save the project file", "Impossible de sauvegarder le fichier de projet"), e);
			}
		}
		void newBtn_Click(object sender, RoutedEventArgs a)
		{
			try
			{
				m_mainView.newProject();
			}
			catch (Exception e)
			{
				// Failure to start a new project is reported under the same "cannot load" title as
				// loading.
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot load a project file", "Impossible de charger un fichier de projet"), e);
			}
		}

		/// <summary>
		/// Lists every locale known to the `Localizer` in a context menu, and clicking an item sets
		/// `Localizer.Instance.Locale`. Each foreach iteration captures its own `locale`, so each
		/// item sets its own language.
		/// </summary>
		void ChangeLanguageBtn_Click(object sender, RoutedEventArgs a)
		{
			try
			{
				ContextMenu menu = new ContextMenu();
				foreach (var locale in Localizer.Instance.Locales)
				{
					MenuItem mnu = new MenuItem()
					{
						Header = Localizer.Instance.getLocalizedLocaleName(locale)
					};
					mnu.Click += (a, b) =>
					{
						Localizer.Instance.Locale = locale;
					};
					menu.Items.Add(mnu);
				}
				// `sender as FrameworkElement` gives null when the sender is not an element, and
				// the menu then opens without a placement target.
				menu.PlacementTarget = sender as FrameworkElement;
				menu.IsOpen = true;
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot change the language", "Impossible de changer la langue"), e);
			}
		}
		/// <summary>
		/// Returns the chosen .elar path, or null when the dialog is cancelled; each caller checks
		/// for null before loading.
		/// </summary>
		string browseForProjectFile()
		{
			return ViewConstants.browseForFile(Localizer.T("Please select an exported ELM archive", "Veuillez sélectionner un archive ELM exporté"), ".elar", "ELM archive files|*.elar");
		}
		/// <summary>
		/// Three steps: list the stages in the chosen file that can be imported, let the user tick
		/// some in a dialog, then import only the ticked ids.
		/// </summary>
		void ImportStages_Click(object sender, RoutedEventArgs a)
		{
			var projectFile = browseForProjectFile();
			if (projectFile == null) { return; }
			try
			{
				var stages = enumerateStages(projectFile);
				// An empty list means the file holds no stage node that `enumerateStages` accepts.
				if (stages.Count == 0)
				{
					m_mainView.EventHandler.onInfo(Localizer.T("Import aborted", "Importation annulée"), Localizer.T("The file has no stage or there are no stages left to import.", "Le fichier ne contient pas de scènes ou il ne reste rien à importer."));
					return;
				}
				var win = new ImportStagesWindow(stages);
				// A false dialog result ends the import without a message.
				if (!win.ShowDialog().Value) { return; }
				var ids = win.SelectedIds;
				if (!ids.Any())
				{
					m_mainView.EventHandler.onInfo(Localizer.T( "Import cancelled", "Importation annulée"), "");
					return;
				}
				importStages(projectFile, ids);
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle( "Cannot import stages", "Impossible d'importer les scènes"), e);
			}
		}
		void ImportXModels_Click(object sender, RoutedEventArgs a)
		{
			var modelsFiles = ViewConstants.browseForFiles("Select model files", "3D models|*.obj3d");
			if (modelsFiles == null)
			{
				return;
			}
			try
			{
				var m_cmd = new ELM.Command.Stage.ImportXModelsCommand(m_mainView, modelsFiles);
				// `execute` decides whether success is announced: false ends silently, and an
				// exception is reported below.
				if (m_cmd.execute())
				{
					m_mainView.EventHandler.onInfo(Localizer.doneTitle("Models imported successfully", "Modèles importés avec succès"), "");
				}
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot import the models", "Impossible d'importer les modèles"), e);
			}
		}
		void ImportDXF_Click(object sender, RoutedEventArgs a)
		{
			var filePath = ViewConstants.browseForFile(Localizer.T("Select a DXF file", "Veuillez sélectionner un fichier en format DXF"), ".dxf", "DXF files|*.dxf");
			if (filePath == null)
			{
				return;
			}
			try
			{
				var m_cmd = new ELM.Command.Stage.ImportDxfCommand(m_mainView, filePath);
				if (m_cmd.execute())
				{
					m_mainView.EventHandler.onInfo(Localizer.doneTitle("Model(s) imported", "Modèle(s) importés"), "");
				}
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot import the DXF file", "Impossible d'importer le fichier DXF"), e);
			}
		}

		void ImportCSV_Click(object sender, RoutedEventArgs a)
		{
			var filePaths = ViewConstants.browseForFiles("Select one or more CSV file(s)", "Comma-separated file|*.csv");
			if (filePaths == null)
			{
				return;
			}
			try
			{
				var m_cmd = new ELM.Command.Stage.ImportCsvCommand(m_mainView, filePaths);
				if (m_cmd.execute())
				{
					m_mainView.EventHandler.onInfo(Localizer.doneTitle("CSV imported", "Fichier CSV importé"), "");
				}
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot import the CSV", "Impossible d'importer le fichier CSV"), e);
			}
		}
		/// <summary>
		/// Lists the stages in a project file that can be offered for import. A node qualifies only
		/// if its name is the stage node name and it has no 3D-projection attribute. Each entry
		/// takes the mandatory name attribute and the optional id, which becomes empty when absent.
		/// </summary>
		List<ImportStagesWindow.StageImportViewModel> enumerateStages(string file)
		{
			var res = new List<ImportStagesWindow.StageImportViewModel>();
			try
			{
				var doc = ViewModel.MainViewModel.loadProjectXml(file, out XmlNode rootNode);
				foreach (XmlNode node in doc.SelectNodes(XML_STAGES_PATH))
				{
					if (node.Name == ELM.Model.Stage.XmlStageNodeName && XmlHelpers.getOptionalAttributeAsString(node, Stage3DProjection.XmlStage3DAttributeName, "") == "")
					{
						res.Add(new ImportStagesWindow.StageImportViewModel()
						{
							Name = XmlHelpers.getMandatoryAttributeAsString(node, "name"),
							Id = XmlHelpers.getOptionalAttributeAsString(node, "id", "")
						});
					}
				}
				return res;
			}
			catch (Exception e)
			{
				// Any load or parse failure, including a stage node without a name, is rethrown
				// with this step's message and the cause as inner exception.
				throw new Exception("Cannot retrieve the stages", e);
			}
		}
		/// <summary>
		/// Reloads the project XML, then hands the loop to `executeNowOrInThread` with a progress
		/// object. The loop loads each stage node whose id is among `stageIds` into the current
		/// console.
		/// </summary>
		void importStages(string projectFile, IEnumerable<string> stageIds)
		{
			try
			{
				var doc = ViewModel.MainViewModel.loadProjectXml(projectFile, out XmlNode rootNode);
				ViewConstants.executeNowOrInThread(true, progress =>
				{
					progress.Title = Localizer.T("Importing...", "Importation en cours...");
					var idx = 0;
					var count = stageIds.Count();
					var baseDir = System.IO.Path.GetDirectoryName(projectFile);
					var console = m_mainView.StagesViewModel.Model;
					foreach (XmlNode node in doc.SelectNodes(XML_STAGES_PATH))
					{
						// Cancelling stops before the next node; stages already added stay in the
						// console.
						if (progress.IsCancelled) { break; }
						if (node.Name == ELM.Model.Stage.XmlStageNodeName)
						{
							var id = XmlHelpers.getOptionalAttributeAsString(node, "id", "");
							// Ids are compared as strings taken from the file, so a selection
							// matches a node only through its exact id text.
							if (stageIds.Any(a => a == id))
							{
								// Tells `Stage.load` whether the console already has a stage whose
								// `ID`, as text, equals this id.
								var stageExists = console.Stages.Any(a => a.ID.ToString() == id);
								// Each imported stage gets an equal share of the parent progress.
								// With 4 selected stages, the third one (idx 2) gets `ParentScale`
								// 0.25 and `ParentOffset` 50.
								var progress2 = new ELM.Model.WorkProgress() { Parent = progress, ParentScale = 1d / count, ParentOffset = (int)(((double)idx / (double)count) * 100) };
								var st = ELM.Model.Stage.load(node, -1, -1, ELM.Model.Stage.EScaleMode.none, console.MediaManager, stageExists, baseDir, progress2);
								// The loaded name is made unique against the console's existing
								// stage names before the stage is added.
								st.Name = ViewConstants.findUniqueItemNameIfDuplicated(st.Name, console.Stages.Select(a => a.Name), out var renamed);
								console.addStage(st);
								// `idx` counts only stages actually imported, so the offsets step
								// through 0, 1/count, and so on.
								idx++;
							}
						}
					}
					m_mainView.EventHandler.onInfo(Localizer.T("Import done", "Importation terminée"), "");
				}, null);
			}
			catch (Exception e)
			{
				// Failures here are wrapped and thrown up to `ImportStages_Click`, which reports
				// them.
				throw new Exception(Localizer.errorTitle("Cannot import stages", "Impossible d'importer les scènes"), e);
			}
		}
		/// <summary>
		/// After confirmation, loads the media section of another project into the current media
		/// manager on a thread-pool task, while a modal progress window is shown.
		/// </summary>
		async void ImportMedia_Click(object sender, RoutedEventArgs a)
		{
			var projectFile = browseForProjectFile();
			if (projectFile == null) { return; }
			if (await m_mainView.showConfirmMessage("Existing media files with the same name will be replaced.", "The source and current media directories both need to be stored on this computer, otherwise media files will be missing.", "Import", "Cancel"))
			{
				try
				{
					var doc = ViewModel.MainViewModel.loadProjectXml(projectFile, out XmlNode rootNode);
					var progress = new ELM.Model.WorkProgress()
					{
						Title = Localizer.T("Importing...", "Importation en cours...")
					};
					var wnd = new WorkProgressForm(progress);
					_ = Task.Run(() =>
					{
						// The manager's base directory is switched to the source project's folder
						// for the load, and put back in `finally` when there was a previous value.
						var prevDir = m_mainView.Console.MediaManager.BaseDir;
						try
						{
							m_mainView.Console.MediaManager.BaseDir = System.IO.Path.GetDirectoryName(projectFile);
							var node = doc.SelectSingleNode(XML_MEDIA_PATH);
							m_mainView.Console.MediaManager.load(node, progress);
						}
						catch (Exception e)
						{
							// The exception is stored on the progress object rather than thrown,
							// because nothing awaits the task.
							progress.Exception = e;
						}
						finally
						{
							if (prevDir != null)
							{
								m_mainView.Console.MediaManager.BaseDir = prevDir;
							}
							// `end()` is called after success, failure and cancellation alike.
							progress.end();
						}
					});
					// `ShowDialog` blocks this handler until the window closes. The stored
					// exception is then rethrown into the catch below, unless the user cancelled.
					wnd.ShowDialog();
					if (progress.Exception != null && !progress.IsCancelled)
					{
						throw progress.Exception;
					}
					m_mainView.EventHandler.onInfo(Localizer.doneTitle("Media imported", "Médias importés"), "");
				}
				catch (Exception e)
				{
					m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot import the media", "Impossible d'importer les médias"), e);
				}
			}
		}
		/// <summary>
		/// Replaces one output protocol's settings with the node at `nodeXPath` from another
		/// project file. `name` appears only in the message shown when the file lacks that node.
		/// </summary>
		void importDMXConfig(string nodeXPath, string name)
		{
			var projectFile = browseForProjectFile();
			if (projectFile == null) { return; }
			try
			{
				var doc = ViewModel.MainViewModel.loadProjectXml(projectFile, out XmlNode rootNode);
				var artnetNode = doc.SelectSingleNode(nodeXPath);
				if (artnetNode == null)
				{
					m_mainView.EventHandler.onInfo(Localizer.errorTitle("Cannot import the config", "Impossible d'importer la configuration"), Localizer.T("There is no {0} configuration in the file", "Il n'y a pas de configuration {0} dans ce fichier", name));
					return;
				}
				// The current output configuration is saved and the chosen protocol's node put in
				// place of its own, so OutputManager.load gets every protocol it needs and only
				// that protocol's settings are replaced.
				var rootXmlNode = XmlHelpers.createChild(new XmlDocument(), "outputmanager");
				m_mainView.Console.OutputManager.save(rootXmlNode);
				// `ImportNode` copies the node into the new document, and it replaces the child
				// that `save` wrote under the same element name.
				rootXmlNode.ReplaceChild(rootXmlNode.OwnerDocument.ImportNode(artnetNode, true), rootXmlNode[artnetNode.Name]);
				m_mainView.Console.OutputManager.load(rootXmlNode);
				m_mainView.EventHandler.onInfo(Localizer.doneTitle("Output configuration imported", "Configuration de sortie importée"), "");
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot import the config", "Impossible d'importer la configuration"), e);
			}
		}
		/// <summary>
		/// The four protocol import handlers differ only in the XPath and in the label shown when
		/// the file has no such node.
		/// </summary>
		void ImportArtnet_Click(object sender, RoutedEventArgs a)
		{
			importDMXConfig(XML_ARTNET_PATH, "Artnet");
		}
		void ImportSACN_Click(object sender, RoutedEventArgs a)
		{
			importDMXConfig(XML_SACN_PATH, "sACN");
		}
		
		void ImportKinetV1_Click(object sender, RoutedEventArgs a)
		{
			importDMXConfig(XML_KINETV1_PATH, "KiNET v1");
		}
		void ImportKinetV2_Click(object sender, RoutedEventArgs a)
		{
			importDMXConfig(XML_KINETV2_PATH, "KiNET v2");
		}

		/// <summary>
		/// Writes an HTML table with one row per strip, taking stages in view-model order and
		/// strips by `DMXStartOrder`. The suggested file name is the project file's name with
		/// .html, or patch.html when `ProjectPath` is empty.
		/// </summary>
		void ExportPatchBtn_Click(object sender, RoutedEventArgs a)
		{
			var patchFile = ViewConstants.browseForFileSave(Localizer.T("Export patch", "Exporter le patch"), "html", "HTML report|*.html", m_mainView.Console.SystemInfo.ProjectPath != "" ? System.IO.Path.GetFileNameWithoutExtension(m_mainView.Console.SystemInfo.ProjectPath) + ".html" : "patch.html");
			if (patchFile == null)
			{
				return;
			}
			try
			{
				// Format slots: {0} is the UI language code for the `lang` attribute, {1} the
				// escaped project name and {2} a fixed prefix, so the title reads, for example,
				// "PATCH MyShow".
				var s = string.Format(System.Globalization.CultureInfo.InvariantCulture, @"<!doctype html>
<html lang=""{0}"">
<head>
	<meta charset=""utf-8"">
	<meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
	<title>{2}{1}</title>", System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName, escapeHtmlTags(System.IO.Path.GetFileNameWithoutExtension(m_mainView.Console.SystemInfo.ProjectPath)), "PATCH ");
				s += patchCssStyle();
				s += @"
</head>
<body>";
				// The date and time are inserted by interpolation, using the current culture's
				// short date and long time formats.
				s += string.Format(System.Globalization.CultureInfo.InvariantCulture, $@"
	<h1>PATCH </h1><h3>DMX PATCH created by ELM on {DateTime.Now.ToShortDateString() + " at " + DateTime.Now.ToLongTimeString()}</h3>");

				s += @"
	<p></p>";
				s += @"
	<table class=""paleBlueRows"">
";
				// Row template: slot {0} is an empty prefix before the first cell, and {1} to {8}
				// fill the eight cells.
				var row = @"		<tr>
{0}			<td width=""15%"">{1}</td>
			<td width=""15%"">{2}</td>
			<td width=""15%"">{3}</td>
			<td width=""15%"">{4}</td>
			<td width=""15%"">{5}</td>
			<td width=""15%"">{6}</td>
			<td width=""16%"">{7}</td>
			<td width=""16%"">{8}</td>
		</tr>
";
				// The header row reuses the template with every `td` turned into `th`.
				s += string.Format(System.Globalization.CultureInfo.InvariantCulture, row.Replace("td", "th", StringComparison.Ordinal), "",
					@"<div class=""subtitle"">Scene's name</div>",
					@"<div class=""subtitle"">Fixture's name</div>",
					@"<div class=""subtitle"">Tag</div>",
					@"<div class=""subtitle"">N°LEDS</div>",
					@"<div class=""subtitle"">Led type</div>",
					@"<div class=""subtitle"">DMX Universe</div>",
					@"<div class=""subtitle"">DMX Address</div>",
					@"<div class=""subtitle"">Last universe</div>");
				foreach (var stage in m_mainView.StagesViewModel.Stages)
				{
					foreach (var strip in stage.Strips.OrderBy(a => a.DMXStartOrder))
					{
						// Cells in order: stage name, `Group2`, `Group`, LED count, LED type,
						// universe type, formatted start address and `DMXLastStr`. Both group
						// cells are tinted with the strip's tag colour, and the headers call them
						// "Fixture's name" and "Tag".
						s += string.Format(System.Globalization.CultureInfo.InvariantCulture, row, "", escapeHtmlTags(stage.Name), addGroupColor(escapeHtmlTags(strip.Group2), strip.TagColor), addGroupColor(escapeHtmlTags(strip.Group), strip.TagColor), strip.NbLeds, strip.LEDType, strip.DMXUniverseType, strip.formatDMXAddress(false, strip.Model.DMXStartUniverse, strip.Model.DMXStartAddress), strip.DMXLastStr);
					}
				}
				s += @"	</table>
</body>
";
				// Written as UTF-8 without a byte order mark, matching the charset declared in the
				// page head.
				System.IO.File.WriteAllText(patchFile, s, new System.Text.UTF8Encoding(false));
				m_mainView.EventHandler.onInfo(Localizer.doneTitle("Patch exported", "Patch exporté"), Localizer.T("Don't forget to print your printed patch on A4 format paper (landscape)", "N'oubliez pas d'imprimer votre patch imprimé sur du papier au format A4 (à l'horizontal)"));
			}
			catch (Exception e)
			{
				m_mainView.EventHandler.onError(Localizer.errorTitle("Cannot export the patch", "Impossible d'exporter le patch"), e);
			}
		}
		/// <summary>
		/// With a colour, wraps the text in a span tinted at alpha 0.53, so red (255,0,0) gives
		/// rgba(255,0,0,0.53). With no colour, the text is returned as is.
		/// </summary>
		string addGroupColor(string s, System.Windows.Media.Color? color)
		{
			if (!color.HasValue) { return s; }
			return $@"<span style=""margin: 0px 3px;background-color: rgba({color.Value.R},{color.Value.G},{color.Value.B},0.53);"">" + s + "</span>";
		}
		string escapeHtmlTags(string text)
		{
			// Only '&' and '<' are escaped, and '&' goes first so the '&' of "&lt;" is not escaped
			// again.
			return text.Replace("&", "&amp;", StringComparison.Ordinal).Replace("<", "&lt;", StringComparison.Ordinal);
		}
		/// <summary>
		/// Embedded stylesheet. Its `p:after` rule adds a page break after the empty paragraph
		/// written between the heading and the table.
		/// </summary>
		string patchCssStyle()
		{
			return @"<style type=""text/css"">
	body {
	  background-color: #eff0f1;
	  }
	h1 {
		font-weight:100;
        font-family: ""Segoe UI"";
		font-size:44px;
		margin-top:15px;
	}
	h3 {
		font-weight:100;
		font-family: ""Segoe UI"";
        font-size:20px;
		margin:0px;
		padding:0px;
	}
	table {
		table-layout: auto;
		width:100%;
		border-collapse: collapse;
	}
	table.paleBlueRows {
		font-family: ""Segoe UI"";
		border: 1px solid #e1e3e5; 
        margin:0 0 8px 0;
    }
    tr {
		color: #3c3c3c;
    }
    th {
		padding:20px 8px 14px 8px;
		background-color: #e1e3e5; 
		text-align:left;
    }
     td {
		padding:8px;
		background-color: #ffffff; 
		border-top: 1px solid #e1e3e5; 
    }
	p:after {
		display:block;
		page-break-after: always;
		font-size:0px;
		content:""&nbsp;"";
		height:0;
	}
	.group {
        font-size: 14px;margin-bottom:5px;
	}
	.subtitle {
		text-transform:Uppercase;
		font-weight:bold;
		font-family: ""Segoe UI"";
        font-size:11px;
		margin:0px 0px 10px 0px;
		padding:0px;
	}
</style>";
		}
	}
}
