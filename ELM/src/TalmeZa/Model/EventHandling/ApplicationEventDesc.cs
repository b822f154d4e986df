/*
 * Records one application event: its level, title, detail strings and the local time when it was
 * built. Details come either from one string or from an exception chain, one message per
 * exception. ToString and Equals both use the same " - " joined detail text, and Equals ignores
 * the timestamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TalmeZa.Model.EventHandling
{
	public class ApplicationEventDesc
	{
		public ApplicationEventDesc(EventLevel level, string title, string details)
		{
			m_dateTime = DateTime.Now;
			m_level = level;
			m_title = title;
			setDetails(details);
		}

		/// <summary>
		/// Details stay null here, which formatDetailString turns into an empty string.
		/// </summary>
		public ApplicationEventDesc(EventLevel level, string title)
		{
			m_dateTime = DateTime.Now;
			m_level = level;
			m_title = title;
		}

		public ApplicationEventDesc(EventLevel level, string title, Exception details)
		{
			m_dateTime = DateTime.Now;
			m_level = level;
			m_title = title;
			setDetails(details);
		}

		/// <summary>
		/// Title stays null, so ToString prints an empty title before the " - " separator.
		/// </summary>
		public ApplicationEventDesc(EventLevel level, Exception details)
		{
			m_dateTime = DateTime.Now;
			m_level = level;
			setDetails(details);
		}

		public DateTime DateTime
		{
			get { return m_dateTime; }
		}
		public EventLevel Level
		{
			get { return m_level; }
		}
		public string Title
		{
			get { return m_title; }
		}
		public string[] Details
		{
			get { return m_details; }
		}

		#region members
		private EventLevel m_level;
		private string m_title;
		private string[] m_details;
		private DateTime m_dateTime;

		public enum EventLevel
		{
			Info,
			Warning,
			Error
		}
		#endregion

		public override string ToString()
		{
			return DateTime.ToString() + " " + Level.ToString() + ": " + Title + " - " + formatDetailString();
		}

		/// <summary>
		/// Puts " - " between neighbouring details and none at the ends, so {"A","B","C"} gives "A
		/// - B - C".
		/// </summary>
		private string formatDetailString()
		{
			string output = "";
			if (Details == null)
			{
				return output;
			}
			for (int i=0;i<Details.Length;++i)
			{
				output += Details[i];
				if (i != Details.Length-1)
				{
					output += " - ";
				}
			}
			return output;
		}

		private void setDetails(string details)
		{
			m_details = new string[1];
			m_details[0] = details;
		}

		/// <summary>
		/// Walks the InnerException chain outermost first, so "Load failed" wrapping "File missing"
		/// yields {"Load failed","File missing"}; a null exception yields an empty array.
		/// </summary>
		private void setDetails(Exception details)
		{
			List<string> strings = new List<string>();
			while (details != null)
			{
				strings.Add(details.Message);
				details = details.InnerException;
			}
			m_details = strings.ToArray();
		}

		/// <summary>
		/// Two events logged at different times still compare equal when their level, title and
		/// joined details match.
		/// </summary>
		override public bool Equals(object obj)
		{
			ApplicationEventDesc other = obj as ApplicationEventDesc;
			if (other == null)
			{
				return false;
			}
			return (other.Level == this.Level &&
				other.m_title == this.Title &&
				other.formatDetailString() == this.formatDetailString());
		}

		override public int GetHashCode()
		{
			return base.GetHashCode();
		}
	}
}
