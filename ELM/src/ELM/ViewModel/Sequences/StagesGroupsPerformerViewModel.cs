/*
 * Drives live performance of stage groups: it keeps one selected group from the manager's shared
 * collection, shows the console's master tempo, opacity and speed, and routes keyboard, MIDI and
 * OS2L input to a table of feature shortcuts. Input enters through onKeyDown, onKeyUp,
 * onMidiMessage and onOS2LMessage. The three trigger collections then raise Fired, and
 * triggers_Fired finds the matching feature and action and executes it. The shortcut table and the
 * default keyboard and OS2L triggers are built only when a non-null group is first selected,
 * because most shortcut lambdas read the Group property. Console change events are posted to the
 * UI thread before they raise property notifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml;
using CommunityToolkit.Mvvm.ComponentModel;
using ELM.Model;
using ELM.Model.Binding;
using ELM.Model.Midi;
using ELM.Model.OS2L;
using ELM.Model.Sequences;
using ELM.Model.Threading;
using ELM.View;
using ELM.ViewModel.Shortcuts;

namespace ELM.ViewModel.Sequences
{
	/// <summary>
	/// Exposes group selection, master values and the shortcut and trigger tables for binding, and
	/// acts on whichever group is selected when an action runs.
	/// </summary>
	public class StagesGroupsPerformerViewModel : ObservableObject
	{
		/// <summary>
		/// If the collection is empty, Group stays null and the shortcut table stays empty until a
		/// group appears. All three trigger collections share one Fired handler, so keyboard, MIDI
		/// and OS2L triggers resolve to actions the same way.
		/// </summary>
		public StagesGroupsPerformerViewModel(SequenceManagerViewModel manager)
		{
			m_manager = manager;
			// Field initializers have already run, so the Group setter can build shortcuts and
			// default triggers here when a first group exists.
			Group = Groups.FirstOrDefault();
			m_manager.Groups.CollectionChanged += Groups_CollectionChanged;
			m_keyboardTriggers.Fired += triggers_Fired;
			m_midiTriggers.Fired += triggers_Fired;
			m_OS2LTriggers.Fired += triggers_Fired;
			m_manager.MainView.Console.MasterOpacityChanged += Model_MasterOpacityChanged;
			m_manager.MainView.Console.MasterSpeedChanged += Model_MasterSpeedChanged;
			var tempo = m_manager.MainView.Console.MasterTempo;
			// Without a tempo object, no BPM or source events are wired, MasterBpm reads 120 and
			// IsMasterTempoManual reads true.
			if (tempo != null)
			{
				tempo.BPMChanged += Model_MasterBpmChanged;
				tempo.SourceChanged += Model_MasterTempoSourceChanged;
			}
		}

		#region Master properties

		/// <summary>
		/// Reads 120 when the console has no tempo object; writes always go through setMasterTempo
		/// rather than a property on the tempo.
		/// </summary>
		public double MasterBpm
		{
			get { return m_manager.MainView.Console.MasterTempo?.BPM ?? 120; }
			set { m_manager.MainView.Console.setMasterTempo(value); }
		}

		/// <summary>
		/// Formatted with the current culture, e.g. 128 gives "128.0 BPM".
		/// </summary>
		public string MasterBpmStr { get { return MasterBpm.ToString("0.0") + " BPM"; } }

		/// <summary>
		/// A missing tempo object counts as manual, so the UI treats tempo as editable in that
		/// case.
		/// </summary>
		public bool IsMasterTempoManual { get { return (m_manager.MainView.Console.MasterTempo?.Source ?? MasterTempo.ETempoSource.Manual) ==
		MasterTempo.ETempoSource.Manual; } }

		public double MasterOpacity
		{
			get { return m_manager.MainView.Console.MasterOpacity; }
			set { m_manager.MainView.Console.MasterOpacity = value; }
		}

		public double MasterSpeed
		{
			get { return m_manager.MainView.Console.MasterSpeed; }
			set { m_manager.MainView.Console.MasterSpeed = value; }
		}

		/// <summary>
		/// E.g. 1.25 gives "1.3x", because "0.0" rounds to one decimal.
		/// </summary>
		public string MasterSpeedStr { get { return MasterSpeed.ToString("0.0") + "x"; } }

		/// <summary>
		/// Scales the fraction to a percentage, e.g. 0.755 gives "75.5%".
		/// </summary>
		public string MasterOpacityStr { get { return (MasterOpacity * 100).ToString("0.0") + "%"; } }

		#endregion
	
		public IMainView MainView { get { return m_manager.MainView; } }

		/// <summary>
		/// The child node names must match those read in load, or saved shortcuts will not be
		/// restored.
		/// </summary>
		public void save(XmlNode node)
		{
			m_keyboardTriggers.save(node.createChild("keyboardShortcuts"));
			m_midiTriggers.save(node.createChild("midiShortcuts"));
			m_OS2LTriggers.save(node.createChild("os2lShortcuts"));
		}

		/// <summary>
		/// Each section is optional; a missing node leaves that trigger collection as it is,
		/// including any defaults already built by the Group setter.
		/// </summary>
		public void load(XmlNode node)
		{
			var keyboardNode = node.getOptionalChild("keyboardShortcuts");
			if (keyboardNode != null)
				m_keyboardTriggers.load(keyboardNode);
			var midiNode = node.getOptionalChild("midiShortcuts");
			if (midiNode != null)
				m_midiTriggers.load(midiNode);
			var os2lNode = node.getOptionalChild("os2lShortcuts");
			if (os2lNode != null)
				m_OS2LTriggers.load(os2lNode);
		}

		/// <summary>
		/// When the selected group is removed, selection falls to the first remaining group. If
		/// none remain, Group becomes null, which unhooks the old group and releases its momentary
		/// actions.
		/// </summary>
		private void Groups_CollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
		{
			if (Group != null)
			{
				if (!Groups.Contains(Group))
					Group = null;
			}
			if (Group == null && Groups.Any())
				Group = Groups.First();
		}

		public ObservableCollection<StagesGroupViewModel> Groups { get { return m_manager.Groups; } }

		/// <summary>
		/// Returns null for any index outside 0 to Count - 1. The per-index shortcuts rely on this,
		/// so "group 8" with only three groups reads as 0 or false and ignores writes.
		/// </summary>
		public StagesGroupViewModel getGroupOrDefault(int index)
		{
			if (index < 0 || index >= Groups.Count)
				return null;
			return Groups[index];
		}
		/// <summary>
		/// Null whenever no group is selected, so callers must check it before use.
		/// </summary>
		public StagesGroupPerformerViewModel Performer { get { return Group?.Performer; } }
		public bool HasGroup { get { return Group != null; } }

		public event EventHandler<StagesGroupViewModel> GroupChanged;
		/// <summary>
		/// Setting the same group again returns early and raises no notifications. Cleanup of the
		/// old group runs before m_group changes: the momentary release executes actions whose
		/// setters go through Group, so it must still see the old group. Triggers are built only
		/// when their collections are empty, so loaded or earlier triggers are kept. GroupChanged
		/// is raised even when the new value is null.
		/// </summary>
		public StagesGroupViewModel Group
		{
			get { return m_group; }
			set
			{
				if (m_group == value)
					return;

				if (m_group != null)
				{
					m_group.Performer.SelectedSequenceChanged -= Performer_SelectedSequenceChanged;
					deactivateMomentaryActionsOnGroupChange();
				}

				m_group = value;

				if (m_group != null)
				{
					// The table is built once. The preset action arrays inside it are taken from
					// the performer of the group selected at that moment.
					if (m_featureShortcuts.Count == 0)
						initFeatureShortcuts();
					if (m_keyboardTriggers.Triggers.Count == 0)
						initKeyboardTriggers();
					// The OS2L triggers are generated from m_featureShortcuts, so they must be
					// built after the table above.
					if (m_OS2LTriggers.Triggers.Count == 0)
						initO2SLTriggers();
					// Only the selected group's performer is observed, so MakeSureSequenceVisible
					// follows selection changes.
					m_group.Performer.SelectedSequenceChanged += Performer_SelectedSequenceChanged;
				}
				OnPropertyChanged(nameof(Group));
				OnPropertyChanged(nameof(Performer));
				OnPropertyChanged(nameof(HasGroup));
				GroupChanged?.Invoke(this, m_group);
			}
		}

		/// <summary>
		/// Posted to the UI thread because it changes Group, which raises bound notifications. It
		/// stops at the first group instead of wrapping, and does nothing when the current group is
		/// not in the list, for example when Group is null.
		/// </summary>
		public void selectPreviousGroup()
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				if (!Groups.Any())
					return;
				var idx = Groups.IndexOf(Group);
				if (idx != -1)
				{
					idx--;
					if (idx < 0)
						idx = 0;
					Group = Groups[idx];
				}
			});
		}

		/// <summary>
		/// Stops at the last group instead of wrapping, e.g. from index 2 of 3 groups it stays at
		/// 2.
		/// </summary>
		public void selectNextGroup()
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				if (!Groups.Any())
					return;
				var idx = Groups.IndexOf(Group);
				if (idx != -1)
				{
					idx++;
					if (idx >= Groups.Count)
						idx = Groups.Count - 1;
					Group = Groups[idx];
				}
			});
		}

		/// <summary>
		/// Any index is accepted. It is bounded to 0 and Count - 1 by Constants.restrainValue
		/// before indexing, so a preset beyond the number of groups cannot index past the list.
		/// </summary>
		public void selectGroupAt(int index)
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				if (!Groups.Any())
					return;
				// The empty check above matters here: with zero groups the upper bound would be
				// -1.
				index = (int)Constants.restrainValue(index, 0, Groups.Count - 1);
				Group = Groups[index];
			});
		}

		public void onKeyDown(Key k)
		{
			m_keyboardTriggers.onKeyDown(k);
		}
		public void onKeyUp(Key k)
		{
			m_keyboardTriggers.onKeyUp(k);
		}
		public void onMidiMessage(MidiManager.MessageInfo m)
		{
			m_midiTriggers.onMessage(m);
		}
		/// <summary>
		/// A message matched by a trigger is consumed and goes no further. Otherwise a button
		/// message is treated as a direct play request, but only while the selected group's
		/// performer is active. The page picks a group by case-insensitive name, and an empty page
		/// means the selected group. A non-empty page matching no group is ignored.
		/// </summary>
		public void onOS2LMessage(OS2LManager.MessageInfo m)
		{
			var consumed = m_OS2LTriggers.onMessage(m);
			if (Performer != null && Performer.IsActive && !consumed && m.type == OS2LManager.MessageType.btn)
			{
				var group = Groups.FirstOrDefault(a => string.Equals(a.Name, m.page, StringComparison.OrdinalIgnoreCase));
				if (group == null && string.IsNullOrEmpty(m.page))
					group = Group;
				if (group != null)
				{
					// A name match wins over a position, so a sequence named "3" is chosen before
					// the third sequence.
					var sequence = group.Sequences.FirstOrDefault(a => string.Equals(a.Name, m.name, StringComparison.OrdinalIgnoreCase));
					if (sequence == null && !string.IsNullOrEmpty(m.name))
					{
						// Numeric names are 1-based: "3" becomes index 2, the third sequence. "0"
						// or a number past the end plays nothing.
						if (int.TryParse(m.name, out int seqIndex))
						{
							var sequences = group.Sequences;
							--seqIndex;
							if(seqIndex >= 0 && seqIndex < sequences.Count)
								sequence = sequences[seqIndex];
						}
					}
					if (sequence != null)
						group.Performer.play(sequence.Model);
				}
			}
		}

		/// <summary>
		/// Nothing runs without a selected group, because most actions read Group.Performer.
		/// Triggers whose feature id or action id does not match an entry in the table are silently
		/// ignored.
		/// </summary>
		private void triggers_Fired(object sender, IActionTrigger trigger)
		{
			if (Group == null)
				return;
			var feature = m_featureShortcuts.FirstOrDefault(a => a.Id == trigger.Action.FeatureId);
			if (feature != null)
			{
				var action = feature.Actions.FirstOrDefault(a => a.Id == trigger.Action.Id);
				if (action != null)
					action.execute(trigger.Activation, trigger.IsAlwaysActive);
			}
		}

		/// <summary>
		/// Only features that act on the selected group are scanned; the per-index features keep
		/// their state across group changes. A momentary action still held (LastActivation above 0)
		/// is executed with activation 0, so a held strobe or blackout does not stay on in the
		/// group being left.
		/// </summary>
		private void deactivateMomentaryActionsOnGroupChange()
		{
			foreach(var f in m_featureShortcuts)
			{
				if (!f.ApplyToCurrentGroup)
					continue;
				foreach(var a in f.Actions)
				{
					if (a is MomentaryFeatureShortcutAction ma)
					{
						if (ma.LastActivation > 0)
							ma.execute(0, false);
					}
				}
			}
		}

		/// <summary>
		/// Features with ids starting "Group" and without an index, plus the sequence and tempo
		/// features, act on whatever Group is selected at execution time. The indexed ones target
		/// fixed positions 0 to 7 through getGroupOrDefault. The two numbers after the setter are
		/// the value bounds, e.g. 0 and 1 for opacity; booleans and presets pass placeholder
		/// bounds.
		/// </summary>
		private void initFeatureShortcuts()
		{
			var list = new List<IFeatureShortcut>();
			// Step actions move the selected group's opacity by 0.05 within the 0 to 1 bounds, so
			// 20 presses span the full range.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_Opacity", "Opacity"), "GroupOpacity", () => Group.Performer.Opacity, a => Group.Performer.Opacity = a, 0, 1)
			{
				Actions = new IFeatureShortcutAction[]
				{
					new IncrementFeatureShortcutAction(0.05),
					new DecrementFeatureShortcutAction(0.05),
					new AbsoluteFeatureShortcutAction()
				}
			});

			// group properties
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<double>(new LocalizedString("Group_Opacity", "Group {0} opacity", (i + 1)), $"Group{i}Opacity",
				() => getGroupOrDefault(i)?.Performer.Opacity ?? 0, a => getGroupOrDefault(i)?.Performer.setOpacity(a), 0, 1)
			{
				// Indexed features offer only absolute setting and are flagged ApplyToCurrentGroup
				// false, which keeps them out of the momentary release on group change. i from 0
				// to 7 gives ids Group0Opacity to Group7Opacity and labels Group 1 to Group 8.
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			// Same pattern as opacity with bounds 0 to 5, using setSpeed on the indexed performer.
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<double>(new LocalizedString("Group_Speed", "Group {0} speed", (i + 1)), $"Group{i}Speed",
				() => getGroupOrDefault(i)?.Performer.Speed ?? 0, a => getGroupOrDefault(i)?.Performer.setSpeed(a), 0, 5)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			// Boolean features offer toggle, on, off and momentary actions; the momentary one is
			// the kind released on group change when ApplyToCurrentGroup is true.
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<bool>(new LocalizedString("Group_Strobing", "Group {0} strobing", (i + 1)), $"Group{i}Strobing",
				() => getGroupOrDefault(i)?.Performer.Strobing ?? false, a => getGroupOrDefault(i)?.Performer.setStrobing(a), false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<bool>(new LocalizedString("Group_Blackout", "Group {0} blackout", (i + 1)), $"Group{i}Blackout",
				() => getGroupOrDefault(i)?.Performer.Blackout ?? false, a => getGroupOrDefault(i)?.Performer.setBlackout(a), false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<bool>(new LocalizedString("Group_Freeze", "Group {0} freeze", (i + 1)), $"Group{i}Freeze",
				() => getGroupOrDefault(i)?.Performer.Freeze ?? false, a => getGroupOrDefault(i)?.Performer.setFreeze(a), false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<bool>(new LocalizedString("Group_IsActive", "Group {0} active", (i + 1)), $"Group{i}IsActive",
				() => getGroupOrDefault(i)?.Performer.IsActive ?? false, a => getGroupOrDefault(i)?.Performer.setIsActive(a), false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			// Hue bounds are 0 to 360.
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<double>(new LocalizedString("Group_ColorHue", "Group {0} color hue", (i + 1)), $"Group{i}ColorHue",
				() => getGroupOrDefault(i)?.Performer.ColorFilterHue ?? 0, a => getGroupOrDefault(i)?.Performer.setColorFilterHue(a), 0, 360)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			// Only the red channel is replaced; green and blue are read back from the model first.
			// The byte cast truncates, e.g. 127.9 gives 127.
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<double>(new LocalizedString("Group_ColorR", "Group {0} red", (i + 1)), $"Group{i}ColorR",
				() => getGroupOrDefault(i)?.Performer.ColorFilter.R ?? 0, a =>
				{
					var group = getGroupOrDefault(i);
					if (group == null)
						return;
					var color = group.Performer.Model.ColorFilter;
					group.Performer.Model.ColorFilter = System.Windows.Media.Color.FromRgb((byte)a, color.G, color.B);
				}, 0, 255)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<double>(new LocalizedString("Group_ColorG", "Group {0} green", (i + 1)), $"Group{i}ColorG",
				() => getGroupOrDefault(i)?.Performer.ColorFilter.G ?? 0, a =>
				{
					var group = getGroupOrDefault(i);
					if (group == null)
						return;
					var color = group.Performer.Model.ColorFilter;
					group.Performer.Model.ColorFilter = System.Windows.Media.Color.FromRgb(color.R, (byte)a, color.B);
				}, 0, 255)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			list.AddRange(Enumerable.Range(0, 8).Select(i => new FeatureShortcut<double>(new LocalizedString("Group_ColorB", "Group {0} blue", (i + 1)), $"Group{i}ColorB",
				() => getGroupOrDefault(i)?.Performer.ColorFilter.B ?? 0, a =>
				{
					var group = getGroupOrDefault(i);
					if (group == null)
						return;
					var color = group.Performer.Model.ColorFilter;
					group.Performer.Model.ColorFilter = System.Windows.Media.Color.FromRgb(color.R, color.G, (byte)a);
				}, 0, 255)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() },
				ApplyToCurrentGroup = false
			}));
			// The getter always returns 0, since only the chosen preset matters. Preset positions
			// are reversed: with 5 presets, action value 0 selects preset 4 and value 4 selects
			// preset 0.
			list.Add(new FeatureShortcut<int>(new LocalizedString("Group_OpacityPreset", "Opacity preset"), "GroupOpacityPreset", () => 0, a => Group.Performer.useOpacityPreset(Group.Performer.NbOpacityPresets - 1 - a), 0, 0)
			{
				Actions = Group.Performer.OpacityPresets.Select(a => new PresetIndexFeatureShortcutAction(a)).ToArray()
			});
			// The setter acts only on true, so a release or false value does nothing and the bump
			// fires once per activation.
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_OpacityBump", "Opacity bump"), "GroupOpacityBump", () => Group.Performer.Model.IsBumpingOpacity, a => { if(a) Group.Performer.Model.bumpOpacity(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_Strobing", "Strobing"), "GroupStrobing", () => Group.Performer.Strobing, a => Group.Performer.Strobing = a, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() }
			});
			// Stepped by 50 within 0 to 960; the int cast truncates fractional absolute values.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_StrobeOnTime", "Strobe on time"), "GroupStrobeOnTime", () => Group.Performer.StrobeOnDurationMsInverted, a => Group.Performer.StrobeOnDurationMsInverted = (int)a, 0, 960)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(50), new DecrementFeatureShortcutAction(50), new AbsoluteFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_Blackout", "Blackout"), "GroupBlackout", () => Group.Performer.Blackout, a => Group.Performer.Blackout = a, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<int>(new LocalizedString("Group_ColorPreset", "Color preset"), "GroupColorPreset", () => 0, a => Group.Performer.useColorPreset(a), 0, 0)
			{
				Actions = Group.Performer.ColorPresets.Select(a => new PresetIndexFeatureShortcutAction(a)).ToArray()
			});
			// The wrap variants step by 2 across the 0 to 360 hue range.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_ColorHue", "Color hue"), "GroupColorHue", () => Group.Performer.ColorFilterHue, a => Group.Performer.ColorFilterHue = a, 0, 360)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementWrapFeatureShortcutAction(2), new DecrementWrapFeatureShortcutAction(2), new AbsoluteFeatureShortcutAction() }
			});
			// Same read-modify-write of a single channel as the indexed color features, but on the
			// selected group, with steps of 2.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_ColorR", "Red"), "GroupColorR", () => Group.Performer.Model.ColorFilter.R, a =>
			{
				var color = Group.Performer.Model.ColorFilter;
				Group.Performer.Model.ColorFilter = System.Windows.Media.Color.FromRgb((byte)a, color.G, color.B);
			}, 0, 255)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(2), new DecrementFeatureShortcutAction(2), new AbsoluteFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_ColorG", "Green"), "GroupColorG", () => Group.Performer.Model.ColorFilter.G, a =>
			{
				var color = Group.Performer.Model.ColorFilter;
				Group.Performer.Model.ColorFilter = System.Windows.Media.Color.FromRgb(color.R, (byte)a, color.B);
			}, 0, 255)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(2), new DecrementFeatureShortcutAction(2), new AbsoluteFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_ColorB", "Blue"), "GroupColorB", () => Group.Performer.Model.ColorFilter.B, a =>
			{
				var color = Group.Performer.Model.ColorFilter;
				Group.Performer.Model.ColorFilter = System.Windows.Media.Color.FromRgb(color.R, color.G, (byte)a);
			}, 0, 255)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(2), new DecrementFeatureShortcutAction(2), new AbsoluteFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_Freeze", "Freeze"), "GroupFreeze", () => Group.Performer.Freeze, a => Group.Performer.Freeze = a, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(),
					new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() }
			});
			// Group speed bounds are 0 to 5, while master speed below is bounded 0 to 2.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_Speed", "Speed"), "GroupSpeed", () => Group.Performer.Speed, a => Group.Performer.Speed = a, 0, 5)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(0.1), new DecrementFeatureShortcutAction(0.1), new AbsoluteFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<int>(new LocalizedString("Group_SpeedPreset", "Speed preset"), "GroupSpeedPreset", () => 0, a => Group.Performer.useSpeedPreset(Group.Performer.NbSpeedPresets - 1 - a), 0, 0)
			{
				Actions = Group.Performer.SpeedPresets.Select(a => new PresetIndexFeatureShortcutAction(a)).ToArray()
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_SpeedBump", "Speed bump"), "GroupSpeedBump", () => Group.Performer.Model.IsBumpingSpeed, a => { if(a) Group.Performer.Model.bumpSpeed(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			// Transition time in seconds, 0 to 5, stepped by 0.1; the default keyboard map binds
			// plus and minus alone to these steps.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_TransitionTime", "Transition time"), "GroupTransitionTime", () => Group.Performer.OverrideTransitionTimeSeconds, a => Group.Performer.OverrideTransitionTimeSeconds = a, 0, 5)
				{
					Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(0.1), new DecrementFeatureShortcutAction(0.1), new AbsoluteFeatureShortcutAction() }
				});
			list.Add(new FeatureShortcut<double>(new LocalizedString("Master_Opacity", "Master opacity"), "MasterOpacity", () => m_manager.MainView.Console.MasterOpacity, a => m_manager.MainView.Console.MasterOpacity = a, 0, 1)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<double>(new LocalizedString("Master_Speed", "Master speed"), "MasterSpeed", () => m_manager.MainView.Console.MasterSpeed, a => m_manager.MainView.Console.MasterSpeed = a, 0, 2)
			{
				Actions = new IFeatureShortcutAction[] { new AbsoluteFeatureShortcutAction() }
			});
			// Each activation counts as one tap; releases are ignored.
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_TapTempoActive", "Tap tempo"), "TapTempoActive", () => Group.Performer.IsTapTempoActive, a => {
				if(a) Group.Performer.tap(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			// BPM is bounded 30 to 200 and stepped by 0.5.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_TapTempoBPM", "Tempo BPM"), "TapTempoBPM", () => Group.Performer.Model.TempoBpm, a => Group.Performer.Model.setTempo(a, true), 30, 200)
				{
					Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(0.5), new DecrementFeatureShortcutAction(0.5), new AbsoluteFeatureShortcutAction() }
				});
			// The divider is exposed as its base-2 exponent. The getter turns divider 8 into 3,
			// and the setter turns 2 into divider 4, so bounds 0 to 4 cover dividers 1 to 16. The
			// five fixed presets have ids "1" to "5", labels 1/1 to 1/16 and values 0 to 4; e.g.
			// id "3" sets divider 4.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_TapTempoDivider", "Tempo divider"), "TapTempoAndDivider", () => Math.Log10(Group.Performer.Model.TapTempoDivider) / Math.Log10(2),
				a => Group.Performer.Model.TapTempoDivider = (int)Math.Pow(2, a), 0, 4)
			{
				Actions = new IFeatureShortcutAction[] { new IncrementFeatureShortcutAction(1), new DecrementFeatureShortcutAction(1) }.Concat(
					Enumerable.Range(0, 5).Select(i => new FixedPresetFeatureShortcutAction($"1/{Math.Pow(2, i)}", (i + 1).ToString(CultureInfo.InvariantCulture), i))).ToArray()
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_TapTempoActive", "Stop tap tempo"), "TapTempoStop", () => Group.Performer.IsTapTempoActive, a => {
				if (a) Group.Performer.Model.stopTapTempo(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			// Go and Back read false and act only on activation; they carry only a once action, so
			// initO2SLTriggers gives them no OS2L trigger.
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_GoForward", "Go"), "GoForward", () => false, a => { if (a) Group.Performer.go(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_GoBack", "Back"), "GoBack", () => false, a => { if (a) Group.Performer.back(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_AutoGo", "Auto go"), "AutoGo", () => Group.Performer.AutoGo, a => Group.Performer.AutoGo = a, false, false)
				{
					Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(), new TurnOffFeatureShortcutAction() }
				});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_IsActive", "Active"), "GroupIsActive", () => Group.Performer.IsActive, a => Group.Performer.IsActive = a, false, false)
				{
					Actions = new IFeatureShortcutAction[] { new ToggleFeatureShortcutAction(), new TurnOnFeatureShortcutAction(), new TurnOffFeatureShortcutAction(), new MomentaryFeatureShortcutAction() }
				});

			list.Add(new FeatureShortcut<bool>(new LocalizedString("SelectSequenceUp", "Select sequence up"), "SelectUpSequence", () => false, a => { if (a) Group.Performer.moveSelectedSequenceUp(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("SelectSequenceDown", "Select sequence down"), "SelectDownSequence", () => false, a => { if (a) Group.Performer.moveSelectedSequenceDown(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("SelectSequenceLeft", "Select sequence left"), "SelectLeftSequence", () => false, a => { if (a) Group.Performer.moveSelectedSequenceLeft(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("SelectSequenceRight", "Select sequence right"), "SelectRightSequence", () => false, a => { if (a) Group.Performer.moveSelectedSequenceRight(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("PlaySelectedSequence", "Play selected sequence"), "PlaySelectedSequence", () => false, a => { if (a) Group.Performer.playSelectedSequence(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			// Forty fixed presets have ids "1" to "40", labels "01" to "40" and values 0 to 39,
			// and the value is passed as an int to playSequenceNumber. E.g. the default key D0
			// maps to id "10", value 9.
			list.Add(new FeatureShortcut<double>(new LocalizedString("PlaySelectedSequence", "Play sequence"), "PlaySequenceAt", () => 0, a => Group.Performer.playSequenceNumber((int)a), 0, 0)
			{
				Actions = Enumerable.Range(0, 40).Select(i => new FixedPresetFeatureShortcutAction($"{i + 1:00}", $"{i + 1}", i)).ToArray()
			});

			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_SelectNext", "Next group"), "GroupNext", () => false, a => { if (a) selectNextGroup(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			list.Add(new FeatureShortcut<bool>(new LocalizedString("Group_SelectPrev", "Previous group"), "GroupPrevious", () => false, a => { if (a) selectPreviousGroup(); }, false, false)
			{
				Actions = new IFeatureShortcutAction[] { new OnceFeatureShortcutAction() }
			});
			// Eight presets pass values 0 to 7 to selectGroupAt, which bounds them to the groups
			// that exist.
			list.Add(new FeatureShortcut<double>(new LocalizedString("Group_Selection", "Group selection"), "GroupSelection", () => 0, a => selectGroupAt((int)a), 0, 0)
			{
				Actions = Enumerable.Range(0, 8).Select(i => new FixedPresetFeatureShortcutAction($"{i + 1}", $"{i + 1}", i)).ToArray()
			});

			// Assigned before registration, so the table is in place even when no registry is
			// reachable.
			m_featureShortcuts = list;

			// register the feature shortcut targets in the binding registry
			var registry = m_manager.MainView?.Console?.InputManager?.BindingRegistry;
			// Every link from MainView to the registry may be null, in which case nothing is
			// registered. Features for which FeatureShortcutTarget.For returns null are skipped.
			if (registry != null)
			{
				foreach (var f in list)
				{
					var target = FeatureShortcutTarget.For(f);
					if (target != null)
						registry.register(f.Id, target);
				}
			}
		}

		/// <summary>
		/// Button-style actions (fixed preset, momentary, preset index) become OS2L button
		/// triggers. Each is named after the feature's default name, with "." and the action's
		/// default name appended unless the action id is "default". Each absolute action becomes a
		/// cmd trigger numbered from 1 in table order: GroupOpacity's gets 1 and Group0Opacity to
		/// Group7Opacity get 2 to 9. Reordering or inserting shortcuts therefore renumbers later
		/// commands. Other action kinds get no OS2L trigger.
		/// </summary>
		private void initO2SLTriggers()
		{
			int nextCmdId = 1;
			foreach (var f in m_featureShortcuts)
			{
				foreach (var a in f.Actions)
				{
					if (a is FixedPresetFeatureShortcutAction || a is MomentaryFeatureShortcutAction ||
						a is PresetIndexFeatureShortcutAction)
					{
						m_OS2LTriggers.add(new OS2LActionTrigger(new OS2LManager.MessageInfo() { type = OS2LManager.MessageType.btn, name = f.Name.Default + (a.Id != "default" ? "." + a.Name.Default : "") },
							new ActionIdentifier(f.Id, a.Id)));
					}
					else if (a is AbsoluteFeatureShortcutAction)
					{
						m_OS2LTriggers.add(new OS2LActionTrigger(new OS2LManager.MessageInfo() { type = OS2LManager.MessageType.cmd, id = nextCmdId }, new ActionIdentifier(f.Id, a.Id)));
						++nextCmdId;
					}
				}
			}
		}

		/// <summary>
		/// Feature and action ids here are plain strings that must match ids in the table; a
		/// mismatch only makes triggers_Fired ignore the key. Multi-key arrays are combinations,
		/// e.g. LeftCtrl with Space for momentary strobing.
		/// </summary>
		private void initKeyboardTriggers()
		{
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Up }, new ActionIdentifier("SelectUpSequence")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Down }, new ActionIdentifier("SelectDownSequence")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Left }, new ActionIdentifier("SelectLeftSequence")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Right }, new ActionIdentifier("SelectRightSequence")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Enter }, new ActionIdentifier("PlaySelectedSequence")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.PageDown }, new ActionIdentifier("GroupNext")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.PageUp }, new ActionIdentifier("GroupPrevious")));
			// Holding LeftCtrl with PageUp activates the selected group only while the keys are
			// held.
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.LeftCtrl, Key.PageUp }, new ActionIdentifier("GroupIsActive", "Momentary")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Back }, new ActionIdentifier("GoBack")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Delete }, new ActionIdentifier("TapTempoStop")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.T, Key.OemPlus }, new ActionIdentifier("TapTempoBPM", "Increment")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.T, Key.OemMinus }, new ActionIdentifier("TapTempoBPM", "Decrement")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.OemPlus }, new ActionIdentifier("TapTempoAndDivider", "Increment")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.OemMinus }, new ActionIdentifier("TapTempoAndDivider", "Decrement")));
			// Divide with digits 1 to 5 picks tempo divider presets 1/1 to 1/16 by id.
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.D1 }, new ActionIdentifier("TapTempoAndDivider", "1")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.D2 }, new ActionIdentifier("TapTempoAndDivider", "2")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.D3 }, new ActionIdentifier("TapTempoAndDivider", "3")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.D4 }, new ActionIdentifier("TapTempoAndDivider", "4")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Divide, Key.D5 }, new ActionIdentifier("TapTempoAndDivider", "5")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.OemPlus }, new ActionIdentifier("GroupTransitionTime", "Increment")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.OemMinus }, new ActionIdentifier("GroupTransitionTime", "Decrement")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.Space }, new ActionIdentifier("GroupStrobing", "Toggle")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.LeftCtrl, Key.Space }, new ActionIdentifier("GroupStrobing", "Momentary")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.R, Key.OemPlus }, new ActionIdentifier("GroupStrobeOnTime", "Increment")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.R, Key.OemMinus }, new ActionIdentifier("GroupStrobeOnTime", "Decrement")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.LeftShift }, new ActionIdentifier("TapTempoActive")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.RightShift }, new ActionIdentifier("GoForward")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.LeftCtrl, Key.B }, new ActionIdentifier("GroupBlackout", "Toggle")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.LeftCtrl, Key.F }, new ActionIdentifier("GroupFreeze", "Toggle")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.D1 }, new ActionIdentifier("GroupOpacityPreset", "1")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.D2 }, new ActionIdentifier("GroupOpacityPreset", "2")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.D3 }, new ActionIdentifier("GroupOpacityPreset", "3")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.D4 }, new ActionIdentifier("GroupOpacityPreset", "4")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.D5 }, new ActionIdentifier("GroupOpacityPreset", "5")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.OemPlus }, new ActionIdentifier("GroupOpacity", "Increment")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.I, Key.OemMinus }, new ActionIdentifier("GroupOpacity", "Decrement")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.D1 }, new ActionIdentifier("GroupSpeedPreset", "1")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.D2 }, new ActionIdentifier("GroupSpeedPreset", "2")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.D3 }, new ActionIdentifier("GroupSpeedPreset", "3")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.D4 }, new ActionIdentifier("GroupSpeedPreset", "4")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.D5 }, new ActionIdentifier("GroupSpeedPreset", "5")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.OemPlus }, new ActionIdentifier("GroupSpeed", "Increment")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.S, Key.OemMinus }, new ActionIdentifier("GroupSpeed", "Decrement")));
			// Digits 1 to 9 play sequences 1 to 9, and D0 plays the tenth.
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D1 }, new ActionIdentifier("PlaySequenceAt", "1")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D2 }, new ActionIdentifier("PlaySequenceAt", "2")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D3 }, new ActionIdentifier("PlaySequenceAt", "3")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D4 }, new ActionIdentifier("PlaySequenceAt", "4")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D5 }, new ActionIdentifier("PlaySequenceAt", "5")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D6 }, new ActionIdentifier("PlaySequenceAt", "6")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D7 }, new ActionIdentifier("PlaySequenceAt", "7")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D8 }, new ActionIdentifier("PlaySequenceAt", "8")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D9 }, new ActionIdentifier("PlaySequenceAt", "9")));
			m_keyboardTriggers.add(new KeyboardActionTrigger(new Key[] { Key.D0 }, new ActionIdentifier("PlaySequenceAt", "10")));
		}

		/// <summary>
		/// Every group is deactivated except those under remote control, which keep their state
		/// after the performer window closes.
		/// </summary>
		public void onPerformerWindowClosing()
		{
			foreach (var g in m_manager.Groups)
			{
				if (g.Performer.IsRemotelyControlled)
					continue;
				g.Performer.IsActive = false;
			}
		}
		public event EventHandler<StagesSequenceViewModel> MakeSureSequenceVisible;

		/// <summary>
		/// Raised through UiDispatch so views scroll to the newly selected sequence on the UI
		/// thread.
		/// </summary>
		private void Performer_SelectedSequenceChanged(object sender, StagesSequenceViewModel a)
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				MakeSureSequenceVisible?.Invoke(this, a);
			});
		}

		/// <summary>
		/// Raised through UiDispatch so bindings refresh on the UI thread whatever thread the
		/// console raises the event from. The numeric value and its formatted string are refreshed
		/// together.
		/// </summary>
		private void Model_MasterSpeedChanged(object sender, double a)
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				OnPropertyChanged(nameof(MasterSpeed));
				OnPropertyChanged(nameof(MasterSpeedStr));
			});
		}

		private void Model_MasterOpacityChanged(object sender, double a)
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				OnPropertyChanged(nameof(MasterOpacity));
				OnPropertyChanged(nameof(MasterOpacityStr));
			});
		}

		/// <summary>
		/// Also refreshes the formatted string, since MasterBpmStr has no change event of its own.
		/// </summary>
		private void Model_MasterBpmChanged(object sender, double a)
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				OnPropertyChanged(nameof(MasterBpm));
				OnPropertyChanged(nameof(MasterBpmStr));
			});
		}

		/// <summary>
		/// Only the manual flag depends on the source, so it is the only property refreshed.
		/// </summary>
		private void Model_MasterTempoSourceChanged(object sender, MasterTempo.ETempoSource a)
		{
			UiDispatch.CheckBeginInvokeOnUI(() =>
			{
				OnPropertyChanged(nameof(IsMasterTempoManual));
			});
		}

		#region Shortcuts

		/// <summary>
		/// Empty until a first group has been selected.
		/// </summary>
		public IReadOnlyList<IFeatureShortcut> FeatureShortcuts { get { return m_featureShortcuts; } }

		public KeyboardActionTriggers KeyboardTriggers { get { return m_keyboardTriggers; } }
		public MidiActionTriggers MidiTriggers { get { return m_midiTriggers; } }
		public OS2LActionTriggers OS2LTriggers { get { return m_OS2LTriggers; } }

		#endregion

		private SequenceManagerViewModel m_manager;
		private StagesGroupViewModel m_group;
		/// <summary>
		/// Starts empty; a Count of 0 is the signal for the Group setter to build the table.
		/// </summary>
		private IReadOnlyList<IFeatureShortcut> m_featureShortcuts = new List<IFeatureShortcut>();
		/// <summary>
		/// Created once and never replaced, so the Fired subscriptions made in the constructor stay
		/// valid across load calls.
		/// </summary>
		private KeyboardActionTriggers m_keyboardTriggers = new KeyboardActionTriggers();
		private MidiActionTriggers m_midiTriggers = new MidiActionTriggers();
		private OS2LActionTriggers m_OS2LTriggers = new OS2LActionTriggers();
	}
}
