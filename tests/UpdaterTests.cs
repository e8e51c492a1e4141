// Drives the built Updater.exe under mono, as the client does, in an installation made by stubs/install and
// against the repair feed stand-in, stubs/feed. Run after `dotnet build src`, under xvfb-run.
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq;
using System.Net.Sockets; using System.Security.Cryptography; using System.Text.Json.Nodes; using System.Threading; using Xunit;

// The tests share one display, one registry and the feed's port.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class UpdaterTests : IDisposable {
 /// <summary>
 /// Repo is four folders above the test output folder. Machine is made once per test run and shared
 /// by every test, so the registry and config kept there carry over from one test to the next.
 /// </summary>
 static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../..")), Machine = Directory.CreateTempSubdirectory("updater-machine-").FullName;
 /// <summary>
 /// These are set before any process is started, so mono and every child process inherit them and
 /// read the registry and config under Machine.
 /// </summary>
 static UpdaterTests() { Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Machine, "registry")); Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Machine, "config")); }
 /// <summary>
 /// xUnit builds a new instance for each test, so each test gets its own work folder with its own
 /// installation, stage and feed.
 /// </summary>
 readonly string work = Directory.CreateTempSubdirectory("updater-test-").FullName, root, stage, feed, asar, ready, client;
 readonly Process server;
 public UpdaterTests() {
  root = Path.Combine(work, "install"); stage = Path.Combine(work, "stage"); feed = Path.Combine(work, "feed");
  // ready is the marker the tests watch: it appears once the updater has accepted a staged
  // package, and it must not appear after a refusal.
  asar = Path.Combine(root, "resources", "app.asar"); ready = Path.Combine(stage, "ready"); client = Path.Combine(root, "ZENVIZA Orbit.exe");
  Directory.CreateDirectory(stage); Directory.CreateDirectory(feed);
  // The install stub lays out the installation under root and must exit with 0 before the feed
  // starts.
  Assert.Equal(0, Exit(Start(Path.Combine(Repo, "stubs", "install"), root)));
  // Serve returns only once port 8443 accepts connections, so no test reaches a feed that is not
  // yet listening.
  server = Serve(8443, Path.Combine(Repo, "stubs", "feed"), feed);
 }
 /// <summary>
 /// Stops the feed, kills any client still running from this installation (including one the
 /// updater restarted), then deletes the test's folders.
 /// </summary>
 public void Dispose() { server.Kill(); server.WaitForExit(); foreach (int pid in Clients()) Process.GetProcessById(pid).Kill(); Directory.Delete(work, true); }

 static Process Start(string file, params object[] args) {
  var info = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true };
  // Each argument is added on its own, so paths with spaces reach the process whole, and ints such
  // as process ids are passed as text.
  foreach (object arg in args) info.ArgumentList.Add(arg.ToString());
  return Process.Start(info);
 }
 /// <summary>
 /// Runs the Updater.exe inside the installation, so it reads the Updater.exe.config beside it,
 /// which one test edits.
 /// </summary>
 Process Updater(params object[] args) => Start("mono", args.Prepend(Path.Combine(root, "Updater.exe")).ToArray());
 /// <summary>
 /// Waits at most 90 seconds. Kill(true) ends the whole process tree before the test fails, so a
 /// hung updater does not outlive it.
 /// </summary>
 static int Exit(Process process) { if (!process.WaitForExit(90000)) { process.Kill(true); Assert.Fail("The process did not exit."); } return process.ExitCode; }
 /// <summary>
 /// Polls every 100 ms for up to 600 tries, which is about one minute.
 /// </summary>
 static void WaitUntil(Func<bool> condition) { for (int tries = 0; !condition(); tries++) { Assert.True(tries < 600, "Timed out."); Thread.Sleep(100); } }
 static Process Serve(int port, string file, params object[] args) {
  Process process = Start(file, args);
  // A SocketException means nothing is listening yet, so the poll goes on until a loopback
  // connection succeeds.
  WaitUntil(() => { try { using (new TcpClient("127.0.0.1", port)) return true; } catch (SocketException) { return false; } });
  return process;
 }
 // Presses OK on the warning box; false when no box shows within a minute.
 static bool PressOk() {
  Process search = Start("xdotool", "search", "--sync", "--name", "ZENVIZA Orbit Updater");
  // With --sync, the search blocks until a window with that name exists and then prints its id.
  if (!search.WaitForExit(60000)) { search.Kill(); return false; }
  // Takes the first window id, focuses that window and presses Return. The result is true only
  // when xdotool exits with 0.
  return Exit(Start("xdotool", "windowfocus", "--sync", search.StandardOutput.ReadLine(), "key", "Return")) == 0;
 }
 /// <summary>
 /// Finds running clients by scanning the numeric /proc entries and keeping those whose exe link
 /// points at the client path. Entries that vanish or can't be read are skipped.
 /// </summary>
 List<int> Clients() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit)).Select(int.Parse).Where(pid => { try { return new FileInfo("/proc/" + pid + "/exe").LinkTarget == client; } catch (Exception) { return false; } }).ToList();
 /// <summary>
 /// Lists every entry, sorted, with a hash for each file. Two equal snapshots therefore mean no
 /// file was added, removed or changed.
 /// </summary>
 string Snapshot() => string.Join("\n", Directory.GetFileSystemEntries(root, "*", SearchOption.AllDirectories).Order().Select(entry => entry + " " + (File.Exists(entry) ? Hash(File.ReadAllBytes(entry)) : "folder")));
 static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
 static void Write(string file, byte[] bytes) { Directory.CreateDirectory(Path.GetDirectoryName(file)); File.WriteAllBytes(file, bytes); }
 string Sign(string json) {
  File.WriteAllText(Path.Combine(work, "unsigned.json"), json);
  // Output is read to the end before waiting for exit, so the signer can't stall on a full pipe.
  Process sign = Start(Path.Combine(Repo, "stubs", "sign"), Path.Combine(work, "unsigned.json")); string envelope = sign.StandardOutput.ReadToEnd();
  Assert.Equal(0, Exit(sign)); return envelope;
 }
 static string Tamper(string envelope) {
  JsonNode node = JsonNode.Parse(envelope); byte[] signature = Convert.FromBase64String((string)node["signature"]);
  // XOR with 1 flips the lowest bit of the first byte, for example 0x40 to 0x41. The envelope
  // still parses, but the signature no longer matches.
  signature[0] ^= 1; node["signature"] = Convert.ToBase64String(signature); return node.ToJsonString();
 }
 /// <summary>
 /// archive is the file placed in the stage folder, while listed is what release.json describes by
 /// size and hash. Passing different arrays makes the listing disagree with the archive.
 /// </summary>
 void Stage(string version, byte[] archive, byte[] listed, bool tamper = false) {
  File.WriteAllBytes(Path.Combine(stage, "app.asar"), archive);
  string release = Sign("{\"channel\":\"nvh\",\"version\":\"" + version + "\",\"bytes\":" + listed.Length + ",\"sha256\":\"" + Hash(listed) + "\"}");
  File.WriteAllText(Path.Combine(stage, "release.json"), tamper ? Tamper(release) : release);
 }
 // Serves each file and publishes a signed manifest that lists it.
 void Publish(params (string Path, byte[] Bytes)[] files) {
  foreach (var file in files) Write(Path.Combine(feed, "files", file.Path), file.Bytes);
  File.WriteAllText(Path.Combine(feed, "manifest.json"), Sign("{\"kind\":\"zenviza-orbit-repair-v1\",\"version\":\"0.9.0.18\",\"files\":[" + string.Join(",", files.Select(file => "{\"path\":\"" + file.Path + "\",\"bytes\":" + file.Bytes.Length + ",\"sha256\":\"" + Hash(file.Bytes) + "\"}")) + "]}"));
 }

 [Fact] public void UpdateInstallsTheStagedArchiveOnceTheClientClosesAndRestartsIt() {
  byte[] archive = RandomNumberGenerator.GetBytes(300000); Stage("1.0.1", archive, archive);
  Process running = Start(client);
  // The arguments are the stage folder, the running client's process id and the installed version
  // 1.0.0, which 1.0.1 is newer than.
  Process updater = Updater(stage, running.Id, "1.0.0");
  WaitUntil(() => File.Exists(ready));
  // After ready appears, waits three seconds to show the archive is not replaced while the client
  // still runs.
  Thread.Sleep(3000);
  Assert.NotEqual(archive, File.ReadAllBytes(asar));
  running.Kill(); running.WaitForExit();
  Assert.Equal(0, Exit(updater));
  Assert.Equal(archive, File.ReadAllBytes(asar));
  WaitUntil(() => Clients().Count > 0);
 }

 [Fact] public void RefusedPackagesShowTheBoxAndChangeNothing() {
  byte[] archive = RandomNumberGenerator.GetBytes(1000), other = RandomNumberGenerator.GetBytes(1000), before = File.ReadAllBytes(asar);
  // Refused in turn are a tampered signature, a version no newer than 1.0.0, and a listing that
  // describes other bytes.
  foreach (Action refused in new Action[] { () => Stage("1.0.1", archive, archive, tamper: true), () => Stage("1.0.0", archive, archive), () => Stage("1.0.1", archive, other) }) {
   refused();
   Process updater = Updater(stage, 99999, "1.0.0");
   Assert.True(PressOk());
   // Exit code 1 only comes after the box is dismissed.
   Assert.Equal(1, Exit(updater));
   Assert.Equal(before, File.ReadAllBytes(asar)); Assert.False(File.Exists(ready));
  }
 }

 /// <summary>
 /// Two arguments instead of three give exit code 2.
 /// </summary>
 [Fact] public void WrongArgumentCountReturnsTwo() => Assert.Equal(2, Exit(Updater(stage, 99999)));

 [Fact] public void RepairCheckReportsWhetherFilesDiffer() {
  byte[] pak = RandomNumberGenerator.GetBytes(100); Publish(("locales/x.pak", pak));
  Assert.Equal(10, Exit(Updater("--repair-check", "0.9.0.18")));
  Write(Path.Combine(root, "locales", "x.pak"), pak);
  Assert.Equal(0, Exit(Updater("--repair-check", "0.9.0.18")));
  Assert.Equal(11, Exit(Updater("--repair-check", "0.9.0.17")));
 }

 [Fact] public void RepairReplacesChangedAndMissingFilesAndLeavesNoWork() {
  byte[] executable = RandomNumberGenerator.GetBytes(2000), archive = RandomNumberGenerator.GetBytes(3000), pak = RandomNumberGenerator.GetBytes(100);
  Publish(("ZENVIZA Orbit.exe", executable), ("resources/app.asar", archive), ("locales/x.pak", pak));
  Assert.Equal(0, Exit(Updater("--repair")));
  Assert.Equal(executable, File.ReadAllBytes(client)); Assert.Equal(archive, File.ReadAllBytes(asar)); Assert.Equal(pak, File.ReadAllBytes(Path.Combine(root, "locales", "x.pak")));
  // No repair working entries may be left in the installation root.
  Assert.Empty(Directory.GetFileSystemEntries(root, ".zenviza-repair*"));
 }

 [Fact] public void RepairStartRepairsOnceTheClientClosesAndRestartsIt() {
  byte[] pak = RandomNumberGenerator.GetBytes(100); Publish(("locales/x.pak", pak));
  Process running = Start(client);
  Process start = Updater("--repair-start", "0.9.0.18", running.Id);
  // The updater prints repair-ready once it is prepared. The test then waits three seconds to show
  // nothing is written while the client runs.
  Assert.Equal("repair-ready", start.StandardOutput.ReadLine());
  Thread.Sleep(3000);
  Assert.False(File.Exists(Path.Combine(root, "locales", "x.pak")));
  running.Kill(); running.WaitForExit();
  Assert.Equal(0, Exit(start));
  Assert.Equal(pak, File.ReadAllBytes(Path.Combine(root, "locales", "x.pak")));
  WaitUntil(() => Clients().Count > 0);
 }

 [Fact] public void RefusedManifestsAndFeedsChangeNothing() {
  byte[] pak = RandomNumberGenerator.GetBytes(100); string manifest = Path.Combine(feed, "manifest.json"), config = Path.Combine(root, "Updater.exe.config");
  // The plain HTTP server serves a valid manifest, so only the scheme check refuses it.
  Process plain = Serve(8080, "python3", "-m", "http.server", "-b", "127.0.0.1", "-d", feed, 8080);
  // The cases are a tampered manifest, a manifest listing Updater.exe, one listing CON.dll (a
  // reserved Windows device name), and a config pointing at the plain HTTP feed.
  try { foreach (Action refused in new Action[] {
   () => { Publish(("locales/x.pak", pak)); File.WriteAllText(manifest, Tamper(File.ReadAllText(manifest))); },
   () => Publish(("Updater.exe", pak)),
   () => Publish(("CON.dll", pak)),
   () => { Publish(("locales/x.pak", pak)); File.WriteAllText(config, File.ReadAllText(config).Replace("https://127.0.0.1:8443/", "http://127.0.0.1:8080/")); } }) {
   // The snapshot is taken after setup, so the config edit is part of the baseline, and only the
   // updater's own changes would show.
   refused(); string before = Snapshot();
   Assert.Equal(11, Exit(Updater("--repair-check", "0.9.0.18")));
   Assert.Equal(before, Snapshot());
  } } finally { plain.Kill(); }
 }

 [Fact] public void FailedDownloadShowsTheBoxAndLeavesTheInstallationAsItWas() {
  byte[] pak = RandomNumberGenerator.GetBytes(100), archive = RandomNumberGenerator.GetBytes(3000);
  Publish(("locales/x.pak", pak), ("resources/app.asar", archive));
  // The served app.asar is replaced after signing, so its download fails the hash check. The valid
  // x.pak must not be installed either.
  File.WriteAllBytes(Path.Combine(feed, "files", "resources", "app.asar"), RandomNumberGenerator.GetBytes(3000));
  string before = Snapshot();
  Process repair = Updater("--repair");
  Assert.True(PressOk());
  Assert.Equal(11, Exit(repair));
  Assert.Equal(before, Snapshot());
 }
}
