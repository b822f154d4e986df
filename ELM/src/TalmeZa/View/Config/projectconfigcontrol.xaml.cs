/*
 * Project page: the new, load, save and save-as buttons call into IMainView, and any exception
 * they throw is reported through its EventHandler instead of propagating. The output rate box and
 * the player's DesiredFramesPerSecond are kept in step both ways, and edits mark the project
 * modified. Each time the page becomes visible it shows stage, strip, universe and LED counts,
 * recounting LEDs again after three seconds through a DeferredAction. init must run before the
 * page is shown: it stores the main view and player, builds the status monitors for the embedded
 * overall status control and loads the initial checkbox and rate values.
 */
using TalmeZa.Properties;
using TalmeZa.ViewModel.Config;
using SnappyFiltering;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;

namespace TalmeZa.View.Config
{
    /// <summary>
    /// Logique d'interaction pour ProjectConfigControl.xaml
    /// </summary>
    public partial class ProjectConfigControl : UserControl
    {
        /// <summary>
        /// Recounts LEDs after the delay passed to Defer in the visibility handler.
        /// </summary>
        DeferredAction m_deferredUpdate;                
        private IMainView m_mainView;
        private Model.Player m_player;

        public ProjectConfigControl()
        {
            InitializeComponent();

            saveBtn.Click += saveBtn_Click;
            saveAsBtn.Click += saveAsBtn_Click;
            loadBtn.Click += loadBtn_Click;
            newBtn.Click += newBtn_Click;

            outputRateBox.ValueChanged += outputRateBox_ValueChanged;
            autoLoadBox.IsCheckedChanged+= AutoLoadBox_IsCheckedChanged;
            lockStagesBox.IsCheckedChanged += LockStagesBox_IsCheckedChanged;

            this.IsVisibleChanged += ProjectConfigControl_IsVisibleChanged;

            m_deferredUpdate = DeferredAction.Create(() => { updateNbLeds(); });
        }

        private async void LockStagesBox_IsCheckedChanged(object sender, EventArgs e)
        {
            // When access is both restricted and locked, an attempt to uncheck is undone and stage
            // mode is forced on; nothing is marked modified.
            if (m_mainView.Console.IsStagesAccessRestricted && m_mainView.Console.IsStagesLocked)
            {
                // stages are already restricted -> prevent unlocking from interface
                // restricted access -> cannot unlock from UI
                if (!lockStagesBox.IsChecked.Value)
                {
                    lockStagesBox.IsChecked = true;
                    m_mainView.IsInStageMode = true;
                }
            }
            else
            {
                // Locking asks for confirmation; declining unchecks the box and returns before
                // IsStagesAccessRestricted is written.
                if (lockStagesBox.IsChecked.Value)
                {
                    var hardwareId = m_mainView.Console.SystemInfo.UniqueID2;
                    // For an ID of length 16, Substring(12) yields its last four characters; an ID
                    // shorter than four characters makes Substring throw
                    // ArgumentOutOfRangeException.
                    var message = string.Format("This will lock all stages to prevent accidental modifications. The password to unlock is the 4 last characters of your Hardware ID, which are: {0}.", hardwareId.Substring(hardwareId.Length - 4));
                    if(!await m_mainView.showConfirmMessage("Lock Stages", message, "Lock"))
                    {
                        lockStagesBox.IsChecked = false;
                        return;
                    }
                }
                // Reached when unlocking, or when locking after confirmation; both store the state
                // and mark the project modified.
                m_mainView.Console.IsStagesAccessRestricted = lockStagesBox.IsChecked.Value;
                m_mainView.HasBeenModified = true;
            }
        }

        private void AutoLoadBox_IsCheckedChanged(object sender, EventArgs e)
        {
            try
            {
                // Setting RunAtStartup can throw; the error is reported and the checkbox stays as
                // the user set it.
                m_mainView.RunAtStartup = autoLoadBox.IsChecked.Value;
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Error changing auto run", ex);
            }
        }

        private void ProjectConfigControl_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            // IsVisibleChanged can fire before init; without the main view there is nothing to
            // display.
            if (m_mainView == null)  // not yet initialized
            {
                return;
            }

            if (this.IsVisible)
            {
                nbStagesBox.Text = m_mainView.Console.Stages.Count.ToString();
                // Strip count is the sum of fixture counts over all stages.
                nbStripsBox.Text = m_mainView.Console.Stages.Sum(s => s.Fixtures.Count()).ToString();
                nbUniversesBox.Text = m_mainView.Console.OutputManager.NbUsedUniverses.ToString();
                lockStagesBox.IsChecked = m_mainView.Console.IsStagesAccessRestricted;

                // Count now, then again three seconds later.
                updateNbLeds();
                m_deferredUpdate.Defer(TimeSpan.FromSeconds(3));
            }
        }

        private void updateNbLeds()
        {
            try
            {
                // If the main view, console or stages are null the chain yields null and Text is
                // set to null; any exception from the sum is swallowed, leaving the previous text.
                nbLedsBox.Text = m_mainView?.Console?.Stages?.Sum(s => s.NbLeds).ToString();
            }
            catch
            {
            }
        }


        public void init(IMainView mainView, Model.Player player)
        {
            // Fields are set before any control value is assigned, because the change handlers
            // those assignments can trigger use them.
            m_mainView = mainView;
            m_player = player;

            initStatusMonitors();

            player.DesiredFramesPerSecondChanged += player_DesiredFramesPerSecondChanged;
            outputRateBox.Value = player.DesiredFramesPerSecond;
            autoLoadBox.IsChecked = mainView.RunAtStartup;
            lockStagesBox.IsChecked = m_mainView.Console.IsStagesAccessRestricted;
        }

        private void player_DesiredFramesPerSecondChanged(int fps)
        {
            // BeginInvoke queues the update on the control's dispatcher thread, whichever thread
            // raises the player event.
            Dispatcher.BeginInvoke((System.Action)delegate()
            {
                outputRateBox.Value = fps;
            });
        }

        private void initStatusMonitors()
        {
            // Each monitor gets a name, the status object to show, a predicate that reads live
            // state each time it is called, and two messages; CPU and Media always yield true,
            // License yields true for any licence type other than Trial.
            var monitors = new List<StatusMonitorViewModel>();
            monitors.Add(new StatusMonitorViewModel("CPU", m_player.Status, () => { return true; }, "Your computer is happy", ""));
            monitors.Add(new StatusMonitorViewModel("Media", m_mainView.Console.MediaManager.Status, () => { return true; }, "", ""));
            monitors.Add(new StatusMonitorViewModel("ArtNet", m_mainView.Console.OutputManager.ArtnetOutputServer.Status, () =>
            {
                return m_mainView.Console.OutputManager.ArtnetOutputServer.IsOutputActive;
            }, "ArtNet is going out furiously", ""));
            monitors.Add(new StatusMonitorViewModel("sACN", m_mainView.Console.OutputManager.ACNServer.Status, () =>
            {
                return m_mainView.Console.OutputManager.ACNServer.IsOutputActive;
            }, "sACN is streaming smoothly", ""));
            monitors.Add(new StatusMonitorViewModel("KiNet", m_mainView.Console.OutputManager.KiNetServer.Status, () =>
            {
                return m_mainView.Console.OutputManager.KiNetServer.IsOutputActive;
            }, "KiNet is streaming smoothly", ""));
         
            monitors.Add(new StatusMonitorViewModel("Remote", m_mainView.Console.InputManager.Status, () =>
            {
                return m_mainView.Console.InputManager.IsReceiving;
            }, "Receiving data", ""));

            monitors.Add(new StatusMonitorViewModel("License", m_mainView.LicenceManager.Status, () =>
            {
                return m_mainView.LicenceManager.Licence.Type != Model.LicenseType.Trial;
            }, "You've got a license", "Trial mode"));
            // Hands the list to the embedded control, which polls it while visible.
            overallStatusMonitorControl.init(monitors);
        }

        void outputRateBox_ValueChanged(NumericEntryControl control)
        {
            // The int cast drops any fractional part of the box value.
            m_player.DesiredFramesPerSecond = (int)outputRateBox.Value;
            m_mainView.HasBeenModified = true;
        }

        /// <summary>
        /// Each button handler reports exceptions under its own title instead of letting them reach
        /// the dispatcher.
        /// </summary>
        private void loadBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_mainView.load();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Open error", ex);
            }
        }

        private void saveAsBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_mainView.saveAs();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Save error", ex);
            }
        }

        private void saveBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_mainView.save();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Save error", ex);
            }
        }

        private void newBtn_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                m_mainView.newProject();
            }
            catch (Exception ex)
            {
                m_mainView.EventHandler.onError("Error creating new project", ex);
            }
        }
    }
}
