/*
 * Follows a log file and returns only the text appended since the previous read, beginning after
 * whatever existed at construction.
 */
using System;
using System.IO;
using System.Text;

internal sealed class SteamLogTail {
  readonly string path; long position; bool present; DateTime created;
  // Keeps the bytes of a character split across two reads until the rest arrives.
  readonly Decoder decoder = Encoding.UTF8.GetDecoder();
  // Only Windows keeps a file's creation time; Mono elsewhere reports its last change there, which
  // every appended line moves.
  static readonly bool KeepsCreation = Environment.OSVersion.Platform == PlatformID.Win32NT;
  public SteamLogTail(string filename) { path = filename;
    FileInfo existing = new FileInfo(path);
    if (existing.Exists) { position = existing.Length; present = true; created = existing.CreationTimeUtc; } }
  /// <summary>
  /// Starts again from 0 when the file shrinks or, where creation times are kept, the creation time
  /// changes; returns at most 65536 bytes per call and gives "" when the file is missing or locked.
  /// </summary>
  public string Read() {
    try {
      using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)) {
        DateTime current = File.GetCreationTimeUtc(path);
        if (present && current != created && KeepsCreation || stream.Length < position) { position = 0; decoder.Reset(); }
        present = true; created = current;
        if (stream.Length <= position) return "";
        stream.Position = position;
        byte[] bytes = new byte[(int)Math.Min(65536, stream.Length - position)];
        int count = stream.Read(bytes, 0, bytes.Length);
        position = stream.Position; char[] text = new char[decoder.GetCharCount(bytes, 0, count)];
        return new string(text, 0, decoder.GetChars(bytes, 0, count, text, 0));
      }
    } catch (IOException) { return ""; } catch (UnauthorizedAccessException) { return ""; }
  }
}
