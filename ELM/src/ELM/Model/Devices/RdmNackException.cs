/*
 * Carries a device's refusal: the broker faults the pending wait with it when a response has
 * response type 2.
 */
using System;
using Acn.Rdm;
using Acn.Rdm.Packets.Management;

namespace ELM.Model.Devices
{
    /// <summary>
    /// The device answered with a refusal.
    /// </summary>
    public sealed class RdmNackException : Exception
    {
        public RdmNackException(RdmUid uid, RdmParameters pid, NackReason reason)
            : base("RDM NACK: " + reason.ToString())
        {
            Uid = uid;
            Pid = pid;
            Reason = reason;
        }

        public RdmUid Uid { get; }

        public RdmParameters Pid { get; }

        /// <summary>
        /// HardwareFault when the packet was not parsed as an RdmNack.
        /// </summary>
        public NackReason Reason { get; }
    }
}
