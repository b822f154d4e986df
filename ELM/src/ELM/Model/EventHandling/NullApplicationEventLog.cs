using System;

namespace ELM.Model.EventHandling {
    /// <summary>
    /// Just prints to stdout
    /// </summary>
    public class NullApplicationEventLog : ApplicationEventLog {
        /// <summary>
        /// Writes ToString's line, timestamp in invariant culture first, to standard output.
        /// </summary>
        public void log(ApplicationEventDesc desc) {
            System.Console.Out.WriteLine(desc.ToString());
        }

    } // NullApplicationEventLog

}
