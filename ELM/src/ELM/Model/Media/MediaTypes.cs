/*
 * Media source kinds and subkinds, and the delegate that maps a voxel to stage x, y and depth.
 */
using System;

namespace ELM.Model.Media
{
    public enum MediaSourceSubType
    {
        capture, streamMJPEG, streamJPEG, file, gif, screenCapture, colorAnalyser
    }

    public enum MediaSourceType
    {
        image, video, live, text, animation, spout, ndi, glsl, dmxMap
    }

    public delegate void SampleProjection(in System.Windows.Media.Media3D.Point3D voxel, out double stageX, out double stageY, out double depth);
}
