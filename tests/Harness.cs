using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Velrivia.PilotLauncher;
using Xunit;

// Registry scope, LocalLow and the stand-in server are shared by the whole run.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs the launcher as users do (mono VelriviaPublicLauncher.exe --cli ...) against
/// stubs/server.js, started once with a copy of stubs/data, inside a test registry scope and a
/// temporary LocalLow.
/// </summary>
internal static class Harness
{
    internal static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VelriviaPublicLauncher.exe");
    internal static readonly string Repo, Data, LocalLow;
    private static Process server;
    private static int accounts;

    static Harness()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "server.js"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        Repo = dir;
        string id = Guid.NewGuid().ToString("N").Substring(0, 12);
        Environment.SetEnvironmentVariable("VELRIVIA_PT1_HKCU_SOFTWARE", @"Software\VelriviaPt1Test\" + id);
        LocalLow = Temp("locallow");
        Environment.SetEnvironmentVariable("VELRIVIA_PT1_LOCALLOW", LocalLow);
        Data = Temp("data");
        Copy(Path.Combine(Repo, "stubs", "data"), Data);
        LauncherEndpoints.Load();
        // The shell ends the server once this process's end of the pipe closes, however it ends;
        // the static field keeps that pipe open for the whole run. The shell lets go of stdout, so
        // a server that exits at once (port taken) ends the read below instead of hanging it.
        server = Process.Start(new ProcessStartInfo("sh", "-c 'node \"$0\" \"$1\" & exec >&-; read line; kill $!' \"" + Path.Combine(Repo, "stubs", "server.js") + "\" \"" + Data + "\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        if (server.StandardOutput.ReadLine() == null) throw new InvalidOperationException("The stand-in server did not start on 127.0.0.1:39511; stop the one already running there.");
    }

    internal static string Temp(string name)
    {
        string path = Path.Combine(Path.GetTempPath(), "velrivia-test-" + name + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(path);
        return path;
    }

    internal static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        foreach (string dir in Directory.GetDirectories(from)) Copy(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    // A fresh account on the stand-in server; returns its login (password "secret").
    internal static string Account()
    {
        string login = "tester" + Interlocked.Increment(ref accounts) + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        LauncherIdentityClientV1.Register(login, "secret");
        return login;
    }

    internal static string Token() { return LauncherIdentityClientV1.SignIn(Account(), "secret", true).Token; }

    internal sealed class Result
    {
        internal int Exit;
        internal string Output;
        internal Dictionary<string, object> Json;
        internal object this[string key] { get { object value; return Json != null && Json.TryGetValue(key, out value) ? value : null; } }
    }

    internal static Result Cli(string stdin, Dictionary<string, string> env, params string[] args)
    {
        StringBuilder line = new StringBuilder("--debug \"" + Exe + "\"");
        foreach (string arg in args) line.Append(" \"").Append(arg).Append('"');
        ProcessStartInfo info = new ProcessStartInfo("mono", line.ToString()) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetTempPath() };
        if (env != null) foreach (KeyValuePair<string, string> pair in env) info.EnvironmentVariables[pair.Key] = pair.Value;
        using (Process process = Process.Start(info))
        {
            process.StandardInput.Write(stdin ?? "");
            process.StandardInput.Close();
            string error = null;
            Thread drain = new Thread(delegate() { error = process.StandardError.ReadToEnd(); });
            drain.Start();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000), "launcher did not finish");
            drain.Join();
            Result result = new Result { Exit = process.ExitCode, Output = output + error };
            string[] lines = output.Trim().Split('\n');
            try { result.Json = DeliveryContract.Json.DeserializeObject(lines[lines.Length - 1]) as Dictionary<string, object>; } catch (Exception) { }
            return result;
        }
    }

    internal static Dictionary<string, string> Login(string login)
    {
        return new Dictionary<string, string> { { "VELRIVIA_LOGIN", login }, { "VELRIVIA_PASSWORD", "secret" } };
    }

    /// <summary>
    /// A one-off server with fixed answers on another loopback port, for replies the stand-in
    /// never gives (a wrong hash, a huge release). Policy.Origin points at it while body runs.
    /// </summary>
    internal static void Answering(Dictionary<string, byte[]> routes, Action body)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:39512/");
        listener.Start();
        Thread loop = new Thread(delegate()
        {
            try
            {
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    byte[] bytes;
                    string path = context.Request.Url.AbsolutePath.Substring(Policy.ApiPrefix.Length);
                    if (!routes.TryGetValue(path, out bytes)) { context.Response.StatusCode = 404; context.Response.Close(); continue; }
                    context.Response.ContentType = path.EndsWith(".zip") || path.Contains("/files/") ? "application/octet-stream" : "application/json";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }
            catch (Exception) { }
        }) { IsBackground = true };
        loop.Start();
        string origin = Policy.Origin;
        Policy.Origin = "http://127.0.0.1:39512";
        try { body(); }
        finally { Policy.Origin = origin; listener.Close(); }
    }

    internal static byte[] Json(object value) { return DeliveryContract.Utf8.GetBytes(DeliveryContract.Json.Serialize(value)); }
}
