/*
 * Lists every LED of the given strips in a grid so the user can find one, and selecting a row
 * makes the stage highlight that LED through its testing state. The constructor builds one row per
 * LED from each strip's DMX addresses and points. It then saves the stage's testing colour and
 * modes and switches to single-colour manual testing in black. The Closed handler restores those
 * saved values and clears the highlight, so the two must stay paired. In OK/cancel mode, OK, a row
 * double-click and Enter all confirm, and SelectedLedIndex then gives the chosen zero-based LED
 * index, or -1. The window position is shared by all instances through a static field.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ELM.Model;
using static ELM.Model.Stage;
using ELM.View.Utils;
using ELM.ViewModel.Stage;
using MahApps.Metro.Controls;
using ELM.ViewModel;

namespace ELM.View.Stage;
public partial class LocateLEDWindow : MetroWindow
	{
		/// <summary>
		/// Static, so the position carries over between windows: it is restored in the constructor
		/// and saved on close.
		/// </summary>
		private static ViewConstants.WindowPosition m_lastWindowPosition = new ViewConstants.WindowPosition();
		private StageViewModel m_stage;
		/// <summary>
		/// These hold the stage testing state captured before the window changed it, and
		/// LocateLEDWindow_Closed puts them back.
		/// </summary>
		private System.Drawing.Color m_oldTestingColor;
		private ETestingRectMode m_oldTestingRectMode;
		private ETestingColorMode m_oldTestingColorMode;
		private List<LEDViewModel> m_leds = new List<LEDViewModel>();
		
		public LocateLEDWindow(IEnumerable<StripViewModel> fixtures, StageViewModel stage, bool okCancel, bool setLastLED)
		{
			InitializeComponent();
			WindowStartupLocation = WindowStartupLocation.CenterOwner;
			Owner = Application.Current.MainWindow;
			setNbLedsBtn.Visibility = ViewConstants.visibilityToBool(setLastLED);

			if (okCancel)
			{
				// The confirmation handlers are attached only in OK/cancel mode. Otherwise the OK
				// button is hidden and the grid has no confirm gestures.
				closeBtn.Content = Localizer.T(awe.jlw(15121), awe.jlw(15358));
				okBtn.Click += OkBtn_Click;
				locateGrid.MouseDoubleClick += LocateGrid_MouseDoubleClick;
				locateGrid.PreviewKeyDown += LocateGrid_PreviewKeyDown;
			}
			else
			{
				closeBtn.Content = Localizer.T(awe.jlw(15314), awe.jlw(15268));
				okBtn.Visibility = Visibility.Collapsed;
			}

			setNbLedsBtn.Click += SetNbLedsBtn_Click;

			m_lastWindowPosition.restore(this);
			m_stage = stage;
			// Strips are numbered from 1 in enumeration order.
			int stripIndex = 1;
			foreach (StripViewModel strip in fixtures)
			{
				DMXAddress[] dmxAddresses;
				System.Windows.Point[] points;
				// Both arrays are indexed per LED, and the loop reads entries 0 to NbLeds - 1 from
				// each.
				strip.Model.getDMXAddressesAndPoints(out dmxAddresses, out points);
				for (int i = 0; i < strip.NbLeds; i++)
				{
					LEDViewModel led = new LEDViewModel
					{
						Group = strip.GroupTotal,
						StripIndex = stripIndex,
						LEDIndex = i,
						LEDIndexDisplay = i + 1,
						DMXAddress = strip.formatDMXAddress(true, dmxAddresses[i].Universe, dmxAddresses[i].Address),
						DMXOrder = StripViewModel.dmxOrder(strip.DMXUniverseType, dmxAddresses[i].Universe, dmxAddresses[i].Address),
						HighlightedLED = new HighlightedLED
						{
							universeType = strip.DMXUniverseType,
							address = new DMXAddress(dmxAddresses[i].Universe, dmxAddresses[i].Address)
						}
					};

					// The LED index sits in the high 32 bits and the strip in the low bits, so
					// this key orders rows by LED then strip. For LED 2 on strip 3, the key is
					// 2·2^32 + 3 = 8589934595. StripIndexOrder reverses the packing.
					led.LEDIndexOrder = ((long) led.LEDIndex << 32) + led.StripIndex;
					led.StripIndexOrder = ((long) led.StripIndex << 32) + led.LEDIndex;
					// A text key made of the group followed by the formatted address, so rows sort
					// by group and then by address text.
					led.GroupOrder = led.Group + led.DMXAddress;
					led.Position = points[i];
					m_leds.Add(led);
				}
				stripIndex++;
			}
			locateGrid.ItemsSource = m_leds;
			locateGrid.SelectionChanged += LocateGrid_SelectionChanged;

			// The highlight is cleared before the old state is captured, so no stale LED stays
			// lit.
			m_stage.Model.TestingHighlightedLED = null;
			m_oldTestingColor = m_stage.Model.TestingColor;
			m_oldTestingColorMode = m_stage.Model.TestingColorMode;
			m_oldTestingRectMode = m_stage.Model.TestingRectMode;
			m_stage.Model.TestingColorMode = ETestingColorMode.oneColor;
			m_stage.Model.TestingRectMode = ETestingRectMode.manual;
			// The colour goes through the view model's channel setters. The close handler restores
			// it channel by channel from the saved colour.
			m_stage.TestingColorRed = m_stage.TestingColorGreen = m_stage.TestingColorBlue = 0;

			Loaded += LocateLEDWindow_Loaded;
			Closed += LocateLEDWindow_Closed;
			closeBtn.Click += CloseBtn_Click;
		}

		private void LocateLEDWindow_Loaded(object sender, RoutedEventArgs e)
		{
			// Selecting the first row fires the selection handler, so an LED is highlighted as
			// soon as the window shows. Focus is queued on the dispatcher so it runs after the
			// loading work.
			locateGrid.SelectedIndex = 0;
			Dispatcher.BeginInvoke((Action)(() => ViewUtils.focusDataGrid(locateGrid)));
		}

		void LocateGrid_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Enter confirms only when a row is selected. Otherwise it falls through to normal
			// handling.
			if(e.Key == Key.Enter && SelectedLedIndex != -1)
			{
				e.Handled = true; // eat the enter so it doesn't activate the "default button"
				OkBtn_Click(this,null);
			}
		}

		void LocateGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicks that did not land inside a grid row, such as on a header, are ignored.
			if (!ViewUtils.AnyParent(e.OriginalSource as DependencyObject, (DependencyObject parent) => parent is DataGridRow))
			{
				return;
			}
			if (SelectedLedIndex != -1)
			{
				OkBtn_Click(this, null);
			}
		}

		private void OkBtn_Click(object sender, RoutedEventArgs e)
		{
			DialogResult = true;
			Close();
		}

		private void SetNbLedsBtn_Click(object sender, RoutedEventArgs e)
		{
			// This closes with a true result just as OK does, and the caller then reads
			// SelectedLedIndex.
			DialogResult = true;
			Close();
		}

		public int SelectedLedIndex
		{
			get
			{
				// Returns -1 when nothing is selected or the selected item is not an LED row.
				return (locateGrid.SelectedItem as LEDViewModel)?.LEDIndex ?? -1;
			}
		}

		private void CloseBtn_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void LocateLEDWindow_Closed(object sender, EventArgs e)
		{
			// Runs on every way of closing, so the stage always gets its testing state back.
			m_stage.Model.TestingHighlightedLED = null;
			m_stage.TestingColorRed = m_oldTestingColor.R;
			m_stage.TestingColorGreen = m_oldTestingColor.G;
			m_stage.TestingColorBlue = m_oldTestingColor.B;
			m_stage.Model.TestingColorMode = m_oldTestingColorMode;
			m_stage.Model.TestingRectMode = m_oldTestingRectMode;

			m_lastWindowPosition.save(this);
		}

		/// <summary>
		/// One grid row per LED. The *Order properties hold the sort keys computed in the
		/// constructor.
		/// </summary>
		public class LEDViewModel
		{
			public long StripIndexOrder { get; set; }
			public int StripIndex { get; set; }
			public int LEDIndexDisplay { get; set; }
			public int LEDIndex { get; set; }
			public string DMXAddress { get; set; }
			public int DMXOrder { get; set; }
			public long LEDIndexOrder { get; set; }
			public string GroupOrder { get; set; }
			public string Group { get; set; }
			public System.Windows.Point Position { get; set; }
			public HighlightedLED HighlightedLED { get; set; }
		}

		/// <summary>
		/// Raised on every grid selection change, with null when the selection is cleared.
		/// </summary>
		public event EventHandler<LEDViewModel> SelectionChanged;

		private void LocateGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			LEDViewModel selected = locateGrid.SelectedItem as LEDViewModel;
			if (selected != null)
			{
				m_stage.Model.TestingHighlightedLED = selected.HighlightedLED;
			}
			else
			{
				m_stage.Model.TestingHighlightedLED = null;
			}

			SelectionChanged?.Invoke(this, selected);
		}
	}
