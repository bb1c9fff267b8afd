/*
 * Command-line front end of the launcher: Run reads the command from args[1], hands it to one
 * handler, and the handler reports on standard output as a JSON line and returns the process exit
 * code. Handlers that talk to the backend get a session from credentials, which come from
 * environment variables or from one JSON line on standard input. For import-original and
 * data-update, a well-formed session token in the environment can be used instead. Sessions a
 * handler signed in itself are logged out in a finally block. Any exception that escapes a handler
 * is caught in Run and written as a failure line with a code and a message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Velrivia.PilotLauncher;

internal static class Cli
{
    internal static int Run(string[] args)
    {
        // Every handler runs inside this try, so an IOException thrown with a code as its message
        // (for example "INSTALL_INCOMPLETE" or "PC062_STATIC_DATA") reaches the catch below and
        // becomes an ok=false line.
        try
        {
            // args[0] is never read; the command is always args[1], and an optional path or value
            // follows in args[2].
            if (args.Length < 2) return Fail("CLI_COMMAND");
            string command = args[1];
            if (command == "register") return Identity(true);
            if (command == "login") return Identity(false);
            if (command == "install") return InstallRoot(args.Length >= 3 ? args[2] : null);
            if (command == "install-status") return Status(args.Length >= 3 ? args[2] : null);
            // Without an explicit root, play falls back to the saved root; if that is also empty,
            // Play fails with INSTALL_INCOMPLETE.
            if (command == "play") return Play(args.Length >= 3 ? args[2] : LauncherPaths.SavedRoot());
            if (command == "channel") return Channel();
            if (command == "self-update") return Update();
            if (command == "data-update") return DataUpdate(args.Length >= 3 ? args[2] : null);
            if (command == "inspect-original") return InspectOriginal(args.Length >= 3 ? args[2] : null);
            if (command == "import-original") return ImportOriginal(args.Length >= 3 ? args[2] : null);
            if (command == "prepare-runtime") return PrepareRuntime(args.Length >= 3 ? args[2] : null);
            if (command == "prune-attempts") return PruneAttempts(args.Length >= 3 ? args[2] : null);
            if (command == "screen-place") return ScreenPlace();
            if (command == "screen-fit") return ScreenFit(args);
            if (command == "screen-guard") return ScreenGuard(args);
            if (command == "lang-set") return LangSet(args);
            if (command == "lang-apply") return LangApply();
            if (command == "uninstall")
            {
                // The flags are matched anywhere from index 2 onward, so "uninstall --yes --root
                // D:\Games" and "uninstall --root D:\Games --yes" behave the same. A trailing
                // "--root" with no value gives a null root.
                int rootIndex = Array.IndexOf(args, "--root");
                return Uninstall(Array.IndexOf(args, "--yes") >= 2, Array.IndexOf(args, "--credentials") >= 2, rootIndex >= 2 && rootIndex + 1 < args.Length ? args[rootIndex + 1] : null);
            }
            return Fail("CLI_COMMAND");
        }
        catch (Exception error)
        {
            // For PC062_HOST_FAILED the raw exception message is shown; every other code is shown
            // with its friendly text.
            string code = PlayerHost.CodeOf(error);
            return Fail(code, code == "PC062_HOST_FAILED" ? error.Message : PlayerHost.Friendly(code));
        }
    }

    private static int Identity(bool register)
    {
        string name, password;
        ReadSecret(out name, out password);
        // Register creates the account and SignIn logs into an existing one. Either way the
        // session exists only to report the identity fields, and it is logged out in the finally
        // block.
        LauncherIdentityV1 identity = register ? LauncherIdentityClientV1.Register(name, password) : LauncherIdentityClientV1.SignIn(name, password, true);
        try
        {
            Write(new {
                ok = true,
                login = identity.Login,
                accountId = identity.AccountId,
                profileId = identity.ProfileId,
                revision = identity.Revision,
                generation = identity.Generation,
                nativeProfileId = identity.NativeProfileId
            });
            return 0;
        }
        finally { LauncherIdentityClientV1.Logout(identity.Token, true); }
    }

    private static int InstallRoot(string path)
    {
        if (String.IsNullOrEmpty(path)) return Fail("BASE_LOCAL_ROOT_REQUIRED");
        string name, password;
        ReadSecret(out name, out password);
        LauncherIdentityV1 identity = LauncherIdentityClientV1.SignIn(name, password, true);
        try
        {
            // The root is saved before the disk budget is checked, so a later failure in this
            // method still leaves the chosen directory remembered.
            string root = BaseContract.Root(path, true);
            LauncherPaths.SaveRoot(root);
            DiskBudget.Check(root);
            HttpsBaseFiles files = new HttpsBaseFiles(LauncherEndpoints.Origin, identity.Token, LauncherEndpoints.Loopback);
            BaseDeliveryStore store = new BaseDeliveryStore(root, true);
            // One stopwatch times two phases: baseMs covers the base file install, then Restart
            // starts the count again so that contentMs covers only ContentRunner.Install.
            Stopwatch timer = Stopwatch.StartNew();
            BaseInstallResult result = store.Install(files.Manifest(), files, DateTime.UtcNow, null);
            long baseMs = timer.ElapsedMilliseconds;
            timer.Restart();
            Dictionary<string, object> content = ContentRunner.Install(root, identity.Token, null);
            long contentMs = timer.ElapsedMilliseconds;
            CodeState native = CodePlacement.Apply(root);
            // Receipt entries are read with TryGetValue, so a key the content receipt lacks comes
            // out as a JSON null instead of throwing.
            object transferred;
            content.TryGetValue("transferred", out transferred);
            object requests;
            content.TryGetValue("remoteObjects", out requests);
            object builtin;
            content.TryGetValue("builtinObjects", out builtin);
            object contentElapsed;
            content.TryGetValue("elapsedMs", out contentElapsed);
            Write(new {
                ok = true,
                root,
                files = result.files,
                bytes = result.bytes,
                baseMs,
                transferred,
                requests,
                builtin,
                contentMs,
                elapsedMs = contentElapsed,
                nativePackaged = native.NativePresent,
                fencePresent = native.FencePresent
            });
            return 0;
        }
        finally { try { LauncherIdentityClientV1.Logout(identity.Token, true); } catch (Exception) { } }
    }

    private static int Status(string path)
    {
        string suggested = BaseContract.SuggestedRoot();
        // With no path, only the suggested root and free-space figures are reported. If DriveInfo
        // throws, available stays 0.
        if (String.IsNullOrEmpty(path))
        {
            // Before a directory is chosen, show its requirement only. Do not
            // create or validate an installation yet.
            long free = 0;
            try { free = new DriveInfo(Path.GetPathRoot(suggested)).AvailableFreeSpace; } catch (Exception) { }
            CodeState native = CodePlacement.Read();
            Write(new {
                ok = true, root = suggested,
                available = free, required = BaseContract.RequiredFreeBytes(0),
                nativePackaged = native.NativePresent,
                missing = native.Missing,
                cacheReserve = DiskBudget.CacheReserve(PlayerHost.LocalLowRoot()),
                logDir = PlayerHost.LocalLowRoot()
            });
            return 0;
        }
        try
        {
            string root = BaseContract.Root(path, true);
            long available = new DriveInfo(Path.GetPathRoot(root)).AvailableFreeSpace;
            CodeState native = CodePlacement.Read();
            bool incompleteInstall = true;
            // safeDir is true unless DiskBudget.Check throws an IOException for this root; any
            // other exception type propagates to Run.
            try { DiskBudget.Check(root); } catch (IOException) { incompleteInstall = false; }
            Write(new {
                ok = true,
                root,
                available,
                required = BaseContract.RequiredFreeBytes(0),
                sufficientSpace = available >= BaseContract.RequiredFreeBytes(0),
                cacheReserve = DiskBudget.CacheReserve(PlayerHost.LocalLowRoot()),
                logDir = PlayerHost.LocalLowRoot(),
                safeDir = incompleteInstall,
                baseComplete = LauncherPaths.BaseComplete(root),
                complete = LauncherPaths.ContentComplete(root),
                nativePackaged = native.NativePresent,
                crashHandlers = Directory.Exists(root) ? LauncherPaths.CrashHandlers(root) : new string[0]
            });
            return 0;
        }
        catch (IOException error) { return Fail(error.Message, PlayerHost.Friendly(error.Message)); }
    }

    private static int Play(string root)
    {
        if (String.IsNullOrEmpty(root)) return Fail("INSTALL_INCOMPLETE");
        string name, password;
        ReadSecret(out name, out password);
        LauncherIdentityV1 identity = LauncherIdentityClientV1.SignIn(name, password, true);
        try
        {
            PlayResult result = PlayerHost.Run(identity, root, null);
            Write(new {
                ok = result.ExitCode == 0,
                exitCode = result.ExitCode,
                phase = result.Phase,
                code = result.Code,
                message = result.Message,
                fresh = result.Fresh,
                crashHandlers = result.CrashHandlers,
                fencePresent = result.FencePresent,
                nativePackaged = result.NativePackaged
            });
            return result.ExitCode;
        }
        finally { LauncherIdentityClientV1.Logout(identity.Token, true); }
    }

    private static int Channel()
    {
        Dictionary<string, object> rel = ChannelUpdate.Fetch();
        // Check is skipped when Fetch returns null; supported then reports false and every offer
        // field is null.
        ChannelOffer offer = rel == null ? null : ChannelUpdate.Check();
        Write(new {
            ok = true,
            supported = rel != null,
            available = offer != null,
            version = offer == null ? null : offer.Version,
            address = offer == null ? null : offer.Address,
            mirrorAddress = offer == null ? null : offer.MirrorAddress
        });
        return 0;
    }

    private static int PrepareRuntime(string path)
    {
        if (String.IsNullOrEmpty(path)) return Fail("INSTALL_INCOMPLETE");
        string root = BaseContract.Root(path, true);
        string data = PlayerHost.PrepareInstalledData(root);
        string hash = Policy.HashFile(data);
        // The prepared data file must hash to an admitted value. Otherwise the thrown IOException
        // reaches Run, and the output line carries PC062_STATIC_DATA instead of the data path.
        if (!PlayerHost.AdmittedStatic1653Hash(hash)) throw new IOException("PC062_STATIC_DATA");
        Write(new { ok = true, data, hash });
        return 0;
    }

    private static int PruneAttempts(string path)
    {
        // Only rooted paths are accepted, so a relative path such as "Games\Velrivia" is refused
        // instead of being resolved against the working directory.
        if (String.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return Fail("INSTALL_INCOMPLETE");
        string root = Path.GetFullPath(path);
        PruneResult result = PlayerHost.PruneAttempts(root);
        Write(new { ok = true, kept = result.Kept, removed = result.Removed });
        return 0;
    }

    private static int InspectOriginal(string optionalDir)
    {
        OriginalInspect report = OriginalCacheImport.Inspect(optionalDir);
        return WriteRaw(report.Raw, report.Ok);
    }

    private static int ImportOriginal(string optionalDir)
    {
        // The resident panel reuses the exact backend token. Never ask a second
        // time in that path; an out-of-process helper still gets a session.
        string token = Environment.GetEnvironmentVariable("VELRIVIA_SESSION_TOKEN");
        // The token must be exactly 43 characters from A–Z, a–z, 0–9, '_' and '-'. A 42-character
        // value, or one containing '=', fails the match and falls back to reading credentials.
        bool sharedToken = !String.IsNullOrEmpty(token) && Regex.IsMatch(token, "^[A-Za-z0-9_-]{43}$");
        LauncherIdentityV1 currentSession;
        // A shared token is wrapped without signing in, and the finally block leaves it logged in
        // because the session belongs to the caller.
        if (sharedToken) currentSession = new LauncherIdentityV1(token, "session", "00000000-0000-0000-0000-000000000000", "00000000-0000-0000-0000-000000000000", true, false, null, 0, 0);
        else
        {
            string name, password;
            ReadSecret(out name, out password);
            currentSession = LauncherIdentityClientV1.SignIn(name, password, true);
        }

        try
        {
            string environmentRoot = Environment.GetEnvironmentVariable("VELRIVIA_GAME_ROOT");
            string saved = LauncherPaths.SavedRoot();
            // VELRIVIA_GAME_ROOT wins when its directory exists. Otherwise the saved root is used
            // if it exists, else null.
            string installed = !String.IsNullOrEmpty(environmentRoot) && Directory.Exists(environmentRoot)
                ? environmentRoot
                : (!String.IsNullOrEmpty(saved) && Directory.Exists(saved) ? saved : null);
            if (!String.IsNullOrEmpty(installed) && !Directory.Exists(installed))
                installed = null;

            OriginalImportResult result = OriginalCacheImport.Import(currentSession.Token, optionalDir, installed);
            // OriginalCacheImport supplies its own JSON text, which is passed through unchanged,
            // and its Ok flag sets the exit code.
            return WriteRaw(result.Raw, result.Ok);
        }
        finally
        {
            if (!sharedToken)
            {
                try { LauncherIdentityClientV1.Logout(currentSession.Token, true); }
                catch (Exception) { }
            }
        }
    }

    private static int DataUpdate(string path)
    {
        if (String.IsNullOrEmpty(path)) return Fail("INSTALL_INCOMPLETE");
        // An exact backend-issued token is used directly; never re-prompt here.
        string suppliedToken = Environment.GetEnvironmentVariable("VELRIVIA_SESSION_TOKEN");
        bool sharedToken = !String.IsNullOrEmpty(suppliedToken) && Regex.IsMatch(suppliedToken, "^[A-Za-z0-9_-]{43}$");
        LauncherIdentityV1 identity;
        if (sharedToken) identity = new LauncherIdentityV1(suppliedToken, "session", "00000000-0000-0000-0000-000000000000", "00000000-0000-0000-0000-000000000000", true, false, null, 0, 0);
        else
        {
            string name, password;
            ReadSecret(out name, out password);
            identity = LauncherIdentityClientV1.SignIn(name, password, true);
        }
        try
        {
            string root = BaseContract.Root(path, true);
            // The base must be complete before a data release is checked, because the data install
            // writes into the installed root.
            if (!LauncherPaths.BaseComplete(root)) throw new IOException("INSTALL_INCOMPLETE");
            DataOffer offer = DataRelease.Check(identity.Token, root);
            if (offer == null) throw new IOException("PLAYER_DATA_RELEASE");
            Dictionary<string, object> receipt = null;
            // Data is downloaded only when the offer is not current. The prepare-and-hash step
            // below runs in both cases, so an already current install is still verified.
            if (!offer.Current) receipt = ContentRunner.InstallData(root, identity.Token, null);
            string data = PlayerHost.PrepareInstalledData(root);
            string hash = Policy.HashFile(data);
            if (!PlayerHost.AdmittedStatic1653Hash(hash)) throw new IOException("PC062_STATIC_DATA");
            object transferred = null;
            // transferred stays null when no download ran, which matches updated=false in the
            // output.
            if (receipt != null) receipt.TryGetValue("transferred", out transferred);
            Write(new {
                ok = true,
                updated = receipt != null,
                current = offer.Current,
                release = offer.ReleaseId,
                bytes = offer.Bytes,
                data,
                hash,
                transferred
            });
            return 0;
        }
        finally { if (!sharedToken) { try { LauncherIdentityClientV1.Logout(identity.Token, true); } catch (Exception) { } } }
    }

    private static int ScreenPlace()
    {
        // Reading the registry position before and after Centre lets the output show both the
        // earlier stored position (regX/regY) and the one left behind (savedX/savedY).
        RegPos before = WindowPlacement.Read();
        PlaceReport r = WindowPlacement.Centre();
        RegPos after = WindowPlacement.Read();
        Write(new { ok = true, regSet = before.Set, regX = before.X, regY = before.Y,
            x = r.X, y = r.Y, clientW = r.ClientW, clientH = r.ClientH,
            outerW = r.OuterW, outerH = r.OuterH,
            workLeft = r.WorkLeft, workTop = r.WorkTop, workW = r.WorkW, workH = r.WorkH,
            savedX = after.X, savedY = after.Y });
        return 0;
    }

    private static int ScreenFit(string[] args)
    {
        int w, h;
        // NumberStyles.None accepts only plain digits: "1280" parses, but "-1", " 800", "+800" and
        // "1,280" are rejected. Values too large for int also fail TryParse.
        if (args.Length < 4 || !int.TryParse(args[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out w)
            || !int.TryParse(args[3], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out h))
            return Fail("CLI_COMMAND");
        PlaceReport r = WindowPlacement.Fit(w, h);
        Write(new { ok = true, clientW = r.ClientW, clientH = r.ClientH,
            outerW = r.OuterW, outerH = r.OuterH, x = r.X, y = r.Y });
        return 0;
    }

    private static int ScreenGuard(string[] args)
    {
        int pid;
        // Zero parses under NumberStyles.None, so the explicit pid <= 0 test is what rejects "0".
        if (args.Length < 3 || !int.TryParse(args[2], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out pid) || pid <= 0)
            return Fail("CLI_COMMAND");
        GuardReport g = WindowPlacement.GuardOnce(pid);
        Write(new { ok = true, found = g.Found, moved = g.Moved,
            titleInside = g.TitleInside,
            left = g.Left, top = g.Top, right = g.Right, bottom = g.Bottom,
            workLeft = g.WorkLeft, workTop = g.WorkTop,
            workWidth = g.WorkWidth, workHeight = g.WorkHeight });
        return 0;
    }

    private static int LangSet(string[] args)
    {
        // Only the exact lowercase codes "ru" and "en" are stored; "RU" or "de" is refused.
        if (args.Length < 3 || (args[2] != "ru" && args[2] != "en")) return Fail("CLI_COMMAND");
        LauncherPaths.SaveLanguage(args[2]);
        Write(new { ok = true, language = args[2] });
        return 0;
    }

    private static int LangApply()
    {
        LangResult r = LanguagePack.Apply();
        Write(new { ok = true, argument = r.Argument, available = r.Available,
            reason = r.Reason == null ? "" : r.Reason,
            lang = LanguagePack.RussianLabel(),
            effective = LanguagePack.SelectedIndex() == 0 ? "ru" : "en",
            copied = r.Copied, skipped = r.Skipped,
            switches = PlayerHost.GameSwitches() });
        return 0;
    }

    internal static int Uninstall(bool apply, bool credentials, string root)
    {
        CleanupReport report = Uninstaller.Run(new UninstallOptions { Apply = apply, Credentials = credentials, Root = root });
        Write(Uninstaller.Json(report));
        // The report is written whether or not cleanup succeeded; the exit code is 1 as soon as
        // Errors holds any entry.
        return report.Errors.Count == 0 ? 0 : 1;
    }

    internal static void Refuse(string code)
    {
        // Unlike Fail(code), the message comes from VelriviaPublicLauncher.Explain, and the exit
        // value of 1 is discarded.
        Fail(code, VelriviaPublicLauncher.Explain(code));
    }

    private static int Update()
    {
        ChannelOffer r = ChannelUpdate.Check();
        // With no channel offer, nothing is applied and the result is still a success line with
        // updated=false.
        if (r == null) { Write(new { ok = true, updated = false }); return 0; }
        string address = ChannelUpdate.Apply(r);
        Write(new { ok = true, updated = true, version = r.Version, address });
        return 0;
    }

    private static void ReadSecret(out string name, out string secret)
    {
        name = Environment.GetEnvironmentVariable("VELRIVIA_LOGIN");
        secret = Environment.GetEnvironmentVariable("VELRIVIA_PASSWORD");
        // Environment credentials win when the login is non-empty and the password is set; an
        // empty password string is accepted at this point.
        if (!String.IsNullOrEmpty(name) && secret != null) return;
        // One JSON object stays in memory. The backend never receives the
        // password as a child-process argument and no sensitive temp file exists.
        string line = Console.In.ReadLine();
        if (String.IsNullOrEmpty(line)) throw new IOException("LOGIN_REQUIRED");
        // A line that is valid JSON but not an object, for example an array, makes the cast yield
        // null and ends in LOGIN_REQUIRED.
        Dictionary<string, object> values = DeliveryContract.Json.DeserializeObject(line) as Dictionary<string, object>;
        object rawName, rawPassword;
        if (values == null || !values.TryGetValue("login", out rawName) || !values.TryGetValue("password", out rawPassword)) throw new IOException("LOGIN_REQUIRED");
        // The as casts turn non-string values, such as a numeric password, into null, which the
        // next check rejects.
        name = rawName as string; secret = rawPassword as string;
        if (String.IsNullOrEmpty(name) || secret == null) throw new IOException("LOGIN_REQUIRED");
    }

    /// <summary>
    /// The serialized line is encoded with DeliveryContract.Utf8 and written straight to the raw
    /// standard-output stream, then flushed. The bytes therefore do not depend on
    /// Console.OutputEncoding, and the line is out before the process ends.
    /// </summary>
    private static void Write(object value) { byte[] b = DeliveryContract.Utf8.GetBytes(DeliveryContract.Json.Serialize(value) + "\n"); var o = Console.OpenStandardOutput(); o.Write(b, 0, b.Length); o.Flush(); }

    private static int WriteRaw(string json, bool ok)
    {
        // An empty report is replaced by an IMPORT_PARSE failure object, but the exit code still
        // follows the ok argument.
        if (String.IsNullOrEmpty(json)) json = "{\"ok\":false,\"code\":\"IMPORT_PARSE\"}";
        // A newline is appended only when missing, so each report ends in exactly one line break,
        // as Write's lines do.
        if (!json.EndsWith("\n", StringComparison.Ordinal)) json += "\n";
        byte[] bytes = DeliveryContract.Utf8.GetBytes(json);
        var output = Console.OpenStandardOutput();
        output.Write(bytes, 0, bytes.Length);
        output.Flush();
        return ok ? 0 : 1;
    }
    private static int Fail(string code) { return Fail(code, PlayerHost.Friendly(code)); }
    /// <summary>
    /// Each failure is also passed to LauncherLog by its code only, without the message.
    /// </summary>
    private static int Fail(string code, string message) { Write(new { ok = false, code, message }); LauncherLog.Line(code); return 1; }
}

/// <summary>
/// Position read from the registry by WindowPlacement.Read; ScreenPlace reports Set as regSet
/// alongside X and Y.
/// </summary>
internal struct RegPos
{
    internal bool Set;
    internal int X;
    internal int Y;
}
