using System;
using System.Globalization;

namespace ELM.Model.Update;

/// <summary>
/// Build-date identity for the update check: a build day plus an optional same-day revision. It only answers
/// "is a newer build on offer?"; anything it cannot map to a date fails closed.
/// </summary>
public readonly struct BuildIdentity : IComparable<BuildIdentity>
{
	/// <summary>The build day (date part only).</summary>
	public DateTime Date { get; }

	/// <summary>The same-day ordinal; <c>-1</c> when the identity has none.</summary>
	public int Revision { get; }

	public BuildIdentity(DateTime date, int revision = -1)
	{
		// Any time of day is dropped so builds compare by day alone.
		Date = date.Date;
		Revision = revision;
	}

	/// <summary><c>false</c> for the empty/<see langword="default"/> identity.</summary>
	public bool IsValid => Date != default;

	/// <summary>
	/// Orders by date, then revision <i>when both sides carry one</i>. A revision-less identity compares equal to any
	/// same-day build: treating it as older would nag operators on same-day builds indefinitely, treating it as newer
	/// would mask a real one.
	/// </summary>
	public int CompareTo(BuildIdentity other)
	{
		int num = Date.CompareTo(other.Date);
		if (num != 0)
		{
			return num;
		}
		// A missing revision on either side makes same-day builds equal, so the result is not a
		// strict order over revisions.
		if (Revision < 0 || other.Revision < 0)
		{
			return 0;
		}
		return Revision.CompareTo(other.Revision);
	}

	/// <summary>
	/// Reads a release version as a build identity. Accepted forms:
	/// <list type="bullet">
	/// <item><c>YY.MMDD</c></item>
	/// <item><c>YY.MMDD.R</c></item>
	/// <item><c>YY.M.D.R</c></item>
	/// </list>
	/// Anything else is <c>false</c>: the caller treats that as "no comparison".
	/// </summary>
	public static bool TryParseVersion(string version, out BuildIdentity id)
	{
		int year, month, day;

		id = default;
		if (string.IsNullOrWhiteSpace(version))
		{
			return false;
		}

		string[] segments = version.Trim().Split('.');

		// Segment count first — it is the cheapest check.
		if (segments.Length < 2 || segments.Length > 4)
		{
			return false;
		}
		// NumberStyles.None rejects signs, spaces and separators, so only plain digits parse; the
		// year is a 2-digit offset from 2000.
		if (!int.TryParse(segments[0], NumberStyles.None, CultureInfo.InvariantCulture, out year) || year is < 0 or > 99)
		{
			return false;
		}

		int revision = -1;
		if (segments.Length == 4)
		{
			// YY.M.D.R: month, day and revision each in their own segment.
			if (!int.TryParse(segments[1], NumberStyles.None, CultureInfo.InvariantCulture, out month)
				|| !int.TryParse(segments[2], NumberStyles.None, CultureInfo.InvariantCulture, out day)
				|| !int.TryParse(segments[3], NumberStyles.None, CultureInfo.InvariantCulture, out revision)
				|| revision < 0)
			{
				return false;
			}
		}
		else
		{
			if (!int.TryParse(segments[1], NumberStyles.None, CultureInfo.InvariantCulture, out int mmdd))
			{
				return false;
			}

			// YY.MMDD: month and day share one segment.
			month = mmdd / 100;
			day = mmdd % 100;

			// Optional same-day revision.
			if (segments.Length == 3 && (!int.TryParse(segments[2], NumberStyles.None, CultureInfo.InvariantCulture, out revision) || revision < 0))
			{
				return false;
			}
		}

		// This only rejects plainly out-of-range values; impossible days such as 31 April fall to
		// the DateTime constructor below.
		if (month is < 1 or > 12 || day is < 1 or > 31)
		{
			return false;
		}

		try
		{
			id = new BuildIdentity(new DateTime(2000 + year, month, day), revision);
			return true;
		}
		catch (ArgumentOutOfRangeException)
		{
			// Calendar-impossible day (Feb 30): not a build we could have shipped.
			return false;
		}
	}

	/// <summary>
	/// Parses a <c>yyyy-MM-dd</c> build date. No revision.
	/// </summary>
	public static bool TryParseDate(string date, out BuildIdentity id)
	{
		id = default;
		if (string.IsNullOrWhiteSpace(date))
		{
			return false;
		}
		// Exact invariant format: single-digit months or days and other separators are rejected.
		if (!DateTime.TryParseExact(date.Trim(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsed))
		{
			return false;
		}

		id = new BuildIdentity(parsed);
		return true;
	}
}
