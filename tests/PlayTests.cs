/*
 * Drives the play, code-hash check and cache-import commands through Harness.Cli and reads exit
 * codes and JSON fields from each result. Tool copies executable stubs from the repository's stubs
 * folder, and Flag writes completion JSON files under a temp root, so a test can add one
 * prerequisite at a time and watch the reported code move on. Native writes the code manifest at
 * the path CodePlacement gives, which the launcher also reads. Every test that writes the manifest
 * deletes it in finally, so later tests do not find a packaged native client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

public class PlayTests
{
    /// <summary>
    /// Copies the stub with the same file name from the repository's stubs folder into toDir,
    /// overwriting any earlier copy, then runs chmod +x and waits for it to exit so the file can be
    /// started at once.
    /// </summary>
    private static void Tool(string from, string toDir)
    {
        Directory.CreateDirectory(toDir);
        string to = Path.Combine(toDir, from);
        File.Copy(Path.Combine(Harness.Repo, "stubs", from), to, true);
        Process.Start(new ProcessStartInfo("chmod", "+x \"" + to + "\"") { UseShellExecute = false }).WaitForExit();
    }

    /// <summary>
    /// Writes {"complete":true} at root plus the relative path, creating missing parent folders
    /// first; the content is the same whatever the file name, including the .dll path.
    /// </summary>
    private static string Flag(string root, string relative)
    {
        string file = Path.Combine(root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "{\"complete\":true}");
        return file;
    }

    [Fact]
    public void PlayStopsAtEachMissingPartThenReachesTheWorker()
    {
        string root = Harness.Temp("play");
        Dictionary<string, string> env = Harness.Login(Harness.Account());
        // This first call runs before Native writes the manifest, so it stops at
        // NATIVE_CODE_MISSING; after each later step the reported code moves to the next failing
        // check.
        Assert.Equal("NATIVE_CODE_MISSING", Harness.Cli(null, env, "--cli", "play", root)["code"]);
        string manifest = Native();
        try
        {
            Assert.Equal("FENCE_DLL_MISSING", Harness.Cli(null, env, "--cli", "play", root)["code"]);
            Flag(root, "Tools/Windows062-full.dll");
            Assert.Equal("INSTALL_INCOMPLETE", Harness.Cli(null, env, "--cli", "play", root)["code"]);
            // Both the BaseState and ContentStore flags are written before the next call, and only
            // then does the reported code move past INSTALL_INCOMPLETE.
            Flag(root, "BaseState/complete.json");
            Flag(root, "Data/ContentStore/complete-test.json");
            Assert.Equal("WORKER_MISSING", Harness.Cli(null, env, "--cli", "play", root)["code"]);
            Tool("node.exe", Path.Combine(root, "Tools"));
            Tool("worker.js", Path.Combine(root, "Tools"));
            // With node.exe and worker.js in Tools the launcher gets as far as the worker: it
            // exits 1 in the error phase, with nativePackaged true.
            Harness.Result reached = Harness.Cli(null, env, "--cli", "play", root);
            Assert.Equal(1, reached.Exit);
            Assert.Equal("error", reached["phase"]);
            Assert.Equal(true, reached["nativePackaged"]);
            // Past worker-ready the start message needs kernel32's clock, which this machine lacks.
            Assert.Equal("PC062_HOST_FAILED", reached["code"]);
            // launcher.log sits in Logs beside the test binaries, and the "worker worker-ready"
            // line shows the worker was started and answered.
            Assert.Contains("worker worker-ready", File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "launcher.log")));
        }
        finally { File.Delete(manifest); }
    }

    // The launcher's code manifest declaring a packaged native client with no files to place.
    private static string Native()
    {
        // The manifest path comes from CodePlacement, so the launcher process reads this same
        // file; an empty files list leaves no code file to compare.
        string manifest = CodePlacement.ManifestPath();
        Directory.CreateDirectory(Path.GetDirectoryName(manifest));
        File.WriteAllText(manifest, "{\"native\":true,\"files\":[]}");
        return manifest;
    }

    [Fact]
    public void ACodeFileThatDiffersFromTheManifestIsRefusedOnEveryRun()
    {
        string root = Harness.Temp("codehash"), manifest = Native();
        string file = Path.Combine(Path.GetDirectoryName(manifest), "Client", "GameAssembly.dll");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        // Same size as the listed content, other bytes.
        File.WriteAllText(file, "tampered");
        // A whole-second write time, as files unpacked from an archive have, survives Mono's copy exactly.
        File.SetLastWriteTimeUtc(file, new DateTime(2026, 11, 5, 12, 0, 0, DateTimeKind.Utc));
        // The manifest lists 8 bytes, the length of both "original" and "tampered", together with
        // the hash of "original", so the size check passes and only the hash comparison can reject
        // the file.
        File.WriteAllText(manifest, "{\"native\":true,\"files\":[{\"path\":\"Client/GameAssembly.dll\",\"bytes\":8,\"sha256\":\"" + Velrivia.PilotLauncher.Policy.Hash(System.Text.Encoding.UTF8.GetBytes("original")) + "\"}]}");
        try
        {
            Dictionary<string, string> env = Harness.Login(Harness.Account());
            // The second, identical call must also return CODE_HASH, so a refusal on one run does
            // not let the next run through.
            Assert.Equal("CODE_HASH", Harness.Cli(null, env, "--cli", "play", root)["code"]);
            Assert.Equal("CODE_HASH", Harness.Cli(null, env, "--cli", "play", root)["code"]);
        }
        finally { Directory.Delete(Path.GetDirectoryName(manifest), true); }
    }

    [Fact]
    public void PlayerHostDrivesTheStandInWorkerAsFarAsThisMachineAllows()
    {
        string root = Harness.Temp("host");
        Flag(root, "Tools/Windows062-full.dll");
        Flag(root, "BaseState/complete.json");
        Flag(root, "Data/ContentStore/complete-test.json");
        Tool("node.exe", Path.Combine(root, "Tools"));
        Tool("worker.js", Path.Combine(root, "Tools"));
        string manifest = Native();
        try
        {
            List<string> phases = new List<string>();
            // PlayerHost.Run runs inside the test process with a fresh sign-in token and
            // phases.Add as the progress callback, so every phase message is recorded in order.
            PlayResult result = PlayerHost.Run(LauncherIdentityClientV1.SignIn(Harness.Account(), "secret", true), root, phases.Add);
            // The launch message is reported twice before the connect message, and the last phase
            // recorded is the result's own Message.
            Assert.Equal(new[] { "Запускаем игру…", "Запускаем игру…", "Подключаемся к серверу…", result.Message }, phases.ToArray());
            Assert.Equal("PC062_HOST_FAILED", result.Code);
            Assert.Equal(1, result.ExitCode);
            Assert.Empty(result.CrashHandlers);
        }
        finally { File.Delete(manifest); }
    }

    [Fact]
    public void TheOriginalCacheIsInspectedAndMoved()
    {
        // The import tool is placed under code/Tools beside the test binaries; finally deletes the
        // whole code folder.
        string tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code", "Tools");
        Tool("node.exe", tools);
        Tool("import-original.js", tools);
        string cache = Harness.Temp("original"), login = Harness.Account();
        // profile.json holds the fields the inspect command reads back, and level 42 is checked
        // below.
        File.WriteAllText(Path.Combine(cache, "profile.json"), "{\"playerName\":\"Ирма\",\"level\":42,\"vipLevel\":3,\"heroesCount\":17,\"animasCount\":5,\"gems\":900,\"gold\":12000,\"energy\":60}");
        try
        {
            Harness.Result found = Harness.Cli(null, null, "--cli", "inspect-original", cache);
            Assert.Equal(true, found["found"]);
            Assert.Equal(42, found["level"]);
            Assert.Equal(false, found["needsOriginalClosed"]);
            // A new, empty temp folder has no profile, so inspect reports found false.
            Assert.Equal(false, Harness.Cli(null, null, "--cli", "inspect-original", Harness.Temp("empty"))["found"]);
            // The first import under a fresh account returns revision 2, and a later login reports
            // the same revision.
            Harness.Result moved = Harness.Cli(null, Harness.Login(login), "--cli", "import-original", cache);
            Assert.Equal(true, moved["ok"]);
            Assert.Equal("Ирма", moved["playerName"]);
            Assert.Equal(2, moved["revision"]);
            Assert.Equal(2, Harness.Cli(null, Harness.Login(login), "--cli", "login")["revision"]);
            string token = LauncherIdentityClientV1.SignIn(login, "secret", true).Token;
            // A session token from SignIn, passed as VELRIVIA_SESSION_TOKEN, works in place of the
            // login environment, and this import raises the revision from 2 to 3.
            Assert.Equal(3, Harness.Cli(null, new Dictionary<string, string> { { "VELRIVIA_SESSION_TOKEN", token } }, "--cli", "import-original", cache)["revision"]);
            // Once an events.pending file is in the cache, the import is refused with
            // MIGRATE_ORIGINAL_OPEN and exit code 1.
            File.WriteAllText(Path.Combine(cache, "events.pending"), "unsent");
            Harness.Result open = Harness.Cli(null, Harness.Login(login), "--cli", "import-original", cache);
            Assert.Equal(1, open.Exit);
            Assert.Equal("MIGRATE_ORIGINAL_OPEN", open["code"]);
        }
        finally { Directory.Delete(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "code"), true); }
        // This call runs after finally has deleted the code folder, so the tool is gone and
        // inspect reports IMPORT_TOOL_MISSING.
        Assert.Equal("IMPORT_TOOL_MISSING", Harness.Cli(null, null, "--cli", "inspect-original", cache)["code"]);
    }
}
