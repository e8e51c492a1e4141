/*
 * Replaces the client's resources/app.asar with a signed, newer archive, and repairs the client's
 * installed files from a signed manifest. For an update, Main verifies the staged files without
 * elevation, then starts an elevated copy of itself with --install. That copy verifies them again,
 * waits for the client process to end and swaps the archive in; the first copy then restarts the
 * client. Repair commands go through RepairCommand, which may start an elevated --repair-worker
 * copy; ClientRepair downloads the mismatched files, applies them under a lock file and rolls back
 * on failure. Both paths require the registry install folder to be this executable's folder and
 * refuse reparse points.
 */
using System; using System.Runtime.InteropServices; using System.Reflection; using System.Diagnostics;
using System.Windows.Forms; using System.Web.Script.Serialization; using System.Security.Cryptography;
using System.Text.RegularExpressions; using System.Globalization; using Microsoft.Win32.SafeHandles;
/// <summary>
/// Parsed from the signed payload; VerifiedArchive checks channel, version, bytes and sha256.
/// </summary>
internal sealed class Release { public string channel { get; set; } public string version { get; set; } public int bytes { get; set; } public string sha256 { get; set; } public string url { get; set; } }
/// <summary>
/// payload is base64 JSON; signature is a base64 RSA signature over the decoded payload bytes.
/// </summary>
internal sealed class Envelope { public string payload { get; set; } public string signature { get; set; } }
static class NativeUpdate {
 /// <summary>
 /// 131072 equals the 128 KiB limit VerifiedArchive puts on release.json.
 /// </summary>
 private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 131072 };
 private const string ClientName = "ZENVIZA Orbit.exe", ProductKey = @"SOFTWARE\ZENVIZA Orbit NVH";
 /// <summary>
 /// The whole archive is held in memory, so this also caps memory use.
 /// </summary>
 private const int MaxBytes = 64 * 1024 * 1024;
 [DllImport("kernel32.dll", SetLastError = true)] private static extern SafeProcessHandle OpenProcess(uint access, bool inheritHandle, int processId);
 [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool QueryFullProcessImageName(SafeProcessHandle process, uint flags, System.Text.StringBuilder image, ref int length);
 [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(SafeProcessHandle handle, uint milliseconds);
 /// <summary>
 /// Synchronize allows WaitForSingleObject on the handle; limited query access allows
 /// QueryFullProcessImageName.
 /// </summary>
 private const uint ProcessQueryLimitedInformation = 0x1000, Synchronize = 0x00100000;
 private const int ErrorInvalidParameter = 87;
 private const uint WaitObject0 = 0, WaitTimeout = 0x102, WaitFailed = 0xffffffff;

 /// <summary>
 /// Doubles a trailing backslash so it cannot escape the closing quote when the argument is parsed,
 /// e.g. C:\stage\ becomes "C:\stage\\". Values with a quote are refused because they cannot be
 /// wrapped this way.
 /// </summary>
 private static string Quote(string value) { if (value.Contains("\"")) throw new InvalidOperationException("Invalid update folder."); return "\"" + value + (value.EndsWith("\\", StringComparison.Ordinal) ? "\\" : "") + "\""; }
 /// <summary>
 /// Reads InstallDir from the 64-bit registry view, so the same key is read whatever the process
 /// bitness. Throws unless it resolves to the folder holding this executable.
 /// </summary>
 private static string Installation() {
  string install;
  using (var registry = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
  using (var product = registry.OpenSubKey(ProductKey)) install = product == null ? null : product.GetValue("InstallDir") as string;
  if (string.IsNullOrEmpty(install)) throw new InvalidOperationException("Install ZENVIZA Orbit first.");
  // Trimming the trailing backslash makes the value comparable with GetDirectoryName, which
  // returns no trailing separator.
  string root = System.IO.Path.GetFullPath(install).TrimEnd('\\'), self = Assembly.GetExecutingAssembly().Location;
  if (!string.Equals(root, System.IO.Path.GetDirectoryName(self), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("This update helper belongs to a different installation.");
  // Each call also checks every ancestor, so a link anywhere above these paths is refused too.
  RejectLinks(root); RejectLinks(System.IO.Path.Combine(root, "resources")); RejectLinks(System.IO.Path.Combine(root, "resources", "app.asar")); RejectLinks(System.IO.Path.Combine(root, ClientName));
  return root;
 }
 private static void RejectLinks(string file) {
  // The loop ends when GetDirectoryName returns null at the drive root. Paths that do not exist
  // are skipped rather than treated as errors.
  for (string path = file; path != null; path = System.IO.Path.GetDirectoryName(path))
   if ((System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) && (System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("Linked installation paths are unsupported.");
 }
 /// <summary>
 /// Returns the staged app.asar bytes only after the signature, release fields, size and SHA-256
 /// all pass. Both the unelevated and the elevated process call this on their own reads of the
 /// stage folder.
 /// </summary>
 private static byte[] VerifiedArchive(string stage, string installed) {
  string metadata = System.IO.Path.Combine(stage, "release.json"); if (new System.IO.FileInfo(metadata).Length > 128 * 1024) throw new InvalidOperationException("Update metadata is too large.");
  Envelope envelope = Json.Deserialize<Envelope>(System.IO.File.ReadAllText(metadata)); byte[] payload = Convert.FromBase64String(envelope.payload);
  using (var rsa = new RSACryptoServiceProvider())
  using (var key = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key"))) {
   // The signature covers the decoded payload, so the release fields below are only read once it
   // has passed.
   rsa.FromXmlString(key.ReadToEnd()); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(envelope.signature))) throw new InvalidOperationException("The update signature is invalid.");
  }
  Release release = Json.Deserialize<Release>(System.Text.Encoding.UTF8.GetString(payload));
  Version next, current;
  // next must be strictly newer, e.g. 1.2.0 over an installed 1.2.0 is refused. The hash must be
  // lowercase, which matches the lowercase form compared below.
  if (release.channel != "nvh" || !Version.TryParse(release.version, out next) || !Version.TryParse(installed, out current) || next <= current || release.bytes < 1 || release.bytes > MaxBytes || !Regex.IsMatch(release.sha256, "^[a-f0-9]{64}$")) throw new InvalidOperationException("This update is not valid for this version.");
  byte[] archive = new byte[release.bytes];
  using (var fileStream = System.IO.File.OpenRead(System.IO.Path.Combine(stage, "app.asar"))) {
   // The file length must equal the signed byte count exactly.
   if (fileStream.Length != archive.Length) throw new InvalidOperationException("The update size is incorrect.");
   // Read may return fewer bytes than asked, so the loop advances by each count until the buffer
   // is full.
   int read; for (int offset = 0; offset < archive.Length; offset += read) { read = fileStream.Read(archive, offset, archive.Length - offset); if (read == 0) throw new System.IO.EndOfStreamException("The update file ended early."); }
  }
  using (var sha256 = SHA256.Create()) if (BitConverter.ToString(sha256.ComputeHash(archive)).Replace("-", "").ToLowerInvariant() != release.sha256) throw new InvalidOperationException("The update checksum is incorrect.");
  return archive;
 }
 /// <summary>
 /// Returns true when the process handle is signalled, that is, when the process has ended. Returns
 /// false on timeout and throws on a failed wait.
 /// </summary>
 private static bool HasExited(SafeProcessHandle process, uint milliseconds) {
  uint result = WaitForSingleObject(process, milliseconds);
  if (result == WaitObject0) return true;
  if (result == WaitTimeout) return false;
  if (result == WaitFailed) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
  throw new InvalidOperationException("Unexpected result while waiting for the client process.");
 }

 /// <summary>
 /// Returns true when the client with this pid is gone or the pid now belongs to another
 /// executable, and false if it is still running after two minutes.
 /// </summary>
 private static bool WaitForClient(string executable, int pid) {
  if (pid <= 0) throw new ArgumentOutOfRangeException("pid");
  using (var process = OpenProcess(Synchronize | ProcessQueryLimitedInformation, false, pid)) {
   if (process.IsInvalid) {
    int error = Marshal.GetLastWin32Error();
    // OpenProcess reports an invalid parameter when no process has this pid, so the client has
    // already exited. Other errors, such as access denied, are thrown.
    if (error == ErrorInvalidParameter) return true;
    throw new System.ComponentModel.Win32Exception(error);
   }
   if (HasExited(process, 0)) return true;
   // The capacity is passed in as length and receives the number of characters written.
   var image = new System.Text.StringBuilder(32768); int length = image.Capacity;
   if (!QueryFullProcessImageName(process, 0, image, ref length)) {
    int error = Marshal.GetLastWin32Error();
    // The query can fail because the process exited in the meantime, which counts as closed.
    if (HasExited(process, 0)) return true;
    throw new System.ComponentModel.Win32Exception(error);
   }
   // A different image path means the pid was reused by another program, so the client is not
   // running.
   if (!string.Equals(image.ToString(), executable, StringComparison.OrdinalIgnoreCase)) return true;
   return HasExited(process, 120000);
  }
 }

 /// <summary>
 /// Verifies before showing any window. The new archive is written to a unique .pending file beside
 /// the target and swapped in with File.Replace, so the target is never left half written.
 /// </summary>
 private static void Install(string root, string stage, string currentVersion, int pid) {
  byte[] archive = VerifiedArchive(stage, currentVersion);
  using (var status = new Form { Text = "ZENVIZA Orbit Updater", Width = 500, Height = 158, StartPosition = FormStartPosition.CenterScreen, ControlBox = false })
  using (var label = new Label { Left = 18, Top = 16, Width = 450, Text = "Waiting for ZENVIZA Orbit to close…" })
  using (var progress = new ProgressBar { Left = 18, Top = 48, Width = 446, Height = 22 }) {
  status.Controls.Add(label); status.Controls.Add(progress); status.Show(); Application.DoEvents();
  string executable = System.IO.Path.Combine(root, ClientName);
  if (!WaitForClient(executable, pid)) throw new InvalidOperationException("The client did not exit in time.");
  // The temporary file is in the same folder as the target, which File.Replace needs.
  string target = System.IO.Path.Combine(root, "resources", "app.asar"), temporary = target + "." + Guid.NewGuid().ToString("N") + ".pending";
  try {
   // CreateNew fails rather than overwrite an existing file.
   using (var output = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
    // Writes in 256 KiB chunks and holds progress at 99 until the replace succeeds. The 100L keeps
    // the product from overflowing int: for 1,000,000 bytes, the first chunk gives 100 * 262144 /
    // 1000000 = 26.
    int offset = 0; while (offset < archive.Length) { int count = Math.Min(262144, archive.Length - offset); output.Write(archive, offset, count); offset += count; progress.Value = Math.Min(99, (int)(100L * offset / archive.Length)); label.Text = "Installing update… " + progress.Value.ToString(CultureInfo.InvariantCulture) + "%"; Application.DoEvents(); }
    // Forces the data to disk before the replace.
    output.Flush(true);
   }
   // Replace consumes the temporary file, so the finally block deletes it only if writing or
   // replacing failed.
   System.IO.File.Replace(temporary, target, null); progress.Value = 100; label.Text = "Update installed. Restarting…"; Application.DoEvents();
  } finally { if (System.IO.File.Exists(temporary)) System.IO.File.Delete(temporary); }
  }
 }
 /// <summary>
 /// Creates and immediately removes a probe file in root. An UnauthorizedAccessException means
 /// elevation is needed; other errors propagate.
 /// </summary>
 private static bool CanRepairWithoutElevation(string root) {
  string probe = System.IO.Path.Combine(root, ".zenviza-repair-probe-" + Guid.NewGuid().ToString("N"));
  try {
   using (new System.IO.FileStream(probe, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None, 4096, System.IO.FileOptions.DeleteOnClose)) { }
   return true;
  } catch (UnauthorizedAccessException) { return false; }
 }
 private static int StartRepair(string root, int pid) {
  string self = Assembly.GetExecutingAssembly().Location;
  // UseShellExecute is required for the runas verb set below.
  var info = new ProcessStartInfo(self, "--repair-worker " + ClientRepair.Build + " " + pid.ToString(CultureInfo.InvariantCulture)) { UseShellExecute = true, WorkingDirectory = root, WindowStyle = ProcessWindowStyle.Hidden };
  if (!CanRepairWithoutElevation(root)) info.Verb = "runas";
  using (var process = Process.Start(info)) {
   if (process == null) return 11;
   // Tells the caller on standard output that the worker has started; the flush makes it visible
   // before the long wait.
   Console.WriteLine("repair-ready"); Console.Out.Flush();
   process.WaitForExit();
   // The client is restarted only when the worker returns 0.
   if (process.ExitCode == 0) Process.Start(new ProcessStartInfo(System.IO.Path.Combine(root, ClientName)) { UseShellExecute = true, WorkingDirectory = root });
   return process.ExitCode;
  }
 }

 /// <summary>
 /// Exit codes: 0 success, 10 when a check finds files to repair, 11 for bad arguments or any
 /// failure.
 /// </summary>
 private static int RepairCommand(string[] args) {
  // Only interactive forms show a message box; --repair-check and --repair-start report by exit
  // code alone.
  bool showMessageBox = args.Length == 0 || args[0] == "--repair" || args[0] == "--repair-worker";
  try {
   string root = Installation();
   // No arguments or a lone --repair repairs in this process without waiting for the client.
   if (args.Length == 0 || (args.Length == 1 && args[0] == "--repair")) { ClientRepair.Run(root); return 0; }
   // Every other form needs the build string as its second argument, so a helper from another
   // build is refused.
   if (args.Length < 2 || args[1] != ClientRepair.Build) return 11;
   // Run returns the number of mismatched files, so any nonzero count becomes 10.
   if (args.Length == 2 && args[0] == "--repair-check") return ClientRepair.Run(root, true) == 0 ? 0 : 10;
   int pid;
   // NumberStyles.None accepts only digits, so signs and spaces are refused.
   if (args.Length != 3 || !int.TryParse(args[2], NumberStyles.None, CultureInfo.InvariantCulture, out pid) || pid <= 0) return 11;
   if (args[0] == "--repair-start") return StartRepair(root, pid);
   if (args[0] != "--repair-worker") return 11;
   // The worker replaces nothing until the client has exited.
   if (!WaitForClient(System.IO.Path.Combine(root, ClientName), pid)) throw new TimeoutException("ZENVIZA Orbit did not close in time. No files were replaced.");
   ClientRepair.Run(root); return 0;
  }
  catch (Exception exception) { if (showMessageBox) MessageBox.Show(exception.Message, "ZENVIZA Orbit Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning); return 11; }
 }
 [STAThread] static int Main(string[] args) {
  Application.EnableVisualStyles();
  // No arguments or any --repair argument goes to the repair path; everything else is the update
  // path.
  if (args.Length == 0 || args[0] == "--repair" || args[0].StartsWith("--repair-", StringComparison.Ordinal)) return RepairCommand(args);
  try {
   // Update arguments are stage folder, client pid and installed version, with an optional
   // --install.
   if (args.Length != 3 && args.Length != 4) return 2;
   // A pid that is not a number makes int.Parse throw, which ends up in the message box with exit
   // code 1.
   string root = Installation(), stage = System.IO.Path.GetFullPath(args[0]); int pid = int.Parse(args[1], CultureInfo.InvariantCulture);
   if (args.Length == 4 && args[3] == "--install") { Install(root, stage, args[2], pid); return 0; }
   // Checked here so an invalid update fails before any elevation prompt.
   VerifiedArchive(stage, args[2]);
   string self = Assembly.GetExecutingAssembly().Location, client = System.IO.Path.Combine(root, ClientName);
   // If elevation is declined, Process.Start throws and the catch below returns 1.
   var install = new ProcessStartInfo(self, Quote(stage) + " " + pid + " " + Quote(args[2]) + " --install") { Verb = "runas", UseShellExecute = true, WorkingDirectory = root };
   using (var process = Process.Start(install)) {
    if (process == null) return 3;
    // The ready file is written only after the elevated process has started.
    System.IO.File.WriteAllText(System.IO.Path.Combine(stage, "ready"), "1");
    process.WaitForExit();
    // The client is restarted only once the old instance is gone.
    if (WaitForClient(client, pid)) Process.Start(new ProcessStartInfo(client) { WorkingDirectory = root, UseShellExecute = true });
    return process.ExitCode;
   }
  } catch (Exception) {
   MessageBox.Show("The update could not be completed. Please reopen ZENVIZA Orbit and try again.", "ZENVIZA Orbit Updater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
   return 1;
  }
 }
}
/// <summary>
/// Parsed from the signed payload of manifest.json; VerifyManifest checks every field.
/// </summary>
internal sealed class RepairManifest { public string kind { get; set; } public string version { get; set; } public RepairFile[] files { get; set; } }
internal sealed class RepairFile { public string path { get; set; } public long bytes { get; set; } public string sha256 { get; set; } }
static class ClientRepair {
 internal const string Build = "0.9.0.18";
 private const string Feed = "https://203.0.113.10/download/ZENVIZAOrbitNVH/repair/" + Build + "/";
 private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = ManifestLimit };
 /// <summary>
 /// Only forward-slash relative paths in the root, locales, swiftshader and the named resources
 /// files match; \A and \z anchor the whole string. For example, locales/en-US.pak matches and
 /// sub/x.dll does not.
 /// </summary>
 private static readonly Regex AllowedPath = new Regex(@"\A(?:ZENVIZA Orbit\.exe|[A-Za-z0-9_.-]+\.(?:dll|pak|bin|dat|json)|locales/[A-Za-z0-9_-]+\.pak|swiftshader/[A-Za-z0-9_-]+\.dll|resources/(?:app\.asar|plugins/(?:pepflashplayer\.dll|libpepflashplayer\.so)))\z", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
 /// <summary>
 /// Requires lowercase hex, although Matches compares without case.
 /// </summary>
 private static readonly Regex ValidHash = new Regex(@"\A[a-f0-9]{64}\z", RegexOptions.CultureInvariant);
 private const int ManifestLimit = 128 * 1024;
 private const long FileLimit = 256L * 1024 * 1024;
 private const long DownloadLimit = 512L * 1024 * 1024;
 public static int Run(string root, bool checkOnly = false) {
  // Sets TLS 1.2 process-wide before any request is made.
  System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
  // The RepairFeed setting in Updater.exe.config replaces the built-in feed. Without it, Feed is used.
  return Repair(root, new Uri(System.Configuration.ConfigurationManager.AppSettings["RepairFeed"] ?? Feed), Download, checkOnly);
 }
 /// <summary>
 /// transfer writes a URI's body into a stream, capped at a byte limit; Run passes Download.
 /// Returns the number of files that need repair or were repaired.
 /// </summary>
 internal static int Repair(string root, Uri feed, Action<Uri, System.IO.Stream, long> transfer, bool checkOnly = false) {
  if (feed.Scheme != Uri.UriSchemeHttps) throw new System.IO.InvalidDataException("A secure repair channel is required.");
  root = System.IO.Path.GetFullPath(root);
  // Refuses a drive root so repairs cannot write directly into one.
  if (root == System.IO.Path.GetPathRoot(root)) throw new System.IO.InvalidDataException("A dedicated installation directory is required.");
  root = root.TrimEnd(System.IO.Path.DirectorySeparatorChar); CheckPath(root);
  if (!System.IO.Directory.Exists(root)) throw new System.IO.DirectoryNotFoundException(root);
  RepairFile[] files;
  // The manifest is downloaded into memory with the same 128 KiB cap as the JSON parser.
  using (var manifestBytes = new System.IO.MemoryStream()) { transfer(new Uri(feed, "manifest.json"), manifestBytes, ManifestLimit); files = VerifyManifest(manifestBytes.ToArray()); }
  var changes = new System.Collections.Generic.List<Change>(); long requested = 0;
  foreach (RepairFile file in files) {
   string target = System.IO.Path.Combine(root, file.path.Replace('/', System.IO.Path.DirectorySeparatorChar)); CheckPath(target);
   // Files that already match are neither downloaded nor counted.
   if (Matches(target, file)) continue;
   // Only mismatched files count toward the 512 MiB total; two 100 MiB mismatches give 200 MiB,
   // which is allowed.
   requested += file.bytes; if (requested > DownloadLimit) throw new System.IO.InvalidDataException("Repair size exceeds the allowed limit.");
   changes.Add(new Change { File = file, Target = target });
  }
  // A check-only call returns before any download or write.
  if (checkOnly || changes.Count == 0) return changes.Count;
  string lockFile = System.IO.Path.Combine(root, ".zenviza-repair.lock"); CheckPath(lockFile);
  // FileShare.None makes a second concurrent repair fail to open the lock, and DeleteOnClose
  // removes the lock when the handle closes.
  using (new System.IO.FileStream(lockFile, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 4096, System.IO.FileOptions.DeleteOnClose))
   return ApplyChanges(root, feed, transfer, changes);
 }
 /// <summary>
 /// Works in three phases: download and verify every file into a unique work folder, move them into
 /// place with backups, then re-verify all targets. A failure after the first phase is rolled back.
 /// </summary>
 private static int ApplyChanges(string root, Uri feed, Action<Uri, System.IO.Stream, long> transfer, System.Collections.Generic.List<Change> changes) {
  string work = System.IO.Path.Combine(root, ".zenviza-repair-" + Guid.NewGuid().ToString("N"));
  System.IO.Directory.CreateDirectory(work); CheckPath(work); bool success = true;
  try {
   for (int index = 0; index < changes.Count; index++) {
    Change item = changes[index];
    item.Staged = System.IO.Path.Combine(work, index.ToString(CultureInfo.InvariantCulture) + ".download");
    item.Original = System.IO.Path.Combine(work, index.ToString(CultureInfo.InvariantCulture) + ".original");
    // Each path segment is escaped separately so the slashes stay as separators.
    string relative = "files/" + string.Join("/", Array.ConvertAll(item.File.path.Split('/'), Uri.EscapeDataString));
    using (var output = new System.IO.FileStream(item.Staged, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) {
     transfer(new Uri(feed, relative), output, item.File.bytes);
     // Checks the size before hashing so a short or long download fails early.
     if (output.Length != item.File.bytes) throw new System.IO.InvalidDataException("Downloaded file size differs from the signed manifest.");
     output.Flush(true);
    }
    if (!Matches(item.Staged, item.File)) throw new System.IO.InvalidDataException("Downloaded file did not match the manifest: " + item.File.path);
   }
   var createdFolders = new System.Collections.Generic.List<string>();
   try {
    foreach (Change item in changes) {
     // A target that now matches is skipped and is not marked Applied.
     CheckPath(item.Target); if (Matches(item.Target, item.File)) continue;
     CreateParents(root, System.IO.Path.GetDirectoryName(item.Target), createdFolders);
     // Replace keeps the old file as .original for rollback; Move is used when there is no old
     // file.
     if (System.IO.File.Exists(item.Target)) System.IO.File.Replace(item.Staged, item.Target, item.Original);
     else System.IO.File.Move(item.Staged, item.Target);
     item.Applied = true;
    }
    // Every target is re-checked after all moves so a failure in any of them triggers rollback.
    foreach (Change item in changes) if (!Matches(item.Target, item.File)) throw new System.IO.IOException("Repair verification failed: " + item.File.path);
   } catch (Exception original) {
    success = false;
    try {
     // Undoes in reverse order: restores the backup where one exists, otherwise deletes the file
     // that did not exist before.
     for (int index = changes.Count - 1; index >= 0; index--) { Change item = changes[index]; if (!item.Applied) continue; CheckPath(item.Target); if (System.IO.File.Exists(item.Original)) System.IO.File.Replace(item.Original, item.Target, null); else System.IO.File.Delete(item.Target); }
     // Folders are removed newest first, so children go before parents, and only when empty.
     for (int index = createdFolders.Count - 1; index >= 0; index--) if (System.IO.Directory.GetFileSystemEntries(createdFolders[index]).Length == 0) System.IO.Directory.Delete(createdFolders[index]);
     // A complete rollback allows the work folder to be cleaned up before the original error is
     // rethrown.
     success = true;
    } catch (Exception rollbackFailure) { throw new System.IO.IOException("Repair rollback was incomplete. Recovery files: " + work, new AggregateException(original, rollbackFailure)); }
    // If rollback itself fails, success stays false and the work folder with its backups is kept;
    // that path throws above instead.
    throw;
   }
   // Counts only files actually moved into place.
   return changes.FindAll(change => change.Applied).Count;
  } finally {
   // Staged and backup files already consumed by Move or Replace no longer exist; the rest are
   // removed before the work folder.
   if (success) {
    foreach (Change item in changes) { if (item.Staged != null) System.IO.File.Delete(item.Staged); if (item.Original != null) System.IO.File.Delete(item.Original); }
    System.IO.Directory.Delete(work);
   }
  }
 }
 /// <summary>
 /// Staged and Original stay null for items not reached in the download loop.
 /// </summary>
 private sealed class Change { internal RepairFile File; internal string Target; internal string Staged; internal string Original; internal bool Applied; }
 /// <summary>
 /// Same envelope and public key as updates, with an added check that kind and version match this
 /// build.
 /// </summary>
 private static RepairFile[] VerifyManifest(byte[] envelope) {
  Envelope signed = Json.Deserialize<Envelope>(System.Text.Encoding.UTF8.GetString(envelope));
  byte[] payload = Convert.FromBase64String(signed.payload);
  using (var rsa = new RSACryptoServiceProvider()) using (var key = new System.IO.StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("update-public-key"))) {
   rsa.FromXmlString(key.ReadToEnd()); if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signed.signature))) throw new System.IO.InvalidDataException("The repair manifest signature is invalid.");
  }
  RepairManifest manifest = Json.Deserialize<RepairManifest>(System.Text.Encoding.UTF8.GetString(payload));
  if (manifest == null || manifest.kind != "zenviza-orbit-repair-v1" || manifest.version != Build || manifest.files == null || manifest.files.Length < 1 || manifest.files.Length > 256) throw new System.IO.InvalidDataException("The repair manifest is not for this build.");
  var paths = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach (RepairFile file in manifest.files) {
   // Paths must be unique ignoring case, since Windows paths are case-insensitive.
   if (file == null || file.path == null || !AllowedPath.IsMatch(file.path) || file.path.Contains("..") || !paths.Add(file.path) || file.bytes < 1 || file.bytes > FileLimit || file.sha256 == null || !ValidHash.IsMatch(file.sha256)) throw new System.IO.InvalidDataException("Invalid entry in the repair manifest.");
   // Checks the text before the first dot of each segment, so nul.dll gives NUL and is refused. An
   // empty name, as in .a.json, is refused too.
   foreach (string part in file.path.Split('/')) { string name = part.Split('.')[0]; if (name.Length == 0 || Regex.IsMatch(name, @"\A(?:CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\z", RegexOptions.IgnoreCase)) throw new System.IO.InvalidDataException("Reserved Windows file name in the repair manifest."); }
  }
  return manifest.files;
 }
 private static void CheckPath(string file) {
  // Missing paths are ignored, so a target that does not exist yet can still be checked.
  for (string path = file; path != null; path = System.IO.Path.GetDirectoryName(path)) try { if ((System.IO.File.GetAttributes(path) & System.IO.FileAttributes.ReparsePoint) != 0) throw new System.IO.IOException("Linked paths are not supported during repair."); } catch (System.IO.FileNotFoundException) { } catch (System.IO.DirectoryNotFoundException) { }
 }
 /// <summary>
 /// Walks up to root or an existing folder, then creates folders top down and records them parent
 /// first. For root\a\b with neither present, it adds root\a and then root\a\b.
 /// </summary>
 private static void CreateParents(string root, string folder, System.Collections.Generic.List<string> created) {
  if (string.Equals(folder, root, StringComparison.OrdinalIgnoreCase) || System.IO.Directory.Exists(folder)) return;
  CreateParents(root, System.IO.Path.GetDirectoryName(folder), created); System.IO.Directory.CreateDirectory(folder); created.Add(folder);
 }
 private static bool Matches(string path, RepairFile file) {
  // A missing file or folder counts as a mismatch; other errors, such as access denied, propagate.
  try { using (var stream = System.IO.File.OpenRead(path)) using (var sha = SHA256.Create()) return stream.Length == file.bytes && string.Equals(BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", ""), file.sha256, StringComparison.OrdinalIgnoreCase); } catch (System.IO.FileNotFoundException) { return false; } catch (System.IO.DirectoryNotFoundException) { return false; }
 }
 private static void Download(Uri uri, System.IO.Stream output, long limit) {
  // Redirects are not followed, so a redirect status is refused below.
  var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(uri); request.AllowAutoRedirect = false; request.Timeout = 30000; request.ReadWriteTimeout = 30000;
  using (var response = (System.Net.HttpWebResponse)request.GetResponse()) using (var stream = response.GetResponseStream()) {
   // An unknown ContentLength of -1 passes this check; the running total below still enforces the
   // limit.
   if (response.StatusCode != System.Net.HttpStatusCode.OK || response.ContentLength > limit) throw new System.IO.InvalidDataException("Unexpected response from the repair server.");
   byte[] buffer = new byte[65536]; long total = 0; int read;
   // The limit is checked before writing, so output never receives more than limit bytes.
   while ((read = stream.Read(buffer, 0, buffer.Length)) != 0) { total += read; if (total > limit) throw new System.IO.InvalidDataException("Repair download exceeds the allowed size."); output.Write(buffer, 0, read); }
  }
 }
}
