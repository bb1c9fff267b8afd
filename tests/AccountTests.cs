/*
 * Drives sign-up and sign-in through the launcher's command line and checks that both resolve to
 * the same account and profile ids. It also checks that refusals come back as codes with exit
 * status 1, and that the log records codes but not the rejected password. The last test uses an
 * in-memory backend to check that the saved-login memory keeps a login only after verification and
 * turns backend exceptions into false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

public class AccountTests
{
    [Fact]
    public void RegisterThenLoginShowTheSameProfile()
    {
        // The random suffix keeps the login unused, because registering a taken login fails with
        // LOGIN_TAKEN.
        string login = "anna-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        // register takes its credentials from the environment variables that Harness.Login sets.
        // login, below, reads one JSON line from stdin.
        Harness.Result created = Harness.Cli(null, Harness.Login(login), "--cli", "register");
        Assert.Equal(0, created.Exit);
        Assert.Equal(true, created["ok"]);
        Assert.Equal(login, created["login"]);
        Assert.False(String.IsNullOrEmpty(created["accountId"] as string));
        Harness.Result signed = Harness.Cli("{\"login\":\"" + login + "\",\"password\":\"secret\"}\n", null, "--cli", "login");
        Assert.Equal(0, signed.Exit);
        Assert.Equal(created["accountId"], signed["accountId"]);
        Assert.Equal(created["profileId"], signed["profileId"]);
        Assert.Equal(created["nativeProfileId"], signed["nativeProfileId"]);
    }

    [Fact]
    public void SignInRefusalsGiveACodeAndExitOne()
    {
        string login = Harness.Account();
        Harness.Result wrong = Harness.Cli("{\"login\":\"" + login + "\",\"password\":\"wrong\"}\n", null, "--cli", "login");
        Assert.Equal(1, wrong.Exit);
        Assert.Equal("LOGIN_REJECTED", wrong["code"]);
        // Both an empty login field and empty stdin give LOGIN_REQUIRED.
        Assert.Equal("LOGIN_REQUIRED", Harness.Cli("{\"login\":\"\",\"password\":\"x\"}\n", null, "--cli", "login")["code"]);
        Assert.Equal("LOGIN_REQUIRED", Harness.Cli("", null, "--cli", "login")["code"]);
        Assert.Equal("LOGIN_TAKEN", Harness.Cli(null, Harness.Login(login), "--cli", "register")["code"]);
        // The log keeps the codes and never the secrets.
        string log = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "launcher.log"));
        Assert.Contains("LOGIN_REJECTED", log);
        Assert.DoesNotContain("wrong", log);
    }

    /// <summary>
    /// A test store. Setting Broken makes every call throw, so the memory's error handling can be
    /// checked.
    /// </summary>
    private sealed class Backend : ISelectedCloudPilotCredentialBackendV1
    {
        internal SelectedCloudPilotSavedLoginV1 Saved;
        internal bool Broken;
        public bool TryRead(out SelectedCloudPilotSavedLoginV1 login) { if (Broken) throw new InvalidOperationException(); login = Saved; return Saved != null; }
        public void Write(SelectedCloudPilotSavedLoginV1 login) { if (Broken) throw new InvalidOperationException(); Saved = login; }
    }

    [Fact]
    public void TheLoginIsSavedOnlyAfterVerificationAndABrokenStoreNeverThrows()
    {
        Backend backend = new Backend();
        SelectedCloudPilotLoginMemoryV1 memory = new SelectedCloudPilotLoginMemoryV1(backend);
        SelectedCloudPilotSavedLoginV1 saved;
        // An unverified sign-in is not stored, so the following read finds nothing.
        Assert.False(memory.SaveAfterVerifiedLogin(false, "anna", "pw"));
        Assert.False(memory.TryRead(out saved));
        Assert.True(memory.SaveAfterVerifiedLogin(true, "anna", "pw"));
        Assert.True(memory.TryRead(out saved));
        Assert.Equal("pw", saved.Password);
        backend.Broken = true;
        // With the store throwing, saving and reading both report false instead of propagating the
        // exception.
        Assert.False(memory.SaveAfterVerifiedLogin(true, "anna", "pw"));
        Assert.False(memory.TryRead(out saved));
        // The window's own backend: advapi32 is not on this machine, so saving reports false and
        // the window says so instead of failing the sign-in.
        Assert.False(new SelectedCloudPilotLoginMemoryV1(new SelectedCloudPilotWindowsCredentialBackendV1()).SaveAfterVerifiedLogin(true, "anna", "pw"));
    }
}
