/*
 * The broker raises this when its delay ends before any response and the caller has not cancelled.
 */
using System;
using Acn.Rdm;

namespace ELM.Model.Devices
{
    /// <summary>
    /// The device stayed silent past the timeout.
    /// </summary>
    public sealed class RdmTimeoutException : Exception
    {
        public RdmTimeoutException(RdmUid uid, RdmParameters pid, TimeSpan timeout)
            : base("No RDM response within the timeout.")
        {
            Uid = uid;
            Pid = pid;
            Timeout = timeout;
        }

        public RdmUid Uid { get; }

        public RdmParameters Pid { get; }

        /// <summary>
        /// The timeout the wait was given, not a measured time.
        /// </summary>
        public TimeSpan Timeout { get; }
    }
}
