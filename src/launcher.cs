using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Glassbook - the launcher.
//
// It decides which installed version runs and hands it the rest of the
// arguments untouched.
internal static class Launcher
{
   static string Root = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
   static string Data = Environment.GetEnvironmentVariable("GLASSBOOK_TERMINAL_DIR") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Glassbook365 Terminal");
   const string Exe = "Glassbook365 Terminal.exe";
   const int MaxTries = 2;          // a version tried twice without coming up is retired
   const int ConfirmSeconds = 90;   // how long a new version has to start properly

   class State { public string Current, Previous, Trying, Failed; public int Tries; }

   static string StateFile { get { return Path.Combine(Data, "app", "state.json"); } }

   static int Main(string[] args)
   {
      string mode = "app";
      var rest = new List<string>();
      for (int i = 0; i < args.Length; i++)
      {
         string a = args[i];
         // --stop wins over --core and --updater in any order.
         if (a == "--stop") mode = "stop";
         else if (a == "--core") { if (mode != "stop") mode = "core"; }
         else if (a == "--updater") { if (mode != "stop") mode = "updater"; }
         else if (a == "--installed" && i + 1 < args.Length) { mode = "installed"; rest.Add(args[++i]); }
         else rest.Add(a);
      }
      try
      {
         if (mode == "installed") return Installed(rest[0]);
         return Run(mode, rest);
      }
      catch (Exception e)
      {
         // Anything thrown, including no installed version, is logged and exits with 1.
         Log(mode + ": " + e);
         return 1;
      }
   }

   static int Run(string mode, List<string> rest)
   {
      State st = Read();

      // the version asking for attention starts first; if it does not start
      // properly, it starts again on its next launch and only then is the
      // version before it taken
      bool first = (mode == "core") || (mode == "app" && Role() != "master_terminal");
      string picked = null;
      // The updater neither counts nor retires a try. It runs Current or the newest version.
      if (st.Trying != null && mode != "updater")
      {
         // A trying version that is no longer complete is dropped without being marked failed.
         if (!Complete(st.Trying)) { st.Trying = null; st.Tries = 0; Write(st); }
         else if (st.Tries < MaxTries)
         {
            // Only a launch marked first counts a try. Other launches run the trying version
            // without spending one, so a single start never uses up both tries.
            if (first) { st.Tries++; Write(st); }
            picked = st.Trying;
         }
         else
         {
            Log("version " + st.Trying + " did not start properly twice: back to " + (st.Current ?? "the newest complete version"));
            st.Failed = st.Trying; st.Trying = null; st.Tries = 0; Write(st);
         }
      }
      // Falls back to Current when it is complete, otherwise to the newest complete version other
      // than the failed one. The result is null when there is none.
      if (picked == null) picked = Complete(st.Current) ? st.Current : Newest(st.Failed);
      // The failed version comes back only when no app sits directly in Root.
      if (picked == null && !File.Exists(Path.Combine(Root, Exe))) picked = Newest(null);

      // A null pick runs the copy installed directly in Root.
      string dir = picked == null ? Root : Path.Combine(Root, "versions", picked);
      string exe = Path.Combine(dir, Exe);
      if (!File.Exists(exe)) throw new Exception("no version of the app is installed in " + Root);
      string dist = Path.Combine(dir, "resources", "app", "dist");

      // Only the launch that just counted a try on the trying version waits and picks again. Any
      // other launch returns as soon as the app has started.
      if (mode == "app") return App(exe, rest, picked, first && picked != null && picked == st.Trying);
      string script = Path.Combine(dist, mode == "core" ? "core.cjs" : (mode == "updater" ? "updater.cjs" : "stop.cjs"));
      return Node(exe, script, picked);
   }

   // the app itself: waits to know how a version trying for the first time
   // gets on, and picks again if it closes or is not up in time
   static int App(string exe, List<string> args, string version, bool trying)
   {
      Process p = Start(exe, Join(args), false, version);
      if (!trying) return 0;
      DateTime end = DateTime.UtcNow.AddSeconds(ConfirmSeconds);
      while (DateTime.UtcNow < end)
      {
         Thread.Sleep(1000);
         // if another launch already confirmed or retired this version, it
         // decides
         State st = Read();
         // Trying has moved on, so this launch no longer judges the version.
         if (st.Trying != version) return 0;
         if (p.HasExited)
         {
            Log("version " + version + " closed before it was up (exit " + p.ExitCode + ")");
            // Run reads the state again and Tries is already raised. Example: the first start
            // takes Tries from 0 to 1 and this retry takes it from 1 to 2; the next pass finds 2
            // and retires the version.
            return Run("app", args);
         }
      }
      Log("version " + version + " was not up after " + ConfirmSeconds + " s");
      try { p.Kill(); } catch (Exception) { }
      return Run("app", args);
   }

   // the core, the updater and --stop run with Node itself: the same
   // executable, with Electron in plain Node mode, and the version's folder as
   // the working folder. They forward their output as is.
   static int Node(string exe, string script, string version)
   {
      Process p = Start(exe, Quote(script), true, version);
      Stream o = Console.OpenStandardOutput(), e = Console.OpenStandardError();
      Thread to = new Thread(() => { Pump(p.StandardOutput.BaseStream, o); }) { IsBackground = true };
      Thread te = new Thread(() => { Pump(p.StandardError.BaseStream, e); }) { IsBackground = true };
      to.Start(); te.Start();
      p.WaitForExit();
      // A pump may still be draining after the exit. Each gets at most 2 s, and as background
      // threads they never keep the launcher alive.
      to.Join(2000); te.Join(2000);
      return p.ExitCode;
   }

   static void Pump(Stream from, Stream to)
   {
      byte[] b = new byte[8192];
      // Flushing each chunk passes output on as it arrives. A closed pipe just ends the pump.
      try { int n; while ((n = from.Read(b, 0, b.Length)) > 0) { to.Write(b, 0, n); to.Flush(); } }
      catch (Exception) { }
   }

   static Process Start(string exe, string args, bool node, string version)
   {
      ProcessStartInfo si = new ProcessStartInfo(exe, args) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
      if (node)
      {
         si.EnvironmentVariables["ELECTRON_RUN_AS_NODE"] = "1";
         si.RedirectStandardOutput = true;
         si.RedirectStandardError = true;
      }
      si.EnvironmentVariables["GLASSBOOK_LAUNCHER"] = Path.Combine(Root, "Glassbook.exe");
      si.EnvironmentVariables["GLASSBOOK_APP_ROOT"] = Root;
      // Empty when the copy in Root runs.
      si.EnvironmentVariables["GLASSBOOK_APP_VERSION_DIR"] = version ?? "";
      return Process.Start(si);
   }

   static bool Complete(string v)
   {
      // The pattern also keeps v a single folder name without separators, so it stays under
      // versions.
      if (string.IsNullOrEmpty(v) || !Regex.IsMatch(v, @"^[0-9]+\.[0-9]+\.[0-9]+(-[0-9A-Za-z.]+)?$")) return false;
      string d = Path.Combine(Root, "versions", v);
      return File.Exists(Path.Combine(d, ".complete")) && File.Exists(Path.Combine(d, Exe));
   }

   // --installed X: marks X to be tried at the next start with fresh tries,
   // and lets go of a mark of failure on it
   static int Installed(string v)
   {
      if (!Complete(v)) { Log("installed " + v + " is not complete"); return 2; }
      State st = Read();
      // Reinstalling the running version with nothing on trial changes nothing.
      if (st.Current == v && st.Trying == null) return 0;
      st.Trying = v; st.Tries = 0;
      if (st.Failed == v) st.Failed = null;
      Write(st);
      Log("installed " + v + ": tried at the next start");
      return 0;
   }

   static string Newest(string skip)
   {
      string best = null;
      string dir = Path.Combine(Root, "versions");
      if (!Directory.Exists(dir)) return null;
      foreach (string p in Directory.GetDirectories(dir))
      {
         string v = Path.GetFileName(p);
         if (v == skip || !Complete(v)) continue;
         if (best == null || Compare(v, best) > 0) best = v;
      }
      return best;
   }

   static int Compare(string a, string b)
   {
      string[] x = a.Split('-')[0].Split('.'), y = b.Split('-')[0].Split('.');
      // Both names passed Complete, so each has three numeric parts. Example: 1.10.0 beats 1.9.0
      // because 10 > 9 is compared as a number.
      for (int i = 0; i < 3; i++) { int d = int.Parse(x[i]) - int.Parse(y[i]); if (d != 0) return d; }
      bool pa = a.Contains("-"), pb = b.Contains("-");
      // A pre-release sorts below its release, so 2.0.0-beta < 2.0.0.
      if (pa != pb) return pa ? -1 : 1;
      return string.CompareOrdinal(a, b);
   }

   // the role from role.json; a terminal unless it says otherwise
   static string Role()
   {
      try
      {
         Match r = Regex.Match(File.ReadAllText(Path.Combine(Data, "role.json")), "\"role\"\\s*:\\s*\"([a-z_]+)\"");
         return r.Success ? r.Groups[1].Value : "terminal";
      }
      catch (Exception) { return "terminal"; }
   }

   static State Read()
   {
      State s = new State();
      string t;
      // A missing or unreadable file reads as no versions and zero tries.
      try { t = File.ReadAllText(StateFile); } catch (Exception) { return s; }
      s.Current = Str(t, "current");
      s.Previous = Str(t, "previous");
      s.Trying = Str(t, "trying");
      s.Failed = Str(t, "failed");
      Match m = Regex.Match(t, "\"tries\"\\s*:\\s*([0-9]+)");
      s.Tries = m.Success ? int.Parse(m.Groups[1].Value) : 0;
      return s;
   }

   static string Str(string t, string key)
   {
      Match m = Regex.Match(t, "\"" + key + "\"\\s*:\\s*\"([^\"]*)\"");
      // An empty string counts as unset.
      return m.Success && m.Groups[1].Value.Length > 0 ? m.Groups[1].Value : null;
   }

   // written first, flushed, and only then replaces the previous one: a power
   // loss leaves the file whole, which matters because it decides what runs by
   // itself
   static void Write(State s)
   {
      Directory.CreateDirectory(Path.GetDirectoryName(StateFile));
      string json = "{\"current\":" + Json(s.Current) + ",\"previous\":" + Json(s.Previous) + ",\"trying\":" + Json(s.Trying) + ",\"tries\":" + s.Tries + ",\"failed\":" + Json(s.Failed) + "}";
      string tmp = StateFile + ".launcher.tmp";
      using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
      {
         byte[] b = Encoding.UTF8.GetBytes(json);
         fs.Write(b, 0, b.Length);
         fs.Flush(true);
      }
      // File.Replace needs an existing target, so the first write moves instead.
      if (File.Exists(StateFile)) File.Replace(tmp, StateFile, null);
      else File.Move(tmp, StateFile);
   }

   static string Json(string v) { return v == null ? "null" : "\"" + v + "\""; }
   // Backslashes before a quote or the end are doubled and a quote is escaped, so each argument arrives unchanged.
   static string Quote(string a) { return "\"" + Regex.Replace(Regex.Replace(a, @"(\\*)""", @"$1$1\"""), @"(\\+)\z", "$1$1") + "\""; }
   static string Join(List<string> a) { StringBuilder b = new StringBuilder(); foreach (string x in a) { if (b.Length > 0) b.Append(' '); b.Append(Quote(x)); } return b.ToString(); }

   static void Log(string m)
   {
      try { string d = Path.Combine(Data, "logs"); Directory.CreateDirectory(d); File.AppendAllText(Path.Combine(d, "launcher.log"), DateTime.UtcNow.ToString("o") + " " + m + Environment.NewLine); }
      catch (Exception) { }
   }
}
