/*
 * Reads color, depth, skeleton and audio-direction data from the first connected Kinect sensor and
 * streams it to WebSocket clients on the loopback address as JSON text messages. Sensor event
 * handlers only copy each new frame into shared fields under the Sync lock. A 250 ms timer takes a
 * snapshot under the same lock, encodes the color frame as a JPEG and the depth frame as a
 * grayscale PNG data URL, and sends one serialized payload to every open client. Main configures
 * and starts the sensor before accepting connections, and Shutdown tears down the timer, listener,
 * sockets and sensor in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Timers;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Kinect;

namespace KinectBridgeV1
{
  internal static class Program
  {
    /// <summary>
    /// Guards Clients, the latest frame arrays, the frame counters and the cached encodings, which
    /// the sensor callbacks, the timer and the socket handlers reach from different threads.
    /// </summary>
    private static readonly object Sync = new object();
    private static readonly List<WebSocket> Clients = new List<WebSocket>();
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Only these joints are sent for each skeleton, in this order. Joints the sensor marks
    /// NotTracked are dropped, so a client cannot rely on array position alone.
    /// </summary>
    private static readonly JointType[] TrackedJoints = {
      JointType.Head,
      JointType.ShoulderCenter,
      JointType.ShoulderLeft,
      JointType.ElbowLeft,
      JointType.WristLeft,
      JointType.HandLeft,
      JointType.ShoulderRight,
      JointType.ElbowRight,
      JointType.WristRight,
      JointType.HandRight,
      JointType.HipCenter
    };

    private static KinectSensor sensor;
    private static HttpListener listener;
    private static System.Timers.Timer broadcastTimer;
    private static byte[] latestColorPixels;
    private static DepthImagePixel[] latestDepthPixels;
    private static Skeleton[] latestSkeletons;
    private static double? latestBeamAngle;
    private static double? latestSourceAngle;
    private static double? latestConfidence;
    private static DateTime lastColorFrameAt = DateTime.MinValue;
    private static DateTime lastDepthFrameAt = DateTime.MinValue;
    /// <summary>
    /// Frames counted since fpsWindowStarted; UpdateFpsCounters turns them into rates and resets
    /// them.
    /// </summary>
    private static int colorFrameCount;
    private static int depthFrameCount;
    private static DateTime fpsWindowStarted = DateTime.UtcNow;
    private static int currentColorFps;
    private static int currentDepthFps;
    /// <summary>
    /// Data URL from the most recent encode, kept between broadcasts.
    /// </summary>
    private static string lastColorBase64;
    private static string lastDepthBase64;

    private static async Task Main()
    {
      Console.WriteLine("Kinect Bridge v1 starting...");
      AppDomain.CurrentDomain.ProcessExit += (_, __) => Shutdown();
      Console.CancelKeyPress += (_, args) => {
        // Cancelling stops the runtime from ending the process at once, so Shutdown runs first;
        // Exit then ends it with code 0 and also raises ProcessExit.
        args.Cancel = true;
        Shutdown();
        Environment.Exit(0);
      };

      // Takes the first sensor reporting Connected; exit code 2 tells a caller that no device was
      // found.
      sensor = KinectSensor.KinectSensors.FirstOrDefault(item => item.Status == KinectStatus.Connected);
      if (sensor is null) {
        Console.WriteLine("No Kinect sensor connected.");
        Environment.Exit(2);
        return;
      }

      // These resolutions must match the hard-coded sizes in EncodeColorFrame and EncodeDepthFrame
      // and the 640 by 480 normalization in BuildSkeletonPayload.
      sensor.ColorStream.Enable(ColorImageFormat.RgbResolution640x480Fps30);
      sensor.DepthStream.Enable(DepthImageFormat.Resolution320x240Fps30);
      sensor.SkeletonStream.Enable();

      // If the sensor rejects near range or seated mode, the streams enabled above stay on with
      // their default settings.
      try {
        sensor.DepthStream.Range = DepthRange.Near;
        sensor.SkeletonStream.EnableTrackingInNearRange = true;
        sensor.SkeletonStream.TrackingMode = SkeletonTrackingMode.Seated;
      } catch {
        Console.WriteLine("Near/Seated tracking not available, using default skeleton mode.");
      }

      sensor.ColorFrameReady += OnColorFrameReady;
      sensor.DepthFrameReady += OnDepthFrameReady;
      sensor.SkeletonFrameReady += OnSkeletonFrameReady;

      sensor.AudioSource.BeamAngleChanged += (_, args) => latestBeamAngle = args.Angle;
      sensor.AudioSource.SoundSourceAngleChanged += (_, args) => {
        latestSourceAngle = args.Angle;
        // ConfidenceLevel runs from 0 to 1 and is sent as a percentage, so 0.42 becomes 42.
        latestConfidence = args.ConfidenceLevel * 100d;
      };

      sensor.Start();
      Console.WriteLine("Kinect sensor started.");

      listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:18465/");
      listener.Start();
      Console.WriteLine("WebSocket listening on ws://127.0.0.1:18465");

      // Elapsed is raised on thread-pool threads, which is why BroadcastSnapshotAsync takes the
      // Sync lock.
      broadcastTimer = new System.Timers.Timer(250);
      broadcastTimer.Elapsed += async (_, __) => await BroadcastSnapshotAsync();
      broadcastTimer.AutoReset = true;
      broadcastTimer.Start();

      // Shutdown stops the listener, after which GetContextAsync throws one of the caught
      // exceptions and the loop ends.
      while (listener.IsListening) {
        try {
          var context = await listener.GetContextAsync();
          // Each connection runs on its own task, so the accept loop is not held for the whole
          // lifetime of a socket.
          _ = Task.Run(() => HandleContextAsync(context));
        } catch (HttpListenerException) {
          break;
        } catch (ObjectDisposedException) {
          break;
        }
      }
    }

    private static async Task HandleContextAsync(HttpListenerContext context)
    {
      // Browsers name the page's origin: only pages served from this machine may have the stream.
      var origin = context.Request.Headers["Origin"];
      bool localOrigin = origin is null || (Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.IsLoopback);
      if (!context.Request.IsWebSocketRequest || !localOrigin) {
        context.Response.StatusCode = 400;
        context.Response.Close();
        return;
      }

      WebSocket socket = null;
      try {
        var ws = await context.AcceptWebSocketAsync(null);
        socket = ws.WebSocket;
        // Registered after the handshake; the finally block removes and disposes the socket
        // whether the receive loop ends by close or by exception.
        lock (Sync) Clients.Add(socket);
        await ReceiveLoopAsync(socket);
      } catch (Exception ex) {
        Console.WriteLine("WebSocket error: " + ex.Message);
      } finally {
        if (socket is not null) {
          lock (Sync) Clients.Remove(socket);
          try { socket.Dispose(); } catch { }
        }
      }
    }

    private static async Task ReceiveLoopAsync(WebSocket socket)
    {
      // Incoming data is read only to notice a close frame, and its contents are overwritten each
      // time, so a small buffer is enough.
      var buffer = new byte[256];
      while (socket.State == WebSocketState.Open) {
        // Throws if the peer drops the connection, which ends the loop through
        // HandleContextAsync's catch.
        var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), System.Threading.CancellationToken.None);
        if (result.MessageType == WebSocketMessageType.Close) {
          await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "Closing", System.Threading.CancellationToken.None);
          break;
        }
      }
    }

    private static void OnColorFrameReady(object sender, ColorImageFrameReadyEventArgs args)
    {
      using var frame = args.OpenColorImageFrame();
      // The frame can be null when it has already been superseded. The using releases it back to
      // the sensor when the method returns.
      if (frame is null) return;
      // A fresh array per frame makes the reference swap under the lock the only write to shared
      // state.
      var pixels = new byte[frame.PixelDataLength];
      frame.CopyPixelDataTo(pixels);
      lock (Sync) {
        latestColorPixels = pixels;
        lastColorFrameAt = DateTime.UtcNow;
        colorFrameCount++;
      }
    }

    private static void OnDepthFrameReady(object sender, DepthImageFrameReadyEventArgs args)
    {
      using var frame = args.OpenDepthImageFrame();
      if (frame is null) return;
      // One DepthImagePixel per pixel, 320 x 240 = 76,800 entries for the enabled format.
      var pixels = new DepthImagePixel[frame.PixelDataLength];
      frame.CopyDepthImagePixelDataTo(pixels);
      lock (Sync) {
        latestDepthPixels = pixels;
        lastDepthFrameAt = DateTime.UtcNow;
        depthFrameCount++;
      }
    }

    private static void OnSkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs args)
    {
      using var frame = args.OpenSkeletonFrame();
      if (frame is null) return;
      // Copies every slot, tracked or not; filtering happens in BuildSkeletonPayload.
      var skeletons = new Skeleton[frame.SkeletonArrayLength];
      frame.CopySkeletonDataTo(skeletons);
      lock (Sync) latestSkeletons = skeletons;
    }

    private static async Task BroadcastSnapshotAsync()
    {
      List<WebSocket> sockets;
      Dictionary<string, object> payload;
      // The counters, payload and client list come from one lock, so they form a consistent
      // snapshot; the image encoding inside BuildPayload also runs under this lock.
      lock (Sync) {
        UpdateFpsCounters();
        payload = BuildPayload();
        sockets = Clients.Where(socket => socket.State == WebSocketState.Open).ToList();
      }

      if (sockets.Count == 0) return;

      // Serialized once, and the same bytes go to each client as a single final text message.
      var json = Json.Serialize(payload);
      var jsonBytes = Encoding.UTF8.GetBytes(json);
      var segment = new ArraySegment<byte>(jsonBytes);
      foreach (var socket in sockets) {
        try {
          await socket.SendAsync(segment, WebSocketMessageType.Text, true, System.Threading.CancellationToken.None);
        } catch {
          // A client whose send throws is removed here; its HandleContextAsync still disposes it.
          lock (Sync) Clients.Remove(socket);
        }
      }
    }

    private static void UpdateFpsCounters()
    {
      var now = DateTime.UtcNow;
      // Rates are recomputed only once at least a second has passed, roughly every fourth 250 ms
      // tick. For example, 31 color frames over 1.02 s gives round(30.39) = 30 fps.
      var seconds = (now - fpsWindowStarted).TotalSeconds;
      if (seconds >= 1) {
        currentColorFps = (int)Math.Round(colorFrameCount / seconds);
        currentDepthFps = (int)Math.Round(depthFrameCount / seconds);
        colorFrameCount = 0;
        depthFrameCount = 0;
        fpsWindowStarted = now;
      }
    }

    private static Dictionary<string, object> BuildPayload()
    {
      var payload = new Dictionary<string, object> {
        ["type"] = "frame",
        ["sourceLabel"] = sensor is null ? "Kinect v1" : $"Kinect for Windows {sensor.UniqueKinectId}",
        ["status"] = "online",
        ["colorFps"] = currentColorFps,
        ["depthFps"] = currentDepthFps,
        ["beamAngle"] = latestBeamAngle,
        ["sourceAngle"] = latestSourceAngle,
        ["confidence"] = latestConfidence
      };

      // The arrays stay non-null after the first frame, so from then on each broadcast re-encodes
      // the latest frame even if no new one has arrived.
      bool freshColor = latestColorPixels is not null && latestColorPixels.Length > 0;
      bool freshDepth = latestDepthPixels is not null && latestDepthPixels.Length > 0;

      if (freshColor) {
        lastColorBase64 = EncodeColorFrame(latestColorPixels);
        payload["colorFrame"] = lastColorBase64;
      } else if (!string.IsNullOrEmpty(lastColorBase64)) {
        payload["colorFrame"] = lastColorBase64;
      }

      if (freshDepth) {
        lastDepthBase64 = EncodeDepthFrame(latestDepthPixels);
        payload["depthFrame"] = lastDepthBase64;
      } else if (!string.IsNullOrEmpty(lastDepthBase64)) {
        payload["depthFrame"] = lastDepthBase64;
      }

      payload["skeletons"] = BuildSkeletonPayload();
      // The invariant culture keeps the status text the same on any system locale.
      payload["message"] = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Color {0} fps | Depth {1} fps", currentColorFps, currentDepthFps);
      return payload;
    }

    private static object[] BuildSkeletonPayload()
    {
      if (latestSkeletons is null || latestSkeletons.Length == 0) return Array.Empty<object>();

      // At most the first two fully tracked skeletons are sent; inferred joints are kept alongside
      // tracked ones.
      return latestSkeletons
        .Where(skeleton => skeleton != null && skeleton.TrackingState == SkeletonTrackingState.Tracked)
        .Take(2)
        .Select(skeleton => new {
          active = true,
          joints = TrackedJoints.Select(jointType => skeleton.Joints[jointType])
            .Where(joint => joint.TrackingState != JointTrackingState.NotTracked)
            .Select(joint => {
              // Projects the 3D joint position onto the color image; the format passed must match
              // the enabled color stream.
              var point = sensor.CoordinateMapper.MapSkeletonPointToColorPoint(joint.Position, ColorImageFormat.RgbResolution640x480Fps30);
              // Map to normalized color image coordinates
              double nx = Clamp(point.X / 640.0, 0, 1);
              // A point at (320, 240) gives (0.5, 0.5), and points off the image clamp to the
              // edge, so x = -20 becomes 0. The vertical value is sent under the key z.
              double ny = Clamp(point.Y / 480.0, 0, 1);
              return new { x = nx, z = ny };
            }).ToArray()
        }).Cast<object>().ToArray();
    }

    private static string EncodeColorFrame(byte[] pixels)
    {
      const int width = 640;
      const int height = 480;
      // The Kinect RGB stream has four bytes per pixel, and Format32bppRgb ignores the fourth. 640
      // x 480 x 4 = 1,228,800 bytes, equal to stride 2560 times 480 rows.
      using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppRgb);
      var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
      // The Min keeps the copy within both the source array and the locked bitmap if their sizes
      // differ.
      Marshal.Copy(pixels, 0, data.Scan0, Math.Min(pixels.Length, Math.Abs(data.Stride) * data.Height));
      bitmap.UnlockBits(data);
      return EncodeBitmap(bitmap, ImageFormat.Jpeg);
    }

    private static string EncodeDepthFrame(DepthImagePixel[] pixels)
    {
      const int width = 320;
      const int height = 240;
      using var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
      var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
      int stride = Math.Abs(data.Stride);
      // The stride can include row padding, so the buffer is sized by stride and each row starts
      // at y * stride; for 320 pixels at 3 bytes the stride is 960.
      var buffer = new byte[stride * data.Height];

      for (int y = 0; y < height; y++) {
        for (int x = 0; x < width; x++) {
          var pixel = pixels[y * width + x];
          short depth = pixel.Depth;
          // Zero means no reading and is drawn black. Otherwise nearer is brighter, on a linear
          // scale from 800 (255) to 4000 (0), clamped outside it. With integer division, 2400
          // gives 255 - 1600*255/3200 = 255 - 127 = 128.
          byte value = depth == 0
            ? (byte)0
            : (byte)Math.Max(0, Math.Min(255, 255 - ((depth - 800) * 255 / 3200)));
          int offset = y * stride + x * 3;
          // The same value in all three channels makes the pixel gray.
          buffer[offset] = value;
          buffer[offset + 1] = value;
          buffer[offset + 2] = value;
        }
      }

      Marshal.Copy(buffer, 0, data.Scan0, buffer.Length);
      bitmap.UnlockBits(data);
      return EncodeBitmap(bitmap, ImageFormat.Png);
    }

    private static string EncodeBitmap(Bitmap bitmap, ImageFormat format)
    {
      using var memoryStream = new MemoryStream();
      bitmap.Save(memoryStream, format);
      // Only PNG and JPEG are passed in, so the MIME subtype is one of these two.
      var mime = format.Equals(ImageFormat.Png) ? "png" : "jpeg";
      return $"data:image/{mime};base64,{Convert.ToBase64String(memoryStream.ToArray())}";
    }

    private static double Clamp(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// Can run twice, from the Ctrl+C handler and then from ProcessExit. Each step has its own try,
    /// so a failure in one does not skip the rest.
    /// </summary>
    private static void Shutdown()
    {
      // The timer is stopped first so that no broadcast starts against sockets or a sensor that
      // are being closed.
      try { broadcastTimer?.Stop(); broadcastTimer?.Dispose(); } catch { }
      // Stopping the listener ends the accept loop in Main.
      try { listener?.Stop(); listener?.Close(); } catch { }

      lock (Sync) {
        foreach (var socket in Clients.ToArray()) {
          // Abort ends the connection without a close handshake, which also ends each pending
          // ReceiveAsync.
          try { socket.Abort(); socket.Dispose(); } catch { }
        }
        Clients.Clear();
      }

      try {
        if (sensor is not null) {
          // Handlers are detached before Stop, so no frame callback writes shared fields after
          // shutdown.
          sensor.ColorFrameReady -= OnColorFrameReady;
          sensor.DepthFrameReady -= OnDepthFrameReady;
          sensor.SkeletonFrameReady -= OnSkeletonFrameReady;
          if (sensor.IsRunning) sensor.Stop();
        }
      } catch { }
    }
  }
}
