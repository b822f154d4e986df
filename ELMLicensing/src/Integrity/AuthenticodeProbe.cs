using System.Reflection;

namespace ELM.Licensing.Integrity;

/// <summary>
/// The runtime leg of the Authenticode check: <b>did a build that was signed at start-up
/// lose its signature since?</b>
///
/// <para><b>Confirmed, deliberately.</b> One failed answer is nothing to act on: the
/// file can be mid-write, the check can fail for reasons that are not tampering, and a
/// single miss must never be able to turn a working licence off. So the probe acts on
/// <i>consecutive</i> failures, and a successful check resets the count.</para>
///
/// <para><b>Nothing is concluded from a signature that was never there for it to lose.</b>
/// A build that was unsigned at start-up cannot have been stripped.</para>
///
/// <para>Never throws: a probe that could fault the licence check it protects would be a
/// denial-of-service the customer could not fix.</para>
/// </summary>
internal sealed class AuthenticodeProbe
{
    private readonly Func<string?> m_assemblyPath;
    private readonly Func<string, bool> m_isSigned;

    private bool m_recorded;
    private bool m_wasSignedAtStartup;
    private int m_consecutiveUnsigned;

    /// <summary>Consecutive failures before drift is concluded. One is never enough.</summary>
    private const int ConfirmThreshold = 3;

    public AuthenticodeProbe()
        : this(
            () => SafeLocation(System.Reflection.Assembly.GetEntryAssembly() ?? typeof(AuthenticodeProbe).Assembly),
            DefaultIsSigned)
    {
    }

    /// <summary>Test seam.</summary>
    internal AuthenticodeProbe(Func<string?> assemblyPath, Func<string, bool> isSigned)
    {
        m_assemblyPath = assemblyPath;
        m_isSigned = isSigned;
    }

    /// <summary>Whether this process found a trusted signature on its own build when it started.</summary>
    public bool WasSignedAtStartup => m_wasSignedAtStartup;

    /// <summary>
    /// Records what the check said about this very file, once. Without this baseline the
    /// first probe could only compare the file to itself, and would learn nothing.
    /// </summary>
    public void RecordStartupState()
    {
        if (m_recorded)
            return;

        m_recorded = true;
        m_wasSignedAtStartup = SafeIsSigned();
    }

    /// <summary>
    /// Checks the present state against the startup state and, once a loss of the
    /// signature has been confirmed, registers drift on the calibration.
    ///
    /// <para>No-op when the build was never signed here — there was no signature to
    /// remove.</para>
    /// </summary>
    public bool Verify(RuntimeCalibration calibration, int degradeTicks = 40)
    {
        if (!m_recorded)
            RecordStartupState();

        if (!m_wasSignedAtStartup)
            return true; // never signed — nothing to have been removed

        if (SafeIsSigned())
        {
            m_consecutiveUnsigned = 0;
            return true;
        }

        if (++m_consecutiveUnsigned < ConfirmThreshold)
            return false; // possibly transient, so not acted on yet

        calibration.RegisterDrift(degradeTicks);
        return false;
    }

    private bool SafeIsSigned()
    {
        try
        {
            string? path = m_assemblyPath();
            return !string.IsNullOrEmpty(path) && m_isSigned(path);
        }
        catch
        {
            // The probe must never fault the check that calls it.
            return false;
        }
    }

    private static string? SafeLocation(System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.Location;
        }
        catch
        {
            return null;
        }
    }

    private static bool DefaultIsSigned(string assemblyPath) =>
        DormerelSignerCheck.IsSignedByDormerel(assemblyPath);
}
