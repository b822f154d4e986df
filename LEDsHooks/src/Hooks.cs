using System;

namespace LEDs.Hooks
{
	/// <summary>
	/// Implements every hook as a no-op: start, stop and license events do nothing, both URLs are
	/// null, and every Art-Net node passes the filter.
	/// </summary>
	class Hooks : IHooks
	{
		public void Starting(Version version, string hwid)
		{
		}

		public void Stopping()
		{
		}

		public String UpdateUrl
		{
			get { return null; }
		}

		public String ReleaseNotesUrl
		{
			get { return null; }
		}

		public bool FilterArtNetNode(string shortName, string longName, string ip)
		{
			return true;
		}

		public void LicenseActivated(string id, string type, int maxUniverses, string description)
		{
			
		}
	}

	public class HooksProvider
	{
		/// <summary>
		/// One instance, created on first use of HooksProvider, is shared by all callers through
		/// the IHooks type.
		/// </summary>
		public static IHooks Hooks { get; } = new Hooks();
	}

	public interface IHooks
	{
		void Starting(Version version,string hwid);
		void Stopping();
		void LicenseActivated(string id, string type, int maxUniverses, string description);
		/// <summary>
		/// Returning true keeps the node; the Hooks class above always returns true.
		/// </summary>
		bool FilterArtNetNode(string shortName, string longName, string ip);

		string UpdateUrl
		{
			get;
		}
		string ReleaseNotesUrl
		{
			get;            
		}
	}
}
