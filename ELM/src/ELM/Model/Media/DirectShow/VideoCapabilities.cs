/*
 * Immutable description of one capture format a device reports: frame size, bit depth, frame rate
 * and media subtype, with the subtype's readable name resolved once through MediaSubTypeNames.
 */
using System;
using System.Drawing;
using DirectShowLib;

namespace ELM.Model.Media.DirectShow;

public sealed class VideoCapabilities
{
	public Size FrameSize { get; }

	public int BitCount { get; }

	public int AverageFrameRate { get; }

	public string SubTypeName { get; }

	public Guid SubTypeGuid { get; }

	internal VideoCapabilities(Size frameSize, int bitCount, int averageFrameRate, Guid subType)
	{
		FrameSize = frameSize;
		BitCount = bitCount;
		AverageFrameRate = averageFrameRate;
		SubTypeGuid = subType;
		SubTypeName = MediaSubTypeNames.NameOf(subType);
	}
}
