/*
 * Holds a named, optionally colored list of StagesSnapshot steps along with a playing state and a
 * schedule trigger, and reads and writes all of it as XML. Each step edit copies the current list,
 * changes the copy, stores it in m_steps and then raises StepsChanged, so a list obtained earlier
 * through Steps is not modified afterwards. Name, Color, IsPlaying and PlayingStepId raise their
 * own events only when the new value differs from the old one. load replaces the whole step list
 * in one go and can leave the trigger untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using System.Xml;
using ELM.Model.Media;
using ELM.Model.Scheduler;

namespace ELM.Model.Sequences
{
	public class StagesSequence
	{
		/// <summary>
		/// Payload of StepsChanged: for added, updated and deleted, StepId is the affected
		/// position; for moved, OldStepId and StepId are the positions before and after; for all,
		/// no step or position is filled in.
		/// </summary>
		public class StepsChangedInfo
		{
			public enum EAction
			{
				added,
				deleted,
				moved,
				updated,
				all
			}

			public StagesSnapshot Step { get; set; }

			public int OldStepId { get; set; }

			public int StepId { get; set; }

			public EAction Action { get; set; } = EAction.all;
		}

		private string m_name = "";
		private Color? m_color;
		private bool m_isPlaying;
		private int m_curPlayingStepId;
		private List<StagesSnapshot> m_steps = new List<StagesSnapshot>();
		private ScheduleTrigger m_scheduleTrigger;
		private MediaManager m_mediaManager;

		public int Id { get; }

		public event EventHandler<string> NameChanged;
		public string Name
		{
			get => m_name;
			set
			{
				if (m_name == value)
				{
					return;
				}
				m_name = value;
				NameChanged?.Invoke(this, m_name);
			}
		}

		public event EventHandler<Color?> ColorChanged;
		public Color? Color
		{
			get => m_color;
			set
			{
				if (m_color == value)
				{
					return;
				}
				m_color = value;
				ColorChanged?.Invoke(this, m_color);
			}
		}

		public ScheduleTrigger ScheduleTrigger => m_scheduleTrigger;

		public event EventHandler<bool> IsPlayingChanged;
		public bool IsPlaying
		{
			get => m_isPlaying;
			set
			{
				if (m_isPlaying == value)
				{
					return;
				}
				m_isPlaying = value;
				IsPlayingChanged?.Invoke(this, m_isPlaying);
			}
		}

		public event EventHandler<int> PlayingStepChanged;

		public int PlayingStepId
		{
			get => m_curPlayingStepId;
			set
			{
				if (m_curPlayingStepId == value)
				{
					return;
				}
				m_curPlayingStepId = value;
				PlayingStepChanged?.Invoke(this, m_curPlayingStepId);
			}
		}

		public event EventHandler<StepsChangedInfo> StepsChanged;

		public IReadOnlyList<StagesSnapshot> Steps => m_steps;


		/// <summary>
		/// Returns -1 when the step is not in the list.
		/// </summary>
		public int getIdOfStep(StagesSnapshot step)
		{
			return m_steps.IndexOf(step);
		}

		/// <summary>
		/// Positions are computed after step is removed. Example: in [A,B,C,D], moving A after C
		/// removes A at 0, finds C at 1 in [B,C,D], inserts at 2, giving [B,C,A,D] and reporting
		/// OldStepId 0, StepId 2.
		/// </summary>
		public void moveStepAfter(StagesSnapshot step, StagesSnapshot target)
		{
			var newSteps = Steps.ToList();
			var oldStepId = newSteps.IndexOf(step);
			newSteps.Remove(step);
			int targetId = 0;
			// A null target puts the step first.
			if (target != null)
			{
				targetId = newSteps.IndexOf(target) + 1;
			}
			newSteps.Insert(targetId, step); 
			m_steps = newSteps;
			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Step = step,
				Action = StepsChangedInfo.EAction.moved,
				OldStepId = oldStepId,
				StepId = targetId
			});
		}

		public void addStep(StagesSnapshot step)
		{
			var newSteps = new List<StagesSnapshot>(Steps);
			newSteps.Add(step);
			m_steps = newSteps;
			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Step = step,
				Action = StepsChangedInfo.EAction.added,
				StepId = m_steps.Count - 1
			});
		}

		/// <summary>
		/// A position past the end is clamped so the step is appended; a negative position makes
		/// List.Insert throw before m_steps changes.
		/// </summary>
		public void insertStep(StagesSnapshot step, int insertPos)
		{
			var newSteps = new List<StagesSnapshot>(Steps);
			if (insertPos > newSteps.Count)
			{
				insertPos = newSteps.Count;
			}
			newSteps.Insert(insertPos, step);
			m_steps = newSteps;
			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Step = step,
				Action = StepsChangedInfo.EAction.added,
				StepId = insertPos
			});
		}

		/// <summary>
		/// updatePos must be a valid index; otherwise the indexer throws before m_steps is
		/// replaced, so no event fires.
		/// </summary>
		public void updateStep(StagesSnapshot step, int updatePos)
		{
			var newSteps = new List<StagesSnapshot>(Steps);
			newSteps[updatePos] = step;
			m_steps = newSteps;
			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Step = step,
				Action = StepsChangedInfo.EAction.updated,
				StepId = updatePos
			});
		}

		public void deleteStep(int deletePos)
		{
			var newSteps = new List<StagesSnapshot>(Steps);
			// A position at or past the end is ignored and no event fires.
			if (deletePos >= newSteps.Count)
			{
				return;
			}
			StagesSnapshot step = newSteps[deletePos];
			newSteps.RemoveAt(deletePos);
			m_steps = newSteps;
			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Step = step,
				Action = StepsChangedInfo.EAction.deleted,
				StepId = deletePos
			});
		}

		/// <summary>
		/// Each given step loses its first occurrence only; steps not present are skipped, and one
		/// all event fires even if nothing was removed.
		/// </summary>
		public void deleteSteps(IEnumerable<StagesSnapshot> stepsToDelete)
		{
			var newSteps = new List<StagesSnapshot>(Steps);
			foreach (var stepToDelete in stepsToDelete)
			{
				newSteps.Remove(stepToDelete);
			}
			m_steps = newSteps;
			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Action = StepsChangedInfo.EAction.all
			});
		}

		/// <summary>
		/// Returns null for an out-of-range id instead of throwing.
		/// </summary>
		public string getStepName(int id)
		{
			var steps = Steps;
			if (id >= 0 && id < steps.Count)
			{
				return steps[id].Name;
			}
			return null;	
		}

		public void deleteAllSteps()
		{
			// An already empty list returns early so listeners get no event.
			if (!Steps.Any())
			{
				return;
			}

			m_steps = new List<StagesSnapshot>();

			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Action = StepsChangedInfo.EAction.all
			});
		}

		/// <summary>
		/// Passes the swap to every step; it raises no StepsChanged.
		/// </summary>
		public void replaceStage(Stage oldStage, Stage newStage)
		{
			foreach (var step in Steps)
			{
				step.replaceStage(oldStage, newStage);
			}
		}
		/// <summary>
		/// True when the name is non-empty, a color is set or any step exists; trigger settings are
		/// not checked.
		/// </summary>
		public bool NeedToBeSaved
		{
			get
			{
				if (!String.Equals(Name, ""))
				{
					return true;
				}
				else if (Color.HasValue)
				{
					return true;
				}
				else if (Steps.Any())
				{
					return true;
				}
				else
				{
					return false;
				}
			}
		}

		public void save(XmlNode node)
		{
			XmlHelpers.setAttribute(node, "name", Name);
			if (Color.HasValue)
			{
				XmlHelpers.setChildValue(node, "color", Color.Value);
			}

			// The steps element is written even when empty, since load requires it.
			var steps = XmlHelpers.createChild(node, "steps");
			foreach (var step in Steps)
			{
				step.save(XmlHelpers.createChild(steps, "stepsnap"));
			}

			var triggers = XmlHelpers.createChild(node, "triggers");
			m_scheduleTrigger.save(XmlHelpers.createChild(triggers, "scheduletrigger"));
		}

		public void load(XmlNode node, bool loadTriggers = true)
		{
			// A missing name attribute keeps the current name.
			Name = XmlHelpers.getOptionalAttributeAsString(node, "name", Name);
			Color = XmlHelpers.getOptionalChildAsColor(node, "color");

			var xmlSteps = XmlHelpers.getMandatoryChild(node, "steps");
			var newSteps = new List<StagesSnapshot>();
			foreach (XmlNode snapNode in xmlSteps.ChildNodes)
			{
				// Child nodes with any other name are ignored.
				if (snapNode.Name == "stepsnap")
				{
					var snap = new StagesSnapshot(m_mediaManager);
					snap.load(snapNode);
					newSteps.Add(snap);
				}
			}
			// Assigning the field directly avoids per-step events; the single all event at the end
			// reports the whole reload.
			m_steps = newSteps;

			// With loadTriggers false the current trigger settings stay as they are.
			if (loadTriggers)
			{
				var triggers = XmlHelpers.getOptionalChild(node, "triggers");
				if (triggers != null)
				{
					var scheduleTrigger = XmlHelpers.getOptionalChild(triggers, "scheduletrigger");
					if (scheduleTrigger != null)
					{
						m_scheduleTrigger.load(scheduleTrigger);
					}
				}
			}

			StepsChanged?.Invoke(this, new StepsChangedInfo()
			{
				Action = StepsChangedInfo.EAction.all
			});
		}


		public StagesSequence(int id, MediaManager mediaManager)
		{
			m_mediaManager = mediaManager;
			Id = id;
			// The trigger gets the media manager's DateTimeManager and a reference back to this
			// sequence.
			m_scheduleTrigger = new ScheduleTrigger(mediaManager.DateTimeManager, this);
		}
	}
}
