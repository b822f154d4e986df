// Stands in for DirectShowLib's COM interfaces, with the members ELM calls (no DirectShow runtime implements them here).
using System.Runtime.InteropServices.ComTypes;

namespace DirectShowLib
{
    /// <summary>
    /// Unlike DirectShowLib, which marks each of its interfaces ComImport with a Guid, every
    /// interface in this stub is a plain .NET interface, so a COM object can never be cast to one
    /// of them; each one also declares only some of the real members.
    /// </summary>
    public interface IPin
    {
        int QueryPinInfo(out PinInfo pInfo);
    }

    public interface IEnumPins
    {
        int Next(int cPins, IPin[] ppPins, IntPtr pcFetched);

        int Reset();
    }

    /// <summary>
    /// In DirectShowLib IBaseFilter derives from IMediaFilter, but here it does not, so an
    /// IBaseFilter cannot be used as an IMediaFilter.
    /// </summary>
    public interface IBaseFilter
    {
        int EnumPins(out IEnumPins ppEnum);
    }

    public interface IMediaFilter
    {
        int SetSyncSource(IReferenceClock pClock);
    }

    public interface IReferenceClock
    {
        int GetTime(out long pTime);

        int AdviseTime(long baseTime, long streamTime, IntPtr hEvent, out int pdwAdviseCookie);

        int AdvisePeriodic(long startTime, long periodTime, IntPtr hSemaphore, out int pdwAdviseCookie);

        int Unadvise(int dwAdviseCookie);
    }

    public interface IGraphBuilder
    {
        int AddFilter(IBaseFilter pFilter, string pName);

        int Connect(IPin ppinOut, IPin ppinIn);

        int AddSourceFilter(string lpcwstrFileName, string lpcwstrFilterName, out IBaseFilter ppFilter);
    }

    public interface IFilterGraph2 : IGraphBuilder
    {
    }

    public interface ICaptureGraphBuilder2
    {
        int SetFiltergraph(IGraphBuilder pfg);

        int FindInterface(DsGuid pCategory, DsGuid pType, IBaseFilter pf, Guid riid, out object ppint);

        int RenderStream(DsGuid PinCategory, DsGuid MediaType, object pSource, IBaseFilter pfCompressor, IBaseFilter pfRenderer);
    }

    public interface IMediaControl
    {
        int Run();

        int Pause();

        int Stop();
    }

    public interface IMediaEvent
    {
        int GetEventHandle(out IntPtr hEvent);

        int GetEvent(out EventCode lEventCode, out IntPtr lParam1, out IntPtr lParam2, int msTimeout);

        int FreeEventParams(EventCode lEvCode, IntPtr lParam1, IntPtr lParam2);
    }

    public interface IMediaEventEx : IMediaEvent
    {
    }

    public interface IMediaPosition
    {
        int get_CurrentPosition(out double pllTime);

        int put_CurrentPosition(double llTime);

        int put_StopTime(double llTime);
    }

    public interface IMediaSeeking
    {
        int GetDuration(out long pDuration);
    }

    public interface IMediaSample
    {
    }

    public interface ISampleGrabberCB
    {
        int SampleCB(double SampleTime, IMediaSample pSample);

        int BufferCB(double SampleTime, IntPtr pBuffer, int BufferLen);
    }

    public interface ISampleGrabber
    {
        int SetOneShot(bool OneShot);

        int SetMediaType(AMMediaType pmt);

        int GetConnectedMediaType(AMMediaType pmt);

        int SetBufferSamples(bool BufferThem);

        int SetCallback(ISampleGrabberCB pCallback, int WhichMethodToCallback);
    }

    public interface IAMStreamConfig
    {
        int SetFormat(AMMediaType pmt);

        int GetNumberOfCapabilities(out int piCount, out int piSize);

        int GetStreamCaps(int iIndex, out AMMediaType ppmt, IntPtr pSCC);
    }

    public interface IAMCrossbar
    {
        int get_PinCounts(out int OutputPinCount, out int InputPinCount);

        int CanRoute(int OutputPinIndex, int InputPinIndex);

        int Route(int OutputPinIndex, int InputPinIndex);

        int get_CrossbarPinInfo(bool isInputPin, int pinIndex, out int pinIndexRelated, out PhysicalConnectorType physicalType);
    }

    public interface ICreateDevEnum
    {
        int CreateClassEnumerator(Guid pType, out IEnumMoniker ppEnumMoniker, CDef dwFlags);
    }

    public interface IErrorLog
    {
    }

    public interface IPropertyBag
    {
        int Read(string pszPropName, out object pVar, IErrorLog pErrorLog);
    }
}
