/*
 * Lists stage strips whose DMX channels overlap and lets the user step through them. refresh walks
 * the stage's strips in order and claims every channel each strip's fixture uses, in a dictionary
 * keyed by universe type and address. A channel that is already claimed marks the strip as
 * conflicting with the strip that claimed it first. Conflicting strips become row view models
 * linked to each other and are shown in a grid sorted by DMX start order. Selecting a row selects
 * its strip on the stage and highlights the linked rows. The window follows the stage model: its
 * title tracks the model's name, and it closes when the model is disposed.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using ELM.View.Utils;
using MahApps.Metro.Controls;

namespace ELM.View.Stage;

public partial class DetectOverlappingStripsWindow : MetroWindow
{
    /// <summary>
    /// Dictionary key for one DMX channel; two keys are equal when both the universe type and the
    /// address match.
    /// </summary>
    public struct DMXTypeAndAddress
    {
        public ELM.Model.StripFixture.EDMXUniverseType type;
        public ELM.Model.DMXAddress address;

        public bool Equals(DMXTypeAndAddress obj)
        {
            return type == obj.type && address.Equals(obj.address);
        }

        public override bool Equals(object? obj)
        {
            if (!(obj is DMXTypeAndAddress))
            {
                return false;
            }

            return Equals((DMXTypeAndAddress) obj);
        }

        /// <summary>
        /// Uses the same ordering number as the rest of the stage, so equal keys always give equal
        /// hash codes.
        /// </summary>
        public override int GetHashCode()
        {
            return ELM.ViewModel.Stage.StripViewModel.dmxOrder(type, address.Universe, address.Address);
        }
    }

    /// <summary>
    /// One grid row. Conflicted holds the rows of the strips it clashes with, and IsHighlighted
    /// raises change notification so the grid can restyle those rows.
    /// </summary>
    private class ConflictedStripViewModel : ObservableObject
    {
        public ELM.ViewModel.Stage.StripViewModel StripViewModel { get; set; }
        public string DMXConflict { get; set; }
        public int DMXConflictOrder { get; set; }

        private bool m_isHighlighted;
        public bool IsHighlighted
        {
            get { return m_isHighlighted; }
            set
            {
                if (value == IsHighlighted)
                {
                    return;
                }

                m_isHighlighted = value;
                OnPropertyChanged("IsHighlighted");
            }
        }

        public List<ConflictedStripViewModel> Conflicted = [];
    }

    private ELM.ViewModel.Stage.StageViewModel m_stage;
    private Dictionary<ELM.ViewModel.Stage.StripViewModel, ConflictedStripViewModel> m_conflictedFixtures = [];
    /// <summary>
    /// Static, so every instance of this window restores and saves one shared position.
    /// </summary>
    private static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();

    public DetectOverlappingStripsWindow(ELM.ViewModel.Stage.StageViewModel stage)
    {
        InitializeComponent();

        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = Application.Current.MainWindow;
        m_lastWindowPosition.restore(this);

        m_stage = stage;
        closeBtn.Click += CloseBtn_Click;
        refreshBtn.Click += RefreshBtn_Click;
        Closed += DetectOverlappingStripsWindow_Closed;
        // Runs before SelectionChanged is hooked, so filling the grid does not select a strip.
        refresh();

        stripsGrid.SelectionChanged += StripsGrid_SelectionChanged;
        stage.Model.OnDisposing += Model_OnDisposing;
        stage.Model.NameChanged += Model_NameChanged;
        updateTitle();
        // Setting this after the handler is hooked selects the first row's strip on the stage when
        // the window opens.
        stripsGrid.SelectedIndex = 0;

        // Focus is deferred to the dispatcher so it runs after the constructor has finished.
        Dispatcher.BeginInvoke(() => { ViewUtils.focusDataGrid(stripsGrid); });
    }

    /// <summary>
    /// Unhooks the model events so the closed window no longer reacts to renames or disposal.
    /// </summary>
    private void DetectOverlappingStripsWindow_Closed(object sender, EventArgs a)
    {
        m_stage.Model.OnDisposing -= Model_OnDisposing;
        m_stage.Model.NameChanged -= Model_NameChanged;
        m_lastWindowPosition.save(this);
    }

    private void Model_NameChanged(ELM.Model.Stage stage)
    {
        Dispatcher.BeginInvoke(() => 
        {
            updateTitle();
        });        
    }

    private void updateTitle()
    {
        Title = m_stage.Name + " - " + Localizer.T("Detect_Overlapping_Strips", "Detect Overlapping Strips");
    }

    private void Model_OnDisposing(ELM.Model.Stage stage)
    {
        // Closing is queued on the window's dispatcher rather than done inside the model's event.
        Dispatcher.BeginInvoke(() => { Close(); } );
    }

    private void RefreshBtn_Click(object sender, RoutedEventArgs a)
    {
        refresh();
    }

    private void CloseBtn_Click(object sender, RoutedEventArgs a)
    {
        Close();
    }

    private void refresh()
    {
        // Rebuilt on every refresh, and so are the rows; each channel maps to the first strip that
        // claimed it.
        var addresses = new Dictionary<DMXTypeAndAddress, ELM.ViewModel.Stage.StripViewModel>();
        m_conflictedFixtures = [];
        foreach (var strip in m_stage.Strips)
        {
            DMXTypeAndAddress conflictedAddress = new DMXTypeAndAddress();
            if (addFixtureToUsedAddressesAndCheckConflict(strip, strip.Model, addresses,
                    ref conflictedAddress))
            {
                ELM.ViewModel.Stage.StripViewModel otherFixture;
                // The lookup always succeeds, since a conflict means the key is already in the
                // dictionary.
                addresses.TryGetValue(conflictedAddress, out otherFixture);
                // True when the clashing channel was claimed earlier by this same strip, meaning
                // the strip overlaps itself, for example through two inner fixtures.
                var firstOccurence = otherFixture == strip;
                var conflictedAddressInt = otherFixture.formatDMXAddress(false, conflictedAddress.address.Universe,
                    conflictedAddress.address.Address);
                var conflictedOrder = ELM.ViewModel.Stage.StripViewModel.dmxOrder(conflictedAddress.type, conflictedAddress.address.Universe, conflictedAddress.address.Address);

                ConflictedStripViewModel otherVM;
                // The owner's row is created on its first conflict; its text names the address
                // only when a strip overlaps itself, and it stays empty when another strip caused
                // the clash.
                if (!m_conflictedFixtures.TryGetValue(otherFixture, out otherVM))
                {
                    otherVM = new ConflictedStripViewModel()
                    {
                        StripViewModel = otherFixture,
                        DMXConflict = firstOccurence ? "Conflict: " + conflictedAddressInt : "",
                        DMXConflictOrder = otherFixture.DMXStartOrder
                    };
                    m_conflictedFixtures.Add(otherFixture, otherVM);
                }

                // Example: strip A at universe 1 address 1 with three channels claims 1 to 3;
                // strip B at address 3 then hits channel 3, so B's row shows that address and A's
                // row is added with empty text.
                var thisVM = new ConflictedStripViewModel()
                {
                    StripViewModel = strip, DMXConflict = conflictedAddressInt, DMXConflictOrder = conflictedOrder
                };
                // The owner was scanned before the current strip, so for a different strip no
                // entry exists yet. For a self-overlap the owner's row already stands for this
                // strip.
                if (!firstOccurence)
                {
                    m_conflictedFixtures.Add(strip, thisVM);
                }

                // Rows are linked in both directions without duplicates, so selecting either row
                // highlights the other.
                if (!m_conflictedFixtures[strip].Conflicted.Contains(otherVM))
                {
                    m_conflictedFixtures[strip].Conflicted.Add(otherVM);
                }

                if (!m_conflictedFixtures[otherFixture].Conflicted.Contains(thisVM))
                {
                    m_conflictedFixtures[otherFixture].Conflicted.Add(thisVM);
                }
            }
        }

        // Everything is made visible first, then either the message or the grid and its header are
        // collapsed, depending on whether any conflicts were found.
        noConflictsBox.Visibility = Visibility.Visible;
        headerBox.Visibility = Visibility.Visible;
        stripsGrid.Visibility = Visibility.Visible;
        refreshBtn.Visibility = Visibility.Visible;
        if (m_conflictedFixtures.Count > 0)
        {
            noConflictsBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            headerBox.Visibility = Visibility.Collapsed;
            stripsGrid.Visibility = Visibility.Collapsed;
        }

        stripsGrid.ItemsSource = m_conflictedFixtures.Values;
        stripsGrid.Items.SortDescriptions.Clear();
        // Sorting goes through the view's SortDescriptions, so rows appear in DMX start order
        // without reordering the dictionary.
        stripsGrid.Items.SortDescriptions.Add(new SortDescription("StripViewModel.DMXStartOrder", ListSortDirection.Ascending));
    }

    /// <summary>
    /// Recurses into composite fixtures, claiming each channel of each device for viewModel. It
    /// returns true if any channel was already claimed, and stores the first such channel in
    /// conflictedAddress. Channels that clash are not re-claimed, so they stay with their first
    /// owner.
    /// </summary>
    public static bool addFixtureToUsedAddressesAndCheckConflict(ELM.ViewModel.Stage.StripViewModel viewModel, StripFixture fixture,
        Dictionary<DMXTypeAndAddress, ELM.ViewModel.Stage.StripViewModel> usedAddressesByFixture, ref DMXTypeAndAddress conflictedAddress)
    {
        var conflicted = false;
        if (fixture.IsComposite)
        {
            foreach (var innerFixture in fixture.InnerFixtures)
            {
                conflicted |= addFixtureToUsedAddressesAndCheckConflict(viewModel, innerFixture, usedAddressesByFixture,
                    ref conflictedAddress);
            }
        }
        else
        {
            DMXAddress[] dmxAddresses;
            Point[] devicePoints;
            fixture.getDMXAddressesAndPoints(out dmxAddresses, out devicePoints);
            // Each device uses a run of consecutive channels starting at its address; the run
            // length depends on the LED type and bit depth.
            var nbChannels = DMXPatcher.nbChannelsFor(fixture.LEDType, fixture.BitDepth);

            for (var j = 0; j < dmxAddresses.Length; j++)
            {
                var address = dmxAddresses[j];
                for (var i = 0; i < nbChannels; i++)
                {
                    // The channel offset is added only to the address and never changes the
                    // universe, so address 510 with three channels gives 510, 511 and 512 in the
                    // same universe.
                    var addressInt = new DMXTypeAndAddress()
                        { type = fixture.DMXUniverseType, address = new DMXAddress(address.Universe, (ushort)(address.Address + i)) };
                    ELM.ViewModel.Stage.StripViewModel otherFixture;
                    if (usedAddressesByFixture.TryGetValue(addressInt, out otherFixture))
                    {
                        // Only the first clash is kept; later clashes in the same strip still set
                        // the result but do not replace the address.
                        if (!conflicted)
                        {
                            conflictedAddress = addressInt;
                        }
                        conflicted = true;
                    }
                    else
                    {
                        usedAddressesByFixture.Add(addressInt, viewModel);
                    }
                }
            }
        }

        return conflicted;
    }

    /// <summary>
    /// All highlights are cleared before the selected row's linked rows are lit, so only one
    /// selection's conflicts are highlighted at a time.
    /// </summary>
    private void StripsGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs a)
    {
        var vm = stripsGrid.SelectedItem as ConflictedStripViewModel;
        if (vm != null)
        {
            vm.StripViewModel.select(true);

            foreach (var o in m_conflictedFixtures.Values)
            {
                o.IsHighlighted = false;
            }

            foreach (var o in vm.Conflicted)
            {
                o.IsHighlighted = true;
            }
        }
    }
}
