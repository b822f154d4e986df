using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Midi;
using ELM.Model.OS2L;
using ELM.Model.Threading;
using ELM.View.Utils;
using ELM.ViewModel.Shortcuts;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;

namespace ELM
{
    namespace View.Shortcuts
    {
        /// <summary>
        /// Interaction logic for EditShortcutsWindow.xaml
        /// </summary>
        public partial class EditShortcutsWindow : MetroWindow
        {
            /// <summary>
            /// Last window position
            /// </summary>
            static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();
            /// <summary>
            /// Extension of the shortcut file
            /// </summary>
            private const string SHORTCUT_FILE_EXT = ".sc.xml";
            /// <summary>
            /// All midi triggers
            /// </summary>
            private MidiActionTriggers m_midiTriggers;
            /// <summary>
            /// All OS2L triggers
            /// </summary>
            private OS2LActionTriggers m_OS2LActionTriggers;
            /// <summary>
            /// All keyboard triggers
            /// </summary>
            private KeyboardActionTriggers m_keyboardTriggers;
            /// <summary>
            /// Project features
            /// </summary>
            private IReadOnlyList<IFeatureShortcut> m_features;
            /// <summary>
            /// Construcctor
            /// </summary>
            /// <param name="features">Project features</param>
            /// <param name="keyboardTriggers">Keyboard shortcuts</param>
            /// <param name="midiTriggers">Midi shortcuts</param>
            public EditShortcutsWindow(IReadOnlyList<IFeatureShortcut> features, KeyboardActionTriggers keyboardTriggers, MidiActionTriggers midiTriggers, OS2LActionTriggers os2lTriggers, IMainView view)
            {
                InitializeComponent();

                // Center in the parent
                WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;

                // Owned by the main window
                Owner = Application.Current.MainWindow;

                // Create the editor
                MainView = view;
                // The view model works on the same collections it is given, so edits in the dialog
                // change the live triggers directly. There is no cancel.
                DataContext = new ShortcutsViewModel(features, keyboardTriggers, midiTriggers, os2lTriggers);

                // Save
                m_midiTriggers = midiTriggers;
                m_keyboardTriggers = keyboardTriggers;
                m_OS2LActionTriggers = os2lTriggers;
                m_features = features;

                // Recover the last dialog state
                m_lastWindowPosition.restore(this);

                // Other handlers
                shortcutsGrid.SelectionChanged += ShortcutsGrid_SelectionChanged;
                shortcutsGrid.MouseDoubleClick += ShortcutsGrid_MouseDoubleClick;

                // Order ascending by Name
                shortcutsGrid.Items.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

                // Select the first one automatically
                shortcutsGrid.SelectedIndex = 0;

                // Listen to key events
                keyboardShortcutBox.PreviewKeyDown += KeyboardShortcutBox_PreviewKeyDown;
                keyboardShortcutBox.PreviewKeyUp += KeyboardShortcutBox_PreviewKeyUp;
                clearKeyboardBtn.Click += ClearKeyboardBtn_Click;

                // Feed to elements
                os2lTypeBox.ItemsSource = new ELM.Model.OS2L.OS2LManager.MessageType[] { 
                                                                                        ELM.Model.OS2L.OS2LManager.MessageType.none,
                                                                                        ELM.Model.OS2L.OS2LManager.MessageType.btn,
                                                                                        ELM.Model.OS2L.OS2LManager.MessageType.cmd};
                // Hook up the search
                filterBox.FilterChanged += FilterBox_FilterChanged;

                // Clean buttons
                clearMidiBtn.Click += ClearMidiBtn_Click;
                clearOS2LBtn.Click += ClearOS2LBtn_Click;

                // Load and Save
                saveBtn.Click += SaveBtn_Click;
                loadBtn.Click += LoadBtn_Click;

                // Update selection
                Loaded += LocateLEDWindow_Loaded;

                // Cleanup when the dialog is closed
                Closed += Window_Closed;

                // Listen to midi and OS2l changes
                m_midiTriggers.MessageReceived += M_midiTriggers_MessageReceived;
                m_OS2LActionTriggers.MessageReceived += M_OS2LActionTriggers_MessageReceived;
            }
            /// <summary>
            /// Mouse double clicked an item, lets edit it
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void ShortcutsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
            {
                if (ViewModel.Selected != null)
                {
                    // Moving focus to the keyboard box makes the next key press become the
                    // shortcut for the selected row.
                    keyboardShortcutBox.Focus();
                }
            }
            /// <summary>
            /// Main view
            /// </summary>
            private IMainView MainView { get; }
            /// <summary>
            /// View model
            /// </summary>
            private ShortcutsViewModel ViewModel => DataContext as ShortcutsViewModel;
            /// <summary>
            /// Save button clicked
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void SaveBtn_Click(object sender, RoutedEventArgs e)
            {
                var m = new ContextMenu();
                var i = new MenuItem()
                {
                    Header = Localizer.T("Header", "Keyboard"),
                };
                // Each menu item saves one kind of trigger, or all of them. The menu opens below
                // the button.
                i.Click += (_, __) => save(true,false,false);
                m.Items.Add(i);
                i = new MenuItem()
                {
                    Header = Localizer.T("Header", "MIDI"),
                };
                i.Click += (_, __) => save(false, true, false);
                m.Items.Add(i);
                i = new MenuItem()
                {
                    Header = Localizer.T("Header", "OS2P"),
                };
                i.Click += (_, __) => save(false, false, true);
                m.Items.Add(i);
                i = new MenuItem()
                {
                    Header = Localizer.T("Header", "All"),
                };
                i.Click += (_, __) => save(true, true, true);
                m.Items.Add(i);
                m.PlacementTarget = sender as FrameworkElement;
                m.IsOpen = true;
            }
            /// <summary>
            /// Save shortcuts
            /// </summary>
            private void save(bool keyboard, bool midi, bool os2l)
            {
                var ext = SHORTCUT_FILE_EXT;
                var fname = ViewConstants.browseForFileSave(
                   Localizer.T("Header", "Save as"), ext,
                   "ELM " + ext + " (*" + ext + ")|*" + ext,
                   MainView.Console.SystemInfo.ProjectPath != "" ? System.IO.Path.GetFileNameWithoutExtension(MainView.Console.SystemInfo.ProjectPath) + ext : "Shortcuts" + ext);
                if (fname == null)
                {
                    return;
                }
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    // This element structure must match what load reads. Only the chosen sections
                    // are written, so a file can hold any subset.
                    var root = doc.createChild("EmotionLightmusic").createChild("EmotionLightmusicShortcuts");
                    if (keyboard)
                    {
                        m_keyboardTriggers.save(root.createChild("KeyboardActionTriggers"));
                    }
                    if (midi)
                    {
                        m_midiTriggers.save(root.createChild("MidiActionTriggers"));
                    }
                    if (os2l)
                    {
                        m_OS2LActionTriggers.save(root.createChild("OS2LActionTriggers"));
                    }
                    doc.Save(fname);
                }
                catch (Exception e)
                {
                    MainView.EventHandler.onError(Localizer.errorTitle("Title", "Unable to save shortcuts"), e);
                }
            }
            /// <summary>
            /// Load button clicked
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void LoadBtn_Click(object sender, RoutedEventArgs e)
            {
                var m = new ContextMenu();
                var i = new MenuItem()
                {
                    Header = Localizer.T("Header", "Keyboard"),
                };
                i.Click += (_, __) => load(true, false, false);
                m.Items.Add(i);
                i = new MenuItem()
                {
                    Header = Localizer.T("Header", "MIDI"),
                };
                i.Click += (_, __) => load(false, true, false);
                m.Items.Add(i);
                i = new MenuItem()
                {
                    Header = Localizer.T("Header", "OS2P"),
                };
                i.Click += (_, __) => load(false, false, true);
                m.Items.Add(i);
                i = new MenuItem()
                {
                    Header = Localizer.T("Header", "All"),
                };
                i.Click += (_, __) => load(true, true, true);
                m.Items.Add(i);
                m.PlacementTarget = sender as FrameworkElement;
                m.IsOpen = true;
            }
            /// <summary>
            /// Open from file
            /// </summary>
            private void load(bool keyboard, bool midi, bool os2l)
            {
                var ext = SHORTCUT_FILE_EXT;
                var fname = ViewConstants.browseForFile(
                   Localizer.T("Header", "Open"), ext,
                   "ELM " + ext + " (*" + ext + ")|*" + ext);
                if (fname == null)
                {
                    return;
                }
                try
                {
                    var doc = new System.Xml.XmlDocument();
                    doc.Load(fname);
                    // A file without these two root elements goes to the catch block and is
                    // reported as a load error.
                    var root = doc.getMandatoryChild("EmotionLightmusic").
                        getMandatoryChild("EmotionLightmusicShortcuts");
                    // Load
                    var triggers = root.getOptionalChild("KeyboardActionTriggers");
                    // A section missing from the file leaves the current triggers of that kind
                    // unchanged instead of clearing them.
                    if (keyboard && triggers != null)
                    {
                        m_keyboardTriggers.load(triggers);
                    }
                    var triggersMidi = root.getOptionalChild("MidiActionTriggers");
                    if (midi && triggersMidi != null)
                    {
                        m_midiTriggers.load(triggersMidi);
                    }
                    var triggersOS2L = root.getOptionalChild("OS2LActionTriggers");
                    if (os2l && triggersOS2L != null)
                    {
                        m_OS2LActionTriggers.load(triggersOS2L);
                    }
                    // Update
                    DataContext = new ShortcutsViewModel(m_features, m_keyboardTriggers, m_midiTriggers, m_OS2LActionTriggers);
                    // Update sorting
                    shortcutsGrid.Items.SortDescriptions.Clear();
                    // Order ascending by Name
                    shortcutsGrid.Items.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
                }
                catch (Exception e)
                {
                    MainView.EventHandler.onError(Localizer.errorTitle("Title", "Unable to load shortcuts"), e);
                }
            }
            /// <summary>
            /// Filter by string changed
            /// </summary>
            /// <param name="f">Box</param>
            /// <param name="filters">New filters</param>
            private void FilterBox_FilterChanged(FilterBox f, string[] filters)
            {
                applyFilters();
            }
            /// <summary>
            /// Filter items by search terms
            /// </summary>
            private void applyFilters()
            {
                // The grid re-evaluates items only when Filter is assigned, so the same predicate
                // is assigned again on every change.
                shortcutsGrid.Items.Filter = isParamVisible;
            }
            /// <summary>
            /// Check if given param visible
            /// </summary>
            /// <param name="i">Param item from view</param>
            /// <returns>True if visible</returns>
            private bool isParamVisible(object i)
            {
                // Each row must contain every filter term, in any of its four columns, ignoring
                // case. With no terms every row is shown.
                var p = i as ActionViewModel;
                foreach (var f in filterBox.Filters)
                {
                    if (!isParamContainFilter(p, f))
                    {
                        return false;
                    }
                }
                return true;
            }
            /// <summary>
            /// If given parameter contains given filter
            /// </summary>
            /// <param name="i">Param item from view</param>
            /// <param name="filter">Filter text</param>
            /// <returns>True if contains</returns>
            private bool isParamContainFilter(ActionViewModel i, string filter)
            {
                // Break on any verification
                if (i.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.KeyboardTriggerName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.MidiTriggerName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    i.OS2LTriggerName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                // No match
                return false;
            }
            /// <summary>
            /// Midi trigger received when we capture triggers
            /// </summary>
            private void M_midiTriggers_MessageReceived(object sender, MidiManager.MessageInfo e)
            {
                // MIDI messages can arrive off the UI thread, so the work is marshalled to the UI
                // before the view model is touched.
                UiDispatch.CheckBeginInvokeOnUI(async () =>
                {
                    // Still the same window
                    if (IsActive && ViewModel.Selected != null)
                    {
                        // The trigger takes its type, channel and id from the incoming message and
                        // is bound to the selected action.
                        var newTrigger = new MidiActionTrigger(e.type, e.channel, e.id, ViewModel.Selected.ActionIdentifier);
                        // Clear if conflicting name
                        if (await clearIfOtherActionIsUsingTheSameShortcut(m_midiTriggers.Triggers, newTrigger, true))
                        {
                            // Set in view model
                            ViewModel.Selected.MidiTrigger = newTrigger;
                        }
                    }
                });
            }
            /// <summary>
            /// OS2L trigger received when we capture triggers
            /// </summary>
            private void M_OS2LActionTriggers_MessageReceived(object sender, OS2LManager.MessageInfo e)
            {
                UiDispatch.CheckBeginInvokeOnUI(async () =>
                {
                    // Still the same window
                    if (IsActive && ViewModel.Selected != null)
                    {
                        // The trigger takes its type, name, page and id from the incoming message
                        // and is bound to the selected action.
                        var newTrigger = new OS2LActionTrigger(new OS2LManager.MessageInfo { type = e.type, name = e.name, page = e.page, id = e.id }, ViewModel.Selected.ActionIdentifier);
                        // Clear if conflicting name
                        if (await clearIfOtherActionIsUsingTheSameShortcut(m_OS2LActionTriggers.Triggers, newTrigger, false))
                        {
                            // Set in view model
                            ViewModel.Selected.OS2LTrigger = newTrigger;
                        }
                    }
                });
            }
            /// <summary>
            /// If true, we are asking the user to clear an old trigger
            /// </summary>
            private bool m_askingUserToClear = false;
            /// <summary>
            /// Check if other action is using the same trigger and clear otherwise
            /// </summary>
            /// <param name="triggers">All triggers for given feature</param>
            /// <param name="newTrigger">New trigger</param>
            /// <param name="midi">True if its midi</param>
            /// <returns>True to continue, false if operation was cancelled</returns>
            private async Task<bool> clearIfOtherActionIsUsingTheSameShortcut(IEnumerable<IActionTrigger> triggers, IActionTrigger newTrigger, bool midi)
            {
                // Return fast if already asking
                if (m_askingUserToClear)
                {
                    return false;
                }
                // Get all actions with the same name
                var newTriggerName = newTrigger.Name;
                // Find it
                var triggerWithTheSameName = triggers.FirstOrDefault(t => t.Name == newTriggerName);

                // Clear it if any
                if (triggerWithTheSameName != null && !triggerWithTheSameName.Action.Equals(newTrigger.Action))
                {
                    // This will be initialized below
                    ActionViewModel actionUsingTheSameTrigger;
                    // Get the action
                    actionUsingTheSameTrigger = ViewModel.Actions.FirstOrDefault(a => a.ActionIdentifier.Equals(triggerWithTheSameName.Action));
                    // We are asking
                    m_askingUserToClear = true;
                    // The flag is reset in finally, so it is also cleared if the dialog throws.
                    // Without this, every later capture would be rejected.
                    try
                    {
                        // Ask the user
                        if (!(await showConfirmMessage(Localizer.T("Header", "Confirmation - Shortcut is in use!"), Localizer.T("Message", "Shortcut '{0}' is already in use by action '{1}'", newTriggerName, actionUsingTheSameTrigger?.Name),
                            Localizer.T("Action", "Clear"))))
                        {
                            return false;
                        }
                    }
                    finally
                    {
                        // No longer asking
                        m_askingUserToClear = false;
                    }
                    // Clear the trigger
                    if (actionUsingTheSameTrigger != null)
                    {
                        // An OS2L trigger clears the OS2L trigger; otherwise midi false clears the
                        // keyboard trigger.
                        if (newTrigger is OS2LActionTrigger)
                        {
                            actionUsingTheSameTrigger.OS2LTrigger = null;
                        }
                        else if (midi)
                        {
                            actionUsingTheSameTrigger.MidiTrigger = null;
                        }
                        else
                        {
                            actionUsingTheSameTrigger.KeyboardTrigger = null;
                        }
                    }
                }
                return true;
            }
            /// <summary>
            /// Clear midi shortcut
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void ClearMidiBtn_Click(object sender, RoutedEventArgs e)
            {
                ViewModel.Selected.MidiTrigger = null;
            }
            /// <summary>
            /// Clear keyboard shortcut button
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void ClearKeyboardBtn_Click(object sender, RoutedEventArgs e)
            {
                ViewModel.Selected.KeyboardTrigger = null;
            }
            /// <summary>
            /// Clear OS2L action message type
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void ClearOS2LBtn_Click(object sender, RoutedEventArgs e)
            {
                ViewModel.Selected.OS2LTriggerMsgType = ELM.Model.OS2L.OS2LManager.MessageType.none;
            }
            /// <summary>
            /// Handle key release to make sure to not close window
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void KeyboardShortcutBox_PreviewKeyUp(object sender, KeyEventArgs e)
            {
                // Block it
                e.Handled = true;
            }
            /// <summary>
            /// Handle key press and check if the user wants to save
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private async void KeyboardShortcutBox_PreviewKeyDown(object sender, KeyEventArgs e)
            {
                // Block it
                e.Handled = true;
                // We will assign a trigger
                if (ViewModel.Selected != null)
                {
                    // Get all pressed keys
                    var keys = new List<Key>();
                    // Enum.GetValues yields every Key value, including aliases that share a
                    // number, so a held key can be added more than once. The pressed key is
                    // skipped here so that it is appended once, last, after the modifiers and
                    // other held keys.
                    foreach (Key k in Enum.GetValues(typeof(Key)))
                    {
                        if (k != Key.None && k != e.Key && Keyboard.IsKeyDown(k))
                        {
                            keys.Add(k);
                        }
                    }
                    // The key that raised the event always goes at the end. For Ctrl+Shift+A the
                    // array is LeftCtrl, LeftShift, A, with the held keys in enum order.
                    keys.Add(e.Key);
                    // Create new trigger
                    var newTrigger = new KeyboardActionTrigger(keys.ToArray(), ViewModel.Selected.ActionIdentifier);
                    // Clear if conflicting name
                    if (await clearIfOtherActionIsUsingTheSameShortcut(m_keyboardTriggers.Triggers, newTrigger, false))
                    {
                        // Set in view model
                        ViewModel.Selected.KeyboardTrigger = newTrigger;
                    }
                }
            }
            /// <summary>
            /// Selection changed in the tree
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void ShortcutsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
            {
                // Get selected item
                ViewModel.Selected = shortcutsGrid.SelectedItem as ActionViewModel;
            }
            /// <summary>
            /// View is loaded, update selection
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void LocateLEDWindow_Loaded(object sender, RoutedEventArgs e)
            {
                // Update focus then later
                Dispatcher.BeginInvoke(() =>
                {
                    ViewUtils.focusDataGrid(shortcutsGrid);
                });
            }
            /// <summary>
            /// Callback when window is closed
            /// </summary>
            /// <param name="sender"></param>
            /// <param name="e"></param>
            private void Window_Closed(object sender, EventArgs e)
            {
                // Save for next time
                m_lastWindowPosition.save(this);

                // Remove event handlers
                m_midiTriggers.MessageReceived -= M_midiTriggers_MessageReceived;
                m_OS2LActionTriggers.MessageReceived -= M_OS2LActionTriggers_MessageReceived;

                // Restore activation of the main window
                if (IsActive && Owner != null)
                {
                    Owner.Focus();
                }
            }
            /// <summary>
            /// Show confirmation to the user with a custom button text
            /// </summary>
            /// <param name="title">Title of the dialog</param>
            /// <param name="question">Question to ask</param>
            /// <returns>True if user confirmed</returns>
            public async Task<bool> showConfirmMessage(string title, string question, string okText)
            {
                // Ask the user
                var settings = new MetroDialogSettings()
                {
                    AffirmativeButtonText = okText,
                    NegativeButtonText = Localizer.T("Action", "Cancel"),
                    DefaultButtonFocus = MessageDialogResult.Affirmative
                };
                // The MahApps dialog is shown inside this window. It resolves to true only for the
                // affirmative button.
                return await DialogManager.ShowMessageAsync(this, title, question,
                        MessageDialogStyle.AffirmativeAndNegative, settings) == MessageDialogResult.Affirmative;
            }
            /// <summary>
            /// View model
            /// </summary>
            class ShortcutsViewModel : ObservableObject
            {
                /// <summary>
                /// Construct with all actions
                /// </summary>
                /// <param name="features"></param>
                /// <param name="keyboard"></param>
                /// <param name="midi"></param>
                public ShortcutsViewModel(IReadOnlyList<IFeatureShortcut> features, KeyboardActionTriggers keyboard, MidiActionTriggers midi, OS2LActionTriggers os2l)
                {
                    Actions = enumerateActions(features).Select(a => new ActionViewModel(a, keyboard, midi, os2l)).ToArray();
                    // First() throws when there are no actions, so the dialog needs at least one
                    // action to open.
                    Selected = Actions.First();
                }
                /// <summary>
                /// Actions
                /// </summary>
                public IReadOnlyList<ActionViewModel> Actions { get; }
                /// <summary>
                /// True if some action is selected
                /// </summary>
                public bool HasSelection => Selected != null;
                /// <summary>
                /// Selected action
                /// </summary>
                public ActionViewModel Selected
                {
                    get => m_selected;
                    set
                    {
                        if (m_selected == value)
                        {
                            return;
                        }
                        m_selected = value;
                        OnPropertyChanged(nameof(Selected));
                        OnPropertyChanged(nameof(HasSelection));
                    }
                }
                private IEnumerable<IFeatureShortcutAction> enumerateActions(IReadOnlyList<IFeatureShortcut> features)
                {
                    foreach (var feature in features)
                    {
                        foreach (var action in feature.Actions)
                        {
                            yield return action;
                        }
                    }
                }
                /// <summary>
                /// Seletced action
                /// </summary>
                private ActionViewModel m_selected;
            }
            /// <summary>
            /// Action in the view model
            /// </summary>
            class ActionViewModel : ObservableObject
            {
                /// <summary>
                /// Construct it for given action and triggers
                /// </summary>
                /// <param name="action">Action</param>
                /// <param name="keyboard">Keyboard triggers</param>
                /// <param name="midi">Midi triggers</param>
                public ActionViewModel(IFeatureShortcutAction action, KeyboardActionTriggers keyboard, MidiActionTriggers midi, OS2LActionTriggers os2l)
                {
                    // Save
                    m_keyboardTriggers = keyboard;
                    m_midiTriggers = midi;
                    m_OS2LTriggers = os2l;
                    Action = action;
                    // Look for the shortcuts
                    m_keyboardTrigger = keyboard.tryFind(ActionIdentifier);
                    m_midiTrigger = midi.tryFind(ActionIdentifier);
                    m_OS2LTrigger = os2l.tryFind(ActionIdentifier);
                }
                /// <summary>
                /// Name of the action from the view model
                /// </summary>
                public string Name => Action.Feature.Name?.ToString() + ' ' + Action.Name?.ToString();
                /// <summary>
                /// Id for the order
                /// </summary>
                public string IdOrder => Action.Feature.Id + "." + Action.Id;
                /// <summary>
                /// Action identifier
                /// </summary>
                public ActionIdentifier ActionIdentifier => new ActionIdentifier(Action.Feature.Id, Action.Id);
                /// <summary>
                /// Trigger name in the UI
                /// </summary>
                public string KeyboardTriggerName
                {
                    get
                    {
                        return KeyboardTrigger==null? "": KeyboardTrigger.Name;
                    }
                }
                /// <summary>
                /// Keyboard trigger
                /// </summary>
                public KeyboardActionTrigger KeyboardTrigger
                {
                    get => m_keyboardTrigger;
                    set
                    {
                        // Same value
                        if (KeyboardTrigger == value)
                        {
                            return;
                        }
                        // Remove old one
                        if (KeyboardTrigger != null)
                        {
                            m_keyboardTriggers.remove(KeyboardTrigger);
                        }
                        // Assign
                        m_keyboardTrigger = value;
                        // Add new one
                        if (m_keyboardTrigger != null)
                        {
                            m_keyboardTriggers.add(m_keyboardTrigger);
                        }
                        // Notify change
                        OnPropertyChanged(nameof(KeyboardTrigger));
                        // The name is computed from the trigger, so it must be raised too or the
                        // grid and the text box keep showing the old text.
                        OnPropertyChanged(nameof(KeyboardTriggerName));
                    }
                }
                /// <summary>
                /// Trigger name in the UI
                /// </summary>
                public string MidiTriggerName
                {
                    get
                    {
                        return MidiTrigger == null ? "" : MidiTrigger.Name;
                    }
                }
                /// <summary>
                /// Midi trigger
                /// </summary>
                public MidiActionTrigger MidiTrigger
                {
                    get => m_midiTrigger;
                    set
                    {
                        // Same value
                        if (MidiTrigger == value)
                        {
                            return;
                        }
                        // Remove old one
                        if (MidiTrigger != null)
                        {
                            m_midiTriggers.remove(MidiTrigger);
                        }
                        // Assign
                        m_midiTrigger = value;
                        // Add new one
                        if (m_midiTrigger != null)
                        {
                            m_midiTriggers.add(m_midiTrigger);
                        }
                        // Notify change
                        OnPropertyChanged(nameof(MidiTrigger));
                        OnPropertyChanged(nameof(MidiTriggerName));
                    }
                }
                /// <summary>
                /// Trigger name in the UI
                /// </summary>
                public string OS2LTriggerName
                {
                    get
                    {
                        return OS2LTrigger == null ? "" : OS2LTrigger.Name;
                    }
                }
                /// <summary>
                /// OS2L trigger
                /// </summary>
                public OS2LActionTrigger OS2LTrigger
                {
                    get => m_OS2LTrigger;
                    set
                    {
                        // Same value
                        if (OS2LTrigger == value)
                        {
                            return;
                        }
                        // Remove old one
                        if (OS2LTrigger != null)
                        {
                            m_OS2LTriggers.remove(OS2LTrigger);
                        }
                        // Assign
                        m_OS2LTrigger = value;
                        // Add new one
                        if (m_OS2LTrigger != null)
                        {
                            m_OS2LTriggers.add(m_OS2LTrigger);
                        }
                        // Update all
                        fireOS2LChange();
                    }
                }
                /// <summary>
                /// Message type
                /// </summary>
                public OS2LManager.MessageType OS2LTriggerMsgType
                {
                    // When there is no trigger the type reads as none, which hides every OS2L
                    // detail field.
                    get => OS2LTrigger?.MessageTrigger.type ?? OS2LManager.MessageType.none;
                    set
                    {
                        // We should not have a trigger
                        if (value == OS2LManager.MessageType.none)
                        {
                            OS2LTrigger = null;
                        }
                        else
                        {
                            if (OS2LTrigger == null)
                            {
                                // The first non-none type creates a trigger with only the type
                                // set. Name, page and id keep the MessageInfo defaults until they
                                // are edited.
                                OS2LTrigger = new OS2LActionTrigger(new OS2LManager.MessageInfo()
                                {
                                    type = value
                                }, ActionIdentifier);
                            }
                            else
                            {
                                // Just change the type
                                OS2LTrigger.MessageTrigger.type = value;
                                OnPropertyChanged(nameof(OS2LTrigger));
                                OnPropertyChanged(nameof(OS2LTriggerName));
                                OnPropertyChanged(nameof(OS2LTriggerMsgType));
                                OnPropertyChanged(nameof(OS2LTriggerMsgName));
                                OnPropertyChanged(nameof(IsOS2LTriggerMsgNameVisible));
                                OnPropertyChanged(nameof(IsOS2LTriggerMsgPageVisible));
                                OnPropertyChanged(nameof(IsOS2LTriggerMsgIdVisible));
                            }
                        }
                    }
                }
                /// <summary>
                /// Message name in the UI
                /// </summary>
                public string OS2LTriggerMsgName
                {
                    get => OS2LTrigger?.MessageTrigger.name ?? "";
                    set
                    {
                        // We should not have a trigger
                        if (OS2LTrigger == null)
                        {
                            return;
                        }
                        OS2LTrigger.MessageTrigger.name = value;
                        OnPropertyChanged(nameof(OS2LTriggerName));
                    }
                }
                /// <summary>
                /// Message page
                /// </summary>
                public string OS2LTriggerMsgPage
                {
                    get => OS2LTrigger?.MessageTrigger.page ?? "";
                    set
                    {
                        // We should not have a trigger
                        if (OS2LTrigger == null)
                        {
                            return;
                        }
                        OS2LTrigger.MessageTrigger.page = value;
                        OnPropertyChanged(nameof(OS2LTriggerName));
                    }
                }
                /// <summary>
                /// Message id
                /// </summary>
                public int OS2LTriggerMsgId
                {
                    // Reads as 1 when there is no trigger.
                    get => OS2LTrigger?.MessageTrigger.id ?? 1;
                    set
                    {
                        // We should not have a trigger
                        if (OS2LTrigger == null)
                        {
                            return;
                        }
                        OS2LTrigger.MessageTrigger.id = value;
                        OnPropertyChanged(nameof(OS2LTriggerName));
                    }
                }
                /// <summary>
                /// The action message is visible
                /// </summary>
                public bool IsOS2LTriggerMsgNameVisible => OS2LTriggerMsgType == OS2LManager.MessageType.btn;
                /// <summary>
                /// The action message page is visible
                /// </summary>
                public bool IsOS2LTriggerMsgPageVisible => OS2LTriggerMsgType == OS2LManager.MessageType.btn;
                /// <summary>
                /// The action message id is visible
                /// </summary>
                public bool IsOS2LTriggerMsgIdVisible => OS2LTriggerMsgType == OS2LManager.MessageType.cmd;

                /// <summary>
                /// Fire all OS2L notifications
                /// </summary>
                private void fireOS2LChange()
                {
                    OnPropertyChanged(nameof(OS2LTrigger));
                    OnPropertyChanged(nameof(OS2LTriggerName));
                    OnPropertyChanged(nameof(IsOS2LTriggerMsgNameVisible));
                    OnPropertyChanged(nameof(IsOS2LTriggerMsgPageVisible));
                    OnPropertyChanged(nameof(IsOS2LTriggerMsgIdVisible));
                    OnPropertyChanged(nameof(OS2LTriggerMsgName));
                    OnPropertyChanged(nameof(OS2LTriggerMsgPage));
                    OnPropertyChanged(nameof(OS2LTriggerMsgId));
                    OnPropertyChanged(nameof(OS2LTriggerMsgType));
                }
                /// <summary>
                /// Action itself
                /// </summary>
                public IFeatureShortcutAction Action { get; }
                /// <summary>
                /// Keyboard trigger
                /// </summary>
                private KeyboardActionTrigger m_keyboardTrigger;
                /// <summary>
                /// MIDI trigger
                /// </summary>
                private MidiActionTrigger m_midiTrigger;
                /// <summary>
                /// OS2L message
                /// </summary>
                private OS2LActionTrigger m_OS2LTrigger;
                /// <summary>
                /// All keyboard triggers
                /// </summary>
                private KeyboardActionTriggers m_keyboardTriggers;
                /// <summary>
                /// All midi triggers
                /// </summary>
                private MidiActionTriggers m_midiTriggers;
                /// <summary>
                /// All OS2L message triggers
                /// </summary>
                private OS2LActionTriggers m_OS2LTriggers;
            }
        }
    }
}
