/*
 * Launches the uploader inside a job object and lets the caller watch and answer its console. The
 * constructor creates the process, assigns it to a job with a limit flag set, and resumes its
 * thread only after that assignment. Capture and TrySend briefly attach this process to the
 * uploader's console, or to another process in the job's console once the root has exited, and
 * read up to 40 rows of the screen. TrySend types a line only when the caller's check approves the
 * snapshot it just read. A static lock serialises these attachments because a process can hold
 * only one console at a time.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

internal sealed class SteamTerminal : IDisposable {
  /// <summary>
  /// Sequential layout matching the startup block that CreateProcessW takes; size is filled from
  /// Marshal.SizeOf so the callee sees the correct length.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] struct Startup {
    public int size; public IntPtr reserved, desktop, title;
    public int x, y, w, h, columns, rows, fill, flags;
    public short show, extra; public IntPtr extraPtr, stdin, stdout, stderr;
  }
  [StructLayout(LayoutKind.Sequential)] struct Proc {
    public IntPtr process, thread; public int pid, tid;
  }
  [StructLayout(LayoutKind.Sequential)] struct Coord { public short x, y; }
  [StructLayout(LayoutKind.Sequential)] struct BufferInfo {
    public Coord size, cursor; public short attributes, left, top, right, bottom; public Coord maximum;
  }
  /// <summary>
  /// Explicit offsets give a 20-byte console input record; down is nonzero for a key press and zero
  /// for its release, and character carries the UTF-16 unit typed.
  /// </summary>
  [StructLayout(LayoutKind.Explicit, Size = 20, CharSet = CharSet.Unicode)] struct KeyEvent {
    [FieldOffset(0)] public short type;
    [FieldOffset(4)] public int down;
    [FieldOffset(8)] public short repeat;
    [FieldOffset(10)] public short key;
    [FieldOffset(12)] public short scan;
    [FieldOffset(14)] public char character;
  }
  readonly SafeWaitHandle handle;
  readonly IntPtr job;
  public readonly int ProcessId;
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern bool CreateProcessW(string exe, StringBuilder command, IntPtr pa, IntPtr ta, bool inherit, uint flags, IntPtr env, string cwd, ref Startup start, out Proc proc);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool CloseHandle(IntPtr p);
  [DllImport("kernel32.dll")]
  static extern uint WaitForSingleObject(SafeWaitHandle p, uint interval);
  [DllImport("kernel32.dll")]
  static extern bool QueryInformationJobObject(IntPtr job, int cls, [Out] byte[] data, int len, IntPtr returned);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool AttachConsole(int pid);
  [DllImport("kernel32.dll")]
  static extern bool FreeConsole();
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
  static extern SafeFileHandle CreateFileW(string name, uint access, uint share, IntPtr sa, uint mode, uint flags, IntPtr template);
  [DllImport("kernel32.dll")]
  static extern bool GetConsoleScreenBufferInfo(SafeFileHandle output, out BufferInfo info);
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  static extern bool ReadConsoleOutputCharacterW(SafeFileHandle output, [Out] char[] chars, uint length, Coord start, out uint count);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern IntPtr CreateJobObject(IntPtr attributes, string name);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool SetInformationJobObject(IntPtr job, int cls, IntPtr info, uint len);
  [DllImport("kernel32.dll", SetLastError = true)]
  static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
  [DllImport("kernel32.dll")]
  static extern bool TerminateJobObject(IntPtr job, uint exit);
  [DllImport("kernel32.dll")]
  static extern bool TerminateProcess(IntPtr process, uint exit);
  [DllImport("kernel32.dll")]
  static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll")]
  static extern bool GetNumberOfConsoleInputEvents(SafeFileHandle input, out uint pending);
  [DllImport("kernel32.dll")]
  static extern bool GetConsoleSelectionInfo([Out] byte[] selection);
  /// <summary>
  /// hidden only sets the startup flags word to 1 and leaves show at 0.
  /// </summary>
  public SteamTerminal(string engine, string args, bool hidden = false) {
    var start = new Startup {
      size = Marshal.SizeOf(typeof(Startup)), flags = hidden ? 1 : 0
    };
    Proc proc;
    // The command line begins with the quoted engine path, because that is what the child sees as
    // its first argument; the working directory is the engine's folder.
    if (!CreateProcessW(engine, new StringBuilder(Program.Quote(engine) + " " + args),
        IntPtr.Zero, IntPtr.Zero, false, 0x00000014, IntPtr.Zero,
        Path.GetDirectoryName(engine), ref start, out proc))
      throw new Win32Exception(Marshal.GetLastWin32Error());
    ProcessId = proc.pid;
    // The process handle now belongs to handle, while the thread handle is closed in the finally
    // block on every path.
    handle = new SafeWaitHandle(proc.process, true);
    job = CreateJobObject(IntPtr.Zero, null);
    try {
      if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
      // The buffer is zeroed so the flag written at offset 16 is the only limit set.
      IntPtr info = Marshal.AllocHGlobal(144);
      try {
        for (int i = 0; i < 144; i++) Marshal.WriteByte(info, i, 0);
        Marshal.WriteInt32(info, 16, 0x00002000); // kill children when the workbench disappears
        if (!SetInformationJobObject(job, 9, info, 144)) throw new Win32Exception(Marshal.GetLastWin32Error());
      } finally { Marshal.FreeHGlobal(info); }
      // ResumeThread runs only after the job assignment succeeds; its 0xffffffff result means
      // failure.
      if (!AssignProcessToJobObject(job, proc.process) || ResumeThread(proc.thread) == 0xffffffff)
        throw new Win32Exception(Marshal.GetLastWin32Error());
    } catch {
      // On any failure the process is terminated and the job handle closed before rethrowing, so
      // no uploader keeps running outside the job.
      TerminateProcess(proc.process, 1); Dispose(); throw;
    } finally { CloseHandle(proc.thread); }
  }
  /// <summary>
  /// A zero-timeout wait that times out means the root process has not exited; once handle is
  /// disposed this is always false.
  /// </summary>
  bool RootRunning { get { return !handle.IsClosed && WaitForSingleObject(handle, 0) == 0x102; } }
  /// <summary>
  /// After the root exits, it queries the job and reports true while the 32-bit value at byte 40 of
  /// the reply is positive.
  /// </summary>
  public bool Running {
    get {
      if (RootRunning) return true;
      var value = new byte[48];
      return !handle.IsClosed && QueryInformationJobObject(job, 1, value, value.Length, IntPtr.Zero) &&
        BitConverter.ToInt32(value, 40) > 0;
    }
  }
  /// <summary>
  /// It tries the root's console first, then the process ids in the job's list: a count at byte 4
  /// and pointer-sized slots from byte 8, capped at 128. Zero ids and the root id are skipped.
  /// After a true result the caller must call FreeConsole.
  /// </summary>
  bool Attach() {
    if (RootRunning && AttachConsole(ProcessId)) return true;
    var value = new byte[8 + 128 * IntPtr.Size];
    if (!QueryInformationJobObject(job, 3, value, value.Length, IntPtr.Zero)) return false;
    int count = Math.Min(128, BitConverter.ToInt32(value, 4));
    for (int i = 0; i < count; i++) {
      int candidate = BitConverter.ToInt32(value, 8 + i * IntPtr.Size);
      if (candidate != 0 && candidate != ProcessId && AttachConsole(candidate)) return true;
    }
    return false;
  }
  static readonly object ConsoleGate = new object();
  static SafeFileHandle Device(string name) {
    return CreateFileW(name, 0xc0000000u, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
  }
  /// <summary>
  /// Returns null on any read failure or a width outside 1 to 1024. Rows run from up to rows-1
  /// above the cursor down to the cursor row; full rows are trimmed and end with a newline, while
  /// the cursor row is read only up to the cursor column, untrimmed. Example: with the cursor at
  /// column 12 of row 50 and rows 40, rows 11 to 50 are read, and only 12 characters come from row
  /// 50.
  /// </summary>
  static string Screen(SafeFileHandle output, int rows) {
    BufferInfo screen;
    if (!GetConsoleScreenBufferInfo(output, out screen) || screen.size.x < 1 || screen.size.x > 1024) return null;
    var result = new StringBuilder();
    var row = new char[screen.size.x];
    int firstRow = Math.Max(0, screen.cursor.y - rows + 1);
    for (int y = firstRow; y <= screen.cursor.y; y++) {
      uint read;
      uint count = (uint)(y == screen.cursor.y ? screen.cursor.x : screen.size.x);
      if (count == 0) { result.Append('\n'); continue; }
      if (!ReadConsoleOutputCharacterW(output, row, count, new Coord { x = 0, y = (short)y }, out read)) return null;
      if (y == screen.cursor.y) result.Append(row, 0, (int)read);
      else result.Append(new string(row, 0, (int)read).TrimEnd()).Append('\n');
    }
    return result.ToString();
  }
  /// <summary>
  /// pending stays -1 when the input queue cannot be read. The devices are disposed before
  /// FreeConsole detaches, even when an exception escapes.
  /// </summary>
  public string Capture(out int pending) {
    pending = -1;
    lock (ConsoleGate) {
      if (!Attach()) return null;
      try {
        using (var output = Device("CONOUT$")) using (var input = Device("CONIN$")) {
          uint count;
          if (!input.IsInvalid && GetNumberOfConsoleInputEvents(input, out count)) pending = (int)count;
          return output.IsInvalid ? null : Screen(output, 40);
        }
      } finally { FreeConsole(); }
    }
  }
  [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError = true)]
  static extern bool WriteConsoleInputW(SafeFileHandle input, [In] KeyEvent[] events, uint count, out uint written);

  /// <summary>
  /// Returns false without typing anything when no console attaches, either device is invalid, a
  /// selection is active, the snapshot is unreadable or prompt rejects it.
  /// </summary>
  public bool TrySend(string line, Func<string, bool> prompt, out string snapshot) {
    snapshot = null;
    lock (ConsoleGate) {
      if (!Attach()) return false;
      try {
        using (var output = Device("CONOUT$")) using (var input = Device("CONIN$")) {
          if (output.IsInvalid || input.IsInvalid) return false;
          // A selected/frozen Windows console can accept input without feeding
          // SteamCMD.  Never inject real answers through that UI state.
          var selection = new byte[16];
          if (GetConsoleSelectionInfo(selection) && BitConverter.ToUInt32(selection, 0) != 0) return false;
          snapshot = Screen(output, 40);
          // Verify against the exact console instance we attached to. Guarding
          // with a stale \\.\CONOUT$ read would happily type the answer after
          // SteamCMD had already exited and Windows had restored the caller's
          // command prompt.  Keep the Unicode text and its paired release
          // atomic, but use scancode 28 for Return: SteamCMD reads scan-code
          // input, while the virtual-key-only Return has no character/scan code.
          if (snapshot == null || !prompt(snapshot)) return false;
          // Each character becomes a press and release pair, followed by a Return pair, so "yes"
          // gives 8 events; only Return carries key 0x0d and scan 0x1c.
          var events = new KeyEvent[(line.Length + 1) * 2];
          for (int i = 0; i <= line.Length; i++) {
            char ch = i == line.Length ? '\r' : line[i];
            short key = ch == '\r' ? (short)0x0d : (short)0;
            short scan = ch == '\r' ? (short)0x1c : (short)0;
            events[2 * i] = new KeyEvent { type = 1, down = 1, repeat = 1, key = key, scan = scan, character = ch };
            events[2 * i + 1] = new KeyEvent { type = 1, repeat = 1, key = key, scan = scan, character = ch };
          }
          // An incomplete write throws instead of returning false because part of the answer may
          // already be typed, and the array is cleared afterwards so the answer does not linger in
          // memory.
          try {
            uint written;
            if (!WriteConsoleInputW(input, events, (uint)events.Length, out written) || written != (uint)events.Length)
              throw new IOException("无法完整提交到 SteamCMD；请检查终端，不要直接重复提交。");
          } finally { Array.Clear(events, 0, events.Length); }
          return true;
        }
      } finally { FreeConsole(); }
    }
  }
  /// <summary>
  /// Ends every process in the job with exit code 1; the handles stay open until Dispose.
  /// </summary>
  public void Stop() { if (job != IntPtr.Zero) TerminateJobObject(job, 1); }
  /// <summary>
  /// Closes the job and process handles without calling Stop.
  /// </summary>
  public void Dispose() {
    if (job != IntPtr.Zero) CloseHandle(job);
    handle.Dispose();
  }
}
