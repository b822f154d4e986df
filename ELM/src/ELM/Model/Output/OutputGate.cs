/*
 * Chooses a licence policy from licence flags and applies it to an ILicenceOutputTarget on each
 * check. Each policy either caps the target's universe output, blacks it out or clears its cap
 * marks. Create tests the flags in order: a non-functional licence takes precedence over demo, and
 * demo takes precedence over the numeric universe limit.
 */
using ELM.Licensing.Integrity;

namespace ELM.Model.Output
{
	 
    /// <summary>
    /// Picks the licence behaviour applied to output. IsUniverseCapReached returns true when output was capped.
    /// </summary>
    internal abstract class OutputGate
    {
		/// <summary>
		/// On every call, an implementation either applies a cap and returns true, or clears the
		/// cap marks.
		/// </summary>
		public abstract bool IsUniverseCapReached(ILicenceOutputTarget target);

      
        [EnforcementAnchor]
        public static OutputGate Create(bool isFunctional, bool isDemo, bool isDemoBlackout,
            long maxDmxUniverses, bool serverEdition)
        {
            if (!isFunctional) return LockedGate.Instance;
            if (isDemo) return new DemoGate(isDemoBlackout);
            return new CappedGate(maxDmxUniverses);
        }
    }
     
    internal sealed class LockedGate : OutputGate
    {
        /// <summary>
        /// Has no state, so a single shared instance serves every caller.
        /// </summary>
        public static readonly LockedGate Instance = new LockedGate();
        private LockedGate() { }

		[EnforcementAnchor]
        public override bool IsUniverseCapReached(ILicenceOutputTarget target)
{
            // Any universe in use counts as over the limit; for example, 1 universe in use leads
            // to capUniverseOutput(0).
            bool capped = target.NbUniversesInUse() > 0;  
            if (capped) target.capUniverseOutput(0); else target.clearLicenceCapMarks();
            return capped;
        }
    }
     
    internal sealed class DemoGate : OutputGate
{
        private readonly bool m_blackoutNow;
		public DemoGate(bool blackoutNow) { m_blackoutNow = blackoutNow; }

		[EnforcementAnchor]
        public override bool IsUniverseCapReached(ILicenceOutputTarget target)
{
            // The demo policy never reports a cap; it can only black out output, and it always
            // clears the marks.
            if (m_blackoutNow) target.blackoutAllUniverses();   
            target.clearLicenceCapMarks();
            return false;
        }
    }
 
    internal sealed class CappedGate : OutputGate
{
        private readonly long m_cap;
		public CappedGate(long cap) { m_cap = cap; }

		[EnforcementAnchor]
        public override bool IsUniverseCapReached(ILicenceOutputTarget target)
{
            // Example: with a limit of 4, 5 universes in use caps output to 4, while exactly 4
            // clears the marks.
            bool capped = target.NbUniversesInUse() > m_cap;
            // Clamps the long limit to the int range before casting, so a limit above int.MaxValue
            // passes int.MaxValue instead of wrapping around.
            if (capped) target.capUniverseOutput((int)System.Math.Min(m_cap, int.MaxValue));
            else target.clearLicenceCapMarks();
            return capped;
        }
    }
}
