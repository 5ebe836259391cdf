/*
 * These tests run the bridge as a child process under mono and check what it does from outside.
 * Run covers one-shot modes and gathers the exit code, stdout and stderr. The streaming tests use
 * Start, parse binary batches from stdout with Read and finish with Stop. Stop closes stdin,
 * expects exit code 0 and returns stderr so the test can check log lines. Retuning is requested by
 * writing CENTER lines to the bridge's stdin.
 */
using System.Diagnostics;
using System.Text;
using Xunit;

// Runs the built bin/ExtIOBridge.exe under mono as a user does; `make test` builds it and the
// stand-ins first and gives the streaming runs an X display.
public class BridgeTests
{
  // The stand-in receiver's rate, its tone's step per pair (12 kHz at 192 kHz) and amplitude.
  const int Rate = 192000;
  /// <summary>
  /// Amplitude works out to 0.5, and Step to 2π·12000/192000 = π/8 radians per pair.
  /// </summary>
  const double Step = 2 * Math.PI * 12000 / Rate, Amplitude = 16384 / 32768.0;

  static readonly string Root = FindRoot();

  static string FindRoot()
  {
    var dir = new DirectoryInfo(AppContext.BaseDirectory);
    while (!File.Exists(Path.Combine(dir.FullName, "src", "ExtIOBridge.cs"))) dir = dir.Parent;
    return dir.FullName;
  }

  // The bridge is killed after a minute, so a hung run fails its reads instead of the whole suite.
  static Process Start(params string[] args)
  {
    var info = new ProcessStartInfo("mono") {
      WorkingDirectory = Root, RedirectStandardInput = true,
      RedirectStandardOutput = true, RedirectStandardError = true };
    info.ArgumentList.Add("bin/ExtIOBridge.exe");
    foreach (string a in args) info.ArgumentList.Add(a);
    var p = Process.Start(info);
    var timeout = new CancellationTokenSource(60000);
    // Kill throws InvalidOperationException if the process has already exited, and that case is
    // ignored.
    timeout.Token.Register(() => { try { p.Kill(); } catch (InvalidOperationException) {} });
    return p;
  }

  static (int Code, string Output, string Error) Run(params string[] args)
  {
    using var p = Start(args);
    // Closing stdin first means one-shot runs see their input end at once.
    p.StandardInput.Close();
    // Stderr is read asynchronously while stdout is read to its end, so neither pipe can fill and
    // stall the bridge.
    var error = p.StandardError.ReadToEndAsync();
    string output = p.StandardOutput.ReadToEnd();
    p.WaitForExit();
    return (p.ExitCode, output, error.Result);
  }

  record Batch(int Count, int Rate, double Center, long Position, float[] IQ);

  static Batch Read(BinaryReader r)
  {
    Assert.Equal("RYIQ", Encoding.ASCII.GetString(r.ReadBytes(4)));
    int count = r.ReadInt32(), rate = r.ReadInt32();
    double center = r.ReadDouble();
    long position = r.ReadInt64();
    var iq = new float[count * 2];
    for (int i = 0; i < iq.Length; i++) iq[i] = r.ReadSingle();
    return new Batch(count, rate, center, position, iq);
  }

  // Ends standard input, which stops the bridge; what it writes after that is not checked.
  static string Stop(Process p, Task<string> error)
  {
    p.StandardInput.Close();
    // Draining stdout keeps the bridge from blocking on a full pipe before it can exit.
    p.StandardOutput.BaseStream.CopyTo(Stream.Null);
    p.WaitForExit();
    Assert.Equal(0, p.ExitCode);
    return error.Result;
  }

  [Fact]
  public void SelfTestPasses()
  {
    var r = Run("--self-test");
    Assert.Equal(0, r.Code);
    Assert.Contains("sample formats OK", r.Output);
  }

  [Fact]
  public void SelfTestContractPasses()
  {
    var r = Run("--self-test-contract");
    Assert.Equal(0, r.Code);
    Assert.Contains("ExtIO pair/scalar contract OK", r.Output);
  }

  [Fact]
  public void BadInputExitsOneAndSaysWhy()
  {
    foreach (var (args, message) in new[] {
        (new[] { "bin/libextio.so" }, "ExtIO DLL, center Hz"),
        (new[] { "no-such-plugin.so", "14090000" }, "LoadLibrary"),
        (new[] { "bin/libkernel32.so", "14090000" }, "ExtIO export: InitHW") }) {
      var r = Run(args);
      Assert.Equal(1, r.Code);
      Assert.Contains(message, r.Error);
    }
  }

  [Fact]
  public void StreamsTheReceiversToneInContiguousBatches()
  {
    using var p = Start("bin/libextio.so", "14090000");
    var error = p.StandardError.ReadToEndAsync();
    var r = new BinaryReader(p.StandardOutput.BaseStream);
    // A next of -1 marks that no batch has been read yet, so the first batch's position is not
    // checked.
    long next = -1, pairs = 0;
    float lastI = 0, lastQ = 0;
    // Reading stops after at least Rate pairs, which is one second of samples.
    while (pairs < Rate) {
      var b = Read(r);
      Assert.Equal((Rate, 14090000.0), (b.Rate, b.Center));
      if (next >= 0) Assert.Equal(next, b.Position);
      for (int i = 0; i < b.Count; i++) {
        float I = b.IQ[2 * i], Q = b.IQ[2 * i + 1];
        Assert.Equal(Amplitude, Math.Sqrt(I * I + Q * Q), 1e-4);
        // Each pair is the one before it turned by the tone's step.
        if (pairs + i > 0) {
          // Rotation by Step: from (0.5, 0) the next pair should be about (0.462, 0.191). Because
          // lastI and lastQ carry over between batches, continuity is also checked across batch
          // boundaries.
          Assert.Equal(lastI * Math.Cos(Step) - lastQ * Math.Sin(Step), I, 1e-4);
          Assert.Equal(lastI * Math.Sin(Step) + lastQ * Math.Cos(Step), Q, 1e-4);
        }
        (lastI, lastQ) = (I, Q);
      }
      // For example, a batch at position 0 with 4096 pairs means the next batch must start at
      // 4096.
      next = b.Position + b.Count;
      pairs += b.Count;
    }
    Assert.Contains("[phase] IQ receive start rate=192000", Stop(p, error));
  }

  [Fact]
  public void RetunesOnCenterLines()
  {
    using var p = Start("bin/libextio.so", "14090000");
    var error = p.StandardError.ReadToEndAsync();
    var r = new BinaryReader(p.StandardOutput.BaseStream);
    Assert.Equal(14090000, Read(r).Center);
    // The malformed line is sent before the valid one. The single [tune] line checked at the end
    // shows it caused no retune.
    p.StandardInput.WriteLine("CENTER abc");
    p.StandardInput.WriteLine("CENTER 7100000");
    p.StandardInput.Flush();
    int batches = 0;
    double center;
    while ((center = Read(r).Center) == 14090000) Assert.True(++batches < 200);
    Assert.Equal(7100000, center);
    // After the switch, the next five batches must all stay at the new center.
    for (int i = 0; i < 5; i++) Assert.Equal(7100000, Read(r).Center);
    string log = Stop(p, error);
    Assert.Contains("[tune] requested=7100000 actual=7100000", log);
    Assert.Single(log.Split('\n'), l => l.StartsWith("[tune]"));
  }
}
