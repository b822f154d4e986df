using System;
using Acn.Rdm;

namespace ELM.Model.Devices
{
    /// <summary>
    /// The device answered ACK_TIMER: it is busy and asks to be asked again after RetryAfter.
    /// </summary>
    public sealed class RdmAckTimerException : Exception
    {
        /// <summary>
        /// RetryAfter is zero when the reply carried no estimate; callers should treat it as a
        /// floor, not a schedule.
        /// </summary>
        public RdmAckTimerException(RdmUid uid, RdmParameters pid, TimeSpan retryAfter)
            : base("The device answered ACK_TIMER.")
        {
            Uid = uid;
            Pid = pid;
            RetryAfter = retryAfter;
        }

        public RdmUid Uid { get; }

        public RdmParameters Pid { get; }

        public TimeSpan RetryAfter { get; }
    }
}
