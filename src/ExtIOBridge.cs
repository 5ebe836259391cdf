/*
 * Bridges an ExtIO receiver DLL to a byte stream. It loads the DLL named on the command line,
 * resolves its exports, starts the hardware at a center frequency and registers Receive as the
 * sample callback. Receive checks each block against the pair count StartHW returned, then copies
 * it into a bounded queue, tagged with the current rate, center and a running pair position. On a
 * background thread, WritePackets converts queued blocks to float32 I/Q and writes framed batches
 * to standard output. A second thread reads "CENTER n" lines from standard input, and the main
 * loop retunes, polls rate and LO, and every 10 seconds compares the delivered pair rate with the
 * declared one. The callback, writer and main loop coordinate through shared static fields
 * (blockPairs, tuning, change, rate, center, position), and --self-test and --self-test-contract
 * drive the same paths with synthetic buffers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Collections.Concurrent;
using System.Windows.Forms;

internal class ExtIOBridge
{
  /// <summary>
  /// One copied callback block. It holds the raw bytes in the DLL's sample type, the pair count,
  /// the rate, center and swap flag in force when it was copied, and Position, the index of its
  /// first pair in the running callback counter, which WritePackets uses to detect gaps.
  /// </summary>
  private class Packet {
    public byte[] Bytes; public int Count, Rate, Center, Type; public bool Swap;
    public long Position;
  }
  /// <summary>
  /// Signature of the DLL's data and status callback; a negative count marks a status event rather
  /// than a data block, as handled in Receive.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  private delegate int Callback(int count, int status, float offset, IntPtr data);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  [return: MarshalAs(UnmanagedType.I1)]
  private delegate bool Init(StringBuilder name, StringBuilder model,
    ref int type);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  [return: MarshalAs(UnmanagedType.I1)]
  private delegate bool Open();

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate void SetCallback(Callback callback);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate int Start(int hz);

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate void VoidFn();

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate int GetInt();

  [UnmanagedFunctionPointer(CallingConvention.StdCall)]
  private delegate int GetSrate(int index, out double value);

  /// <summary>
  /// SetLastError lets Main read the Win32 error through Marshal.GetLastWin32Error when loading
  /// fails.
  /// </summary>
  [DllImport("kernel32", EntryPoint="LoadLibrary", SetLastError=true, CharSet=CharSet.Unicode)]
  private static extern IntPtr LoadLibrary(string name);

  [DllImport("kernel32", CharSet=CharSet.Ansi)]
  private static extern IntPtr GetProcAddress(IntPtr h, string name);

  [DllImport("kernel32", EntryPoint="SetDllDirectory", CharSet=CharSet.Unicode)]
  private static extern bool SetDllDirectory(string name);

  /// <summary>
  /// Pair count at which WritePackets stops growing a batch; it is a whole multiple of the 512-pair
  /// blocks the self-test uses.
  /// </summary>
  private const int BatchSamples = 32768;
  /// <summary>
  /// Bounded to 4096 packets; Receive uses TryAdd without waiting, so a full collection drops the
  /// block instead of blocking the DLL's thread.
  /// </summary>
  private static readonly BlockingCollection<Packet> packets =
    new BlockingCollection<Packet>(4096);
  /// <summary>
  /// Makes the limit check and enqueue in Receive one step with respect to the decrement in Take,
  /// keeping queuedSamples consistent.
  /// </summary>
  private static readonly object queueLock = new object();
  private static GetInt getSrateIndex;
  private static GetSrate getSrate;
  /// <summary>
  /// reportedRate is the last GetHWSR value and extendedRate the validated ExtIoGetSrates value or
  /// 0; both feed only the clock log.
  /// </summary>
  private static int reportedRate, extendedRate;
  private static long callbackCalls, rawCallbackCount;
  /// <summary>
  /// loggedCallbackCount starts at -1 so the first data block prints the contract line; afterwards
  /// a line is printed only when the raw count changes.
  /// </summary>
  private static int lastCallbackCount, loggedCallbackCount = -1;
  /// <summary>
  /// Pairs per block as returned by StartHW; it stays 0 until then, which makes Receive ignore data
  /// arriving before StartHW returns.
  /// </summary>
  private static volatile int blockPairs;
  private static int badClockWindows;
  private static string fatalError;
  private static IntPtr lib;
  /// <summary>
  /// tuning starts true so nothing is queued until Main has read back rate and center after
  /// StartHW.
  /// </summary>
  private static volatile bool quit, tuning = true;
  /// <summary>
  /// change is set to 1 by status callbacks and cleared by the main loop after it re-reads rate and
  /// LO; while it is set, data blocks are dropped.
  /// </summary>
  private static int change, sampleType;
  private static volatile int rate, center;
  private static volatile bool swap;
  private static Callback callback;
  private static GetInt getRate, getLO;
  private static Start setLO;
  /// <summary>
  /// Total pairs that passed the block-size check, dropped ones included, so it measures the
  /// delivery rate and gives each packet its position.
  /// </summary>
  private static long position;
  private static int requestedCenter;
  /// <summary>
  /// queuedSamples counts pairs now in packets; droppedSamples counts pairs discarded during
  /// tuning, after a status change or because the queue was full.
  /// </summary>
  private static long queuedSamples, droppedSamples;

  /// <summary>
  /// Only the first message is kept and printed; later calls just set quit again, which ends the
  /// main loop and makes Main return 1.
  /// </summary>
  private static void Fail(string message) {
    if (Interlocked.CompareExchange(ref fatalError, message, null) == null)
      Console.Error.WriteLine("[error] " + message);
    quit = true;
  }

  /// <summary>
  /// Compares one window's pair count with the declared rate and fails after three consecutive
  /// windows outside 0.8 to 1.2 of it. Windows shorter than 5 s, or measured at a rate other than
  /// the current one, reset the streak. Example at 1920000: 38400000 pairs in 10 s gives a ratio of
  /// 2.0, which counts as bad, while 19200000 gives 1.0 and resets the count to 0.
  /// </summary>
  private static bool CheckClock(double seconds, long pairs, int windowRate) {
    if (windowRate != rate || seconds < 5.0) {
      badClockWindows = 0;
      return false;
    }
    double measured = pairs / seconds / rate;
    badClockWindows = measured < 0.8 || measured > 1.2 ? badClockWindows + 1 : 0;
    if (badClockWindows >= 3) {
      Fail("IQ_RATE_MISMATCH declared=" + rate + " measured_complex_sps=" +
        (pairs / seconds).ToString("F1", CultureInfo.InvariantCulture) +
        " block_pairs=" + blockPairs + " raw_count=" + lastCallbackCount +
        "; stopped after 3 consecutive clock windows");
      return true;
    }
    return false;
  }

  /// <summary>
  /// Prefers the optional ExtIoGetSrates value at the current index. It is used only if the index
  /// is non-negative, the call returns 0 and the value lies between 6000 and 8e6 Hz; otherwise
  /// GetHWSR is returned.
  /// </summary>
  private static int ReadRate() {
    reportedRate = getRate(); extendedRate = 0;
    if (getSrateIndex != null && getSrate != null) {
      int index = getSrateIndex(); double value;
      if (index >= 0 && getSrate(index, out value) == 0 &&
          value >= 6000 && value <= 8e6)
        extendedRate = (int)Math.Round(value);
    }
    return extendedRate > 0 ? extendedRate : reportedRate;
  }

  /// <summary>
  /// Looks up an export by its plain name, then by stdcall-decorated names with 0, 4, 8 or 12
  /// argument bytes; a missing required export throws and a missing optional one yields null.
  /// </summary>
  private static T Fn<T>(string name, bool required = true) where T : class {
    IntPtr address = GetProcAddress(lib, name);
    if (address == IntPtr.Zero)
      foreach (int argBytes in new[] { 0, 4, 8, 12 }) {
        address = GetProcAddress(lib, "_" + name + "@" + argBytes);
        if (address != IntPtr.Zero) break;
      }
    if (address == IntPtr.Zero) {
      if (required) throw new Exception("ExtIO export: " + name);
      return null;
    }
    return Marshal.GetDelegateForFunctionPointer(address, typeof(T)) as T;
  }

  private static int Receive(int reportedCount, int status,
      float offset, IntPtr ptr) {
    if (reportedCount < 0) {
      if (status == 100 || status == 101 || status == 104)
        Interlocked.Exchange(ref change, 1);
      if (status == 116) swap = true;
      if (status == 117) swap = false;
      return 0;
    }
    if (quit || reportedCount <= 0 || ptr == IntPtr.Zero) return 0;
    Interlocked.Increment(ref callbackCalls);
    lastCallbackCount = reportedCount;
    Interlocked.Add(ref rawCallbackCount, reportedCount);
    int pairCount = blockPairs;
    if (pairCount <= 0) return 0;
    if (reportedCount != pairCount && reportedCount != pairCount * 2) {
      Fail("IQ_BLOCK_MISMATCH block_pairs=" + pairCount + " raw_count=" +
        reportedCount + "; buffer not read");
      return 0;
    }
    if (Interlocked.Exchange(ref loggedCallbackCount, reportedCount) !=
        reportedCount)
      Console.Error.WriteLine("[contract] block_pairs=" + pairCount +
        " raw_count=" + reportedCount + " interpretation=" +
        (reportedCount == pairCount ? "IQ_pairs" : "scalar_I_plus_Q") +
        " copied_pairs=" + pairCount);
    // The position is reserved before the drop checks, so a dropped block still leaves a gap that
    // Contiguous detects later.
    long firstPair = Interlocked.Add(ref position, pairCount) - pairCount;
    if (tuning || Interlocked.CompareExchange(ref change, 0, 0) != 0) {
      Interlocked.Add(ref droppedSamples, pairCount);
      return 0;
    }
    try {
      // Bytes per scalar: 2 for type 3, 3 for packed type 5, 1 for the 8-bit types 9 and 10, and 4
      // otherwise.
      int bytesPerSample = sampleType == 3 ? 2 : sampleType == 5 ? 3 :
        (sampleType == 9 || sampleType == 10) ? 1 : 4;
      bool queued;
      lock (queueLock) {
        // Caps the queue at half a second of samples, but always admits at least one block, so a
        // block larger than rate/2 still passes into an empty queue. Example at 1920000: the limit
        // is 960000, so 1875 blocks of 512 fit and the 1876th is dropped.
        if (queuedSamples + pairCount > Math.Max(rate / 2, pairCount)) {
          Interlocked.Add(ref droppedSamples, pairCount);
          return 0;
        }
        // Only pairCount pairs are copied, even when the raw count is doubled, so bytes past the
        // block are never read.
        byte[] copy = new byte[pairCount * 2 * bytesPerSample];
        Marshal.Copy(ptr, copy, 0, copy.Length);
        queued = packets.TryAdd(new Packet {
          Bytes = copy, Count = pairCount, Rate = rate, Center = center,
          Position = firstPair, Type = sampleType, Swap = swap });
        if (queued) queuedSamples += pairCount;
      }
      if (!queued) Interlocked.Add(ref droppedSamples, pairCount);
    } catch (Exception x) { Console.Error.WriteLine(x.Message); quit = true; }
    return 0;
  }

  /// <summary>
  /// Waits up to timeout ms and removes the packet's pairs from queuedSamples; returns null on
  /// timeout.
  /// </summary>
  private static Packet Take(int timeout) {
    Packet p;
    if (!packets.TryTake(out p, timeout)) return null;
    lock (queueLock) queuedSamples -= p.Count;
    return p;
  }

  /// <summary>
  /// Turns each scalar into a float32 according to the sample type. 16- and 32-bit signed values
  /// are divided by their full scale, types 5 and 6 by 2^23 (type 5 sign-extended from 3 bytes),
  /// unsigned 8-bit values are centred on 127.5, and type 7 is taken as is. Example for type 3:
  /// bytes 0 and 128 give -32768, which becomes -1.
  /// </summary>
  private static byte[] ConvertIQ(Packet p) {
    int bytesPerSample = p.Type == 3 ? 2 : p.Type == 5 ? 3 :
      (p.Type == 9 || p.Type == 10) ? 1 : 4;
    float[] floats = new float[p.Count * 2];
    byte[] data = p.Bytes;
    for (int i = 0; i < floats.Length; i++) {
      int o = i * bytesPerSample; float value;
      switch (p.Type) {
      case 3: value = BitConverter.ToInt16(data, o) / 32768f; break;
      case 5: int v24 = data[o] | data[o + 1] << 8 | data[o + 2] << 16;
        if ((v24 & 0x800000) != 0) v24 |= unchecked((int)0xff000000);
        value = v24 / 8388608f; break;
      case 6: value = BitConverter.ToInt32(data, o) / 8388608f; break;
      case 7: value = BitConverter.ToSingle(data, o); break;
      case 9: value = (data[o] - 127.5f) / 128f; break;
      case 10: value = (sbyte)data[o] / 128f; break;
      case 11: value = BitConverter.ToInt32(data, o) / 2147483648f; break;
      default: throw new Exception("IQ sample type");
      }
      floats[p.Swap ? i ^ 1 : i] = value;
    }
    byte[] iq = new byte[floats.Length * 4];
    Buffer.BlockCopy(floats, 0, iq, 0, iq.Length);
    return iq;
  }

  /// <summary>
  /// Two packets share a batch only when rate and center match and no pairs are missing between
  /// them; a retune or a dropped block therefore starts a new batch header.
  /// </summary>
  private static bool Contiguous(Packet a, Packet b) {
    return a.Rate == b.Rate && a.Center == b.Center &&
      a.Position + a.Count == b.Position;
  }

  /// <summary>
  /// Write-only wrapper that forwards writes and flushes but not disposal, so WritePackets can
  /// dispose its BinaryWriter without closing the self-test's MemoryStream.
  /// </summary>
  private class NonClosingStream : Stream {
    private readonly Stream stream;
    public NonClosingStream(Stream s) { stream = s; }
    public override bool CanRead { get { return false; } }
    public override bool CanSeek { get { return false; } }
    public override bool CanWrite { get { return true; } }
    public override long Length { get { return stream.Length; } }
    public override long Position {
      get { return stream.Position; }
      set { throw new NotSupportedException(); }
    }
    public override void Flush() { stream.Flush(); }
    public override void Write(byte[] b, int o, int n) {
      stream.Write(b, o, n);
    }
    public override int Read(byte[] b, int o, int n) {
      throw new NotSupportedException();
    }
    public override long Seek(long o, SeekOrigin origin) {
      throw new NotSupportedException();
    }
    public override void SetLength(long n) { throw new NotSupportedException(); }
  }

  /// <summary>
  /// Gathers contiguous packets for up to 20 ms or until the batch reaches BatchSamples pairs. It
  /// then writes a 28-byte header (magic, pair count, rate, center as a double, first pair
  /// position) followed by the float32 I/Q payload at 8 bytes per pair. A packet that is not
  /// contiguous is held back and starts the next batch.
  /// </summary>
  private static void WritePackets(Stream stream) {
    Packet held = null;
    // The loop keeps running after quit until the queue is empty and no packet is held; disposing
    // the writer closes the stream.
    using (BinaryWriter w = new BinaryWriter(stream)) while (!quit || packets.Count > 0 || held != null) {
      Packet first = held ?? Take(20);
      held = null;
      if (first == null) continue;
      var batch = new System.Collections.Generic.List<Packet> { first };
      Packet last = first; int count = first.Count;
      Stopwatch wall = Stopwatch.StartNew();
      while (count < BatchSamples && wall.ElapsedMilliseconds < 20) {
        Packet p = Take(1);
        // Before quit, an empty poll keeps waiting within the 20 ms window; after quit it ends the
        // batch at once.
        if (p == null) { if (quit) break; else continue; }
        if (!Contiguous(last, p)) { held = p; break; }
        batch.Add(p); count += p.Count; last = p;
      }
      // Read back as a little-endian int32, these four bytes are the value 0x51495952 that
      // SelfTest checks.
      w.Write(new byte[] { 82, 89, 73, 81 });
      w.Write(count); w.Write(first.Rate); w.Write((double)first.Center);
      w.Write(first.Position);
      foreach (Packet p in batch) w.Write(ConvertIQ(p));
      w.Flush();
    }
  }

  /// <summary>
  /// Sets tuning so Receive drops blocks during the retune, then takes the center from GetHWLO
  /// rather than from the request; tuning is cleared even if a DLL call throws.
  /// </summary>
  private static void Tune(int hz) {
    if (setLO == null)
      throw new Exception("ExtIO export SetHWLO is required to set the IQ center");
    tuning = true; try {
      int status = setLO(hz), actual = getLO();
      if (actual <= 0) throw new Exception("ExtIO GetHWLO: " + actual);
      center = actual;
      Console.Error.WriteLine("[tune] requested=" + hz + " actual=" + center +
        " result=" + status);
    } finally { tuning = false; }
  }

  /// <summary>
  /// Serves SelfTest as ExtIoGetSrates: it reports 3.84e6 Hz with status 0 for any index.
  /// </summary>
  private static int TestSrates(int index, out double value) {
    value = 3.84e6; return 0;
  }

  private static void ContractTest() {
    tuning = false; center = 14090000;
    foreach (int block in new[] { 512, 1024 })
    foreach (int scalars in new[] { 1, 2 }) {
      blockPairs = block; position = 0;
      byte[] poisoned = new byte[block * 8];
      for (int i = 0; i < block; i++) {
        byte[] I = BitConverter.GetBytes((short)(i % 1000));
        byte[] Q = BitConverter.GetBytes(unchecked((short)(-i % 1000)));
        Buffer.BlockCopy(I, 0, poisoned, i * 4, 2);
        Buffer.BlockCopy(Q, 0, poisoned, i * 4 + 2, 2);
      }
      for (int i = block * 4; i < poisoned.Length; i++) poisoned[i] = 127;
      for (int cse = 0; cse < 2; cse++) {
        sampleType = 3; swap = false; rate = 1920000;
        IntPtr p = Marshal.AllocHGlobal(poisoned.Length);
        try {
          Marshal.Copy(poisoned, 0, p, poisoned.Length);
          Receive(block * scalars, 0, 0, p);
          Packet x = Take(0);
          if (x == null || x.Count != block ||
              x.Bytes.Length != block * 4 || x.Position != cse * block)
            throw new Exception("ExtIO pair/scalar contract");
          byte[] converted = ConvertIQ(x);
          if (converted.Length != block * 8 ||
              BitConverter.ToSingle(converted, (block - 1) * 8) !=
              (block - 1) % 1000 / 32768f)
            throw new Exception("Adjacent poison included in IQ");
        } finally { Marshal.FreeHGlobal(p); }
        // 1920000/512 = 3750 and 1920000/1024 = 1875, so both block sizes divide the test rate
        // exactly.
        if (block * (1920000 / block) != 1920000)
          throw new Exception("Pair sample clock");
      }
    }
    blockPairs = 0; long before = position;
    // With blockPairs at 0 the call must neither advance position nor queue anything, and the
    // non-null pointer is never read.
    Receive(1024, 0, 0, new IntPtr(1));
    if (position != before || packets.Count != 0)
      throw new Exception("Read before StartHW returned");
    blockPairs = 512; Receive(-1, 100, 0, IntPtr.Zero);
    if (change != 1) throw new Exception("Status callback");
    change = 0;
    TextWriter redirected = Console.Error;
    // Error output is captured so the expected failure messages below do not reach the real error
    // stream.
    Console.SetError(new StringWriter());
    try {
      // 768 is neither 512 nor 1024, so Receive must fail and set quit without reading the
      // pointer.
      Receive(768, 0, 0, new IntPtr(1));
      if (!quit || fatalError == null || packets.Count != 0)
        throw new Exception("Unknown buffer size accepted");
      quit = false; fatalError = null; rate = 1920000; badClockWindows = 0;
      // 38400000 pairs in 10 s is twice 1920000 and starts a streak of 1; 19200000 then matches
      // exactly and resets it to 0.
      if (CheckClock(10, 38400000, rate) || CheckClock(10, 19200000, rate))
        throw new Exception("Transient clock mismatch");
      if (badClockWindows != 0 || quit)
        throw new Exception("Transient clock mismatch");
      // Three windows at twice the rate: the first two return false and the third fails.
      CheckClock(10, 38400000, rate);
      if (CheckClock(10, 38400000, rate) || quit)
        throw new Exception("Clock stopped too soon");
      if (!CheckClock(10, 38400000, rate) || !quit)
        throw new Exception("Persistent clock not stopped");
      quit = false; fatalError = null; badClockWindows = 0;
      // A window measured at a rate other than the current one resets the streak instead of
      // counting toward it.
      if (CheckClock(10, 38400000, 960000) || badClockWindows != 0)
        throw new Exception("Mixed rate clock window");
    } finally { Console.SetError(redirected); }
  }

  /// <summary>
  /// Checks rate readback, every accepted sample type with and without swap and with pair and
  /// scalar counts, the contract tests, batch boundaries, the queue limit and the wire framing. Any
  /// failure throws; on success it prints a summary and returns 0.
  /// </summary>
  private static int SelfTest() {
    getRate = delegate { return 1920000; };
    getSrateIndex = delegate { return 0; };
    getSrate = new GetSrate(TestSrates);
    if (ReadRate() != 3840000 || reportedRate != 1920000)
      throw new Exception("Extended sample rate readback");
    getSrateIndex = delegate { return -1; };
    if (ReadRate() != 1920000) throw new Exception("Legacy sample rate fallback");
    getSrateIndex = null; getSrate = null;
    int[] types = { 3, 5, 6, 7, 9, 10, 11 };
    byte[][] data = new byte[7][];
    // Each entry holds one pair encoding I = -1 and Q = 0.5 in its type; for unsigned type 9 the
    // bytes 0 and 255 give -0.99609375 and 0.99609375 instead.
    data[0] = new byte[] { 0, 128, 0, 64 };
    data[1] = new byte[] { 0, 0, 128, 0, 0, 64 };
    data[2] = new byte[] { 0, 0, 128, 255, 0, 0, 64, 0 };
    data[3] = new byte[] { 0, 0, 128, 191, 0, 0, 0, 63 };
    data[4] = new byte[] { 0, 255 }; data[5] = new byte[] { 128, 64 };
    data[6] = new byte[] { 0, 0, 0, 128, 0, 0, 0, 64 };
    for (int i = 0; i < types.Length; i++) {
      sampleType = types[i]; rate = 48000; center = 14090000; tuning = false;
      blockPairs = 1;
      IntPtr p = Marshal.AllocHGlobal(data[i].Length);
      try {
        Marshal.Copy(data[i], 0, p, data[i].Length);
        foreach (bool swapped in new[] { false, true })
        foreach (int count in new[] { 1, 2 }) {
          swap = swapped; Receive(count, 0, 0, p);
          Packet pack = Take(0);
          if (pack == null) throw new Exception("No IQ packet");
          pack.Bytes = ConvertIQ(pack);
          // With swap on, the first input scalar lands at byte 4, so the check reads it from
          // there.
          float I = BitConverter.ToSingle(pack.Bytes, swapped ? 4 : 0);
          float Q = BitConverter.ToSingle(pack.Bytes, swapped ? 0 : 4);
          float expectI = sampleType == 9 ? -0.99609375f : -1f;
          float expectQ = sampleType == 9 ? 0.99609375f : 0.5f;
          if (I != expectI || Q != expectQ || pack.Count != 1 ||
              pack.Rate != 48000 || pack.Center != 14090000)
            throw new Exception("IQ format " + sampleType);
        }
      } finally { Marshal.FreeHGlobal(p); }
    }
    ContractTest();
    Packet first = new Packet { Rate = 1920000, Center = 14090000, Position = 0,
      Count = 512 }, second = new Packet { Rate = 1920000, Center = 14090000,
      Position = 512, Count = 512 };
    if (!Contiguous(first, second)) throw new Exception("Contiguous batch");
    second.Position = 1024;
    if (Contiguous(first, second)) throw new Exception("Lost samples hidden");
    second.Position = 512; second.Center = 21090000;
    if (Contiguous(first, second)) throw new Exception("Center boundary hidden");
    // Resets counters so the queue-limit and wire checks start at position 0 with an empty queue.
    rate = 1920000; sampleType = 3; swap = false; position = 0; droppedSamples = 0;
    blockPairs = 512;
    IntPtr large = Marshal.AllocHGlobal(512 * 4);
    try {
      // Sends 1876 blocks of 512 against the 960000-pair limit: 1875 are queued (exactly 960000)
      // and the last is dropped. Only counts are checked, not the buffer contents.
      for (int i = 0; i < 1876; i++) Receive(512, 0, 0, large);
    }
    finally { Marshal.FreeHGlobal(large); }
    if (queuedSamples != 960000 || droppedSamples != 512)
      throw new Exception("Sample-duration queue limit");
    // quit is set first so WritePackets drains the queue and returns instead of waiting.
    quit = true;
    using (MemoryStream wire = new MemoryStream()) {
      WritePackets(new NonClosingStream(wire));
      wire.Position = 0;
      using (BinaryReader r = new BinaryReader(wire)) {
        long total = 0; int batches = 0;
        while (wire.Position < wire.Length) {
          if (r.ReadInt32() != 0x51495952) throw new Exception("Wire magic");
          int count = r.ReadInt32(), outputRate = r.ReadInt32();
          double wireCenter = r.ReadDouble();
          long wirePosition = r.ReadInt64();
          if (wirePosition != total || outputRate != 1920000 ||
              count < 512 || count > BatchSamples || wireCenter != 14090000)
            throw new Exception("Wire batch metadata");
          if (r.ReadBytes(count * 8).Length != count * 8)
            throw new Exception("Wire payload");
          total += count; batches++;
        }
        // 960000 pairs in batches of at most 32768 give 30 batches (29 full ones plus 9728 pairs),
        // well under 100.
        if (total != 960000 || batches >= 100) throw new Exception("Wire batch total");
      }
    }
    quit = false;
    Console.WriteLine("ExtIO pair/scalar contract, startup race, clock guard, queue/boundaries and sample formats OK (16/24/24-in-32/float/U8/S8/32, IQ swap)");
    return 0;
  }

  /// <summary>
  /// Takes the DLL path and the center in Hz, or a self-test flag. The order is fixed: load,
  /// resolve exports, InitHW for the sample type, SetCallback, OpenHW, optional ShowGUI, StartHW,
  /// then read back rate and LO before tuning is cleared. Returns 0 on a clean stop and 1 after an
  /// exception or a fatal error; the finally block stops and closes only what was started or
  /// opened.
  /// </summary>
  [STAThread]
  private static int Main(string[] args) {
    VoidFn stop = null, close = null;
    Thread writer = null;
    bool opened = false, started = false;
    try {
      if (args.Length == 1 && args[0] == "--self-test") return SelfTest();
      if (args.Length == 1 && args[0] == "--self-test-contract") {
        ContractTest();
        Console.WriteLine("ExtIO pair/scalar contract OK");
        return 0;
      }
      if (args.Length != 2) throw new Exception("ExtIO DLL, center Hz");
      string file = Path.GetFullPath(args[0]);
      center = int.Parse(args[1]);
      Console.Error.WriteLine("[phase] DLL load: " + file);
      // Pointing the DLL search path at the plugin's folder lets its dependent DLLs load from
      // there.
      SetDllDirectory(Path.GetDirectoryName(file));
      lib = LoadLibrary(file);
      if (lib == IntPtr.Zero) {
        int error = Marshal.GetLastWin32Error();
        throw new Win32Exception(error, "LoadLibrary (" + error + "): " +
          new Win32Exception(error).Message + "; DLL or dependent driver/runtime");
      }
      var initFn = Fn<Init>("InitHW", true);
      var openFn = Fn<Open>("OpenHW", true);
      stop = Fn<VoidFn>("StopHW", true);
      close = Fn<VoidFn>("CloseHW", true);
      getRate = Fn<GetInt>("GetHWSR", true);
      getLO = Fn<GetInt>("GetHWLO", true);
      setLO = Fn<Start>("SetHWLO", false);
      getSrateIndex = Fn<GetInt>("ExtIoGetActualSrateIdx", false);
      getSrate = Fn<GetSrate>("ExtIoGetSrates", false);
      StringBuilder productName = new StringBuilder(256),
        model = new StringBuilder(256);
      Console.Error.WriteLine("[phase] InitHW");
      if (!initFn(productName, model, ref sampleType)) throw new Exception("InitHW");
      if (Array.IndexOf(new[] { 3, 5, 6, 7, 9, 10, 11 }, sampleType) < 0)
        throw new Exception("ExtIO IQ sample type: " + sampleType);
      // Kept in a static field so the delegate handed to native code stays reachable while the DLL
      // may call it.
      callback = Receive;
      Fn<SetCallback>("SetCallback", true)(callback);
      Console.Error.WriteLine("[phase] OpenHW");
      if (!openFn()) throw new Exception("OpenHW");
      opened = true;
      Console.Error.WriteLine("[phase] Hardware open: " + productName + " / " +
        model + " type=" + sampleType);
      VoidFn show = Fn<VoidFn>("ShowGUI", false);
      if (show != null) show();
      rate = ReadRate();
      int receiveCenter = center, hardwareCenter = getLO();
      // A non-positive center argument means the LO the hardware already reports is used.
      if (receiveCenter <= 0 && hardwareCenter > 0) receiveCenter = hardwareCenter;
      // Blocks delivered between StartHW and the readback below are dropped, because rate and
      // center are not yet known.
      tuning = true;
      Console.Error.WriteLine("[phase] StartHW center=" + receiveCenter);
      int startedPairs = Fn<Start>("StartHW", true)(receiveCenter);
      started = true;
      if (startedPairs <= 0 || startedPairs > 1048576)
        throw new Exception("StartHW invalid IQ pair count: " + startedPairs);
      // Setting blockPairs is what lets Receive start accepting data; until then it returns early.
      blockPairs = startedPairs;
      rate = ReadRate(); hardwareCenter = getLO();
      if (hardwareCenter > 0) center = hardwareCenter;
      tuning = false;
      if (rate < 6000 || rate > 8000000)
        throw new Exception("ExtIO sample rate: " + rate);
      Console.Error.WriteLine("[phase] IQ receive start rate=" + rate + " block=" +
        startedPairs + " center=" + center);
      (writer = new Thread(delegate() {
        try { WritePackets(Console.OpenStandardOutput()); }
        catch (Exception x) { Console.Error.WriteLine("[error] IQ pipe: " + x.Message); quit = true; }
      }) { IsBackground = true }).Start();
      new Thread(delegate() {
        try {
          string line;
          // Only "CENTER n" with a positive n is acted on and other lines are ignored; end of
          // input sets quit and stops the bridge.
          while ((line = Console.ReadLine()) != null) {
            int value;
            if (line.StartsWith("CENTER ") &&
                int.TryParse(line.Substring(7), out value) && value > 0)
              Interlocked.Exchange(ref requestedCenter, value);
          }
        } catch {}
        quit = true;
      }) { IsBackground = true }.Start();

      Stopwatch poll = Stopwatch.StartNew(), clock = Stopwatch.StartNew();
      long clockPosition = Interlocked.Read(ref position);
      int clockRate = rate, lastRateCount = 0, clockRateCount = 0;
      while (!quit) {
        // Pumps window messages on this STA thread so windows created by the DLL, such as through
        // ShowGUI, are serviced.
        Application.DoEvents();
        // The command is taken and zeroed in one step, so one arriving during Tune is kept for the
        // next pass; only the latest unread command is applied.
        int cmd = Interlocked.Exchange(ref requestedCenter, 0);
        if (cmd > 0) Tune(cmd);
        // Rate and LO are re-read at once after a status event and otherwise every 500 ms;
        // clearing change here lets Receive queue again.
        if (Interlocked.Exchange(ref change, 0) != 0 ||
            poll.ElapsedMilliseconds >= 500) {
          int actualRate = ReadRate(); hardwareCenter = getLO();
          if (actualRate < 6000 || actualRate > 8000000 || hardwareCenter <= 0)
            throw new Exception("Invalid ExtIO rate/center: " + actualRate +
              " / " + hardwareCenter);
          if (actualRate != rate || hardwareCenter != center)
            Console.Error.WriteLine("[state] rate=" + actualRate +
              " center=" + hardwareCenter);
          // Startup race: a declared-rate change clears the clock evidence.
          if (actualRate != rate) clockRateCount++;
          rate = actualRate; center = hardwareCenter;
          poll.Restart();
        }
        // Every 10 s the pairs delivered since the last window are logged and checked against the
        // declared rate.
        if (clock.ElapsedMilliseconds >= 10000) {
          long now = Interlocked.Read(ref position);
          double seconds = clock.Elapsed.TotalSeconds;
          Console.Error.WriteLine("[clock] seconds=" + seconds.ToString("F6",
            CultureInfo.InvariantCulture) + " complex_samples=" +
            (now - clockPosition) + " measured_complex_sps=" +
            ((now - clockPosition) / seconds).ToString("F1",
            CultureInfo.InvariantCulture) + " GetHWSR=" + reportedRate +
            " extended_rate=" + extendedRate + " effective_rate=" +
            rate + " callback_calls=" + Interlocked.Read(ref callbackCalls) +
            " raw_callback_count=" + Interlocked.Read(ref rawCallbackCount) +
            " last_count=" + lastCallbackCount + " block_pairs=" +
            blockPairs + " copied_pairs=" +
            Interlocked.Read(ref position) + " sample_type=" +
            sampleType);
          // If the declared rate changed during the window, 0 is passed so CheckClock resets the
          // streak instead of judging mixed-rate data.
          CheckClock(seconds, now - clockPosition,
            lastRateCount == clockRateCount ? clockRate : 0);
          clockPosition = now; clockRate = rate; lastRateCount = clockRateCount;
          Console.Error.WriteLine("[stream] callback_samples=" +
            Interlocked.Read(ref position) + " dropped_samples=" +
            Interlocked.Read(ref droppedSamples) + " queue_samples=" +
            Interlocked.Read(ref queuedSamples));
          clock.Restart();
        }
        Thread.Sleep(10);
      }
      return fatalError == null ? 0 : 1;
    } catch (Exception x) {
      Console.Error.WriteLine("[error] " + x.ToString());
      return 1;
    } finally {
      quit = true;
      // Stop and close run only for the steps that succeeded, and before the writer is joined.
      if (started && stop != null) stop();
      if (opened && close != null) close();
      // The writer drains the queue once quit is set; waiting for it keeps those samples.
      if (writer != null) writer.Join();
      GC.KeepAlive(callback);
    }
  }
}
