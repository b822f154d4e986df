/*
 * Imports a PixelDesigner design into the running show. It asks for a design id or share link,
 * fetches the design JSON, validates it and builds a universe layout, then asks the user where to
 * put it before running ImportPixelDesignerCommand. promptAndImportAsync hands a normalized ref to
 * importAsync, which fetches and passes the JSON to importJsonAsync, where validation,
 * confirmation and the import itself happen. Failures are reported through view.EventHandler and
 * turned into a false result; only a null request throws. The MahApps dialogs opened here are
 * bracketed by beforeShowingMessage and afterShowingMessage, with the "after" call in a finally
 * block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;

using ELM.Command.Stage;
using ELM.Model.ACN;
using ELM.Model.Devices;
using ELM.Model.Devices.DeviceManager;
using ELM.Model.EventHandling;
using ELM.Model.Licence;
using ELM.Model.Output;
using ELM.Model.PixelDesigner;
using static ELM.Model.StripFixture;
using ELM.Model.Voxel;
using ELM.View;
using ELM.ViewModel.Stage;

namespace ELM.View.Stage
{
	/// <summary>
	/// Holds no fields of its own; every method reads what it needs from the IMainView it is given.
	/// </summary>
	public static class PixelDesignerImportFlow
	{
		private static string Title
		{
			get
			{
				return Localizer.T("LID_PixelDesignerImportTitle", "Import PixelDesigner design");
			}
		}

		/// <summary>
		/// Shared heading for every failure this class reports through onError.
		/// </summary>
		private static string ErrorTitle
		{
			get
			{
				return Localizer.T("LID_PixelDesignerImportFailedTitle", "PixelDesigner import failed");
			}
		}

		/// <summary>
		/// Returns false if the main window is not a MetroWindow or the user cancels the input
		/// dialog; otherwise it returns whatever importAsync returns for the first ref that
		/// normalizes.
		/// </summary>
		public static async Task<bool> promptAndImportAsync(IMainView view, PixelDesignerImportTarget target)
		{
			MetroWindow metroWindow = view.MainWindow as MetroWindow;
			if (metroWindow == null)
			{
				return false;
			}
			string message = Localizer.T("LID_PixelDesignerImportRefPrompt", "Enter a PixelDesigner design id (or share link) to import:");
			// Holds the user's last entry so a rejected entry reappears in the next dialog for
			// editing instead of being retyped.
			string defaultText = "";
			do
			{
				view.beforeShowingMessage();
				try
				{
					defaultText = await DialogManager.ShowInputAsync(metroWindow, PixelDesignerImportFlow.Title, message, new MetroDialogSettings
					{
						DefaultText = defaultText,
						AffirmativeButtonText = Localizer.T("LID_Import", "Import"),
						NegativeButtonText = Localizer.T("LID_Cancel", "Cancel")
					});
				}
				finally
				{
					view.afterShowingMessage();
				}
				// MahApps ShowInputAsync yields null when the negative (Cancel) button closes the
				// dialog, which ends the loop with no import.
				if (defaultText == null)
				{
					return false;
				}
				string designRef;
				if (!PixelDesignerReader.TryNormalizeRef(defaultText, out designRef))
				{
					// The message is rebuilt from scratch on each rejection, so retries show one
					// error line above the original prompt rather than a growing list of errors.
					message = Localizer.T("LID_PixelDesignerImportRefInvalid", "\"{0}\" is not a valid PixelDesigner design id or share link. Try again:", defaultText) + "\n" + Localizer.T("LID_PixelDesignerImportRefPrompt", "Enter a PixelDesigner design id (or share link) to import:");
				}
				else
				{
					return await PixelDesignerImportFlow.importAsync(view, ElmImportLink.ForDesign(designRef), target);
				}
			}
			while (true);
		}

		/// <summary>
		/// A failed fetch is reported as the requested ref followed by the text from describe, for
		/// example "abc — No design with this id or link.", and yields false.
		/// </summary>
		public static async Task<bool> importAsync(IMainView view, ElmImportLink request, PixelDesignerImportTarget target)
		{
			bool imported;
			if (request == null)
			{
				throw new ArgumentNullException("request");
			}
			// A fresh default client is created for every call.
			PixelDesignerFetchResult pixelDesignerFetchResult = await PixelDesignerClient.CreateDefault().FetchAsync(request);
			if (!pixelDesignerFetchResult.IsSuccess)
			{
				view.EventHandler.onError(PixelDesignerImportFlow.ErrorTitle, request.DesignRef + " — " + PixelDesignerImportFlow.describe(pixelDesignerFetchResult.Error));
				imported = false;
			}
			else
			{
				imported = await PixelDesignerImportFlow.importJsonAsync(view, pixelDesignerFetchResult.Json, request.DesignRef, target);
			}
			return imported;
		}

		/// <summary>
		/// Runs the checks in order (JSON validity, ref match, layout validity) and stops at the
		/// first failure. Only after all three pass does it ask the user to confirm, and only then
		/// does it import.
		/// </summary>
		private static async Task<bool> importJsonAsync(IMainView view, string json, string expectedRef, PixelDesignerImportTarget target)
		{
			bool imported;
			PixelDesignerReadResult readResult = PixelDesignerReader.Read(json);
			if (!readResult.IsValid)
			{
				view.EventHandler.onError(PixelDesignerImportFlow.ErrorTitle, string.Join(Environment.NewLine, readResult.Errors));
				imported = false;
			}
			else if (readResult.Design.Ref != expectedRef)
			{
				// Guards against a response that validates but describes a different design from
				// the one requested.
				view.EventHandler.onError(PixelDesignerImportFlow.ErrorTitle, $"requested {expectedRef}, but the response is for {readResult.Design.Ref}.");
				imported = false;
			}
			else
			{
				ACNServer sacnServer = view.Console.OutputManager.ACNOutputServer;
				// The same base is used to build the layout and to number sACN universes in the
				// overwrite warning. For example, an output offset of 10 and a display offset of 1
				// give 11, so buffer index 3 is listed as sACN #14.
				int sacnUniverseBase = sacnServer.OutputUniverseOffset + sacnServer.FirstUniverseDisplayOffset;
				PixelDesignerLayout pixelDesignerLayout = PixelDesignerLayout.Build(readResult.Design, sacnUniverseBase);
				if (!pixelDesignerLayout.IsValid)
				{
					view.EventHandler.onError(PixelDesignerImportFlow.ErrorTitle, string.Join(Environment.NewLine, pixelDesignerLayout.Errors));
					imported = false;
				}
				else
				{
					// The first line of the confirmation text; licence, overwrite and layout
					// warnings are appended below it as extra lines.
					StringBuilder stringBuilder = new StringBuilder(Localizer.T("LID_PixelDesignerImportFound", "\"{0}\" ({1}) — {2} pixels on {3} universe(s)", new object[] { readResult.Design.Name, readResult.Design.Ref, pixelDesignerLayout.PixelCount, pixelDesignerLayout.Universes.Count }));
					LicenceManager licenceManager = view.Console.LicenceManager;
					long num2;
					if (licenceManager == null)
					{
						// With no licence manager, long.MaxValue makes the over-limit comparison
						// below always false.
						num2 = long.MaxValue;
					}
					else
					{
						num2 = licenceManager.MaxUniverses;
					}
					long num3 = num2;
					// Exceeding the licence limit only adds a note to the confirmation text; it
					// does not block the import.
					if ((long)pixelDesignerLayout.Universes.Count > num3)
					{
						stringBuilder.Append("\n").Append(Localizer.T("LID_UniverseLicenceOverLimit", "This import needs more universes than the current project licence allows ({0} over {1}).", new object[] { pixelDesignerLayout.Universes.Count, num3 }));
					}
					// The show counts as empty only when there are no stage view models and no
					// voxel stages.
					bool showIsEmpty = !view.StagesViewModel.Stages.Any<StageViewModel>() && !view.Console.VoxelStages.Any<VoxelStage>();
					// The overwrite check runs only for the Ask target on a non-empty show; it is
					// skipped for the NewShow target and for an empty show.
					if (target == PixelDesignerImportTarget.Ask && !showIsEmpty)
					{
						string inUseList = PixelDesignerImportFlow.universesAlreadyInUse(view, pixelDesignerLayout, sacnUniverseBase);
						if (inUseList != null)
						{
							stringBuilder.Append("\n").Append(Localizer.T("LID_UniversesAlreadyInUse", "These universes already carry data and would be overwritten: {0}", new object[] { inUseList }));
						}
					}
					foreach (string warning in pixelDesignerLayout.Warnings)
					{
						stringBuilder.Append("\n").Append(warning);
					}
					// Three confirmation paths follow. NewShow confirms and then creates a new
					// project. An empty show gets a single build-and-import confirmation.
					// Otherwise a three-way dialog offers append, new show or cancel.
					if (target == PixelDesignerImportTarget.NewShow)
					{
						stringBuilder.Append("\n").Append(Localizer.T("LID_PixelDesignerImportAsked_NewShow", "Create a new show and import it? (The current show will be closed.)"));
						if (!(await view.showConfirmMessage("Import into a new show?", PixelDesignerImportFlow.Title, stringBuilder.ToString(), Localizer.T("LID_CreateNewShow", "Create new show"))))
						{
							return false;
						}
						// If newProjectAsync returns false, the flow stops with nothing imported.
						if (!(await view.newProjectAsync()))
						{
							return false;
						}
					}
					else if (showIsEmpty)
					{
						if (!(await view.showConfirmMessage("No stage yet — build one?", PixelDesignerImportFlow.Title, stringBuilder.ToString(), Localizer.T("LID_BuildStageAndImport", "Build stage && import"))))
						{
							return false;
						}
					}
					else
					{
						stringBuilder.Append("\n").Append(Localizer.T("LID_PixelDesignerImportAsked_Append", "Append it to the current show?"));
						bool? appendResult = await view.showConfirmMessageWithCancel("Import into the current show?", PixelDesignerImportFlow.Title, stringBuilder.ToString(), Localizer.T("LID_AppendToShow", "Append to show"), Localizer.T("LID_CreateNewShow", "Create new show"));
						// A null result means the dialog was cancelled; false is the second button
						// ("Create new show"), which replaces the project before importing.
						if (appendResult == null)
						{
							return false;
						}
						if (appendResult == false && !(await view.newProjectAsync()))
						{
							return false;
						}
					}
					// Exceptions from building or executing the command are reported as errors and
					// turned into a false result rather than rethrown.
					try
					{
						ImportPixelDesignerCommand importPixelDesignerCommand = new ImportPixelDesignerCommand(view, pixelDesignerLayout);
						if (!importPixelDesignerCommand.execute())
						{
							// No message is shown here when execute returns false.
							imported = false;
						}
						else if (importPixelDesignerCommand.ProjectControllers.Count == 0)
						{
							view.EventHandler.onInfo(Localizer.T("LID_PixelDesignerImportDone_Title", "Import complete"), string.Concat(new string[]
							{
								readResult.Design.Name,
								" (",
								readResult.Design.Ref,
								") was imported."
							}));
							imported = true;
						}
						else
						{
							// The licence limit is passed on so the summary can repeat how many
							// universes are over it.
							await PixelDesignerImportFlow.showImportResultAsync(view, readResult.Design, pixelDesignerLayout, importPixelDesignerCommand, num3);
							imported = true;
						}
					}
					catch (Exception ex)
					{
						view.EventHandler.onError(PixelDesignerImportFlow.ErrorTitle, ex);
						imported = false;
					}
				}
			}
			return imported;
		}

		/// <summary>
		/// Returns without showing anything when the main window is not a MetroWindow; the import
		/// has already happened by then.
		/// </summary>
		private static async Task showImportResultAsync(IMainView view, PixelDesignerValidatedDesign design, PixelDesignerLayout layout, ImportPixelDesignerCommand command, long maxUniverses)
		{
			MetroWindow metroWindow = view.MainWindow as MetroWindow;
			if (metroWindow == null)
			{
				return;
			}
			IReadOnlyList<ProjectController> projectControllers = command.ProjectControllers;
			DeviceRegistry deviceRegistry = view.Console.DeviceRegistry;
			// A missing registry or gateway list becomes an empty list, so every controller group
			// then shows the "waiting" line.
			List<Gateway> gateways = deviceRegistry?.Gateways?.ToList<Gateway>() ?? new List<Gateway>();
			List<string> lines = new List<string>();
			lines.Add(PixelDesignerImportFlow.Ok(Localizer.T("LID_PixelDesignerResultStrings", "{0} strings imported{1}", new object[] { design.Strings.Count, layout.Is3D ? Localizer.T("LID_PixelDesignerResult3D", " (3D)") : "" })));
			lines.Add(PixelDesignerImportFlow.Ok(Localizer.T("LID_PixelDesignerResultPixels", "{0} pixels on {1} universe(s)", new object[] { layout.PixelCount, layout.Universes.Count })));
			if ((long)layout.Universes.Count > maxUniverses)
			{
				lines.Add(PixelDesignerImportFlow.Warn(Localizer.T("LID_PixelDesignerResultOverLimit", "{0} universe(s) over the licence limit", new object[] { (long)layout.Universes.Count - maxUniverses })));
			}
			// Controllers are grouped by display model name; LINQ GroupBy keeps groups in the
			// order each model first appears.
			foreach (IGrouping<string, ProjectController> group in projectControllers.GroupBy((ProjectController controller) => ProjectControllerModels.DisplayModel(controller)))
			{
				ProjectController first = group.First<ProjectController>();
				// An empty model name is shown as the localized "Unknown model".
				string model = group.Key.Length > 0 ? group.Key : Localizer.T("LID_UnknownModel", "Unknown model");
				// The range uses the first and last ids in group order, so three controllers A1,
				// A2, A3 appear as "A1–A3" whether or not the ids in between are consecutive.
				string ids = group.Count<ProjectController>() == 1 ? first.Id : first.Id + "–" + group.Last<ProjectController>().Id;
				lines.Add(PixelDesignerImportFlow.Ok(Localizer.T("LID_PixelDesignerResultControllers", "{0} × {1} controller(s) added ({2})", new object[] { group.Count<ProjectController>(), model, ids })));
				// Only the group's first controller is checked, and the result is reported for the
				// whole model.
				lines.Add(ProjectControllerModels.CanConfigure(first, null)
					? PixelDesignerImportFlow.Ok(Localizer.T("LID_PixelDesignerResultConfigurable", "{0} can be configured from here", new object[] { model }))
					: PixelDesignerImportFlow.Warn(Localizer.T("LID_PixelDesignerResultNotConfigurable", "{0} must be configured manually", new object[] { model })));
				// Counts gateways that match any controller in the group. The displayed number is
				// capped at the group size, so 5 matching gateways for 2 controllers show as 2.
				int found = gateways.Count<Gateway>((Gateway gateway) => group.Any<ProjectController>((ProjectController controller) => ProjectControllerModels.IsCandidate(controller, gateway, null)));
				lines.Add(PixelDesignerImportFlow.Wait(found == 0
					? Localizer.T("LID_PixelDesignerResultNoGateway", "Waiting for a {0} on the network", new object[] { model })
					: Localizer.T("LID_PixelDesignerResultGatewaysFound", "{0} matching {1} found on the network", new object[] { Math.Min(found, group.Count<ProjectController>()), model })));
			}
			// The rule line appears only when the command produced a rule.
			if (command.SentryRule != null)
			{
				lines.Add(PixelDesignerImportFlow.Ok(Localizer.T("LID_PixelDesignerResultSentry", "Rule \"{0}\" added", new object[] { command.SentryRule.Name })));
			}
			string summary = string.Join("\n", lines) + "\n\n" + Localizer.T("LID_PixelDesignerResultOpenDeviceManager", "Open the device manager to set up the controllers now?");
			view.beforeShowingMessage();
			MessageDialogResult messageDialogResult;
			try
			{
				// Focus starts on "Later", so opening the device manager needs a deliberate
				// choice.
				messageDialogResult = await DialogManager.ShowMessageAsync(metroWindow, Localizer.T("LID_PixelDesignerImportResult_Title", "Import result"), $"\"{design.Name}\" ({design.Ref})\n\n{summary}", MessageDialogStyle.AffirmativeAndNegative, new MetroDialogSettings
				{
					AffirmativeButtonText = Localizer.T("LID_OpenDeviceManager", "Open device manager"),
					NegativeButtonText = Localizer.T("LID_Later", "Later"),
					DefaultButtonFocus = MessageDialogResult.Negative
				});
			}
			finally
			{
				view.afterShowingMessage();
			}
			if (messageDialogResult == MessageDialogResult.Affirmative)
			{
				view.openDeviceManagerProject();
			}
		}

		/// <summary>
		/// Ok, Warn and Wait put a marker symbol in front of each summary line so its status is
		/// visible at a glance.
		/// </summary>
		private static string Ok(string text)
		{
			return "✓ " + text;
		}

		private static string Warn(string text)
		{
			return "⚠ " + text;
		}

		private static string Wait(string text)
		{
			return "⏳ " + text;
		}

		/// <summary>
		/// Returns null when none of the layout's universes are in use; otherwise it returns one
		/// "protocol #numbers" part per protocol, joined with "; ". Protocols are listed in enum
		/// order.
		/// </summary>
		private static string universesAlreadyInUse(IMainView view, PixelDesignerLayout layout, int acnOffset)
		{
			List<string> parts = new List<string>();
			foreach (EDMXUniverseType protocol in (from i in layout.Universes
				select i.Item1).Distinct<EDMXUniverseType>().OrderBy((EDMXUniverseType j) => j))
			{
				UniverseBuffer[] buffers = view.Console.OutputManager.universeBuffersFor(protocol);
				// Only sACN numbers are shifted by the display base; other protocols show the raw
				// buffer index.
				int offset = ((protocol == EDMXUniverseType.sACN) ? acnOffset : 0);
				// Universes whose index lies outside the buffer array, or whose buffer is null,
				// count as free.
				List<int> inUse = (from i in layout.Universes
					where i.Item1 == protocol && i.Item2 < buffers.Length && buffers[i.Item2] != null && buffers[i.Item2].IsInUse
					select i.Item2 + offset).OrderBy((int k) => k).ToList<int>();
				if (inUse.Count != 0)
				{
					string numbers;
					// At most eight numbers are listed; for example, 11 in-use universes show the
					// first eight followed by "+3 more".
					if (inUse.Count > 8)
					{
						numbers = string.Join(", ", inUse.Take(8)) + $" +{inUse.Count - 8} more";
					}
					else
					{
						numbers = string.Join(", ", inUse);
					}
					// Any protocol other than sACN is labelled Art-Net.
					parts.Add(((protocol == EDMXUniverseType.sACN) ? "sACN " : "Art-Net ") + "#" + numbers);
				}
			}
			if (parts.Count != 0)
			{
				return string.Join("; ", parts);
			}
			return null;
		}

		/// <summary>
		/// Maps each fetch error to a localized user message; any value not listed falls back to
		/// the generic failure text.
		/// </summary>
		private static string describe(PixelDesignerFetchError error)
		{
			switch (error)
			{
			case PixelDesignerFetchError.Refused:
				return Localizer.T("LID_PixelDesignerFetchRefused", "This designer link is not allowed.");
			case PixelDesignerFetchError.DesignNotFound:
				return Localizer.T("LID_DesignNotFound", "No design with this id or link.");
			case PixelDesignerFetchError.NotExportable:
				return Localizer.T("LID_PixelDesignerFetchNotExportable", "PixelDesigner could not make this design downloadable. Please contact your designer.");
			case PixelDesignerFetchError.Unreachable:
				return Localizer.T("LID_PixelDesignerFetchUnreachable", "Could not reach PixelDesigner. Check your connection.");
			case PixelDesignerFetchError.TooManyRequests:
				return Localizer.T("LID_PixelDesignerFetchTooManyRequests", "PixelDesigner is busy right now. Please try again in a minute.");
			case PixelDesignerFetchError.TooLarge:
				return Localizer.T("LID_PixelDesignerFetchTooLarge", "This design is too large to import.");
			default:
				return Localizer.T("LID_PixelDesignerFetchFailed", "The import failed.");
			}
		}
	}
}
