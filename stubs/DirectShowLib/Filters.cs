// Stands in for DirectShowLib's COM classes; no DirectShow runtime is here, so creating one fails as an unregistered COM class does.
using System.Runtime.InteropServices;

namespace DirectShowLib
{
    /// <summary>Base of the creatable classes: the class is never registered here.</summary>
    public abstract class NotRegisteredComClass
    {
        /// <summary>REGDB_E_CLASSNOTREG, what creating an unregistered COM class reports.</summary>
        const int ClassNotRegistered = unchecked((int)0x80040154);

        protected NotRegisteredComClass()
        {
            throw new COMException("DirectShow is not available: class not registered.", ClassNotRegistered);
        }
    }

    public class FilterGraph : NotRegisteredComClass
    {
    }

    public class CaptureGraphBuilder2 : NotRegisteredComClass
    {
    }

    public class SampleGrabber : NotRegisteredComClass
    {
    }

    public class NullRenderer : NotRegisteredComClass
    {
    }
}
