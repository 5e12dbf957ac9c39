/*
 * Reads the first connected Kinect v1 sensor's color, depth and skeleton streams and its audio
 * angles, and writes one JSON snapshot line to standard output every 250 ms, with diagnostics
 * going to standard error. Frame event handlers copy each frame into static fields under a shared
 * lock, and a timer callback takes the same lock to update frame rates and build the payload, then
 * serializes and writes after releasing it. Color frames become JPEG data URIs, depth frames
 * become grayscale PNG data URIs, and up to two tracked skeletons are reduced to six upper-body
 * joints in normalized color-image coordinates. Shutdown stops the timer and detaches the frame
 * handlers on process exit or Ctrl+C.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Web.Script.Serialization;
using Microsoft.Kinect;

namespace KinectBridgeV1
{
    internal static class Program
    {
        /// <summary>
        /// Guards the frame buffers, frame counters and FPS window shared between sensor callbacks
        /// and the timer's Elapsed handler, which runs on thread-pool threads.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The order here is the order of each skeleton's joints array; joints whose state is
        /// NotTracked are dropped, so an array can hold fewer than six points.
        /// </summary>
        private static readonly JointType[] TrackedJoints = new[]
        {
            JointType.Head,
            JointType.ShoulderCenter,
            JointType.ShoulderLeft,
            JointType.ShoulderRight,
            JointType.Spine,
            JointType.HipCenter
        };

        private static KinectSensor sensor;
        private static System.Timers.Timer broadcastTimer;
        private static byte[] latestColorPixels;
        private static DepthImagePixel[] latestDepthPixels;
        private static Skeleton[] latestSkeletons;
        /// <summary>
        /// Nullable so these serialize as null until the first audio event arrives.
        /// </summary>
        private static double? latestBeamAngle;
        private static double? latestSourceAngle;
        private static double? latestConfidence;
        private static DateTime lastColorFrameAt = DateTime.MinValue;
        private static DateTime lastDepthFrameAt = DateTime.MinValue;
        /// <summary>
        /// Frames counted since fpsWindowStarted; UpdateFpsCounters turns them into rates and
        /// resets them.
        /// </summary>
        private static int colorFrameCount;
        private static int depthFrameCount;
        private static DateTime fpsWindowStarted = DateTime.UtcNow;
        private static int currentColorFps;
        private static int currentDepthFps;
        /// <summary>
        /// Last encoded data URIs, reused for the frame keys when no pixel buffer is held.
        /// </summary>
        private static string lastColorBase64;
        private static string lastDepthBase64;

        private static async Task Main()
        {
            Console.Error.WriteLine("Kinect Bridge v1 starting...");
            AppDomain.CurrentDomain.ProcessExit += (_, __) => Shutdown();
            Console.CancelKeyPress += (_, args) =>
            {
                // Cancelling stops the runtime from ending the process at once, so Shutdown runs
                // before the explicit exit with code 0.
                args.Cancel = true;
                Shutdown();
                Environment.Exit(0);
            };

            // Exit code 2 tells the parent process that no connected sensor was found.
            sensor = KinectSensor.KinectSensors.FirstOrDefault(item => item.Status == KinectStatus.Connected);
            if (sensor == null)
            {
                Console.Error.WriteLine("No Kinect sensor connected.");
                Environment.Exit(2);
                return;
            }

            // These formats must match the fixed 640x480 and 320x240 sizes used by the encoders
            // and the joint mapping; changing one means changing the others.
            sensor.ColorStream.Enable(ColorImageFormat.RgbResolution640x480Fps30);
            sensor.DepthStream.Enable(DepthImageFormat.Resolution320x240Fps30);
            sensor.SkeletonStream.Enable();

            // Records whether near settings were accepted, so a failed Start is retried only in
            // that case.
            var usedNearMode = false;
            try
            {
                sensor.DepthStream.Range = DepthRange.Near;
                sensor.SkeletonStream.EnableTrackingInNearRange = true;
                usedNearMode = true;
            }
            catch
            {
                // Ignore unsupported near mode on non-near hardware.
                Console.Error.WriteLine("Near tracking not available on this hardware.");
            }

            try
            {
                sensor.SkeletonStream.TrackingMode = SkeletonTrackingMode.Seated;
            }
            catch
            {
                // Ignore unsupported seated mode.
                Console.Error.WriteLine("Seated tracking not available, using default skeleton mode.");
            }

            sensor.ColorFrameReady += OnColorFrameReady;
            sensor.DepthFrameReady += OnDepthFrameReady;
            sensor.SkeletonFrameReady += OnSkeletonFrameReady;
            sensor.AudioSource.BeamAngleChanged += (_, args) => latestBeamAngle = args.Angle;
            sensor.AudioSource.SoundSourceAngleChanged += (_, args) =>
            {
                latestSourceAngle = args.Angle;
                // ConfidenceLevel is scaled to a percentage, e.g. 0.75 becomes 75.
                latestConfidence = args.ConfidenceLevel * 100.0;
            };

            try
            {
                sensor.Start();
            }
            catch (InvalidOperationException) when (usedNearMode)
            {
                Console.Error.WriteLine("Near tracking unsupported during startup, retrying with default depth mode.");
                sensor.DepthStream.Range = DepthRange.Default;
                sensor.SkeletonStream.EnableTrackingInNearRange = false;
                sensor.SkeletonStream.TrackingMode = SkeletonTrackingMode.Default;
                sensor.Start();
            }
            Console.Error.WriteLine("Kinect sensor started.");

            // 250 ms gives four snapshots per second; AutoReset keeps it firing until Shutdown
            // stops it.
            broadcastTimer = new System.Timers.Timer(250);
            broadcastTimer.Elapsed += async (_, __) => await BroadcastSnapshotAsync();
            broadcastTimer.AutoReset = true;
            broadcastTimer.Start();

            // Keeps Main alive indefinitely; the process ends through the Ctrl+C handler or
            // external termination.
            await Task.Delay(Timeout.Infinite);
        }

        private static void OnColorFrameReady(object sender, ColorImageFrameReadyEventArgs args)
        {
            using (var frame = args.OpenColorImageFrame())
            {
                if (frame == null)
                {
                    return;
                }

                // A fresh array per frame lets the stored reference outlive the disposed frame,
                // and swapping the whole reference under the lock means a reader never sees a
                // half-written frame.
                var data = new byte[frame.PixelDataLength];
                frame.CopyPixelDataTo(data);

                lock (Sync)
                {
                    latestColorPixels = data;
                    lastColorFrameAt = DateTime.UtcNow;
                    colorFrameCount += 1;
                }
            }
        }

        private static void OnDepthFrameReady(object sender, DepthImageFrameReadyEventArgs args)
        {
            using (var frame = args.OpenDepthImageFrame())
            {
                if (frame == null)
                {
                    return;
                }

                var data = new DepthImagePixel[frame.PixelDataLength];
                frame.CopyDepthImagePixelDataTo(data);

                lock (Sync)
                {
                    latestDepthPixels = data;
                    lastDepthFrameAt = DateTime.UtcNow;
                    depthFrameCount += 1;
                }
            }
        }

        private static void OnSkeletonFrameReady(object sender, SkeletonFrameReadyEventArgs args)
        {
            using (var frame = args.OpenSkeletonFrame())
            {
                if (frame == null)
                {
                    return;
                }

                // The array has a slot for every possible skeleton, including untracked ones,
                // which BuildSkeletonPayload filters out.
                var skeletons = new Skeleton[frame.SkeletonArrayLength];
                frame.CopySkeletonDataTo(skeletons);

                lock (Sync)
                {
                    latestSkeletons = skeletons;
                }
            }
        }

        private static async Task BroadcastSnapshotAsync()
        {
            Dictionary<string, object> payload;
            // Image encoding happens inside this lock, so frame callbacks wait while a snapshot is
            // built; serialization and output happen after it is released.
            lock (Sync)
            {
                UpdateFpsCounters();
                payload = BuildPayload();
            }

            var json = Json.Serialize(payload);
            await Console.Out.WriteLineAsync(json);
            // Flushing makes each line reach a process reading the pipe without waiting for the
            // buffer to fill.
            await Console.Out.FlushAsync();
        }

        /// <summary>
        /// Recomputes only once at least one second has passed, otherwise keeping the previous
        /// rates; e.g. 46 color frames over 1.5 s gives round(30.67) = 31. Rates read 0 until the
        /// first full window.
        /// </summary>
        private static void UpdateFpsCounters()
        {
            var now = DateTime.UtcNow;
            var seconds = (now - fpsWindowStarted).TotalSeconds;
            if (seconds < 1.0)
            {
                return;
            }

            currentColorFps = (int)Math.Round(colorFrameCount / seconds);
            currentDepthFps = (int)Math.Round(depthFrameCount / seconds);
            colorFrameCount = 0;
            depthFrameCount = 0;
            fpsWindowStarted = now;
        }

        private static Dictionary<string, object> BuildPayload()
        {
            var payload = new Dictionary<string, object>
            {
                ["type"] = "frame",
                ["sourceLabel"] = sensor != null ? $"Kinect for Windows {sensor.UniqueKinectId}" : "Kinect v1",
                ["status"] = "online",
                ["colorFps"] = currentColorFps,
                ["depthFps"] = currentDepthFps,
                ["beamAngle"] = latestBeamAngle,
                ["sourceAngle"] = latestSourceAngle,
                ["confidence"] = latestConfidence
            };

            // The latest buffer is re-encoded on every tick whether or not a new frame arrived;
            // the colorFrame key is absent until the first frame is stored.
            if (latestColorPixels != null && latestColorPixels.Length > 0)
            {
                lastColorBase64 = EncodeColorFrame(latestColorPixels);
                payload["colorFrame"] = lastColorBase64;
            }
            else if (!string.IsNullOrEmpty(lastColorBase64))
            {
                payload["colorFrame"] = lastColorBase64;
            }

            if (latestDepthPixels != null && latestDepthPixels.Length > 0)
            {
                lastDepthBase64 = EncodeDepthFrame(latestDepthPixels);
                payload["depthFrame"] = lastDepthBase64;
            }
            else if (!string.IsNullOrEmpty(lastDepthBase64))
            {
                payload["depthFrame"] = lastDepthBase64;
            }

            // Skeleton and message keys are added after the frames, so they appear even when no
            // image data exists.
            payload["skeletons"] = BuildSkeletonPayload();
            payload["message"] = string.Format(CultureInfo.InvariantCulture, "Color {0} fps | Depth {1} fps", currentColorFps, currentDepthFps);

            return payload;
        }

        private static object[] BuildSkeletonPayload()
        {
            // Before the first skeleton frame the payload carries an empty array rather than null.
            if (latestSkeletons == null || latestSkeletons.Length == 0)
            {
                return Array.Empty<object>();
            }

            // Only fully tracked skeletons count, the first two in array order; joints in the
            // Inferred state are still included.
            return latestSkeletons
                .Where(skeleton => skeleton != null && skeleton.TrackingState == SkeletonTrackingState.Tracked)
                .Take(2)
                .Select(skeleton => new
                {
                    tracked = true,
                    joints = TrackedJoints
                        .Select(jointType => skeleton.Joints[jointType])
                        .Where(joint => joint.TrackingState != JointTrackingState.NotTracked)
                        .Select(joint =>
                        {
                            // Maps the 3D joint into 640x480 color pixel space, then divides by
                            // the frame size and clamps to 0..1; e.g. X = 320 gives 0.5 and X =
                            // -20 gives 0.
                            var imagePoint = sensor.CoordinateMapper.MapSkeletonPointToColorPoint(
                                joint.Position,
                                ColorImageFormat.RgbResolution640x480Fps30);

                            return new
                            {
                                x = Clamp(imagePoint.X / 640.0, 0.0, 1.0),
                                y = Clamp(imagePoint.Y / 480.0, 0.0, 1.0)
                            };
                        }).ToArray()
                })
                .Cast<object>()
                .ToArray();
        }

        private static string EncodeColorFrame(byte[] pixels)
        {
            // Format32bppRgb uses four bytes per pixel, matching the sensor's color buffer; at
            // 640x480 both the buffer and the locked area are 1,228,800 bytes.
            using (var bitmap = new Bitmap(640, 480, PixelFormat.Format32bppRgb))
            {
                var data = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.WriteOnly,
                    bitmap.PixelFormat);

                // The Min keeps the copy inside the locked bitmap memory, and Abs covers a
                // negative stride from a bottom-up bitmap.
                Marshal.Copy(pixels, 0, data.Scan0, Math.Min(pixels.Length, Math.Abs(data.Stride) * data.Height));
                bitmap.UnlockBits(data);

                return EncodeBitmap(bitmap, ImageFormat.Jpeg);
            }
        }

        private static string EncodeDepthFrame(DepthImagePixel[] pixels)
        {
            // At 320 pixels of 3 bytes a row is 960 bytes, already a multiple of four, but offsets
            // use the reported stride so padding would still be respected.
            using (var bitmap = new Bitmap(320, 240, PixelFormat.Format24bppRgb))
            {
                var data = bitmap.LockBits(
                    new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                    ImageLockMode.WriteOnly,
                    bitmap.PixelFormat);

                var stride = Math.Abs(data.Stride);
                var bytes = new byte[stride * data.Height];

                for (var y = 0; y < 240; y += 1)
                {
                    for (var x = 0; x < 320; x += 1)
                    {
                        // Indexing assumes the depth array is exactly 320x240, matching the
                        // enabled depth format.
                        var pixel = pixels[y * 320 + x];
                        var depth = pixel.Depth;
                        // Zero means no reading and stays black; otherwise a linear ramp runs from
                        // 255 at 800 mm to 0 at 4000 mm, clamped outside it. E.g. 2400 gives 255 -
                        // 408000/3200 = 255 - 127 = 128 with integer division.
                        byte intensity = depth == 0
                            ? (byte)0
                            : (byte)Math.Max(0, Math.Min(255, 255 - ((depth - 800) * 255 / 3200)));

                        // Writing the same value to all three channels yields gray.
                        var bitmapOffset = y * stride + x * 3;
                        bytes[bitmapOffset] = intensity;
                        bytes[bitmapOffset + 1] = intensity;
                        bytes[bitmapOffset + 2] = intensity;
                    }
                }

                // The whole prepared buffer is copied in one call rather than per pixel.
                Marshal.Copy(bytes, 0, data.Scan0, bytes.Length);
                bitmap.UnlockBits(data);

                // PNG is lossless, so exact intensity values survive for the consumer.
                return EncodeBitmap(bitmap, ImageFormat.Png);
            }
        }

        private static string EncodeBitmap(Bitmap bitmap, ImageFormat format)
        {
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, format);
                // Any format other than PNG is labeled jpeg in the data URI.
                return $"data:image/{(format.Equals(ImageFormat.Png) ? "png" : "jpeg")};base64,{Convert.ToBase64String(stream.ToArray())}";
            }
        }

        private static double Clamp(double value, double min, double max)
        {
            return Math.Max(min, Math.Min(max, value));
        }

        /// <summary>
        /// Each step has its own try so a failure stopping the timer does not prevent stopping the
        /// sensor; errors are swallowed because this can run twice, once from the Ctrl+C handler
        /// and again from ProcessExit raised by Environment.Exit.
        /// </summary>
        private static void Shutdown()
        {
            try
            {
                broadcastTimer?.Stop();
                broadcastTimer?.Dispose();
            }
            catch
            {
            }

            try
            {
                if (sensor != null)
                {
                    sensor.ColorFrameReady -= OnColorFrameReady;
                    sensor.DepthFrameReady -= OnDepthFrameReady;
                    sensor.SkeletonFrameReady -= OnSkeletonFrameReady;

                    // Stop is called only on a running sensor, so a repeat call skips it.
                    if (sensor.IsRunning)
                    {
                        sensor.Stop();
                    }
                }
            }
            catch
            {
            }
        }
    }
}
