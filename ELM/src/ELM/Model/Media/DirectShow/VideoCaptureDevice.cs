/*
 * Describes one capture device by its moniker string and finds, on first demand, the formats and
 * crossbar inputs it offers. Both array getters call EnsureProbed, which runs Probe at most once.
 * Probe builds a temporary filter graph and binds the source filter, then hands the stream config
 * and crossbar interfaces to the two Collect methods. The results are cached in fields, and the
 * COM objects from the probe are released before Probe returns. VideoResolution and
 * CrossbarVideoInput are plain settable properties that the probe does not touch.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;

namespace ELM.Model.Media.DirectShow;

public sealed class VideoCaptureDevice
{
	private readonly string m_moniker;

	private VideoCapabilities[] m_videoCapabilities;

	private VideoInput[] m_crossbarVideoInputs;

	/// <summary>
	/// This flag is set before probing, so a probe that throws or finds nothing is not retried, and
	/// the getters keep returning empty arrays.
	/// </summary>
	private bool m_probed;

	public string Source => m_moniker;

	public VideoCapabilities VideoResolution { get; set; }

	public VideoInput CrossbarVideoInput { get; set; }

	public VideoCapabilities[] VideoCapabilities
	{
		get
		{
			EnsureProbed();
			return m_videoCapabilities ?? Array.Empty<VideoCapabilities>();
		}
	}

	public VideoInput[] AvailableCrossbarVideoInputs
	{
		get
		{
			EnsureProbed();
			return m_crossbarVideoInputs ?? Array.Empty<VideoInput>();
		}
	}

	public VideoCaptureDevice(string monikerString)
	{
		m_moniker = monikerString;
	}

	private void EnsureProbed()
	{
		if (m_probed)
		{
			return;
		}
		m_probed = true;
		try
		{
			Probe();
		}
		catch
		{
		}
	}

	private void Probe()
	{
		IFilterGraph2 filterGraph = null;
		ICaptureGraphBuilder2 captureGraphBuilder = null;
		IBaseFilter baseFilter = null;
		object ppint = null;
		object ppint2 = null;
		try
		{
			// The graph and the builder exist only so FindInterface can locate interfaces on the
			// bound filter, and the graph is never run.
			filterGraph = (IFilterGraph2)(object)new FilterGraph();
			captureGraphBuilder = (ICaptureGraphBuilder2)(object)new CaptureGraphBuilder2();
			captureGraphBuilder.SetFiltergraph((IGraphBuilder)(object)filterGraph);
			baseFilter = BindSourceFilter(m_moniker);
			if (baseFilter == null)
			{
				return;
			}
			filterGraph.AddFilter(baseFilter, "Probe");
			DsGuid pinCategory = PinCategory.Capture;
			DsGuid mediaType = MediaType.Video;
			if (captureGraphBuilder.FindInterface(pinCategory, mediaType, baseFilter, typeof(IAMStreamConfig).GUID, out ppint) == 0 && ppint is IAMStreamConfig streamConfig)
			{
				m_videoCapabilities = CollectCapabilities(streamConfig);
			}
			if (captureGraphBuilder.FindInterface(FindDirection.UpstreamOnly, null, baseFilter, typeof(IAMCrossbar).GUID, out ppint2) == 0 && ppint2 is IAMCrossbar crossbar)
			{
				m_crossbarVideoInputs = CollectCrossbarInputs(crossbar);
			}
		}
		finally
		{
			// Objects are released roughly in reverse order of creation: the found interfaces
			// first, then the filter, and the graph last.
			if (ppint != null)
			{
				Marshal.ReleaseComObject(ppint);
			}
			if (ppint2 != null)
			{
				Marshal.ReleaseComObject(ppint2);
			}
			if (baseFilter != null)
			{
				Marshal.ReleaseComObject(baseFilter);
			}
			if (captureGraphBuilder != null)
			{
				Marshal.ReleaseComObject(captureGraphBuilder);
			}
			if (filterGraph != null)
			{
				Marshal.ReleaseComObject(filterGraph);
			}
		}
	}

	private static IBaseFilter BindSourceFilter(string moniker)
	{
		// An empty moniker, or any failure to parse or bind, returns null rather than throwing,
		// and Probe treats every such case as no device.
		if (string.IsNullOrEmpty(moniker))
		{
			return null;
		}
		IBindCtx ppbc = null;
		IMoniker ppmk = null;
		try
		{
			if (DsInterop.CreateBindCtx(0, out ppbc) != 0 || ppbc == null)
			{
				return null;
			}
			if (DsInterop.MkParseDisplayName(ppbc, moniker, out var _, out ppmk) != 0 || ppmk == null)
			{
				return null;
			}
			Guid riid = typeof(IBaseFilter).GUID;
			// The bound filter goes to the caller, who releases it, while the moniker and the bind
			// context are released here.
			ppmk.BindToObject(ppbc, null, ref riid, out var ppvObj);
			return ppvObj as IBaseFilter;
		}
		catch
		{
			return null;
		}
		finally
		{
			if (ppmk != null)
			{
				Marshal.ReleaseComObject(ppmk);
			}
			if (ppbc != null)
			{
				Marshal.ReleaseComObject(ppbc);
			}
		}
	}

	private static VideoCapabilities[] CollectCapabilities(IAMStreamConfig streamConfig)
	{
		if (streamConfig.GetNumberOfCapabilities(out var piCount, out var piSize) != 0 || piCount <= 0)
		{
			return Array.Empty<VideoCapabilities>();
		}
		// Keys take the form size:bits:rate:subtype, for example 640x480:16:30:{guid}, and they
		// drop entries that become identical after conversion.
		HashSet<string> hashSet = new HashSet<string>();
		List<VideoCapabilities> list = new List<VideoCapabilities>();
		// One caps buffer, sized as the device reported, is reused for each index, so
		// VideoCapabilityFrom must read it before the next GetStreamCaps call overwrites it.
		IntPtr intPtr = Marshal.AllocHGlobal(piSize);
		try
		{
			for (int i = 0; i < piCount; i++)
			{
				AMMediaType ppmt = null;
				try
				{
					if (streamConfig.GetStreamCaps(i, out ppmt, intPtr) != 0 || ppmt == null)
					{
						continue;
					}
					VideoCapabilities videoCapabilities = VideoCapabilityFrom(ppmt, intPtr);
					if (videoCapabilities != null && hashSet.Add($"{videoCapabilities.FrameSize.Width}x{videoCapabilities.FrameSize.Height}:{videoCapabilities.BitCount}:{videoCapabilities.AverageFrameRate}:{videoCapabilities.SubTypeGuid}"))
					{
						list.Add(videoCapabilities);
					}
				}
				finally
				{
					if (ppmt != null)
					{
						DsUtils.FreeAMMediaType(ppmt);
					}
				}
			}
		}
		finally
		{
			Marshal.FreeHGlobal(intPtr);
		}
		return list.ToArray();
	}

	private static VideoCapabilities VideoCapabilityFrom(AMMediaType mediaType, IntPtr capsPointer)
	{
		// Only the VideoInfo and VideoInfo2 formats with a format block are understood, and
		// anything else yields null, which the caller leaves out.
		if (mediaType.formatPtr == IntPtr.Zero)
		{
			return null;
		}
		Size frameSize;
		int bitCount;
		if (mediaType.formatType == FormatType.VideoInfo)
		{
			VideoInfoHeader videoInfoHeader = (VideoInfoHeader)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader));
			// Height is made positive because a negative height in a bitmap header marks a
			// top-down image.
			frameSize = new Size(videoInfoHeader.BmiHeader.Width, Math.Abs(videoInfoHeader.BmiHeader.Height));
			bitCount = videoInfoHeader.BmiHeader.BitCount;
		}
		else
		{
			if (mediaType.formatType != FormatType.VideoInfo2)
			{
				return null;
			}
			VideoInfoHeader2 videoInfoHeader2 = (VideoInfoHeader2)Marshal.PtrToStructure(mediaType.formatPtr, typeof(VideoInfoHeader2));
			frameSize = new Size(videoInfoHeader2.BmiHeader.Width, Math.Abs(videoInfoHeader2.BmiHeader.Height));
			bitCount = videoInfoHeader2.BmiHeader.BitCount;
		}
		VideoStreamConfigCaps videoStreamConfigCaps = (VideoStreamConfigCaps)Marshal.PtrToStructure(capsPointer, typeof(VideoStreamConfigCaps));
		// Intervals are in 100-nanosecond units, so the rate is 10,000,000 divided by the shortest
		// interval, truncated to whole frames. For example, 333333 gives 30, and a zero interval
		// gives 0.
		int averageFrameRate = ((videoStreamConfigCaps.MinFrameInterval > 0) ? ((int)(10000000 / videoStreamConfigCaps.MinFrameInterval)) : 0);
		return new VideoCapabilities(frameSize, bitCount, averageFrameRate, mediaType.subType);
	}

	private static VideoInput[] CollectCrossbarInputs(IAMCrossbar crossbar)
	{
		// A failed pin count query or a count of zero gives an empty array.
		if (crossbar.get_PinCounts(out var _, out var pOutputPinCount) != 0 || pOutputPinCount <= 0)
		{
			return Array.Empty<VideoInput>();
		}
		List<VideoInput> list = new List<VideoInput>();
		for (int i = 0; i < pOutputPinCount; i++)
		{
			// Only connector types ordered before Audio_Tuner in the enum, which is the video
			// range, are kept, each with the pin index it was read at.
			if (crossbar.get_CrossbarPinInfo(isInputPin: true, i, out var _, out var pType) == 0 && pType < PhysicalConnectorType.Audio_Tuner)
			{
				list.Add(new VideoInput(i, pType));
			}
		}
		return list.ToArray();
	}
}
