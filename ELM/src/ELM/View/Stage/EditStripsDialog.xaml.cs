/*
 * Lets the user edit one or more LED strips at once and reports the edits through the nested
 * ViewModel, exposed as Result. The constructor seeds Result mostly from the first strip, with a
 * few values combined across all strips. It then clears every change flag and snapshots the
 * strips' live values. Blur, loop, start offset and strip type edits, plus the values the color
 * correction window is given, reach the strips directly as a preview. The Closed handler always
 * restores the snapshot, so any lasting change has to be read from Result and its *Updated flags
 * after the dialog returns. The action buttons (split, join, repatch, reverse, locate, edit
 * individual LEDs) each set a request in Result and close the dialog with DialogResult true.
 */
using ELM.Model;
using static ELM.Model.Stage;
using ELM.ViewModel.Stage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using static ELM.Model.StripFixture;
using static ELM.Model.StripGeometry;
using static ELM.View.Stage.NewStripDialog.ViewModel;

namespace ELM.View.Stage
{
	public partial class EditStripsDialog : MahApps.Metro.Controls.MetroWindow
	{
		IMainView m_mainView;
		StageViewModel m_stage;
		/// <summary>
		/// One entry per strip in m_strips, in the same order, filled by backupValues and read back
		/// by revertValues.
		/// </summary>
		List<OldValues> m_oldValues;
		/// <summary>
		/// Only one color correction window exists at a time; it is cleared to null when that
		/// window closes so the next click creates a new one.
		/// </summary>
		ColorCorrectionWindow m_colorCorrectionWindow;
		readonly ViewModel m_viewModel;
		List<StripViewModel> m_strips;

		public EditStripsDialog(IMainView mainView, StageViewModel stage, List<StripViewModel> strips, int ACNStartUniverse)
		{
			InitializeComponent();
			m_stage = stage;
			m_mainView = mainView;
			m_viewModel = new ViewModel(mainView);
			// Set before refreshValuesFrom, because MinStartUniverse depends on it and this
			// property raises no change notification.
			m_viewModel.ACNStartUniverse = ACNStartUniverse;
			m_viewModel.NotComposite = !strips.Any(a => a.IsComposite);
			m_viewModel.IsStripTypePoints = strips.Any(a => a.Model.Geometry.StripType == EStripType.points);
			m_viewModel.NotProxy = !strips.Any(a => a.IsProxy);

			m_strips = strips;

			locateBtn.Click += LocateBtn_Click;
			okBtn.Click += okBtn_Click;
			colorCorrectionBtn.Click += ColorCorrectionBtn_Click;
			splitBtn.Click += SplitBtn_Click;
			joinBtn.Click += JoinBtn_Click;
			reversePointsBtn.Click += ReversePointsBtn_Click;
			forcePatchBtn.Click += forcePatchBtn_Click;
			editIndividualLedsBtn.Click += EditIndividualLedsBtn_Click;

			nbStrips.setFocus();
			refreshValuesFrom(strips);
			Result.resetUpdated();
			backupValues();
			DataContext = m_viewModel;
			m_viewModel.LEDStartOffsetPercentChange += M_viewModel_LEDStartOffsetPercentChange;
			m_viewModel.BlurChange += M_viewModel_BlurChange;
			m_viewModel.StripTypeChange += M_viewModel_StripTypeChange;
			m_viewModel.LoopChange += M_viewModel_LoopChange;
			Closed += EditStripsDialog_Closed;

			Owner = Application.Current.MainWindow;

			// m_position is static, so the dialog reopens wherever the last instance of this class
			// was closed.
			m_position.restore(this);
		}

		private void EditIndividualLedsBtn_Click(object sender, RoutedEventArgs a)
		{
			// Setting points raises StripTypeChange, but that handler skips points, so the strips
			// keep their type. Only StripTypeUpdated and the value in Result tell the caller what
			// was requested.
			Result.StripType = EStripType.points;
			this.DialogResult = true;
			Close();
		}

		private void LocateBtn_Click(object sender, RoutedEventArgs a)
		{
			// The last argument allows the LED count to be changed in the locate window only for a
			// single strip that is neither composite nor of the points type.
			int LEDIndexClicked = m_stage.showLocateLEDsWindow(m_strips,
				Localizer.T("Move the LEDs so they fit as close as possible to the video.",
					"Déplacez les LEDs au plus près de la vidéo."),
				false,
				m_strips.Count == 1 && m_viewModel.CanEditNbLeds);
			// -1 is treated as nothing chosen, and the dialog then stays open.
			if (LEDIndexClicked != -1)
			{
				// The clicked index is zero-based, so clicking index 29 gives 30 LEDs. The setter
				// also marks NbLedsUpdated for the caller.
				m_viewModel.NbLeds = LEDIndexClicked + 1;
				this.DialogResult = true;
				Close();
			}
		}

		private void EditStripsDialog_Closed(object? sender, EventArgs a)
		{
			// Runs on every close, OK included, undoing the live preview. The edited values
			// survive only in Result.
			revertValues();
			m_position.save(this);
		}

		private static ViewConstants.WindowPosition m_position = new ViewConstants.WindowPosition();

		/// <summary>
		/// Most values come from the first strip. IntensityMult takes the minimum over all strips,
		/// Blur the maximum, and temperature and tint the first non-zero value, or 0 if every strip
		/// has 0.
		/// </summary>
		void refreshValuesFrom(List<StripViewModel> strips)
		{
			StripViewModel firstStrip = strips.First();
			Result.TagColor = firstStrip.TagColor;
			Result.NbControlPoints = firstStrip.Points.Count();
			Result.DMXUniverseType = firstStrip.DMXUniverseType;
			Result.Group = firstStrip.Group;
			Result.AutoSequenceGroup = isNumericSequence(strips, a => a.Group);
			Result.Group2 = firstStrip.Group2;
			Result.AutoSequenceGroup2 = isNumericSequence(strips, a => a.Group2);
			Result.ShowAutoSequence = strips.Count > 1;
			Result.StripType = firstStrip.StripType;
			Result.NbLeds = firstStrip.NbLeds;
			Result.LEDType = firstStrip.LEDType;
			Result.BitDepth = firstStrip.BitDepth;
			if (StripFixture.isMultiEmitterWhite(firstStrip.LEDType))
			{
				// Cloned so that editing the CCT sliders changes only the dialog's copy, not the
				// model's array.
				Result.WhiteEmitterCCTs = (float[])firstStrip.Model.WhiteEmitterCCTs.Clone();
				Result.WhiteDimBehaviour = firstStrip.Model.WhiteDimBehaviour;
			}
			Result.Loop = firstStrip.Loop;
			Result.LEDStartOffsetPercent = firstStrip.LEDStartOffset * 100;
			Result.DMXStartAddress = firstStrip.DMXStartAddress;
			// The offset is never below the channel count for the LED type and bit depth. For
			// example, a stored offset of 0 with 3 channels shows 3.
			Result.DMXAddressOffset = Math.Max(firstStrip.DMXAddressOffset, DMXPatcher.nbChannelsFor(firstStrip.LEDType,
				firstStrip.BitDepth));
			// A stored offset that differs from the channel count is kept as a manual minimum. For
			// example, 4 with 3 channels keeps 4, while an offset equal to the channel count gives
			// 0.
			Result.MinManualDMXAddressOffset = firstStrip.DMXAddressOffset != DMXPatcher.nbChannelsFor(firstStrip.LEDType,
				firstStrip.BitDepth)
					? firstStrip.DMXAddressOffset
					: 0;
			int startAddr = m_viewModel.MinStartUniverse;
			// Shifted into display numbering. With a first display number of 1, a stored universe
			// of 0 shows as 1.
			Result.DMXStartUniverse = firstStrip.DMXStartUniverse + startAddr;
			// Breaking after a number of LEDs is only offered for non-composite strips; otherwise
			// the mode falls back to per strip with a count of 0.
			if (firstStrip.DMXBreakUniverseAfter > 0 && Result.NotComposite)
			{
				Result.DMXBreakUniverseMode = EDMXBreakUniverseMode.LEDs;
				Result.DMXBreakUniverseAfter = firstStrip.DMXBreakUniverseAfter;
			}
			else
			{
				Result.DMXBreakUniverseAfter = 0;
				Result.DMXBreakUniverseMode = EDMXBreakUniverseMode.strips;
			}

			Result.IntensityMult = strips.Min(a => a.Model.IntensityMult);
			Result.TemperatureAdjust = strips.FirstOrDefault(a => a.Model.TemperatureAdjust != 0)?.Model.TemperatureAdjust ?? 0;
			Result.TintAdjust = strips.FirstOrDefault(a => a.Model.TintAdjust != 0)?.Model.TintAdjust ?? 0;
			colorCorrectionActiveBox.IsActive = Result.IsColorCorrectionActive;
			Result.Blur = strips.Max(a => a.Model.Blur);

			forcePatchBtn.Visibility = ViewConstants.visibilityToBool(m_strips.Count > 1 || !Result.NotComposite);
			reversePointsBtn.Visibility = splitBtn.Visibility = ViewConstants.visibilityToBool(Result.NotCompositeOrProxy);
			joinBtn.Visibility = ViewConstants.visibilityToBool(Result.NotCompositeOrProxy && m_strips.Count > 1);
			int totalLeds = m_strips.Sum(a => a.NbLeds);
			// Individual LED editing is hidden once the selected strips hold 10000 LEDs or more in
			// total.
			editIndividualLedsBtn.Visibility = ViewConstants.visibilityToBool(
				totalLeds < 10000 && Result.IsEditIndividualLedsVisible);
		}

		/// <summary>
		/// Only the first two strips are compared. It returns true when the numbers the selector's
		/// trailing digits give differ by exactly one, in either direction: endings 3 and 4 give
		/// true, 5 and 4 also give true, 3 and 5 give false. Fewer than two strips give false.
		/// </summary>
		bool isNumericSequence(IEnumerable<StripViewModel> fixtures, Func<StripViewModel, string> a)
		{
			if (fixtures.Count() < 2)
			{
				return false;
			}
			int nb = 0;
			int number = 0;
			foreach (StripViewModel f in fixtures)
			{
				string group = a(f);
				int n = -1;
				ViewConstants.countDigitsAtTheEnd(group, out string _, ref n);
				if (nb > 0)
				{
					// Returns on the second strip, so any later strips are never checked.
					return Math.Abs(number - n) == 1;
				}
				number = n;
				nb++;
			}
			return false;
		}

		private void ReversePointsBtn_Click(object sender, RoutedEventArgs a)
		{
			Result.ReverseLEDs = true;
			this.DialogResult = true;
			Close();
		}

		private void SplitBtn_Click(object sender, RoutedEventArgs a)
		{
			// Only the first strip is split, and it needs at least two LEDs to give two parts.
			if (m_strips.First().NbLeds < 2)
			{
				m_mainView.EventHandler.onInfo(
					Localizer.T("Fixture has to have at least two LED.",
						"Le fixture doit avoir au moins deux LEDs."),
					"");
				return;
			}

			int LEDIndexClicked = m_stage.showLocateLEDsWindow(new StripViewModel[] { m_strips.First() },
				Localizer.T("Move the LEDs on the LED on which to split.",
					"Déplacez les LEDs sur la LED sur laquelle couper."),
				true,
				false);
			if (LEDIndexClicked == -1)
			{
				return;
			}

			// A click on the final LED is moved back one, so the split index is never the last
			// LED. With 10 LEDs, a click on index 9 becomes 8.
			if (LEDIndexClicked == m_strips.First().NbLeds - 1) --LEDIndexClicked;

			Result.SplitStripsLEDIndex = LEDIndexClicked;
			m_viewModel.SplitStrips = true;
			this.DialogResult = true;
			Close();
		}

		private void JoinBtn_Click(object sender, RoutedEventArgs a)
		{
			// The reordering window returns the strips in the order chosen by the user, and that
			// order becomes RePatchStrips.
			RePatchWindow rePatchWindow = new(m_strips);
			rePatchWindow.Title = Localizer.T("Join Strips", "Joindre Bandes");
			rePatchWindow.setTexts(Localizer.T("Drag the list to order the anchor points.",
				"Glissez la liste pour ordonner les points d'ancrage."));
			if (rePatchWindow.ShowDialog() == false)
			{
				return;
			}

			m_viewModel.RePatchStrips = rePatchWindow.OrderedStrips;
			m_viewModel.JoinStrips = true;
			this.DialogResult = true;
			Close();
		}

		private void forcePatchBtn_Click(object sender, RoutedEventArgs a)
		{
			// Ordering is only asked for when there are several strips; a single strip is
			// repatched as is.
			if (m_strips.Count > 1)
			{
				RePatchWindow ordered = new RePatchWindow(m_strips);
				if (ordered.ShowDialog() == false)
				{
					return;
				}

				m_viewModel.RePatchStrips = ordered.OrderedStrips;
			}
			else
			{
				m_viewModel.RePatchStrips = m_strips;
			}

			m_viewModel.RePatch = true;
			this.DialogResult = true;
			Close();
		}

		/// <summary>
		/// Holds the fields the live preview paths can change, so revertValues can restore them.
		/// </summary>
		class OldValues
		{
			public StripViewModel strip;
			public float intensity, temperature, tint;
			public byte blur;
			public double LEDStartOffset;
			public bool loop;
			public EStripType type;
		};

		private void backupValues()
		{
			m_oldValues = new List<OldValues>(m_strips.Count);
			foreach (var strip in m_strips)
			{
				m_oldValues.Add(new OldValues()
				{
					strip = strip,
					intensity = strip.Model.IntensityMult,
					temperature = strip.Model.TemperatureAdjust,
					tint = strip.Model.TintAdjust,
					blur = strip.Model.Blur,
					LEDStartOffset = strip.LEDStartOffset,
					loop = strip.Loop,
					type = strip.StripType
				});
			}
		}

		/// <summary>
		/// Works by index, relying on m_oldValues having been built from m_strips in the same order
		/// and on m_strips never being reassigned afterwards.
		/// </summary>
		private void revertValues()
		{
			for (int i = 0; i < m_strips.Count; ++i)
			{
				var old = m_oldValues[i];
				m_strips[i].Model.IntensityMult = old.intensity;
				m_strips[i].Model.TemperatureAdjust = old.temperature;
				m_strips[i].Model.TintAdjust = old.tint;
				m_strips[i].Model.Blur = old.blur;
				m_strips[i].LEDStartOffset = old.LEDStartOffset;
				m_strips[i].Loop = old.loop;
				m_strips[i].StripType = old.type;
			}
		}

		private void M_viewModel_LEDStartOffsetPercentChange(object? sender, double a)
		{
			foreach (var v in m_strips)
			{
				// Percent to fraction, the inverse of the factor 100 in refreshValuesFrom: 25
				// becomes 0.25.
				v.LEDStartOffset = a / 100.0;
			}
		}

		private void M_viewModel_BlurChange(object? sender, byte a)
		{
			foreach (var v in m_strips)
			{
				v.Model.Blur = a;
			}
		}

		private void M_viewModel_LoopChange(object? sender, bool a)
		{
			foreach (var v in m_strips)
			{
				v.Loop = a;
			}
		}

		private void M_viewModel_StripTypeChange(object? sender, EStripType a)
		{
			foreach (var v in m_strips)
			{
				// The points type is never pushed to the strips live; it is only recorded in
				// Result.
				if (a != EStripType.points)
				{
					v.StripType = a;
				}
			}
		}

		private void ColorCorrectionBtn_Click(object sender, RoutedEventArgs a)
		{
			// The window is created once and then reused. Each click re-seeds it from the current
			// Result values before showing it.
			if (m_colorCorrectionWindow == null)
			{
				m_colorCorrectionWindow = new ColorCorrectionWindow(m_strips);
				m_colorCorrectionWindow.Owner = this;
				m_colorCorrectionWindow.Closed += M_colorCorrectionWindow_Closed;
				m_colorCorrectionWindow.Result.ValuesChanged += Result_ValuesChanged;
			}
			m_colorCorrectionWindow.Result.setInitialRawIntensity(Result.IntensityMult, Result.TemperatureAdjust, Result.TintAdjust);
			// Shown modelessly, so the user can keep editing this dialog while it is open.
			m_colorCorrectionWindow.Show();
		}

		private void Result_ValuesChanged(object? sender, ColorCorrectionWindow.ViewModel a)
		{
			// The window reports a percentage and Result stores a factor, so 80 becomes 0.8.
			Result.IntensityMult = a.IntensityPercent / 100f;
			Result.TemperatureAdjust = a.TemperatureAdjust;
			Result.TintAdjust = a.TintAdjust;
			colorCorrectionActiveBox.IsActive = Result.IsColorCorrectionActive;
		}

		private void M_colorCorrectionWindow_Closed(object? sender, EventArgs a)
		{
			// Unhooked and cleared so the closed window is released and the next click builds a
			// fresh one.
			m_colorCorrectionWindow.Result.ValuesChanged -= Result_ValuesChanged;
			m_colorCorrectionWindow.Closed -= M_colorCorrectionWindow_Closed;
			m_colorCorrectionWindow = null;
		}

		private void okBtn_Click(object sender, RoutedEventArgs a)
		{
			this.DialogResult = true;
			Close();
		}

		public ViewModel Result
		{
			get { return m_viewModel; }
		}

		/// <summary>
		/// Each setter raises an *Updated flag so the caller can apply only the fields the user
		/// touched. resetUpdated clears all of them. Some setters raise events that
		/// EditStripsDialog uses for live preview.
		/// </summary>
		public class ViewModel : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
		{
			public ViewModel(IMainView mainView)
			{
				m_mainView = mainView;
			}

			#region Misc

			private IMainView m_mainView;

			public bool ShowAutoSequence { get; set; } = true;

			public bool TagColorUpdated { get; set; }
			Color? m_tagColor;
			/// <summary>
			/// Also notifies HasTagColor and TagBrush, which are computed from this value. The flag
			/// is set even when the value is null, so removing the tag counts as a change.
			/// </summary>
			public Color? TagColor { get { return m_tagColor; } set { m_tagColor = value; OnPropertyChanged(nameof(TagColor)); OnPropertyChanged(nameof(HasTagColor)); OnPropertyChanged(nameof(TagBrush)); TagColorUpdated = true; } }
			public bool HasTagColor { get { return m_tagColor.HasValue; } }
			/// <summary>
			/// A null tag gives a fully transparent brush. A new brush is built on every read.
			/// </summary>
			public SolidColorBrush TagBrush { get { return new SolidColorBrush(TagColor ?? Color.FromArgb(0, 0, 0, 0)); } }

			public bool NotComposite { get; set; }

			public bool NotProxy { get; set; }

			/// <summary>
			/// These composite, proxy and type flags are fixed by the constructor before
			/// DataContext is set and raise no notifications, so the bindings read them only once.
			/// </summary>
			public bool NotCompositeOrProxy { get { return NotComposite && NotProxy; } }
			public bool IsStripTypePoints { get; set; }
			public bool IsSegmentsVisible { get { return NotCompositeOrProxy && !IsStripTypePoints; } }

			/// <summary>
			/// Notified from both NbLeds and StripType, the two inputs it depends on besides
			/// IsStripTypePoints.
			/// </summary>
			public bool IsEditIndividualLedsVisible { get { return !IsStripTypePoints && NbLeds > 1; } }

			public bool CanEditNbLeds { get { return NotComposite && !IsStripTypePoints; } }

			public bool RePatch { get; set; } = false;
			public List<StripViewModel> RePatchStrips { get; set; }

			public bool ReverseLEDs { get; set; } = false;

			public bool SplitStrips { get; set; } = false;

			public int SplitStripsLEDIndex { get; set; } = 0;

			public bool JoinStrips { get; set; } = false;

			bool m_colorCorrection = false;
			public bool ColorCorrection { get { return m_colorCorrection; } set { m_colorCorrection = value; } }

			string m_group = "";
			/// <summary>
			/// Marks the group as updated on every assignment, even when the value is unchanged.
			/// </summary>
			public string Group { get { return m_group; } set { m_group = value; GroupUpdated = true; } }
			bool m_autoSequenceGroup;
			public bool AutoSequenceGroup { get { return m_autoSequenceGroup; } set { m_autoSequenceGroup = value; GroupUpdated = true; } }
			public bool GroupUpdated { get; set; }

			string m_group2 = "";
			public string Group2 { get { return m_group2; } set { m_group2 = value; Group2Updated = true; } }
			bool m_autoSequenceGroup2;
			public bool AutoSequenceGroup2 { get { return m_autoSequenceGroup2; } set { m_autoSequenceGroup2 = value; Group2Updated = true; } }
			public bool Group2Updated { get; set; }

			#endregion

			#region NbLeds

			public event EventHandler<int> NbLedsChange;
			int m_nbLeds = 10;
			/// <summary>
			/// The default of 10 is always overwritten when the dialog seeds its values.
			/// </summary>
			public int NbLeds
			{
				get { return m_nbLeds; }
				set
				{
					m_nbLeds = value;
					OnPropertyChanged(nameof(NbLeds));
					OnPropertyChanged(nameof(IsEditIndividualLedsVisible));
					// The break limit follows NbLeds when breaking by LEDs, so it must be
					// refreshed here.
					OnPropertyChanged(nameof(DMXBreakUniverseAfterMax));
					NbLedsUpdated = true;
					NbLedsChange?.Invoke(this, value);
				}
			}
			public bool NbLedsUpdated { get; set; }

			public int NbControlPoints { get; set; } = 1;

			#endregion

			#region StripType

			public event EventHandler<EStripType> StripTypeChange;
			LocalizedEnum<EStripType> m_stripType = EStripType.curve;
			/// <summary>
			/// StripTypeChange fires before the notifications, so the strips are updated before the
			/// bound UI refreshes.
			/// </summary>
			public LocalizedEnum<EStripType> StripType
			{
				get { return m_stripType; }
				set
				{
					m_stripType = value;
					StripTypeUpdated = true;
					StripTypeChange?.Invoke(this, value);
					OnPropertyChanged(nameof(DMXBreakUniverseModes));
					OnPropertyChanged(nameof(IsEditIndividualLedsVisible));
				}
			}
			public bool StripTypeUpdated { get; set; }
			public LocalizedEnum<EStripType>[] StripTypes { get { return StripViewModel.StripTypes; } }

			#endregion

			#region Loop

			public event EventHandler<bool> LoopChange;
			public bool LoopUpdated { get; set; }
			bool m_loop;
			public bool Loop { get { return m_loop; } set { LoopUpdated = true; m_loop = value; OnPropertyChanged(nameof(LEDStartOffsetVisible)); LoopChange?.Invoke(this, value); } }

			/// <summary>
			/// Shown only for looping strips with more than two control points and more than one
			/// LED, and never for the points type.
			/// </summary>
			public bool LEDStartOffsetVisible { get { return SegmentVisible && Loop && !IsStripTypePoints; } }
			public bool IsClosedShapeVisible { get { return !IsStripTypePoints; } }

			public bool SegmentVisible { get { return NbControlPoints > 2 && NbLeds > 1; } }

			public event EventHandler<double> LEDStartOffsetPercentChange;
			public bool LEDStartOffsetUpdated { get; set; }
			double m_LEDStartOffset;
			public double LEDStartOffsetPercent { get { return m_LEDStartOffset; } set { LEDStartOffsetUpdated = true; m_LEDStartOffset = value; LEDStartOffsetPercentChange?.Invoke(this, value); } }

			#endregion

			#region LEDType

			public event EventHandler<ELEDType> LEDTypeChange;
			ELEDType m_LEDType;
			/// <summary>
			/// The save and restore around the first DMXAddressOffset notification undoes any write
			/// back to DMXAddressOffset during it, because that setter overwrites
			/// MinManualDMXAddressOffset. The field is then set directly so DMXAddressOffsetUpdated
			/// is not raised. For example, a manual minimum of 0 and a new type with 4 channels
			/// gives 4, while a manual minimum of 6 keeps 6.
			/// </summary>
			public ELEDType LEDType
			{
				get
				{
					return m_LEDType;
				}
				set
				{
					m_LEDType = value;
					LEDTypeUpdated = true;
					LEDTypeChange?.Invoke(this, value);
					int oldMinOffset = MinManualDMXAddressOffset;
					OnPropertyChanged(nameof(DMXAddressOffset));
					MinManualDMXAddressOffset = oldMinOffset;
					m_dmxAddressOffset = Math.Max(MinManualDMXAddressOffset, MinDMXAddressOffset);
					OnPropertyChanged(nameof(MinDMXAddressOffset));
					OnPropertyChanged(nameof(DMXAddressOffset));
					// Must run before WhiteEmitterCCTs is notified, so the bindings see an array
					// sized for the new type.
					ensureWhiteEmitterConfig();
					OnPropertyChanged(nameof(WhiteEmitterCCTs));
					OnPropertyChanged(nameof(IsWhiteEmitterType));
					OnPropertyChanged(nameof(HasEmitter1));
					OnPropertyChanged(nameof(HasEmitter2));
					OnPropertyChanged(nameof(HasEmitter3));
					OnPropertyChanged(nameof(HasMultipleEmitters));
					OnPropertyChanged(nameof(DMXBreakUniverseAfterMax));
					OnPropertyChanged(nameof(LEDTypes));
				}
			}
			public bool WhiteConfigUpdated { get; set; }
			public bool IsWhiteEmitterType { get { return StripFixture.isMultiEmitterWhite(LEDType); } }
			public bool HasEmitter1 { get { return StripFixture.whiteEmitterCount(LEDType) >= 1; } }
			public bool HasEmitter2 { get { return StripFixture.whiteEmitterCount(LEDType) >= 2; } }
			public bool HasEmitter3 { get { return StripFixture.whiteEmitterCount(LEDType) >= 3; } }
			public bool HasMultipleEmitters { get { return StripFixture.whiteEmitterCount(LEDType) >= 2; } }

			float[] m_whiteEmitterCCTs = Array.Empty<float>();
			/// <summary>
			/// Null is replaced by an empty array, so the index checks below never meet null.
			/// </summary>
			public float[] WhiteEmitterCCTs { get { return m_whiteEmitterCCTs; } set { m_whiteEmitterCCTs = value ?? Array.Empty<float>(); } }

			public double WhiteCCT1
			{
				get { return emitterCct(0); }
				set { setEmitterCct(0, value); }
			}
			public double WhiteCCT2
			{
				get { return emitterCct(1); }
				set { setEmitterCct(1, value); }
			}
			public double WhiteCCT3
			{
				get { return emitterCct(2); }
				set { setEmitterCct(2, value); }
			}
			double emitterCct(int i)
			{
				// An emitter the current type lacks reads as 0; WhiteCCT3 on a one-emitter type
				// shows 0.
				return i < m_whiteEmitterCCTs.Length ? m_whiteEmitterCCTs[i] : 0f;
			}
			/// <summary>
			/// Out-of-range writes and unchanged values are ignored, so WhiteConfigUpdated is only
			/// raised by a real change. The comparison is done after the cast to float.
			/// </summary>
			void setEmitterCct(int i, double val)
			{
				if (i >= m_whiteEmitterCCTs.Length)
				{
					return;
				}
				if (m_whiteEmitterCCTs[i] == (float)val)
				{
					return;
				}
				m_whiteEmitterCCTs[i] = (float)val;
				WhiteConfigUpdated = true;
			}

			EWhiteDimBehaviour m_whiteDim = EWhiteDimBehaviour.constantColour;
			public EWhiteDimBehaviour WhiteDimBehaviour
			{
				get { return m_whiteDim; }
				set
				{
					if (m_whiteDim == value)
					{
						return;
					}
					m_whiteDim = value;
					WhiteConfigUpdated = true;
				}
			}
			/// <summary>
			/// Builds a new array on every read.
			/// </summary>
			public static EWhiteDimBehaviour[] WhiteDimBehaviours { get { return new[] { EWhiteDimBehaviour.constantColour, EWhiteDimBehaviour.dimToWarm }; } }

			void ensureWhiteEmitterConfig()
			{
				int count = StripFixture.whiteEmitterCount(LEDType);
				if (m_whiteEmitterCCTs.Length != count)
				{
					// type change: re-seed with the default for that fixture type.
					m_whiteEmitterCCTs = StripFixture.defaultWhiteEmitterCCTs(LEDType);
				}
			}

			EBitDepth m_bitDepth = EBitDepth.Bit8;
			public EBitDepth BitDepth
			{
				get { return m_bitDepth; }
				// Keeps the offset the same way the LEDType setter does, because the channel count
				// depends on the bit depth too.
				set
				{
					if (m_bitDepth == value)
					{
						return;
					}
					m_bitDepth = value;
					BitDepthUpdated = true;
					int oldMinOffset = MinManualDMXAddressOffset;
					OnPropertyChanged(nameof(DMXAddressOffset));
					MinManualDMXAddressOffset = oldMinOffset;
					m_dmxAddressOffset = Math.Max(MinManualDMXAddressOffset, MinDMXAddressOffset);
					OnPropertyChanged(nameof(MinDMXAddressOffset));
					OnPropertyChanged(nameof(DMXAddressOffset));
				}
			}
			public bool BitDepthUpdated { get; set; }
			public static EBitDepth[] BitDepths { get { return StripViewModel.BitDepths; } }

			public bool LEDTypeUpdated { get; set; }
			public static ELEDType[] LEDTypes { get { return StripViewModel.LEDTypes; } }

			#endregion

			#region IsColorCorrectionActive
			/// <summary>
			/// Neutral means an intensity factor of 1 with no temperature or tint shift; anything
			/// else lights the indicator in the dialog.
			/// </summary>
			public bool IsColorCorrectionActive
			{
				get { return IntensityMult != 1.0 || TemperatureAdjust != 0.0 || TintAdjust != 0.0; }
			}
			#endregion

			#region Intensity
			float m_intensityMult = 1f;
			/// <summary>
			/// The equality guard means setting the same value again does not mark it as updated.
			/// </summary>
			public float IntensityMult { get { return m_intensityMult; } set { if (m_intensityMult == value) { return; } m_intensityMult = value; IntensityMultUpdated = true; } }
			public bool IntensityMultUpdated { get; set; }

			float m_temperatureAdjust = 1f;
			public float TemperatureAdjust { get { return m_temperatureAdjust; } set { if (m_temperatureAdjust == value) { return; } m_temperatureAdjust = value; TemperatureAdjustUpdated = true; } }
			public bool TemperatureAdjustUpdated { get; set; }

			float m_tintAdjust = 1f;
			public float TintAdjust { get { return m_tintAdjust; } set { if (m_tintAdjust == value) { return; } m_tintAdjust = value; TintAdjustUpdated = true; } }
			public bool TintAdjustUpdated { get; set; }

			#endregion

			#region Blur

			public event EventHandler<byte> BlurChange;
			public bool BlurUpdated { get; set; }
			byte m_blur;
			public byte Blur { get { return m_blur; } set { m_blur = value; BlurUpdated = true; BlurChange?.Invoke(this, m_blur); } }

			#endregion

			#region DMX
			EDMXUniverseType m_DMXUniverseType;
			/// <summary>
			/// MinStartUniverse and UniverseHexDisplay both depend on the universe type, so they
			/// are notified here.
			/// </summary>
			public EDMXUniverseType DMXUniverseType
			{
				get { return m_DMXUniverseType; }
				set
				{
					m_DMXUniverseType = value;
					OnPropertyChanged(nameof(DMXUniverseType));
					OnPropertyChanged(nameof(MinStartUniverse));
					OnPropertyChanged(nameof(UniverseHexDisplay));
					DMXUniverseTypeUpdated = true;
				}
			}
			public bool DMXUniverseTypeUpdated { get; set; }
			public static EDMXUniverseType[] DMXUniverseTypes
			{
				get { return StripViewModel.DMXUniverseTypes; }
			}

			int m_sacnStartUniverse = 1;
			public int ACNStartUniverse { get { return m_sacnStartUniverse; } set { m_sacnStartUniverse = value; } }
			public int MinStartUniverse { get { return ViewConstants.firstDisplayUniverseNumberOf(DMXUniverseType, ACNStartUniverse); } }
			/// <summary>
			/// Spans 32768 universes, so a minimum of 1 gives a maximum of 32768.
			/// </summary>
			public int MaxStartUniverse { get { return MinStartUniverse + 32768 - 1; } }
			public bool UniverseHexDisplay { get { return DMXUniverseType == EDMXUniverseType.ArtNet && m_mainView.DisplayArtnetHexadecimal; } }

			int m_dmxStartUniverse;
			public int DMXStartUniverse
			{
				get
				{
					return m_dmxStartUniverse;
				}
				set
				{
					m_dmxStartUniverse = value;
					OnPropertyChanged(nameof(DMXStartUniverse));
				}
			}
			int m_dmxStartAddress;
			public int DMXStartAddress
			{
				get
				{
					// Stored zero-based and shown one-based: setting 1 stores 0, and reading it
					// back gives 1.
					return m_dmxStartAddress + 1;
				}
				set
				{
					m_dmxStartAddress = value - 1;
				}
			}

			int m_dmxAddressOffset = 1;
			public int MinManualDMXAddressOffset { get; set; }
			public int MinDMXAddressOffset { get { return DMXPatcher.nbChannelsFor(LEDType, BitDepth); } }
			/// <summary>
			/// A user edit becomes the new manual minimum, so later LEDType or BitDepth changes
			/// keep it whenever it exceeds the channel count.
			/// </summary>
			public int DMXAddressOffset
			{
				get
				{
					return m_dmxAddressOffset;
				}
				set
				{
					if (m_dmxAddressOffset == value)
					{
						return;
					}
					m_dmxAddressOffset = value;
					DMXAddressOffsetUpdated = true;
					MinManualDMXAddressOffset = value;
					OnPropertyChanged(nameof(DMXAddressOffset));
				}
			}
			public bool DMXAddressOffsetUpdated { get; set; }

			public int DMXBreakUniverseAfter
			{
				get
				{
					return m_DMXBreakUniverseAfter;
				}
				set
				{
					m_DMXBreakUniverseAfter = value;
					DMXBreakUniverseAfterUpdated = true;
				}
			}
			public bool DMXBreakUniverseAfterUpdated { get; set; }
			/// <summary>
			/// When breaking by LEDs, the limit is the strip's LED count; otherwise it is 99999.
			/// </summary>
			public int DMXBreakUniverseAfterMax { get { return DMXBreakUniverseMode == EDMXBreakUniverseMode.LEDs ? NbLeds : 99999; } }
			int m_DMXBreakUniverseAfter;

			LocalizedEnum<EDMXBreakUniverseMode> m_DMXBreakUniverseMode = EDMXBreakUniverseMode.strips;
			public LocalizedEnum<EDMXBreakUniverseMode> DMXBreakUniverseMode
			{
				get { return m_DMXBreakUniverseMode; }
				set
				{
					m_DMXBreakUniverseMode = value;
					OnPropertyChanged(nameof(DMXBreakUniverseMode));
					OnPropertyChanged(nameof(DMXBreakUniverseAfterMax));
					DMXBreakUniverseAfterUpdated = true;
				}
			}
			public LocalizedEnum<EDMXBreakUniverseMode>[] DMXBreakUniverseModes
			{
				get
				{
					// Composite strips can only break per strip.
					if (NotComposite) return new[] { EDMXBreakUniverseMode.strips, EDMXBreakUniverseMode.LEDs }.ToLocalized();
					return new[] { EDMXBreakUniverseMode.strips }.ToLocalized();
				}
			}
	
			#endregion

			#region ApplyToOtherStages

			/// <summary>
			/// Static, so the choice carries over to later dialogs in the same process.
			/// </summary>
			static bool m_applyToOtherStages = true;
			public bool ApplyToOtherStages { get { return m_applyToOtherStages; } set { m_applyToOtherStages = value; } }
			public int NbOtherStages { get; set; }
			public int NbStripsInOtherStages { get; set; }
			public bool ApplyToOtherStagesVisible { get { return NbOtherStages > 0; } }
			public string ApplyToOtherStagesInfo
			{
				get
				{
					// The plural words come from ViewConstants.pluralize. For example, 2 stages
					// holding 1 strip give the count 2 with the plural of Stage and the count 1
					// with strip.
					return string.Format(System.Globalization.CultureInfo.CurrentCulture,
						"This strip is part of {0} other {1} containing {2} additional {3}.",
						NbOtherStages,
						ViewConstants.pluralize("Stage", NbOtherStages),
						NbStripsInOtherStages,
						ViewConstants.pluralize("strip", NbStripsInOtherStages));
				}
			}
			#endregion

			/// <summary>
			/// Clears every *Updated flag in the class. A new flag must be added here too, or
			/// seeding would make it report a change the user never made.
			/// </summary>
			public void resetUpdated()
			{
				TagColorUpdated = false;
				GroupUpdated = false;
				Group2Updated = false;
				LEDTypeUpdated = false;
				BitDepthUpdated = false;
				NbLedsUpdated = false;
				DMXAddressOffsetUpdated = false;
				DMXBreakUniverseAfterUpdated = false;
				DMXUniverseTypeUpdated = false;
				StripTypeUpdated = false;
				LoopUpdated = false;
				LEDStartOffsetUpdated = false;
				IntensityMultUpdated = false;
				TemperatureAdjustUpdated = false;
				TintAdjustUpdated = false;
				BlurUpdated = false;
				WhiteConfigUpdated = false;
			}
		}

		/// <summary>
		/// A modeless picker that starts from the current tag, or white when there is none.
		/// Removing clears the tag and accepting sets it, and both mark TagColorUpdated.
		/// </summary>
		private void Color_Click(object sender, RoutedEventArgs a)
		{
			ColorPickerWindow dlg = new ColorPickerWindow() { CanRemove = true };
			dlg.Color = Result.TagColor ?? Colors.White;
			dlg.Removed += () =>
			{
				Result.TagColor = null;
			};
			dlg.Accepted += color =>
			{
				Result.TagColor = color;
			};
			dlg.Show();
		}
	}
}
