/*
 * Sends universe data asynchronously, plus a sync packet. It also reports universe offsets, a
 * default output IP, whether all sends have finished, and status.
 */
using TalmeZa.Model.Output;
using System.Net.Sockets;

namespace TalmeZa.Model.Output
{
	public interface OutputServer
	{
		int FirstUniverseDisplayOffset
		{
			get;
		}

		int FirstOutputUniverseOffset
		{
			get;
		}

		string DefaultOutputIP
		{
			get;
		}

		bool AreAllSendsFinished
		{
			get;
		}

		/// <summary>
		/// nbChannelsToSend is passed apart from data, so the channel count sent is set by the
		/// caller, not by the array length.
		/// </summary>
		void sendOutputAsync(OutputManager.UniverseOutputConfig universeConfig, byte[] data, int nbChannelsToSend);

		void sendSyncPacket();

		SubsystemStatus Status
		{
			get;
		}
	}
}
