/*
 * Runs the screen commands through the launcher's command line and reads the numbers from its
 * final JSON line. screen-fit checks scaling and aspect, screen-place checks centring and the
 * saved registry position across two runs, and screen-guard checks a process without a window and
 * a refused pid.
 */
using System;
using System.Diagnostics;
using Xunit;

public class PlaceTests
{
    /// <summary>
    /// Convert.ToInt32 accepts whatever numeric type the JSON parser produced.
    /// </summary>
    private static int Int(Harness.Result result, string key) { return Convert.ToInt32(result[key]); }

    [Fact]
    public void FitKeepsTheAspectInsideTheWorkArea()
    {
        // "0 0" falls back to 1280x720, and this test expects that size to fit unscaled on the
        // test screen.
        Harness.Result standard = Harness.Cli(null, null, "--cli", "screen-fit", "0", "0");
        Assert.Equal(1280, Int(standard, "clientW"));
        Assert.Equal(720, Int(standard, "clientH"));
        Harness.Result large = Harness.Cli(null, null, "--cli", "screen-fit", "4000", "3000");
        Harness.Result place = Harness.Cli(null, null, "--cli", "screen-place");
        Assert.True(Int(large, "outerW") <= Int(place, "workW") && Int(large, "outerH") <= Int(place, "workH"));
        Assert.True(Int(large, "clientW") < 4000);
        // 4000x3000 is 4:3, so clientW * 3 / clientH stays near 4; the small range allows for
        // floor rounding.
        Assert.InRange(Int(large, "clientW") * 3.0 / Int(large, "clientH"), 3.99, 4.01);
        Assert.Equal("CLI_COMMAND", Harness.Cli(null, null, "--cli", "screen-fit", "-5", "3")["code"]);
    }

    [Fact]
    public void PlaceCentresAndSavesThePosition()
    {
        Harness.Result first = Harness.Cli(null, null, "--cli", "screen-place");
        Assert.Equal(1280, Int(first, "clientW"));
        // Recomputes x the same way Fit does: the work area's left edge plus half the room left
        // beside the outer width.
        Assert.Equal(Int(first, "workLeft") + (Int(first, "workW") - Int(first, "outerW")) / 2, Int(first, "x"));
        Assert.Equal(Int(first, "x"), Int(first, "savedX"));
        Harness.Result second = Harness.Cli(null, null, "--cli", "screen-place");
        // The second run reads back the position the first run saved.
        Assert.Equal(true, second["regSet"]);
        Assert.Equal(Int(first, "x"), Int(second, "regX"));
        Assert.Equal(Int(first, "y"), Int(second, "regY"));
    }

    [Fact]
    public void GuardFindsNoWindowForAWindowlessProcess()
    {
        // A sleep process never has a main window, so the guard runs out of retries and reports
        // found false.
        using (Process sleeper = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }))
        {
            try
            {
                Harness.Result guard = Harness.Cli(null, null, "--cli", "screen-guard", sleeper.Id.ToString());
                Assert.Equal(true, guard["ok"]);
                Assert.Equal(false, guard["found"]);
                Assert.Equal(false, guard["moved"]);
            }
            finally { sleeper.Kill(); }
        }
        // Pid 0 is refused by the command with CLI_COMMAND.
        Assert.Equal("CLI_COMMAND", Harness.Cli(null, null, "--cli", "screen-guard", "0")["code"]);
    }
}
