/*
 * Runs the built surface.dll through dotnet as a child process, sends it lines on standard input,
 * and checks the resulting windows by parsing xwininfo output from the X server. Start records
 * every process so that Dispose can kill any that are still running. Handle takes a window id from
 * the first stdout line, and Window reduces xwininfo output to a "WxH+X+Y state in parent" string.
 * Expect polls that string because the program applies changes after the test writes them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

// Each test starts the built program as the application does and reads the windows off the X server.
public class SurfaceTests : IDisposable
{
    /// <summary>
    /// The root window id is read once, in decimal because of -int, and is the parent for top-level
    /// containers and overlays.
    /// </summary>
    private static readonly string root = Regex.Match(Run("xwininfo", "-root -int"), @"Window id: (\d+)").Groups[1].Value;
    private readonly List<Process> started = new List<Process>();

    [Fact]
    public void StartCreatesContainerOrExits()
    {
        // With the root as its argument, the program creates a mapped 16x16 child at 0,0 of that
        // window.
        Assert.Equal("16x16+0+0 IsViewable in " + root, Window(Handle(Start(root))));
        foreach (string bad in new[] { null, "abc" })
            Assert.Equal("asteptam handle-ul ferestrei aplicatiei", Ended(Start(bad), 2));
        // The id 1 gets past argument checking but no container can be made in it, so the program
        // exits with code 1.
        Assert.Equal("containerul nu a putut fi creat: 1400", Ended(Start("1"), 1));
    }

    [Fact]
    public void PlaceMovesContainerAndStretchesChild()
    {
        Process surface = Start(root);
        string container = Handle(surface);
        string child = Handle(Start(container));
        // The earlier lines vary in count, type and spacing; the assertions only check that the
        // last, well-formed line takes effect after them.
        surface.StandardInput.WriteLine("10 20 300");
        surface.StandardInput.WriteLine("10 20 300 x");
        surface.StandardInput.WriteLine("5  6 7 8");
        surface.StandardInput.WriteLine("10 20 300 200");
        Expect("300x200+10+20 IsViewable in " + root, () => Window(container));
        // The child was started with the container as its parent, so it is stretched to fill the
        // container at 0,0.
        Expect("300x200+0+0 IsViewable in " + container, () => Window(child));
    }

    [Fact]
    public void GlassLineMovesOverlay()
    {
        Process surface = Start(root);
        Handle(surface);
        string overlay = Handle(Start(root));
        // A glass line names another window as the overlay, and a later g line places it relative
        // to its parent, the root.
        surface.StandardInput.WriteLine("glass " + overlay);
        surface.StandardInput.WriteLine("g 400 300 120 90");
        Expect("120x90+400+300 IsViewable in " + root, () => Window(overlay));
    }

    [Fact]
    public void EndOfInputDestroysContainer()
    {
        Process surface = Start(root);
        string container = Handle(surface);
        surface.StandardInput.Close();
        // Closing standard input ends the program with code 0, writes nothing to stderr, and
        // leaves no container behind.
        Assert.Equal("", Ended(surface, 0));
        Assert.Equal("gone", Window(container));
    }

    public void Dispose()
    {
        foreach (Process process in started) {
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }
    }

    private Process Start(string argument)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet") {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "surface.dll"));
        if (argument != null) info.ArgumentList.Add(argument);
        Process process = Process.Start(info);
        started.Add(process);
        return process;
    }

    private static string Handle(Process process)
    {
        Task<string> line = process.StandardOutput.ReadLineAsync();
        // The 30-second limit stops a hung program from blocking the test forever.
        Assert.True(line.Wait(TimeSpan.FromSeconds(30)), "no handle printed");
        Assert.StartsWith("HWND ", line.Result);
        return line.Result.Substring(5);
    }

    // Returns what the program wrote to standard error.
    private static string Ended(Process process, int code)
    {
        // Reading stderr starts before the wait, so a full pipe cannot stall the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(30000), "still running");
        Assert.Equal(code, process.ExitCode);
        return error.Result.Trim();
    }

    // The window's size, place in its parent, map state and parent, or "gone".
    private static string Window(string id)
    {
        // Singleline lets .* span lines, so one pattern collects the fields in xwininfo's order.
        // When they are absent, the match fails and the result is "gone".
        Match m = Regex.Match(Run("xwininfo", "-int -children -stats -id " + id),
            @"Parent window id: (\d+).*Relative upper-left X: +(-?\d+).*Relative upper-left Y: +(-?\d+).*Width: (\d+).*Height: (\d+).*Map State: (\w+)",
            RegexOptions.Singleline);
        if (!m.Success) return "gone";
        return m.Groups[4] + "x" + m.Groups[5] + "+" + m.Groups[2] + "+" + m.Groups[3] + " " + m.Groups[6] + " in " + m.Groups[1];
    }

    private static void Expect(string expected, Func<string> actual)
    {
        Stopwatch clock = Stopwatch.StartNew();
        string seen;
        while ((seen = actual()) != expected && clock.Elapsed < TimeSpan.FromSeconds(10)) Thread.Sleep(50);
        Assert.Equal(expected, seen);
    }

    private static string Run(string file, string arguments)
    {
        using (Process process = Process.Start(new ProcessStartInfo(file, arguments) {
            RedirectStandardOutput = true, RedirectStandardError = true })) {
            // All output is read before waiting, so a long output cannot fill the pipe and stall
            // the tool.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
