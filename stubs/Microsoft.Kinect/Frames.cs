// Stand-in for the Kinect for Windows SDK v1 (Microsoft.Kinect): the frames, skeletons and enumerations that
// the bridges use, filled from the recording that the stand-in sensor plays.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Kinect
{
  /// <summary>
  /// Carries recorded arrays to the bridges: each ready-event argument keeps one array and opens a
  /// new frame over it, and that frame copies the whole array into the caller's buffer.
  /// </summary>
  public enum KinectStatus { Connected }
  public enum ColorImageFormat { RgbResolution640x480Fps30 }
  public enum DepthImageFormat { Resolution320x240Fps30 }
  public enum DepthRange { Default, Near }
  public enum SkeletonTrackingMode { Default, Seated }
  public enum SkeletonTrackingState { NotTracked, Tracked }
  public enum JointTrackingState { NotTracked, Tracked }

  public enum JointType
  {
    HipCenter, Spine, ShoulderCenter, Head,
    ShoulderLeft, ElbowLeft, WristLeft, HandLeft,
    ShoulderRight, ElbowRight, WristRight, HandRight
  }

  public sealed class ColorImageFrameReadyEventArgs : EventArgs
  {
    private readonly byte[] pixels;
    internal ColorImageFrameReadyEventArgs(byte[] pixels) => this.pixels = pixels;
    /// <summary>
    /// This gives a frame on every call. The SDK's OpenColorImageFrame can instead give null once
    /// the frame is no longer available.
    /// </summary>
    public ColorImageFrame OpenColorImageFrame() => new ColorImageFrame(pixels);
  }

  public sealed class DepthImageFrameReadyEventArgs : EventArgs
  {
    private readonly DepthImagePixel[] pixels;
    internal DepthImageFrameReadyEventArgs(DepthImagePixel[] pixels) => this.pixels = pixels;
    public DepthImageFrame OpenDepthImageFrame() => new DepthImageFrame(pixels);
  }

  public sealed class SkeletonFrameReadyEventArgs : EventArgs
  {
    private readonly Skeleton[] skeletons;
    internal SkeletonFrameReadyEventArgs(Skeleton[] skeletons) => this.skeletons = skeletons;
    public SkeletonFrame OpenSkeletonFrame() => new SkeletonFrame(skeletons);
  }

  // 640x480, 4 bytes a pixel: blue, green, red, unused.
  public sealed class ColorImageFrame : IDisposable
  {
    private readonly byte[] pixels;
    internal ColorImageFrame(byte[] pixels) => this.pixels = pixels;
    public int PixelDataLength => pixels.Length;
    public void CopyPixelDataTo(byte[] pixelData) => pixels.CopyTo(pixelData, 0);
    public void Dispose() { }
  }

  // 320x240 pixels.
  public sealed class DepthImageFrame : IDisposable
  {
    private readonly DepthImagePixel[] pixels;
    internal DepthImageFrame(DepthImagePixel[] pixels) => this.pixels = pixels;
    public int PixelDataLength => pixels.Length;
    public void CopyDepthImagePixelDataTo(DepthImagePixel[] pixelData) => pixels.CopyTo(pixelData, 0);
    public void Dispose() { }
  }

  public sealed class SkeletonFrame : IDisposable
  {
    private readonly Skeleton[] skeletons;
    internal SkeletonFrame(Skeleton[] skeletons) => this.skeletons = skeletons;
    public int SkeletonArrayLength => skeletons.Length;
    public void CopySkeletonDataTo(Skeleton[] skeletonData) => skeletons.CopyTo(skeletonData, 0);
    public void Dispose() { }
  }

  public struct DepthImagePixel
  {
    // Millimetres; 0 is unknown.
    public short Depth { get; set; }
  }

  public sealed class Skeleton
  {
    internal Dictionary<JointType, Joint> JointsByType { get; } = Enum.GetValues<JointType>().ToDictionary(type => type, type => new Joint());
    public SkeletonTrackingState TrackingState { get; internal set; }
    public IReadOnlyDictionary<JointType, Joint> Joints => JointsByType;
  }

  public struct Joint
  {
    public JointTrackingState TrackingState { get; internal set; }
    public SkeletonPoint Position { get; internal set; }
  }

  public struct SkeletonPoint
  {
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }
  }
}
