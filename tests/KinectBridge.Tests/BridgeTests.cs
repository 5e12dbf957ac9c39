/*
 * Runs the built KinectBridge and KinectBridgeStdout programs as child processes on temporary
 * recordings, and checks the JSON frames they put out as standard-output lines or WebSocket
 * messages, along with exit codes and HTTP status codes. WriteRecording writes known colour,
 * depth, audio and skeleton files, and Start launches a program with KINECT_RECORDING pointed at
 * them or removed. NextFrameAsync reads messages until one has a counted colour rate, and
 * AssertFrame then decodes that frame's images and checks them. xUnit makes a new instance for
 * each test and calls Dispose after it, which kills that test's processes and deletes its folders.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace KinectBridge.Tests
{
  // Each test starts a built program on a recording that the stand-in sensor plays. One class, so that the tests
  // never run at once: KinectBridge's port is fixed.
  public sealed class BridgeTests : IDisposable
  {
    /// <summary>
    /// The limit for each awaited step (a connect, a line, or a whole NextFrameAsync loop), so a
    /// silent program fails its test with a timeout instead of hanging it.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    // Depths in millimetres at the first pixels of the depth frame, and the grey levels that they must give.
    private static readonly short[] Depths = { 0, 800, 2400, 4000, 5000, 500 };
    /// <summary>
    /// Each grey is read against the depth at the same index. A depth of 0 stays black, 500 and 800
    /// give white, and 4000 and 5000 give black. 2400, halfway between 800 and 4000, gives 128,
    /// which fits grey falling linearly over that span.
    /// </summary>
    private static readonly int[] Greys = { 0, 255, 128, 0, 0, 255 };
    private readonly List<Process> started = new List<Process>();
    private readonly List<string> recordings = new List<string>();

    [Fact]
    public async Task StdoutWritesFrameLines()
    {
      var recording = WriteRecording("");
      var program = Start("KinectBridgeStdout", recording);
      AssertFrame(await NextFrameAsync(() => program.StandardOutput.ReadLineAsync()), recording);
    }

    [Fact]
    public async Task StdoutPutsOutTwoTrackedSkeletonsWithTheirProjectedJoints()
    {
      // Skeletons 0, 2 and 4 are tracked. Skeleton 0 also records HandLeft, and skeleton 4 has
      // only a Head at the image centre.
      var program = Start("KinectBridgeStdout", WriteRecording(string.Join("\n",
        "0 Head 0 0.5 2", "0 ShoulderCenter 0 0.3 2", "0 ShoulderLeft -5 0.3 1", "0 ShoulderRight 5 -0.3 1",
        "0 Spine 0.1 0 2", "0 HipCenter 0 -0.2 2", "0 HandLeft 0.3 0 2",
        "2 Head 0.2 0.4 2.5", "2 Spine -0.2 -0.4 2.5",
        "4 Head 0 0 2")));
      var frame = await NextFrameAsync(() => program.StandardOutput.ReadLineAsync());

      // Three skeletons are tracked but only two are expected, so skeleton 4 must be left out.
      var skeletons = frame.GetProperty("skeletons").EnumerateArray().ToArray();
      Assert.Equal(2, skeletons.Length);
      Assert.All(skeletons, skeleton => Assert.True(skeleton.GetProperty("tracked").GetBoolean()));
      var joints = skeletons.Select(skeleton => skeleton.GetProperty("joints").EnumerateArray()
        .Select(joint => (joint.GetProperty("x").GetDouble(), joint.GetProperty("y").GetDouble())).ToArray()).ToArray();
      // Head, ShoulderCenter, ShoulderLeft and ShoulderRight off the image, Spine, HipCenter; then Head, Spine.
      Assert.Equal(new[] { (320, 107), (320, 160), (0, 81), (640, 399), (347, 240), (320, 293) }
        .Select(pixel => (pixel.Item1 / 640.0, pixel.Item2 / 480.0)), joints[0]);
      // For skeleton 2, Head (0.2, 0.4, 2.5) gives 320 + 42.49 and 240 − 84.98, so (362, 155).
      // Spine mirrors it to (278, 325).
      Assert.Equal(new[] { (362 / 640.0, 155 / 480.0), (278 / 640.0, 325 / 480.0) }, joints[1]);
    }

    [Fact]
    public async Task BridgeServesFramesToEachWebSocketClient()
    {
      // HandLeft (−0.5, 0, 2) projects to 320 − 132.79, about 187 across, on the centre row 240.
      // This gives its expected x of 187/640 and z of 0.5.
      var recording = WriteRecording("0 Head 0 0.5 2\n0 HandLeft -0.5 0 2\n0 Spine 0.1 0 2");
      await StartBridgeAsync(recording);
      using var first = new ClientWebSocket();
      using var second = new ClientWebSocket();
      var uri = new Uri("ws://127.0.0.1:18465");
      await Task.WhenAll(first.ConnectAsync(uri, CancellationToken.None), second.ConnectAsync(uri, CancellationToken.None)).WaitAsync(Wait);

      var frame = await NextFrameAsync(() => ReceiveAsync(first));
      AssertFrame(frame, recording);
      var skeleton = Assert.Single(frame.GetProperty("skeletons").EnumerateArray().ToArray());
      Assert.True(skeleton.GetProperty("active").GetBoolean());
      // Head and HandLeft, as {x, z}; Spine is not among this bridge's joints.
      Assert.Equal(new[] { new[] { ("x", 0.5), ("z", 107 / 480.0) }, new[] { ("x", 187 / 640.0), ("z", 0.5) } },
        skeleton.GetProperty("joints").EnumerateArray()
          .Select(joint => joint.EnumerateObject().Select(property => (property.Name, property.Value.GetDouble())).ToArray()));
      Assert.Equal("frame", (await NextFrameAsync(() => ReceiveAsync(second))).GetProperty("type").GetString());

      // The first client closes with a normal handshake and the bridge must answer in kind. The
      // second must keep receiving afterwards, so one client leaving does not stop frames to the
      // others.
      await first.CloseAsync(WebSocketCloseStatus.NormalClosure, "done", CancellationToken.None).WaitAsync(Wait);
      Assert.Equal(WebSocketCloseStatus.NormalClosure, first.CloseStatus);
      Assert.Equal("frame", (await NextFrameAsync(() => ReceiveAsync(second))).GetProperty("type").GetString());
    }

    [Fact]
    public async Task BridgeAnswersAPlainRequestOrAnotherSitesPageWith400()
    {
      await StartBridgeAsync(WriteRecording(""));
      using var client = new HttpClient { Timeout = Wait };
      Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("http://127.0.0.1:18465/")).StatusCode);

      // A page from another site is refused; one served from this machine is not.
      foreach (var (origin, accepted) in new[] { ("http://example.com", false), ("http://localhost:8080", true) }) {
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Origin", origin);
        // This keeps the handshake's status code readable after a refused connect. The refusal
        // throws WebSocketException, which is caught so the code can be checked instead.
        socket.Options.CollectHttpResponseDetails = true;
        try { await socket.ConnectAsync(new Uri("ws://127.0.0.1:18465"), CancellationToken.None).WaitAsync(Wait); } catch (WebSocketException) { }
        Assert.Equal(accepted ? HttpStatusCode.SwitchingProtocols : HttpStatusCode.BadRequest, socket.HttpStatusCode);
      }
    }

    [Fact]
    public async Task EachProgramExitsWith2WithoutASensor()
    {
      foreach (var name in new[] { "KinectBridge", "KinectBridgeStdout" }) {
        var program = Start(name, null);
        // Both pipes are drained before waiting for exit, so the program cannot block on a full
        // pipe. The message may come on either stream.
        var output = await Task.WhenAll(program.StandardOutput.ReadToEndAsync(), program.StandardError.ReadToEndAsync()).WaitAsync(Wait);
        await program.WaitForExitAsync().WaitAsync(Wait);
        Assert.Contains("No Kinect sensor connected.", string.Concat(output));
        Assert.Equal(2, program.ExitCode);
      }
    }

    // Checks what every frame carries, from a recording that WriteRecording made.
    private static void AssertFrame(JsonElement frame, string recording)
    {
      Assert.Equal("frame", frame.GetProperty("type").GetString());
      Assert.Equal("online", frame.GetProperty("status").GetString());
      Assert.Equal("Kinect for Windows " + Path.GetFileName(recording), frame.GetProperty("sourceLabel").GetString());
      // audio.txt holds 10 -20 0.75; the confidence of 0.75 is expected as 75.
      Assert.Equal((10d, -20d, 75d), (frame.GetProperty("beamAngle").GetDouble(), frame.GetProperty("sourceAngle").GetDouble(), frame.GetProperty("confidence").GetDouble()));
      var colorFps = frame.GetProperty("colorFps").GetInt32();
      var depthFps = frame.GetProperty("depthFps").GetInt32();
      Assert.True(depthFps > 0);
      Assert.Equal($"Color {colorFps} fps | Depth {depthFps} fps", frame.GetProperty("message").GetString());

      Bitmap Image(string property, string prefix)
      {
        var url = frame.GetProperty(property).GetString();
        Assert.StartsWith(prefix, url);
        return new Bitmap(new MemoryStream(Convert.FromBase64String(url.Substring(prefix.Length))));
      }
      using var color = Image("colorFrame", "data:image/jpeg;base64,");
      var pixel = color.GetPixel(320, 240);
      // WriteRecording stores blue 40, green 120, red 220 in each pixel. The JPEG's centre pixel
      // must come back as red 220, green 120 and blue 40, each within 8 to allow for lossy
      // compression.
      Assert.All(new[] { pixel.R - 220, pixel.G - 120, pixel.B - 40 }, difference => Assert.InRange(difference, -8, 8));
      using var depth = Image("depthFrame", "data:image/png;base64,");
      // The test depths sit at the start of row 0. Each grey is read through the red channel.
      Assert.Equal((320, 240), (depth.Width, depth.Height));
      Assert.Equal(Greys, Enumerable.Range(0, Greys.Length).Select(x => (int)depth.GetPixel(x, 0).R));
    }

    // The first frame whose colour fps has been counted, read one message at a time.
    private static async Task<JsonElement> NextFrameAsync(Func<Task<string>> next)
    {
      // One deadline covers the whole loop: each read gets only the time left, so frames with
      // colorFps 0, which are skipped, cannot stretch the wait past Wait. A null message means the
      // stream ended first.
      var deadline = DateTime.UtcNow + Wait;
      while (true) {
        var message = await next().WaitAsync(deadline - DateTime.UtcNow);
        Assert.NotNull(message);
        var frame = JsonDocument.Parse(message).RootElement;
        if (frame.GetProperty("colorFps").GetInt32() > 0) return frame;
      }
    }

    private static async Task<string> ReceiveAsync(WebSocket socket)
    {
      using var message = new MemoryStream();
      var buffer = new byte[65536];
      WebSocketReceiveResult result;
      // A message can arrive in several fragments, which are appended 64 KiB at a time until
      // EndOfMessage.
      do {
        result = await socket.ReceiveAsync(buffer, CancellationToken.None);
        message.Write(buffer, 0, result.Count);
      } while (!result.EndOfMessage);
      return System.Text.Encoding.UTF8.GetString(message.ToArray());
    }

    // A recording of a uniform colour (red 220, green 120, blue 40), the test depths on a zero depth frame,
    // audio 10 -20 0.75, and the skeletons given.
    private string WriteRecording(string skeletons)
    {
      var folder = Directory.CreateTempSubdirectory("kinect-recording").FullName;
      recordings.Add(folder);
      var color = new byte[640 * 480 * 4];
      for (int i = 0; i < color.Length; i += 4) {
        color[i] = 40;
        color[i + 1] = 120;
        color[i + 2] = 220;
      }
      File.WriteAllBytes(Path.Combine(folder, "color.raw"), color);
      var depth = new byte[320 * 240 * 2];
      // Each test depth goes into the 2-byte slot of pixel i in row 0. The rest of the 320x240
      // frame stays 0, which means unknown.
      for (int i = 0; i < Depths.Length; i++) BitConverter.TryWriteBytes(depth.AsSpan(i * 2), Depths[i]);
      File.WriteAllBytes(Path.Combine(folder, "depth.raw"), depth);
      File.WriteAllText(Path.Combine(folder, "audio.txt"), "10 -20 0.75");
      // An empty string still writes the file, so skeleton frames are raised with no skeleton
      // tracked.
      File.WriteAllText(Path.Combine(folder, "skeletons.txt"), skeletons);
      return folder;
    }

    // Starts a program as built beside its source, on the recording given, or with none.
    private Process Start(string name, string recording)
    {
      var bin = new DirectoryInfo(AppContext.BaseDirectory); // tests/KinectBridge.Tests/bin/<configuration>/net10.0
      // Going five levels up from bin/<configuration>/net10.0 reaches the folder that holds src,
      // and the same configuration and framework folders are then reused. A Debug run therefore
      // starts src/<name>/bin/Debug/net10.0/<name>.dll.
      var dll = Path.Combine(bin.FullName, "../../../../../src", name, "bin", bin.Parent.Name, bin.Name, name + ".dll");
      var info = new ProcessStartInfo("dotnet", new[] { dll }) { RedirectStandardOutput = true, RedirectStandardError = true };
      // This is cleared first so that a KINECT_RECORDING inherited from the test runner cannot
      // give a run without a recording a sensor.
      info.Environment.Remove("KINECT_RECORDING");
      if (recording is not null) info.Environment["KINECT_RECORDING"] = recording;
      var process = Process.Start(info);
      started.Add(process);
      return process;
    }

    private async Task StartBridgeAsync(string recording)
    {
      var bridge = Start("KinectBridge", recording);
      string line;
      // Reads standard output until the bridge announces its listener, so clients connect only
      // once it is up. A null line means the program exited before that.
      do {
        line = await bridge.StandardOutput.ReadLineAsync().WaitAsync(Wait);
        Assert.NotNull(line);
      } while (line != "WebSocket listening on ws://127.0.0.1:18465");
    }

    public void Dispose()
    {
      foreach (var process in started) {
        // Kill(true) ends the whole process tree, and waiting makes sure it has exited before the
        // recording folders are deleted.
        if (!process.HasExited) process.Kill(true);
        process.WaitForExit();
        process.Dispose();
      }
      foreach (var folder in recordings) Directory.Delete(folder, true);
    }
  }
}
