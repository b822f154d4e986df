namespace ELM.Model.Output.Transport;

/// <summary>
/// One card's send-loop counters at a point in time.
/// </summary>
/// <param name="CardKey">The card's identity key.</param>
/// <param name="CardLabel">Human-readable form of the card.</param>
/// <param name="Lanes">Transmit lanes the card uses.</param>
/// <param name="FramesCompleted">Frames fully sent by every lane.</param>
/// <param name="PacketsSent">Datagrams written (unicast copy plus each directed-broadcast fan-out address).</param>
/// <param name="FramesSkipped">Frames that could not be queued for sending on this card.</param>
/// <param name="SendFailures">Sends that failed (network down, buffer full, …); 0 when everything is delivering.</param>
/// <param name="LaneCapacity">Capacity of the card's lanes.</param>
internal readonly record struct CardStats(
    string CardKey, string CardLabel, int Lanes,
    long FramesCompleted, long PacketsSent, long FramesSkipped, long SendFailures, int LaneCapacity);
