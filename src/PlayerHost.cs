/*
 * Runs one play session: it checks the login and install, starts a Node worker script over
 * redirected stdio, and then reads line-delimited JSON events from it until the worker reports the
 * session finished. A background reader thread pushes worker stdout lines into a blocking
 * collection that Run consumes. Host requests from the worker go to Handle, which either verifies
 * an attempt directory or launches the game through CreateProcess with a filtered environment. A
 * loopback TCP listener, gated by a random token, serves the game's bridge and answers every
 * update request with a refusal. Before launch, registry values, static data files and the shop
 * cache are placed under LocalLow and checked by size/time stamp or hash. Static state
 * (nodeProcess, observedExit, SendLock) lets the game-exit waiter thread report to the worker and
 * feed Run's final result.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using Velrivia.PilotLauncher;

/// <summary>
/// Holds all launch logic as static members, so only one worker process and one observed exit code
/// are tracked at a time.
/// </summary>
internal static class PlayerHost
{
    /// <summary>
    /// Two SHA-256 hex digests that are accepted for the 1653 static data file; a file matching
    /// either one passes AdmittedStatic1653File and AdmittedStatic1653Hash.
    /// </summary>
    internal const string Static1653 = "ba88fdd977d3529c710daf0b7d2de4287fc58dec82be8292dd979729f189e671";
    internal const string Static1653Orig = "98645f48c0ae4a7a09c19ecb21ffd5338940da40c350537f103b2547d83e77b5";
    /// <summary>
    /// Sequential layout matching the kernel32 structure that CreateProcess fills with the new
    /// process and thread handles and ids.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION { public IntPtr hProcess; public IntPtr hThread; public uint dwProcessId; public uint dwThreadId; }
    /// <summary>
    /// Unicode layout because CreateProcess is imported with CharSet.Unicode; Create sets cb to the
    /// marshalled size before the call, and every other field stays zero or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public int cb; public string reserved; public string desktop; public string title;
        public int x; public int y; public int xSize; public int ySize; public int xCountChars; public int yCountChars;
        public int fillAttribute; public int flags; public short showWindow; public short reserved2;
        public IntPtr reserved3; public IntPtr stdInput; public IntPtr stdOutput; public IntPtr stdError;
    }
    /// <summary>
    /// Serialises writes to the worker's stdin, because Run's thread and the game-exit waiter
    /// thread both call Send, and unsynchronised writes could interleave two JSON lines.
    /// </summary>
    private static readonly object SendLock = new object();
    /// <summary>
    /// The worker most recently started by StartNode; Send falls back to it when given null, and
    /// the exit waiter reports through it.
    /// </summary>
    private static Process nodeProcess;
    /// <summary>
    /// Game exit code recorded by the waiter thread; -1 means no exit has been observed yet. Run
    /// resets it at the start of each run.
    /// </summary>
    private static int observedExit = -1;
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateProcess(string application, StringBuilder command, IntPtr processAttributes, IntPtr threadAttributes, bool inherit, uint flags, IntPtr environment, string directory, ref STARTUPINFO startup, out PROCESS_INFORMATION information);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
    [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr handle, out uint code);
    /// <summary>
    /// Comparer cached on first use by PruneAttempts; it sorts directories newest LastWriteTimeUtc
    /// first.
    /// </summary>
    private static Comparison<DirectoryInfo> newestFirst;
    [DllImport("kernel32.dll")] private static extern bool QueryPerformanceCounter(out long value);
    [DllImport("kernel32.dll")] private static extern bool QueryPerformanceFrequency(out long value);
    /// <summary>
    /// Always returns a PlayResult instead of throwing: success ends at the session-finished event,
    /// and every failure goes through the catch, which turns the exception message into a code and
    /// a user message.
    /// </summary>
    internal static PlayResult Run(LauncherIdentityV1 who, string root, Action<string> status)
    {
        var result = new PlayResult();
        // observedExit is static and survives between runs, so it is cleared here; otherwise an
        // earlier game's exit code would be reported for this run.
        observedExit = -1;
        Process worker = null, game = null;
        TcpListener ipc = null;
        try
        {
            // Failures throw IOException with an upper-case code as the message; CodeOf passes
            // such messages through unchanged, so the message doubles as the result code.
            if (who == null || string.IsNullOrEmpty(who.Token)) throw new IOException("LOGIN_REQUIRED");
            root = Path.GetFullPath(root);
            Phase(status, "prepare", "Запускаем игру…");
            // The placement results are copied into the result before the checks below, so a run
            // that fails here still reports what was found.
            var code = CodePlacement.Apply(root);
            result.NativePackaged = code.NativePresent;
            result.FencePresent = code.FencePresent;
            result.CrashHandlers = code.CrashHandlers;
            // When the VELRIVIA_PT1_STUB variable is set, a missing native package is tolerated,
            // and GameImage later launches the stub path instead of the client.
            var testStub = Environment.GetEnvironmentVariable("VELRIVIA_PT1_STUB");
            if (!code.NativePresent && string.IsNullOrEmpty(testStub)) throw new IOException("NATIVE_CODE_MISSING");
            if (!code.FencePresent) throw new IOException("FENCE_DLL_MISSING");
            if (!LauncherPaths.BaseComplete(root) || !LauncherPaths.ContentComplete(root)) throw new IOException("INSTALL_INCOMPLETE");
            var attempts = Path.Combine(root, "Data", "Attempts");
            Directory.CreateDirectory(attempts);
            Policy.Ordinary(attempts);
            var node = Path.Combine(root, "Tools", "node.exe");
            var script = Path.Combine(root, "Tools", "worker.js");
            if (!File.Exists(node) || !File.Exists(script)) throw new IOException("WORKER_MISSING");
            Phase(status, "starting", "Запускаем игру…");
            // Filled by the reader thread started in StartNode and completed when worker stdout
            // ends; Take blocks on it.
            var lines = new BlockingCollection<string>();
            worker = StartNode(node, script, lines);
            // The first worker line must arrive within 15 seconds. If the worker dies first, the
            // collection is completed and empty, TryTake returns false, and the run fails with
            // PC062_WORKER_TIMEOUT.
            var ready = Parse(Take(lines, 15000));
            if (Text(ready, "event") != "worker-ready") throw new IOException("PC062_WORKER_START");
            Phase(status, "bootstrap", "Подключаемся к серверу…");
            // Port 0 lets the OS pick a free loopback port; the chosen port is read back below and
            // handed to the game through OBVAREN_LAUNCHER_IPC_PORT.
            ipc = new TcpListener(IPAddress.Loopback, 0);
            ipc.Start();
            var ipcPort = ((IPEndPoint)ipc.LocalEndpoint).Port;
            // 32 random bytes, Base64-encoded to 44 characters; the game receives it through its
            // environment, and the listener requires it in the hello message.
            var ipcToken = Token();
            // A background thread, so it cannot keep the launcher alive; stopping the listener in
            // finally makes AcceptTcpClient throw, which ends this thread.
            new Thread(delegate() { ServeLauncherIpc(ipc, ipcToken); }) { IsBackground = true }.Start();
            // The start command carries the pinned build description, the account identity, the
            // launcher pid, a monotonic timestamp from ClockNs and the session token; Take skips
            // logging any line that mentions sessionToken.
            Send(worker, new {
                type = "start",
                build = new
                {
                    label = "velrivia-public-tester-v1",
                    origin = LauncherEndpoints.Origin,
                    prefix = LauncherEndpoints.Prefix,
                    manifestPath = "/api/v1/windows/full-profile",
                    attemptsDirectory = attempts,
                    manifestPinDeclared = true,
                    updater = new
                    {
                        platform = "windows-x64",
                        version = "0.62.1598",
                        manifestSha256 = "cf7c7ea3a836c0703b520956ee0b5ccc31f31f1f5516464f70375c2bc91b91fa",
                        archiveSha256 = "cee6c0fbb22bb094e09eb6aca17c03ee81061826c1fc0bcefa14f725cab67741"
                    }
                },
                identity = new
                {
                    accountId = who.AccountId,
                    profileId = who.ProfileId,
                    nativeProfileId = who.NativeProfileId,
                    generation = who.Generation
                },
                launcherPid = Process.GetCurrentProcess().Id,
                boundMonotonicNs = ClockNs(),
                sessionToken = who.Token,
                requestOrigin = LauncherEndpoints.Origin
            });
            // Declared outside the loop so that after the break it still holds the
            // session-finished event, whose fresh flag is read after the loop.
            Dictionary<string, object> message;
            while (true)
            {
                // No timeout here, because a game session can last any time; the loop ends on
                // session-finished, on a thrown failure, or when the worker's stdout closes and
                // Take throws.
                message = Parse(Take(lines, Timeout.Infinite));
                var kind = Text(message, "event");
                // Host requests are answered on this same thread, so worker events wait while a
                // game launch is being prepared.
                if (kind == "host-request") Handle(worker, message, root, attempts, testStub, ipcToken, ipcPort, status, result, ref game);
                else if (kind == "status")
                {
                    var phase = Text(message, "phase");
                    var code2 = Text(message, "code");
                    // A session conflict reported in either field aborts the run with its own
                    // code, which Friendly maps to a dedicated message.
                    if (phase == "conflict" || code2 == "GAME_SESSION_ACTIVE_ELSEWHERE")
                        throw new IOException("GAME_SESSION_ACTIVE_ELSEWHERE");
                    if (phase == "reconnecting") Phase(status, "reconnecting", "Нет связи с сервером — переподключаемся…");
                    else if (phase == "in-game") Phase(status, "in-game", "Игра запущена (связь восстановлена).");
                    else if (phase == "windows-summon-status") Phase(status, "summon", "Выполняем призыв…");
                    else
                    {
                        // Phases without a fixed message are either mapped to a shared message or,
                        // if unknown but non-empty, only logged.
                        var mapped = StatusText(phase);
                        if (mapped != null) Phase(status, phase ?? "status", mapped);
                        else if (!string.IsNullOrEmpty(code2) || !string.IsNullOrEmpty(phase)) LauncherLog.Line("worker status " + phase + " " + code2);
                    }
                }
                else if (kind == "native-started")
                {
                    result.Fresh = Flag(message, "fresh");
                    Phase(status, "in-game", "Игра запущена.");
                }
                else if (kind == "full-profile-saved") Phase(status, "saving", "Сервер подтвердил сохранение.");
                else if (kind == "session-started" || kind == "session-complete")
                {
                    // These events can only set Fresh, never clear it, so one fresh report
                    // anywhere in the session sticks.
                    if (Flag(message, "fresh")) result.Fresh = true;
                }
                else if (kind == "failed") { result.Code = Text(message, "code") ?? "PC062_WORKER_FAILED"; throw new IOException(result.Code); }
                else if (kind == "session-finished") break;
            }
            result.Fresh = result.Fresh || Flag(message, "fresh");
            // With no observed exit, for example when no game was launched, the exit counts as 0.
            // An observed code 3 gives phase error, code PC062_GAME_EXIT and the game-exit message
            // followed by " Код 3.".
            result.ExitCode = observedExit >= 0 ? observedExit : 0;
            result.Phase = result.ExitCode == 0 ? "finished" : "error";
            result.Code = result.ExitCode == 0 ? null : "PC062_GAME_EXIT";
            result.Message = result.ExitCode == 0 ? "Игра завершена." : Friendly("PC062_GAME_EXIT") + " Код " + result.ExitCode + ".";
            Phase(status, result.Phase, result.Message);
            // Identity cleanup runs only after a zero exit; failed sessions keep their identity
            // state.
            if (result.ExitCode == 0) IdentityCleanup.AfterCleanSession();
            return result;
        }
        catch (Exception error)
        {
            result.Phase = "error";
            result.Code = CodeOf(error);
            result.Message = Friendly(result.Code);
            // The game's exit code is read only if it has already exited; errors while reading it
            // are ignored.
            if (game != null) { try { if (game.HasExited) result.ExitCode = game.ExitCode; } catch (Exception) { } }
            // Unless the failure code is PC062_GAME_EXIT, the exit code is forced to 1, replacing
            // any code the game reported.
            if (result.Code != "PC062_GAME_EXIT") result.ExitCode = 1;
            Phase(status, "error", result.Message);
            LauncherLog.Line("play " + result.Code);
            return result;
        }
        finally
        {
            // Closing stdin tells the worker that input has ended; the worker process itself is
            // not killed here.
            try { if (worker != null && !worker.HasExited) worker.StandardInput.Close(); } catch (Exception) { }
            try { if (ipc != null) ipc.Stop(); } catch (Exception) { }
        }
    }
    // 1.1.0.4: launcher-owned loopback IPC for the worker's native bridge. The launcher
    // must never let the game self-update over the public-tester build.
    private static void ServeLauncherIpc(TcpListener ipc, string token)
    {
        // The outer catch ends serving once the listener is stopped, because AcceptTcpClient then
        // throws.
        try
        {
            while (true)
            {
                // Clients are served one at a time; a second connection waits in the backlog until
                // the current one closes.
                using (var client = ipc.AcceptTcpClient())
                {
                    // A silent, dropped or malformed client ends only its own session; the
                    // listener keeps serving the next one.
                    try
                    {
                        // The 5-second receive timeout applies only until a valid hello arrives;
                        // it is then cleared, so an authenticated bridge may stay idle
                        // indefinitely.
                        client.ReceiveTimeout = 5000;
                        using (var reader = new StreamReader(client.GetStream(), DeliveryContract.Utf8))
                        using (var writer = new StreamWriter(client.GetStream(), DeliveryContract.Utf8) { AutoFlush = true, NewLine = "\n" })
                        {
                            bool helloed = false;
                            string line;
                            while ((line = ReadIpcLine(reader)) != null)
                            {
                                var msg = Parse(line);
                                var type = Text(msg, "type");
                                if (!helloed)
                                {
                                    // A first message that is not a hello with the exact token
                                    // ends this connection without a reply.
                                    if (type != "hello" || Text(msg, "token") != token) break;
                                    helloed = true;
                                    client.ReceiveTimeout = 0;
                                    writer.WriteLine("{\"type\":\"hello-ack\",\"sessionId\":\"\",\"clientId\":\"\",\"userId\":\"\"}");
                                }
                                else if (type == "update-requested")
                                {
                                    // Every update request after the hello is refused; message
                                    // types other than update-requested get no reply at all.
                                    writer.WriteLine("{\"type\":\"update-ack\",\"action\":\"unavailable\",\"reason\":\"own-launcher-updates\"}");
                                }
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
        catch (Exception)
        {
        }
    }
    /// <summary>
    /// Reads one character at a time so that a line can be capped at 8192 characters. A longer line
    /// returns null, which ends that client's session. Carriage returns are dropped, and an
    /// unterminated last line is still returned, while a stream at its end with nothing buffered
    /// yields null.
    /// </summary>
    private static string ReadIpcLine(StreamReader reader)
    {
        var built = new StringBuilder();
        int next;
        while ((next = reader.Read()) >= 0 && next != '\n')
        {
            if (built.Length >= 8192) return null;
            if (next != '\r') built.Append((char)next);
        }
        return next < 0 && built.Length == 0 ? null : built.ToString();
    }
    /// <summary>
    /// Each reply echoes the request id so the worker can match it. Failures become
    /// PC062_HOST_REFUSED, and the exception details go only to the local log.
    /// </summary>
    private static void Handle(Process worker, Dictionary<string, object> message, string root, string attempts, string stub, string ipcToken, int port, Action<string> status, PlayResult result, ref Process game)
    {
        // The id is read outside the try, so a request without a numeric id throws into Run's
        // catch and ends the run, usually as PC062_HOST_FAILED.
        var id = Convert.ToInt32(message["id"]);
        var kind = Text(message, "kind");
        try
        {
            if (kind == "verify-directory") Send(worker, new { type = "host-reply", id = id, ok = true, value = new { success = Verify(Text(message, "directory"), attempts) } });
            else if (kind == "native-start") { var value = StartGame(message, root, stub, ipcToken, port, status, result, ref game); Send(worker, new { type = "host-reply", id = id, ok = true, value = value }); }
            else Send(worker, new { type = "host-reply", id = id, ok = false, code = "PC062_HOST_OPERATION" });
        }
        catch (Exception error) { LauncherLog.Line("host request " + error.GetType().Name + " " + error.Message); Send(worker, new { type = "host-reply", id = id, ok = false, code = "PC062_HOST_REFUSED" }); }
    }
    /// <summary>
    /// Allows at most one game per run: a second native-start while game is set throws
    /// PC062_NATIVE_PARENT.
    /// </summary>
    private static object StartGame(Dictionary<string, object> message, string root, string stub, string ipcToken, int port, Action<string> status, PlayResult result, ref Process game)
    {
        if (game != null) throw new IOException("PC062_NATIVE_PARENT");
        var selection = message["selection"] as Dictionary<string, object>;
        var attempt = Text(message, "attempt");
        // The attempt must be an existing GUID-named directory under Data\Attempts, as checked by
        // Verify.
        if (!Verify(attempt, Path.Combine(root, "Data", "Attempts"))) throw new IOException("PC062_RUNTIME_DIRECTORY");
        var fresh = Flag(message, "fresh");
        result.Fresh = fresh;
        var restorePacket = Path.Combine(attempt, "restore.packet");
        // A fresh start must have no restore packet. A restore start needs the packet, and its
        // SHA-256 must equal the restoreSha256 pin sent by the worker, compared
        // case-insensitively.
        if (fresh)
        {
            if (File.Exists(restorePacket)) throw new IOException("PC062_FRESH_RESTORE");
        }
        else
        {
            // Нет файла или пин не совпал — запуск отклоняется.
            if (!File.Exists(restorePacket) || !string.Equals(Policy.HashFile(restorePacket), Text(message, "restoreSha256"), StringComparison.OrdinalIgnoreCase)) throw new IOException("PC062_RESTORE_PIN");
        }
        var controlPath = Text(message, "controlPath");
        // Opened with ReadWrite sharing, so the read works while another process still holds the
        // control file open for writing.
        var control = ReadShared(controlPath);
        // The control block must be at least 128 bytes, start with an 8-byte ASCII magic, and
        // carry this launcher's pid as a UInt32 at offset 16.
        if (control.Length < 128 || Encoding.ASCII.GetString(control, 0, 8) != "OVS5CTL1" || (int)BitConverter.ToUInt32(control, 16) != Process.GetCurrentProcess().Id) throw new IOException("PC062_PARENT_CONTROL");
        var nativeId = Text(selection, "nativeProfileId");
        // Logs only the length of the native profile id, not its value.
        LauncherLog.Line("native-start fresh=" + fresh + " idLen=" + (nativeId == null ? 0 : nativeId.Length));
        Phase(status, "launch", "Запускаем игру…");
        PrepareRuntime(root);
        var image = GameImage(root, stub);
        var working = Path.Combine(root, "Client");
        Directory.CreateDirectory(working);
        var playerLog = Path.Combine(attempt, "Player.log");
        // Starts from the filtered launcher environment; the attempt, parent pid, native id, fresh
        // or restore pin, and IPC port and token are added on top.
        var env = EnvironmentForChild(root);
        env["VELRIVIA_PC062_ATTEMPT"] = attempt;
        env["VELRIVIA_PC062_PARENT_PID"] = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
        env["VELRIVIA_PC062_NATIVE_ID"] = nativeId ?? "";
        if (fresh) env["VELRIVIA_PC062_FRESH"] = "1";
        else env["VELRIVIA_PC062_RESTORE_SHA256"] = Text(message, "restoreSha256");
        env["OBVAREN_LAUNCHER_IPC_PORT"] = port.ToString(CultureInfo.InvariantCulture);
        env["OBVAREN_LAUNCHER_IPC_TOKEN"] = ipcToken; // 1.1.0.4: child bridge identity, never logged
        // The quoted image path comes first, so the game sees its own path as argv[0]; the
        // Player.log inside the attempt directory is passed as the log file.
        var cli = "\"" + image + "\" " + GameSwitches() + " -logFile \"" + playerLog + "\"";
        // Create hands back the raw process handle separately from the Process object; the waiter
        // below owns that handle and closes it.
        game = Create(image, cli, working, env, out var handle, out var pid);
        var watch = (int)pid;
        // Window placement runs on the thread pool so the reply to the worker is not delayed; its
        // errors are only logged.
        ThreadPool.QueueUserWorkItem(delegate(object param0)
        {
            try { WindowPlacement.GuardOnce(watch); }
            catch (Exception error) { LauncherLog.Line("window guard " + error.GetType().Name); }
        });
        // Waits with INFINITE (0xffffffff) for the game to exit, stores the exit code for Run,
        // tells the worker through nodeProcess, and always closes the handle.
        ThreadPool.QueueUserWorkItem(delegate(object param0)
        {
            try
            {
                WaitForSingleObject(handle, 0xffffffff);
                GetExitCodeProcess(handle, out var code);
                observedExit = (int)code;
                Send(nodeProcess, new { type = "native-exit", exit = new { pid = (int)pid, code = (int)code } });
                LauncherLog.Line("native-exit " + code);
            }
            catch (Exception error) { LauncherLog.Line("waiter " + error.GetType().Name + " " + error.Message); }
            finally { CloseHandle(handle); }
        });
        Phase(status, "in-game", "Игра запущена.");
        // The host-reply value is just the new pid.
        return new { pid = (int)pid };
    }
    // Только элементы поведения Unity: полноэкранный режим из лаунчера запрещён.
    internal static string GameSwitches()
    {
        // A size that is not positive falls back to 1280x720; for example, a width of 0 and a
        // height of 900 give -screen-width 1280 -screen-height 900.
        var width = WindowPlacement.ClientWidth > 0 ? WindowPlacement.ClientWidth : 1280;
        var height = WindowPlacement.ClientHeight > 0 ? WindowPlacement.ClientHeight : 720;
        // Any language other than uk_UA is passed as en_US.
        var language = LanguagePack.Argument == "uk_UA" ? "uk_UA" : "en_US";
        return "-static-offline true -language " + language + " -screen-fullscreen 0 -screen-width " + width.ToString(CultureInfo.InvariantCulture) + " -screen-height " + height.ToString(CultureInfo.InvariantCulture);
    }
    private static Process StartNode(string node, string script, BlockingCollection<string> lines)
    {
        // The script path is quoted to allow spaces, and the working directory is the script's
        // folder so that relative paths inside the worker resolve next to it.
        var start = new ProcessStartInfo(node, "--no-warnings \"" + script + "\"")
        {
            WorkingDirectory = Path.GetDirectoryName(script), UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = DeliveryContract.Utf8, StandardErrorEncoding = DeliveryContract.Utf8
        };
        var worker = Process.Start(start);
        if (worker == null) throw new IOException("PC062_WORKER_START");
        // Recorded for Send's null fallback and for the exit waiter, which has no other reference
        // to the worker.
        nodeProcess = worker;
        var readers = new Thread(delegate()
        {
            // CompleteAdding must ride every exit: on a threw ReadLine (worker killed, stream torn
            // down) the forwarding loop used to abandon the blocking collection, leaving the launcher
            // host waiting on Take(Timeout.Infinite) forever instead of seeing worker-stopped.
            try
            {
                string line;
                while ((line = worker.StandardOutput.ReadLine()) != null) lines.Add(line);
            }
            catch (Exception) { }
            finally { lines.CompleteAdding(); }
        });
        // stderr is read to the end so that its pipe cannot fill up and stall the worker; only the
        // first 180 characters are logged.
        var drain = new Thread(delegate()
        {
            try { var stderr = worker.StandardError.ReadToEnd(); if (!string.IsNullOrEmpty(stderr)) LauncherLog.Line("worker stderr " + stderr.Substring(0, Math.Min(180, stderr.Length))); }
            catch (Exception) { }
        });
        readers.IsBackground = true; drain.IsBackground = true;
        readers.Start(); drain.Start();
        return worker;
    }
    private static Process Create(string image, string args, string working, Dictionary<string, string> env, out IntPtr handle, out uint pid)
    {
        var startup = new STARTUPINFO { cb = Marshal.SizeOf(typeof(STARTUPINFO)) };
        // The environment block must be NAME=value strings sorted case-insensitively, separated by
        // NUL and ended by a double NUL.
        var pairs = new List<string>();
        foreach (var pair in env) pairs.Add(pair.Key + "=" + pair.Value);
        pairs.Sort(StringComparer.OrdinalIgnoreCase);
        IntPtr block = Marshal.StringToHGlobalUni(string.Join("\0", pairs.ToArray()) + "\0\0");
        try
        {
            // 0x00000400 is CREATE_UNICODE_ENVIRONMENT, matching the UTF-16 block; handles are not
            // inherited, so the game gets none of the launcher's pipes.
            if (!CreateProcess(image, new StringBuilder(args), IntPtr.Zero, IntPtr.Zero, false, 0x00000400, block, working, ref startup, out var info))
            {
                var code = Marshal.GetLastWin32Error();
                // The Win32 error number is appended to the code; for example, error 2 yields
                // PC062_CREATE_PROCESS_2.
                throw new IOException("PC062_CREATE_PROCESS_" + code);
            }
            // The primary thread handle is not needed and is closed at once; the process handle
            // stays open for the waiter.
            CloseHandle(info.hThread);
            handle = info.hProcess;
            pid = info.dwProcessId;
            // Returns null if the process is already gone; the raw handle still lets the waiter
            // read its exit code.
            try { return Process.GetProcessById((int)pid); } catch (ArgumentException) { return null; }
        }
        finally { Marshal.FreeHGlobal(block); }
    }
    internal static bool AdmittedStatic1653File(string path)
    {
        return FileVerify.HashIs(path, Static1653) || FileVerify.HashIs(path, Static1653Orig);
    }
    internal static bool AdmittedStatic1653Hash(string hash)
    {
        return string.Equals(hash, Static1653, StringComparison.OrdinalIgnoreCase) || string.Equals(hash, Static1653Orig, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Prepares the runtime, then returns the 1653 data path if it exists, otherwise the 1598 path,
    /// which may not exist.
    /// </summary>
    internal static string PrepareInstalledData(string root)
    {
        PrepareRuntime(root);
        var file = Path.Combine(LocalLowRoot(), "OVK.T062", "Obvaren", "static_data", "static-data.0.62.1653.dat");
        return File.Exists(file) ? file : Path.Combine(LocalLowRoot(), "OVK.T062", "Obvaren", "static_data", "static-data.0.62.1598.dat");
    }
    /// <summary>
    /// Runs settings, static data and shop cache first; language problems are logged instead of
    /// aborting, and attempts are pruned only when no game is running from this root.
    /// </summary>
    private static void PrepareRuntime(string root)
    {
        PrepareSettings();
        InstallStaticData(root);
        InstallShopCache(root);
        // If the language pack fails, the argument is reset to en_US, so WriteSelectedLanguage and
        // GameSwitches both fall back to English.
        try { LanguagePack.Apply(); } catch (Exception error) { LanguagePack.Argument = "en_US"; LauncherLog.Line("lang pack " + error.GetType().Name); }
        try { WriteSelectedLanguage(); } catch (Exception error) { LauncherLog.Line("game language " + error.GetType().Name); }
        Directory.CreateDirectory(Path.Combine(root, "Data", "Attempts"));
        Directory.CreateDirectory(Path.Combine(root, "Data", "Temp"));
        // Не удалять чужую попытку: сессия может переживать перезапуск лаунчера.
        if (!VelriviaRunningUnder(root)) { try { PruneAttempts(root); } catch (Exception error) { LauncherLog.Line("prune-attempts " + error.GetType().Name); } }
    }

    /// <summary>Есть ли живой процесс Velrivia под этим корнем (любая владеющая сессия).</summary>
    private static bool VelriviaRunningUnder(string root)
    {
        if (string.IsNullOrEmpty(root)) return false;
        // The trailing separator stops a root such as C:\Game from also matching an image under
        // C:\GameOld.
        var prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        try
        {
            foreach (var process in Process.GetProcessesByName("Velrivia"))
            {
                try
                {
                    // MainModule can throw for processes this launcher cannot inspect; those are
                    // skipped rather than counted.
                    var image = process.MainModule == null ? null : process.MainModule.FileName;
                    if (string.IsNullOrEmpty(image)) continue;
                    if (Path.GetFullPath(image).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
                }
                catch (Exception) { }
            }
        }
        catch (Exception) { }
        return false;
    }

    /// <summary>Prunes the runtime directory: keep the newest three attempts, skip symlinks, not Data\Attempts
    /// self-reference. 1.1.0.4: call only when no Velrivia for this root runs (sessions outlive launcher
    /// restarts); deletion failures stay non-fatal per attempt.</summary>
    internal static PruneResult PruneAttempts(string root)
    {
        var result = new PruneResult();
        if (string.IsNullOrEmpty(root)) return result;
        var runtime = Path.Combine(Path.GetFullPath(root), "Data", "Attempts");
        if (!Directory.Exists(runtime)) return result;
        var entries = new List<DirectoryInfo>();
        foreach (var candidate in new DirectoryInfo(runtime).GetDirectories())
        {
            // Reparse points are skipped and count as neither kept nor removed, so a link's target
            // is never deleted.
            try { if (candidate.Attributes.HasFlag(FileAttributes.ReparsePoint)) continue; entries.Add(candidate); } catch (Exception) { }
        }
        entries.Sort(newestFirst ?? (newestFirst = delegate(DirectoryInfo x, DirectoryInfo y) { return y.LastWriteTimeUtc.CompareTo(x.LastWriteTimeUtc); }));
        for (var index = 0; index < entries.Count; index++)
        {
            // After sorting, indices 0 to 2 are kept. With five ordinary directories, Kept becomes
            // 3 and Removed up to 2; a delete that fails is not counted.
            if (index < 3) result.Kept++;
            else { try { entries[index].Delete(true); result.Removed++; } catch (Exception) { } }
        }
        return result;
    }
    private static void PrepareSettings()
    {
        // Both values are stored as binary UTF-8 with a trailing NUL. Existing values of another
        // type or content make the launch fail instead of being overwritten, and missing ones are
        // created.
        var trueValue = Encoding.UTF8.GetBytes("true\0");
        var serverValue = Encoding.UTF8.GetBytes("StaticOfflineMode\0");
        using (var key = Registry.CurrentUser.CreateSubKey(GameIdentity.RegistryKey))
        {
            if (key == null) throw new IOException("PC062_NAMESPACE_SETTINGS");
            var offline = key.GetValue("StaticOfflineMode_h3262830335");
            var server = key.GetValue("ALL_KEYS_ClientAppSettings_h2776326109");
            if (offline != null && (!(offline is byte[]) || !((byte[])offline).SequenceEqual(trueValue))) throw new IOException("PC062_NAMESPACE_SETTINGS");
            if (server != null && (!(server is byte[]) || !((byte[])server).SequenceEqual(serverValue))) throw new IOException("PC062_NAMESPACE_SETTINGS");
            if (offline == null) key.SetValue("StaticOfflineMode_h3262830335", trueValue, RegistryValueKind.Binary);
            if (server == null) key.SetValue("ALL_KEYS_ClientAppSettings_h2776326109", serverValue, RegistryValueKind.Binary);
        }
        // Window centring errors are only logged and do not stop the launch.
        try { WindowPlacement.Centre(); } catch (Exception error) { LauncherLog.Line("window position " + error.GetType().Name); }
    }
    private static void WriteSelectedLanguage()
    {
        // uk_UA is written as the DWORD 8; every other language is written as 1.
        int word = LanguagePack.Argument == "uk_UA" ? 8 : 1;
        using (var key = Registry.CurrentUser.CreateSubKey(GameIdentity.RegistryKey))
        {
            if (key == null) throw new IOException("PC062_NAMESPACE_SETTINGS");
            key.SetValue("i18n.Language_h369681175", word, RegistryValueKind.DWord);
        }
    }
    internal static string ActiveStaticDataFile()
    {
        // Unlike the fixed OVK.T062 folder used elsewhere, this path uses the company folder from
        // GameIdentity.
        return Path.Combine(LocalLowRoot(), GameIdentity.CompanyUnderscored, "Obvaren", "static_data", "static-data.0.62.1653.dat");
    }
    /// <summary>
    /// Has two sources. If the authored 1653 file exists under root\LocalLow, it is placed at the
    /// legacy, active and 1621 names and the legacy path is returned. Otherwise the client's
    /// static.data is copied once as the 1598 file and then checked by stamp or hash.
    /// </summary>
    internal static string InstallStaticData(string root)
    {
        var destinationDirectory = Path.Combine(LocalLowRoot(), "OVK.T062", "Obvaren", "static_data");
        Directory.CreateDirectory(destinationDirectory);
        var authored = Path.Combine(root, "LocalLow", "OVK.T062", "Obvaren", "static_data", "static-data.0.62.1653.dat");
        if (File.Exists(authored))
        {
            var size = new FileInfo(authored).Length;
            var legacy1653 = Path.Combine(destinationDirectory, "static-data.0.62.1653.dat");
            var active = ActiveStaticDataFile();
            var legacyAligned = FileVerify.SameStamp(legacy1653, authored, size);
            var activeAligned = FileVerify.SameStamp(active, authored, size);
            // The hash admission check runs only when a copy is needed; when both targets already
            // match by stamp, the authored file is not hashed.
            if (!legacyAligned || !activeAligned)
            {
                if (!AdmittedStatic1653File(authored)) throw new IOException("PC062_STATIC_DATA");
                PlaceStatic1653(authored, legacy1653, size);
                PlaceStatic1653(authored, active, size);
            }
            var activeDir = Path.GetDirectoryName(active);
            // The 1621 file name in the active folder also receives the 1653 content.
            var obsolete = Path.Combine(activeDir, "static-data.0.62.1621.dat");
            if (!FileVerify.SameStamp(obsolete, authored, size))
            {
                if (!AdmittedStatic1653File(authored)) throw new IOException("PC062_STATIC_DATA");
                PlaceStatic1653(authored, obsolete, size);
            }
            return legacy1653;
        }
        var source = Path.Combine(root, "Client", "Velrivia_Data", "StreamingAssets", "static.data");
        var destination = Path.Combine(destinationDirectory, "static-data.0.62.1598.dat");
        if (!File.Exists(source)) throw new IOException("PC062_STATIC_DATA");
        var fileInfo = new FileInfo(source);
        // The first install copies the file and aligns its stamp; later runs accept a stamp match,
        // and on a stamp mismatch they require equal hashes before re-aligning the stamp.
        if (!File.Exists(destination))
        {
            File.Copy(source, destination, false);
            FileVerify.AlignStamp(destination, source);
        }
        if (FileVerify.SameStamp(destination, source, fileInfo.Length)) return destination;
        if (!string.Equals(Policy.HashFile(source), Policy.HashFile(destination), StringComparison.OrdinalIgnoreCase)) throw new IOException("PC062_STATIC_DATA");
        FileVerify.AlignStamp(destination, source);
        return destination;
    }
    /// <summary>
    /// Tries the cheapest check first: stamp match, then hash match with only the stamp re-aligned,
    /// then a full copy verified by hash afterwards.
    /// </summary>
    private static void PlaceStatic1653(string installed, string target, long size)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target));
        if (FileVerify.SameStamp(target, installed, size)) return;
        var exactHash = Policy.HashFile(installed);
        if (FileVerify.HashIs(target, exactHash)) { FileVerify.AlignStamp(target, installed); return; }
        // Clears read-only and other attributes so the overwriting copy does not fail on a
        // read-only target.
        if (File.Exists(target)) File.SetAttributes(target, FileAttributes.Normal);
        File.Copy(installed, target, true);
        FileVerify.AlignStamp(target, installed);
        if (!FileVerify.HashIs(target, exactHash)) throw new IOException("PC062_STATIC_DATA");
    }
    // 1.1.0.13: copy the accepted non-reparse shop cache (skus.dat, skus_prices.dat, packs/*.dat) into
    // LocalLow only when it is missing or size/time differ — never overwrite a byte-identical cache.
    internal static void InstallShopCache(string root)
    {
        if (string.IsNullOrEmpty(root)) return;
        var fromSelf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shop-cache");
        var fromClient = Path.Combine(root, "Client", "ShopCache");
        var fromLocal = Path.Combine(root, "LocalLow", "OVK.T062", "Obvaren", "shop");
        // Source precedence: a shop-cache folder next to the launcher, then Client\ShopCache, then
        // root\LocalLow's shop folder; reparse-point folders are not used.
        var source = OrdinaryDir(fromSelf) ? fromSelf : OrdinaryDir(fromClient) ? fromClient : OrdinaryDir(fromLocal) ? fromLocal : null;
        if (source == null) return;
        // The same cache goes to both the company-named folder and the fixed OVK.T062 folder.
        CopyShopCache(source, Path.Combine(LocalLowRoot(), GameIdentity.CompanyUnderscored, "Obvaren", "shop"));
        CopyShopCache(source, Path.Combine(LocalLowRoot(), "OVK.T062", "Obvaren", "shop"));
    }
    /// <summary>
    /// Copies only skus.dat, skus_prices.dat and the top-level *.dat files under packs; a missing
    /// or linked packs folder skips the packs.
    /// </summary>
    private static void CopyShopCache(string source, string dest)
    {
        Directory.CreateDirectory(dest);
        CopyShopDat(Path.Combine(source, "skus.dat"), Path.Combine(dest, "skus.dat"));
        CopyShopDat(Path.Combine(source, "skus_prices.dat"), Path.Combine(dest, "skus_prices.dat"));
        var sourcePacks = Path.Combine(source, "packs");
        if (!OrdinaryDir(sourcePacks)) return;
        var destPacks = Path.Combine(dest, "packs");
        Directory.CreateDirectory(destPacks);
        foreach (var file in Directory.GetFiles(sourcePacks, "*.dat"))
            CopyShopDat(file, Path.Combine(destPacks, Path.GetFileName(file)));
    }
    /// <summary>
    /// Failures are swallowed per file, so one bad file does not stop the others; a destination
    /// that is a reparse point is left untouched.
    /// </summary>
    private static void CopyShopDat(string source, string dest)
    {
        FileInfo info;
        if (!OrdinaryDat(source, out info)) return;
        if (FileVerify.SameStamp(dest, source, info.Length)) return;
        try
        {
            if (File.Exists(dest) && (File.GetAttributes(dest) & FileAttributes.ReparsePoint) != 0) return;
            if (File.Exists(dest)) File.SetAttributes(dest, FileAttributes.Normal);
            File.Copy(source, dest, true);
            FileVerify.AlignStamp(dest, source);
        }
        catch (Exception) { }
    }
    private static bool OrdinaryDir(string path)
    {
        try { if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return false; return (new DirectoryInfo(path).Attributes & FileAttributes.ReparsePoint) == 0; }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Accepts only non-link files ending in .dat with a size from 1 to 65536 bytes.
    /// </summary>
    private static bool OrdinaryDat(string path, out FileInfo info)
    {
        info = null;
        try
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            info = new FileInfo(path);
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0 || info.Length < 1 || info.Length > 65536) return false;
            return info.Extension.Equals(".dat", StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception) { info = null; return false; }
    }
    internal static string LocalLowRoot()
    {
        var test = Environment.GetEnvironmentVariable("VELRIVIA_PT1_LOCALLOW");
        // LocalLow is taken as the sibling of the LocalApplicationData folder; the
        // VELRIVIA_PT1_LOCALLOW override must resolve to a rooted path.
        if (string.IsNullOrEmpty(test)) return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "..", "LocalLow"));
        var value = Path.GetFullPath(test);
        if (!Path.IsPathRooted(value)) throw new IOException("PC062_STATIC_DATA");
        Policy.Ordinary(value);
        return value;
    }
    private static Dictionary<string, string> EnvironmentForChild(string root)
    {
        var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Copies the launcher's whole environment into a case-insensitive map, so keys that differ
        // only in case collapse into one entry.
        foreach (DictionaryEntry entry in Environment.GetEnvironmentVariables()) env[(string)entry.Key] = (string)entry.Value;
        var remove = new List<string>(env.Keys);
        // Removes OUTVOK*, INVOKERS*, *_PROXY and NO_PROXY variables, except the two named
        // VELRIVIA_PT_ variables, which are kept.
        foreach (var key in remove)
            if (!key.Equals("VELRIVIA_PT_DUMP_SUMMON_CATALOG", StringComparison.OrdinalIgnoreCase) && !key.Equals("VELRIVIA_PT_STATIC_SHA256", StringComparison.OrdinalIgnoreCase) && (key.StartsWith("OUTVOK", StringComparison.OrdinalIgnoreCase) || key.StartsWith("INVOKERS", StringComparison.OrdinalIgnoreCase) || key.EndsWith("_PROXY", StringComparison.OrdinalIgnoreCase) || key.Equals("NO_PROXY", StringComparison.OrdinalIgnoreCase)))
                env.Remove(key);
        // Proxy variables are then forced empty and NO_PROXY is set to *, so the child does not
        // take proxy settings from the launcher's environment.
        env["NO_PROXY"] = "*"; env["HTTP_PROXY"] = ""; env["HTTPS_PROXY"] = ""; env["ALL_PROXY"] = "";
        var temporary = Path.Combine(root, "Data", "Temp");
        Directory.CreateDirectory(temporary);
        // The child's temporary files go under root\Data\Temp.
        env["TEMP"] = temporary; env["TMP"] = temporary;
        return env;
    }
    private static string GameImage(string root, string stub)
    {
        // With no stub configured, the real client under root\Client is launched.
        if (string.IsNullOrEmpty(stub)) return Path.Combine(root, "Client", "Velrivia.exe");
        var fullStub = Path.GetFullPath(stub);
        var testRoot = Path.GetFullPath("D:\\VelriviaAgent\\20261111-public-tester\\");
        // The stub must sit under the fixed test root, exist, and not be named Velrivia.exe.
        if (!fullStub.StartsWith(testRoot, StringComparison.OrdinalIgnoreCase) || fullStub.EndsWith("Velrivia.exe", StringComparison.OrdinalIgnoreCase) || !File.Exists(fullStub)) throw new IOException("PT1_STUB_PATH");
        return fullStub;
    }
    private static byte[] ReadShared(string file)
    {
        using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            // The buffer is sized from the length at open time; if the file shrinks while being
            // read, the loop stops early and the remaining bytes stay zero.
            var data = new byte[stream.Length];
            var cursor = 0;
            while (cursor < data.Length)
            {
                var count = stream.Read(data, cursor, data.Length - cursor);
                if (count == 0) break;
                cursor += count;
            }
            return data;
        }
    }
    /// <summary>
    /// Accepts the attempts root itself, a GUID-named child, or that child's exports folder. For
    /// example, Attempts\&lt;guid&gt;\exports passes, while AttemptsX fails because its tail "X"
    /// does not match the pattern.
    /// </summary>
    private static bool Verify(string directory, string attempts)
    {
        try
        {
            if (string.IsNullOrEmpty(directory)) return false;
            var full = Path.GetFullPath(directory);
            var parent = Path.GetFullPath(attempts);
            if (!full.StartsWith(parent, StringComparison.OrdinalIgnoreCase)) return false;
            var tail = full.Length == parent.Length ? "" : full.Substring(parent.Length).Replace('\\', '/');
            if (tail.Length > 0 && !Regex.IsMatch(tail, @"^/[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}(/exports)?$")) return false;
            Policy.Ordinary(full);
            return Directory.Exists(full);
        }
        catch (Exception) { return false; }
    }
    /// <summary>
    /// Each message is one JSON line written straight to the base stream and flushed, so the worker
    /// sees it at once.
    /// </summary>
    private static void Send(Process worker, object message)
    {
        if (worker == null) worker = nodeProcess;
        var json = DeliveryContract.Json.Serialize(message);
        var bytes = DeliveryContract.Utf8.GetBytes(json + "\n");
        bool lockTaken = false;
        try
        {
            Monitor.Enter(SendLock, ref lockTaken);
            worker.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            worker.StandardInput.BaseStream.Flush();
        }
        finally
        {
            if (lockTaken) Monitor.Exit(SendLock);
        }
    }
    private static string Take(BlockingCollection<string> lines, int timeout)
    {
        string line;
        if (!lines.TryTake(out line, timeout)) throw new IOException("PC062_WORKER_TIMEOUT");
        if (line == null) return null;
        // Lines that mention sessionToken are not parsed or logged; all other lines log their
        // event, phase and code.
        if (line.IndexOf("sessionToken", StringComparison.OrdinalIgnoreCase) < 0)
        {
            var diagnostic = Parse(line);
            LauncherLog.Line("worker " + Text(diagnostic, "event") + " " + Text(diagnostic, "phase") + " " + Text(diagnostic, "code"));
        }
        return line;
    }
    /// <summary>
    /// Returns null when the line is not a JSON object; Text and Flag then treat every key as
    /// absent.
    /// </summary>
    private static Dictionary<string, object> Parse(string line) { return DeliveryContract.Json.DeserializeObject(line) as Dictionary<string, object>; }
    /// <summary>
    /// Returns null for a missing key or for a value that is not a string.
    /// </summary>
    private static string Text(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) ? value as string : null; }
    /// <summary>
    /// True only for an actual JSON boolean true; the strings "true" and 1 both give false.
    /// </summary>
    private static bool Flag(Dictionary<string, object> map, string key) { object value; return map != null && map.TryGetValue(key, out value) && value is bool && (bool)value; }
    /// <summary>
    /// Every phase is logged first, and the text is passed on only when a status callback was
    /// given.
    /// </summary>
    private static void Phase(Action<string> status, string phase, string text) { LauncherLog.Line(phase + " " + text); if (status != null) status(text); }
    private static string StatusText(string phase)
    {
        if (phase == "bootstrap" || phase == "connect" || phase == "connecting") return "Подключаемся к серверу…";
        if (phase == "session" || phase == "head" || phase == "profile" || phase == "loading-profile") return "Загружаем профиль…";
        if (phase == "starting" || phase == "native" || phase == "launch" || phase == "prepare") return "Запускаем игру…";
        if (phase == "saving" || phase == "saving-before-exit") return "Сохраняем прогресс…";
        if (phase == "save-pending") return "Повтор сохранения…";
        return null;
    }
    private static string ClockNs()
    {
        long counter, frequency;
        if (!QueryPerformanceCounter(out counter) || !QueryPerformanceFrequency(out frequency) || counter <= 0 || frequency <= 0) throw new IOException("PC062_QPC");
        // Decimal arithmetic prevents overflow of counter times 10^9; for example, a counter of
        // 10,000,000 at a frequency of 10,000,000 gives 1000000000.
        return Math.Truncate(counter * 1000000000M / frequency).ToString(CultureInfo.InvariantCulture);
    }
    private static string Token() { var bytes = new byte[32]; using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes); return Convert.ToBase64String(bytes); }
    /// <summary>
    /// Hashes the file if it exists; otherwise it hashes a "public-tester-" marker string, so the
    /// result is always 64 lowercase hex characters.
    /// </summary>
    private static string HashOrMarker(string path, string marker)
    {
        using (var sha = SHA256.Create()) { if (File.Exists(path)) using (var stream = File.OpenRead(path)) return Hex(sha.ComputeHash(stream)); return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes("public-tester-" + marker))); }
    }
    private static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }
    /// <summary>
    /// Keeps the message as the code only if it is 3 to 96 characters of upper case, digits and
    /// underscores starting with a letter. LOGIN_REQUIRED passes, while an arbitrary exception text
    /// becomes PC062_HOST_FAILED.
    /// </summary>
    internal static string CodeOf(Exception error) { var message = error == null ? null : error.Message; return Regex.IsMatch(message ?? "", "^[A-Z][A-Z0-9_]{2,95}$") ? message : "PC062_HOST_FAILED"; }
    /// <summary>
    /// Unmapped codes get a generic message containing the code; a null or empty code gets the
    /// normal game-over text.
    /// </summary>
    internal static string Friendly(string code)
    {
        if (code == "GAME_SESSION_ACTIVE_ELSEWHERE") return "Игра уже открыта в другом сеансе. Закройте её там и повторите.";
        if (code == "NATIVE_CODE_MISSING") return "Код клиента ещё не собран. Кнопка «Играть» закрыта.";
        if (code == "FENCE_DLL_MISSING") return "Нет библиотеки сетевой изоляции Tools\\Windows062-full.dll. Запуск закрыт.";
        if (code == "INSTALL_INCOMPLETE") return "Сначала дождитесь окончания установки базы и контента.";
        if (code == "PC062_GAME_EXIT") return "Игра завершилась с ошибкой.";
        if (code == "LOGIN_REQUIRED") return "Сначала войдите в аккаунт.";
        return string.IsNullOrEmpty(code) ? "Игра завершена." : "Операция не завершена (" + code + ").";
    }
}

/// <summary>
/// Outcome of one play run. CrashHandlers starts empty so a run that fails before placement
/// still reports a list.
/// </summary>
internal sealed class PlayResult
{
    /// <summary>
    /// The game's exit code on success; after a failure it is 1 unless the code is PC062_GAME_EXIT.
    /// </summary>
    internal int ExitCode;
    internal string Phase, Code, Message;
    internal bool Fresh, FencePresent, NativePackaged;
    internal string[] CrashHandlers = new string[0];
}

/// <summary>
/// Counts reported by PruneAttempts: directories kept among the newest three, and directories
/// actually deleted.
/// </summary>
internal sealed class PruneResult
{
    internal int Kept, Removed;
}
