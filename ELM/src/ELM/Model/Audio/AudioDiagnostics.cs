using ELM.Model.Diagnostics;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace ELM.Model.Audio;

/// <summary>
/// Diagnostic logging for audio capture and beat tap issues, written to the debug log.
/// All methods are no-ops unless <see cref="Enabled"/> is set.
/// </summary>
internal static class AudioDiagnostics
{
	private static readonly object s_lock = new();
	private static readonly Dictionary<string, DateTime> s_lastLogTimes = new();
	private static readonly TimeSpan s_throttleInterval = TimeSpan.FromMilliseconds(500);

	/// <summary>
	/// A plain static field with no lock: a toggle from another thread may be seen late.
	/// </summary>
	public static bool Enabled;

	public static void Write(FormattableString message)
	{
		if (!Enabled || message is null) return;
		try
		{
			Log.Debug("Audio.Diag: " + FormattableString.Invariant(message));
		}
		catch { }
	}

	/// <summary>Writes a message at most once per 500 ms for the given key.</summary>
	public static void WriteThrottled(string key, FormattableString message)
	{
		if (!Enabled) return;
		lock (s_lock)
		{
			// Local clock time: a clock change can suppress a key until the clock passes its
			// stored time again.
			DateTime now = DateTime.Now;
			if (s_lastLogTimes.TryGetValue(key, out DateTime lastLog) && (now - lastLog) < s_throttleInterval) return;
			s_lastLogTimes[key] = now;
		}
		// Written outside the lock so slow logging does not block other callers; each key's entry
		// is kept for good.
		Write(message);
	}
}
