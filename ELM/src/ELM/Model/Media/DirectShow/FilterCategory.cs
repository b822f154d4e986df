/*
 * Exposes the DirectShowLib video input device category Guid under this namespace.
 */
using System;
using DirectShowLib;

namespace ELM.Model.Media.DirectShow;

public static class FilterCategory
{
	public static readonly Guid VideoInputDevice = DirectShowLib.FilterCategory.VideoInputDevice;
}
