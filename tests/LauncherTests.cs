/*
 * Each test drives the built launcher end to end. It builds a throwaway root holding the launcher
 * binaries and versions folders, and may seed state.json and role.json under the data folder. It
 * then runs the launcher and checks the exit code, output, log and rewritten state. Install copies
 * the app tree from stubs/app, and Broken writes a shell-script app that never confirms. Run
 * points GLASSBOOK_TERMINAL_DIR at the data folder, so every run's state stays inside the root.
 * Dispose deletes that root, so each test starts with no state file.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// The launcher is run as its Linux apphost, and the tests' broken versions are shell scripts.
[assembly: System.Runtime.Versioning.SupportedOSPlatform("linux")]

// Each test runs the built launcher as a process, as a user does, from a temporary root whose
// versions are copies of the stand-in app in stubs/app, with a data folder of its own.
public class LauncherTests : IDisposable
{
   const string Exe = "Glassbook365 Terminal.exe";
   /// <summary>
   /// Resolved once for the class by climbing from the test output folder.
   /// </summary>
   static readonly string StandIn = FindStandIn(AppContext.BaseDirectory);
   /// <summary>
   /// xUnit builds a new instance per test, so every test gets its own root.
   /// </summary>
   readonly string root = Directory.CreateTempSubdirectory("glassbook").FullName;
   string Data { get { return Path.Combine(root, "data"); } }
   string StateFile { get { return Path.Combine(Data, "app", "state.json"); } }
   /// <summary>
   /// Read fresh on each access, so an assertion made after a Run sees that run's writes.
   /// </summary>
   string State { get { return File.ReadAllText(StateFile); } }
   string Log { get { return File.ReadAllText(Path.Combine(Data, "logs", "launcher.log")); } }

   public LauncherTests()
   {
      // The apphost Glassbook needs its dll and runtimeconfig beside it to start.
      foreach (string f in new[] { "Glassbook", "Glassbook.dll", "Glassbook.runtimeconfig.json" })
         File.Copy(Path.Combine(AppContext.BaseDirectory, f), Path.Combine(root, f));
   }

   public void Dispose() { Directory.Delete(root, true); }

   static string FindStandIn(string dir)
   {
      while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
      return Path.Combine(dir, "stubs", "app");
   }

   // copies the stand-in app into versions/v, or into the folder given
   string Install(string v, string to = null)
   {
      // A null target means versions/v, while passing root puts the app files directly into the
      // root, as the fallback test does with a null version.
      to = to ?? Path.Combine(root, "versions", v);
      foreach (string f in Directory.GetFiles(StandIn, "*", SearchOption.AllDirectories))
      {
         // Keeping the relative path preserves subfolders such as resources/app/dist, which the
         // core test later overwrites.
         string t = Path.Combine(to, Path.GetRelativePath(StandIn, f));
         Directory.CreateDirectory(Path.GetDirectoryName(t));
         File.Copy(f, t);
      }
      return to;
   }

   // a complete version whose app prints its folder and exits 3 without confirming
   string Broken(string v)
   {
      string dir = Path.Combine(root, "versions", v), exe = Path.Combine(dir, Exe);
      Directory.CreateDirectory(dir);
      // The empty .complete marker is what makes the version count as finished, and tests delete
      // it to make a version incomplete.
      File.WriteAllText(Path.Combine(dir, ".complete"), "");
      // pwd prints the working directory, so the output shows which folder the launcher started it
      // from.
      File.WriteAllText(exe, "#!/bin/sh\npwd\nexit 3\n");
      // Without the execute bit the launcher could not start the script.
      File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
      return dir;
   }

   void SetState(string json)
   {
      // Creates data/app on first use, since the root starts with no data folder.
      Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
      File.WriteAllText(StateFile, json);
   }

   (int code, string output, string error) Run(params string[] args)
   {
      ProcessStartInfo si = new ProcessStartInfo(Path.Combine(root, "Glassbook"), args) { RedirectStandardOutput = true, RedirectStandardError = true };
      si.Environment["GLASSBOOK_TERMINAL_DIR"] = Data;
      using (Process p = Process.Start(si))
      {
         // Stderr is drained asynchronously while stdout is read to the end, so neither full pipe
         // can block the child.
         var error = p.StandardError.ReadToEndAsync();
         string output = p.StandardOutput.ReadToEnd();
         p.WaitForExit();
         return (p.ExitCode, output, error.Result);
      }
   }

   [Fact]
   public void AppStartsThePickedVersionWithTheArgumentsUntouched()
   {
      Install("1.0.0");
      var r = Run("a", "b c", @"C:\dir\", "say \"hi\"");
      // Spaces, a trailing backslash and embedded quotes must reach the app exactly as passed.
      Assert.Equal((0, @"{""version"":""1.0.0"",""args"":[""a"",""b c"",""C:\\dir\\"",""say \""hi\""""]}" + "\n"), (r.code, r.output));
   }

   [Fact]
   public void InstalledMarksTheVersionForTrialAndClearsItsFailedMark()
   {
      Install("1.0.0"); Install("1.1.0");
      SetState("{\"current\":\"1.0.0\",\"tries\":1,\"failed\":\"1.1.0\"}");
      // the current version with nothing on trial changes nothing
      Assert.Equal(0, Run("--installed", "1.0.0").code);
      Assert.Equal("{\"current\":\"1.0.0\",\"tries\":1,\"failed\":\"1.1.0\"}", State);
      Assert.Equal(0, Run("--installed", "1.1.0").code);
      // Marking a non-current version writes previous as null, resets tries to 0 and clears the
      // matching failed mark.
      Assert.Equal("{\"current\":\"1.0.0\",\"previous\":null,\"trying\":\"1.1.0\",\"tries\":0,\"failed\":null}", State);
   }

   [Fact]
   public void NewVersionIsTriedUntilTheAppConfirmsIt()
   {
      Install("1.0.0"); Install("1.1.0");
      SetState("{\"current\":\"1.0.0\"}");
      Run("--installed", "1.1.0");
      Assert.Contains("\"version\":\"1.1.0\"", Run().output);
      // Confirming promotes 1.1.0 to current and records 1.0.0 as previous.
      Assert.Equal("{\"current\":\"1.1.0\",\"previous\":\"1.0.0\",\"trying\":null,\"tries\":0,\"failed\":null}", State);
   }

   [Fact]
   public void VersionThatClosesBeforeItIsUpStartsOnceMoreThenIsRetired()
   {
      Install("1.0.0");
      string bad = Broken("1.1.0");
      SetState("{\"current\":\"1.0.0\",\"trying\":\"1.1.0\",\"tries\":0}");
      var r = Run("x");
      // The 0 comes from the final run of 1.0.0, not from the script's 3.
      Assert.Equal(0, r.code);
      // started twice, each time in its own folder, then the current version
      Assert.Equal(bad + "\n" + bad + "\n{\"version\":\"1.0.0\",\"args\":[\"x\"]}\n", r.output);
      Assert.Contains("version 1.1.0 did not start properly twice", Log);
      Assert.Equal("{\"current\":\"1.0.0\",\"previous\":null,\"trying\":null,\"tries\":0,\"failed\":\"1.1.0\"}", State);
   }

   [Fact]
   public void CoreRunsInNodeModeInTheVersionFolderAndKeepsItsOutputAndExitCode()
   {
      string dir = Install("1.0.0");
      File.WriteAllText(Path.Combine(dir, "resources", "app", "dist", "core.cjs"), "console.log(process.cwd()); console.error('e'); process.exit(7);");
      // The expected tuple holds exit code 7, the version folder as working directory, and the
      // stderr text.
      Assert.Equal((7, dir + "\n", "e\n"), Run("--core"));
   }

   [Fact]
   public void UpdaterRunsTheCurrentVersionNotTheTryingOneAndCountsNoTry()
   {
      Install("1.0.0"); Install("1.1.0");
      SetState("{\"current\":\"1.0.0\",\"trying\":\"1.1.0\",\"tries\":0}");
      Assert.Equal((0, "updater.cjs 1.0.0\n", ""), Run("--updater"));
      // The state file must stay byte-for-byte as written.
      Assert.Equal("{\"current\":\"1.0.0\",\"trying\":\"1.1.0\",\"tries\":0}", State);
   }

   [Fact]
   public void StopWinsOverCoreAndUpdaterInAnyOrder()
   {
      Install("1.0.0");
      Assert.Equal("stop.cjs 1.0.0\n", Run("--stop", "--core").output);
      Assert.Equal("stop.cjs 1.0.0\n", Run("--updater", "--stop").output);
   }

   [Fact]
   public void NewestVersionIsPickedByNumberAndAboveItsPreRelease()
   {
      Install("1.9.0"); Install("1.10.0-beta"); Install("1.10.0");
      // 1.10.0 beats 1.9.0 numerically, although string order would rank it lower, and it ranks
      // above its own -beta.
      Assert.Equal("stop.cjs 1.10.0\n", Run("--stop").output);
   }

   [Fact]
   public void PickFallsBackToNewestUnfailedThenTheRootAppThenTheFailedVersion()
   {
      Install("1.0.0"); Install("1.1.0"); Install("1.2.0"); Install(null, root);
      File.Delete(Path.Combine(root, "versions", "1.1.0", ".complete"));
      SetState("{\"current\":\"1.1.0\",\"trying\":\"1.3.0\",\"tries\":1,\"failed\":\"1.2.0\"}");
      // Current 1.1.0 lacks .complete, 1.2.0 is failed, and trying 1.3.0 has no folder, which
      // leaves 1.0.0 as the newest usable version.
      Assert.Equal("stop.cjs 1.0.0\n", Run("--stop").output);
      // a trying version that is not complete is dropped without a failed mark
      Assert.Equal("{\"current\":\"1.1.0\",\"previous\":null,\"trying\":null,\"tries\":0,\"failed\":\"1.2.0\"}", State);
      Directory.Delete(Path.Combine(root, "versions", "1.0.0"), true);
      // Once 1.0.0 is gone, the app in the root is used, and it reports an empty version.
      Assert.Equal("stop.cjs \n", Run("--stop").output);
      File.Delete(Path.Combine(root, Exe));
      // Once the root Exe is gone, the failed 1.2.0 is the only choice left.
      Assert.Equal("stop.cjs 1.2.0\n", Run("--stop").output);
   }

   [Fact]
   public void MasterTerminalAppStartRunsTheTryingVersionWithoutSpendingATry()
   {
      Install("1.0.0");
      string bad = Broken("1.1.0");
      SetState("{\"current\":\"1.0.0\",\"trying\":\"1.1.0\",\"tries\":0}");
      File.WriteAllText(Path.Combine(Data, "role.json"), "{\"role\":\"master_terminal\"}");
      var r = Run();
      // The broken version runs once, with no second start and no fallback.
      Assert.Equal((0, bad + "\n"), (r.code, r.output));
      Assert.Equal("{\"current\":\"1.0.0\",\"trying\":\"1.1.0\",\"tries\":0}", State);
      // its --core counts one
      Assert.Equal(3, Run("--core").code);
      Assert.Contains("\"tries\":1", State);
   }

   [Fact]
   public void ErrorPathsExitWithTheirCodesAndAreLogged()
   {
      // An empty root with no versions exits with 1.
      Assert.Equal(1, Run().code);
      Assert.Contains("no version of the app is installed", Log);
      Install("1.0.0");
      File.Delete(Path.Combine(Install("1.1.0"), ".complete"));
      // A version without .complete is refused with exit code 2.
      Assert.Equal(2, Run("--installed", "1.1.0").code);
      Assert.Contains("installed 1.1.0 is not complete", Log);
      // a name that is no version, even one leading to a complete folder
      Assert.Equal(2, Run("--installed", "../versions/1.0.0").code);
   }
}
