// Stand-in for the Kinect for Windows SDK v1 (Microsoft.Kinect) and its sensor, with only the members that the
// bridges call. No device: the sensor plays the recording in the folder that KINECT_RECORDING names.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;

namespace Microsoft.Kinect
{
  /// <summary>
  /// Offers at most one sensor, named after the recording folder. Start reads the recorded files
  /// once and replays the same arrays from a timer to each enabled stream whose file exists; a
  /// missing file leaves that stream silent. The audio source fires its angles from Start.
  /// </summary>
  public sealed class KinectSensor
  {
    private readonly string folder;
    private Timer playback;

    private KinectSensor(string folder)
    {
      this.folder = folder;
      UniqueKinectId = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)));
    }

    public static IReadOnlyList<KinectSensor> KinectSensors { get; } = FindRecording();

    public KinectStatus Status => KinectStatus.Connected;
    public string UniqueKinectId { get; }
    public bool IsRunning => playback is not null;
    public ColorImageStream ColorStream { get; } = new ColorImageStream();
    public DepthImageStream DepthStream { get; } = new DepthImageStream();
    public SkeletonStream SkeletonStream { get; } = new SkeletonStream();
    public KinectAudioSource AudioSource { get; } = new KinectAudioSource();
    public CoordinateMapper CoordinateMapper { get; } = new CoordinateMapper();

    public event EventHandler<ColorImageFrameReadyEventArgs> ColorFrameReady;
    public event EventHandler<DepthImageFrameReadyEventArgs> DepthFrameReady;
    public event EventHandler<SkeletonFrameReadyEventArgs> SkeletonFrameReady;

    private static KinectSensor[] FindRecording()
    {
      var folder = Environment.GetEnvironmentVariable("KINECT_RECORDING");
      return Directory.Exists(folder) ? new[] { new KinectSensor(folder) } : Array.Empty<KinectSensor>();
    }

    // Plays the recorded frames about 30 times a second until Stop(); the audio angles once.
    public void Start()
    {
      var color = Read("color.raw", File.ReadAllBytes);
      var depth = Read("depth.raw", ReadDepth);
      var skeletons = Read("skeletons.txt", ReadSkeletons);
      var audio = Read("audio.txt", path => File.ReadAllText(path)
        .Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
        .Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray());
      if (audio is not null) AudioSource.Play(audio[0], audio[1], audio[2]);

      playback = new Timer(_ => {
        if (color is not null && ColorStream.IsEnabled) ColorFrameReady?.Invoke(this, new ColorImageFrameReadyEventArgs(color));
        if (depth is not null && DepthStream.IsEnabled) DepthFrameReady?.Invoke(this, new DepthImageFrameReadyEventArgs(depth));
        if (skeletons is not null && SkeletonStream.IsEnabled) SkeletonFrameReady?.Invoke(this, new SkeletonFrameReadyEventArgs(skeletons));
      }, null, 0, 1000 / 30);
    }

    public void Stop()
    {
      playback?.Dispose();
      playback = null;
    }

    private T Read<T>(string file, Func<string, T> read) where T : class
    {
      var path = Path.Combine(folder, file);
      return File.Exists(path) ? read(path) : null;
    }

    // 16-bit little-endian depths in millimetres, rows from the top.
    private static DepthImagePixel[] ReadDepth(string path)
    {
      var bytes = File.ReadAllBytes(path);
      return Enumerable.Range(0, bytes.Length / 2)
        .Select(index => new DepthImagePixel { Depth = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(index * 2)) })
        .ToArray();
    }

    // A line a tracked joint: <skeleton 0-5> <JointType> <x> <y> <z>, metres in skeleton space.
    private static Skeleton[] ReadSkeletons(string path)
    {
      var skeletons = Enumerable.Range(0, 6).Select(_ => new Skeleton()).ToArray();
      foreach (var line in File.ReadLines(path)) {
        var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length == 0) continue;
        float Coordinate(int index) => float.Parse(fields[index], CultureInfo.InvariantCulture);
        var skeleton = skeletons[int.Parse(fields[0], CultureInfo.InvariantCulture)];
        skeleton.TrackingState = SkeletonTrackingState.Tracked;
        skeleton.JointsByType[Enum.Parse<JointType>(fields[1])] = new Joint {
          TrackingState = JointTrackingState.Tracked,
          Position = new SkeletonPoint { X = Coordinate(2), Y = Coordinate(3), Z = Coordinate(4) }
        };
      }
      return skeletons;
    }
  }

  public sealed class ColorImageStream
  {
    internal bool IsEnabled { get; private set; }
    /// <summary>
    /// The format is ignored here, while the SDK opens the stream at that resolution and rate.
    /// Range, near-range tracking and tracking mode are stored but change nothing in playback.
    /// </summary>
    public void Enable(ColorImageFormat format) => IsEnabled = true;
  }

  public sealed class DepthImageStream
  {
    internal bool IsEnabled { get; private set; }
    public DepthRange Range { get; set; }
    public void Enable(DepthImageFormat format) => IsEnabled = true;
  }

  public sealed class SkeletonStream
  {
    internal bool IsEnabled { get; private set; }
    public bool EnableTrackingInNearRange { get; set; }
    public SkeletonTrackingMode TrackingMode { get; set; }
    public void Enable() => IsEnabled = true;
  }

  public sealed class KinectAudioSource
  {
    public event EventHandler<BeamAngleChangedEventArgs> BeamAngleChanged;
    public event EventHandler<SoundSourceAngleChangedEventArgs> SoundSourceAngleChanged;

    internal void Play(double beamAngle, double sourceAngle, double confidence)
    {
      BeamAngleChanged?.Invoke(this, new BeamAngleChangedEventArgs { Angle = beamAngle });
      SoundSourceAngleChanged?.Invoke(this, new SoundSourceAngleChangedEventArgs { Angle = sourceAngle, ConfidenceLevel = confidence });
    }
  }

  public sealed class BeamAngleChangedEventArgs : EventArgs
  {
    public double Angle { get; internal set; }
  }

  public sealed class SoundSourceAngleChangedEventArgs : EventArgs
  {
    public double Angle { get; internal set; }
    public double ConfidenceLevel { get; internal set; }
  }

  public sealed class CoordinateMapper
  {
    // The SDK's nominal focal length of the colour camera, in pixels of the 640x480 image.
    private const double ColorFocalLength = 531.15;

    /// <summary>
    /// This is a pinhole projection about the image centre with a fixed focal length, and it
    /// ignores the format; the SDK maps with the sensor's own calibration. For example, (0.1, 0, 2)
    /// gives 320 + 26.56, so (347, 240).
    /// </summary>
    public ColorImagePoint MapSkeletonPointToColorPoint(SkeletonPoint point, ColorImageFormat format) => new ColorImagePoint {
      X = (int)Math.Round(320 + ColorFocalLength * point.X / point.Z),
      Y = (int)Math.Round(240 - ColorFocalLength * point.Y / point.Z)
    };
  }

  public struct ColorImagePoint
  {
    public int X { get; set; }
    public int Y { get; set; }
  }
}
