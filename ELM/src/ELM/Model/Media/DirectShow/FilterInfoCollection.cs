/*
 * Enumerates the devices registered under one DirectShow filter category once, at construction,
 * and holds them as a read-only list of FilterInfo. Collect creates the system device enumerator
 * and walks its moniker enumerator one moniker at a time. For each moniker it asks
 * GetMonikerDisplayName for the rebindable string and GetFriendlyName for the label. Every COM
 * object obtained along the way is released in a finally block. Any exception ends collection
 * quietly and keeps whatever was gathered so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using DirectShowLib;

namespace ELM.Model.Media.DirectShow;

public sealed class FilterInfoCollection : IEnumerable<FilterInfo>, IEnumerable
{
	private static readonly Guid SystemDeviceEnumClsid = new Guid("62BE5D10-60EB-11d0-BD3B-00A0C911CE86");

	private readonly List<FilterInfo> m_devices = new List<FilterInfo>();

	public int Count => m_devices.Count;

	public FilterInfo this[int index] => m_devices[index];

	/// <summary>
	/// The list is filled here and not changed afterwards, so an empty collection means either no
	/// devices or a failed enumeration.
	/// </summary>
	public FilterInfoCollection(Guid category)
	{
		Collect(category);
	}

	public IEnumerator<FilterInfo> GetEnumerator()
	{
		return m_devices.GetEnumerator();
	}

	IEnumerator IEnumerable.GetEnumerator()
	{
		return m_devices.GetEnumerator();
	}

	private void Collect(Guid category)
	{
		object deviceEnumerator = null;
		IEnumMoniker enumMoniker = null;
		try
		{
			Type typeFromCLSID = Type.GetTypeFromCLSID(SystemDeviceEnumClsid);
			if (typeFromCLSID == null)
			{
				return;
			}
			deviceEnumerator = Activator.CreateInstance(typeFromCLSID);
			// A nonzero HRESULT, including S_FALSE when the category has no devices, or a null
			// enumerator leaves the list empty.
			if (((ICreateDevEnum)deviceEnumerator).CreateClassEnumerator(category, out enumMoniker, CDef.None) != 0 || enumMoniker == null)
			{
				return;
			}
			// A one-slot buffer is reused for every Next call, and the slot is cleared after each
			// release.
			IMoniker[] monikers = new IMoniker[1];
			while (enumMoniker.Next(1, monikers, IntPtr.Zero) == 0)
			{
				IMoniker monikerObj = monikers[0];
				try
				{
					string monikerDisplayName = GetMonikerDisplayName(monikerObj);
					if (!string.IsNullOrEmpty(monikerDisplayName))
					{
						// A device without a readable FriendlyName falls back to its display name,
						// and one without a display name is skipped.
						string friendlyName = GetFriendlyName(monikerObj) ?? monikerDisplayName;
						m_devices.Add(new FilterInfo(friendlyName, monikerDisplayName));
					}
				}
				finally
				{
					if (monikerObj != null)
					{
						Marshal.ReleaseComObject(monikerObj);
					}
					monikers[0] = null;
				}
			}
		}
		catch
		{
		}
		finally
		{
			if (enumMoniker != null)
			{
				Marshal.ReleaseComObject(enumMoniker);
			}
			if (deviceEnumerator != null)
			{
				Marshal.ReleaseComObject(deviceEnumerator);
			}
		}
	}

	private static string GetMonikerDisplayName(IMoniker moniker)
	{
		IBindCtx bindCtx = null;
		try
		{
			if (DsInterop.CreateBindCtx(0, out bindCtx) != 0 || bindCtx == null)
			{
				return null;
			}
			moniker.GetDisplayName(bindCtx, null, out var ppszDisplayName);
			return ppszDisplayName;
		}
		catch
		{
			return null;
		}
		finally
		{
			if (bindCtx != null)
			{
				Marshal.ReleaseComObject(bindCtx);
			}
		}
	}

	private static string GetFriendlyName(IMoniker moniker)
	{
		object ppvObj = null;
		try
		{
			Guid riid = typeof(IPropertyBag).GUID;
			moniker.BindToStorage(null, null, ref riid, out ppvObj);
			if (ppvObj is IPropertyBag propertyBag && propertyBag.Read("FriendlyName", out var pVar, null) == 0 && pVar != null)
			{
				return pVar.ToString();
			}
		}
		catch
		{
		}
		finally
		{
			if (ppvObj != null)
			{
				Marshal.ReleaseComObject(ppvObj);
			}
		}
		return null;
	}
}
