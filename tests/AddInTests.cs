/*
 * Runs the add-in end to end: each test writes the add-in's settings to the registry, starts the
 * Media Center host under mono as a child process, feeds it one script on standard input and
 * checks what it printed. The script is read first up to its first status line, then one line per
 * timer tick, and a notice shown in between takes the next line as its answer, so a digit right
 * after an event answers that event's notice. Start returns standard output up to the end-of-input
 * line plus all of standard error, and Count tallies lines by their start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using Xunit;

// Each test starts the add-in in the Media Center stand-in, as the README does, with a script for the
// Skype stand-in and the notices on its standard input, and reads what it prints.
public class AddInTests
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    static AddInTests()
    {
        // Set once before any test runs, so every child process started by Start inherits it and
        // reads the registry from the build folder.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Dir, "registry"));
    }

    class Run { public string Out, Err; }

    /// <summary>
    /// The show argument sets both ShowIncoming and ShowVoicemails; "1" turns a setting on and "0"
    /// off, and the default infoOnStart of "0" keeps the start-up notice out of tests that do not
    /// check it.
    /// </summary>
    static Run Start(string script, string infoOnStart = "0", string show = "1", string lang = "en_US.UTF-8")
    {
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\calrevik\mcePhone"))
        {
            // This folder only appears in what the add-in prints: the navigation targets and the
            // start-up notice's image use it, while call and voicemail pictures come from the
            // build folder (Dir).
            key.SetValue("InstallDir", @"C:\mcePhone\");
            key.SetValue("InfoOnStart", infoOnStart);
            key.SetValue("ShowIncoming", show);
            key.SetValue("ShowVoicemails", show);
            key.Flush();
        }
        var info = new ProcessStartInfo("mono", "MediaCenterHost.exe mceSkypeListener.dll MediaCenter.mceSkypeListener.AddIn.mceSkypeListenerAddIn")
        {
            WorkingDirectory = Dir, UseShellExecute = false,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // Mono takes the UI culture from LANG, so "de_DE.UTF-8" gives the two-letter name "de" and
        // WebLib's German translation file.
        info.EnvironmentVariables["LANG"] = lang;
        using (Process p = Process.Start(info))
        {
            // Standard error is read from the start, so a child that logs a lot cannot block on a
            // full pipe while this method waits on standard output.
            Task<string> err = p.StandardError.ReadToEndAsync();
            p.StandardInput.Write(script.Replace("|", "\n") + "\n");
            // Closing the input makes the child's ReadLine return null after the script, which
            // either stops the timer with the end-of-input line or, before any status line, ends
            // the attach with an exception.
            p.StandardInput.Close();
            // Read until the Skype stand-in says its input has ended, or the add-in has ended.
            Task<string> output = Task.Run(() =>
            {
                string all = "", line;
                // The end-of-input line itself is not kept; a null line means the child closed its
                // output first.
                while ((line = p.StandardOutput.ReadLine()) != null && line != "Skype: end of input")
                    all += line + "\n";
                return all;
            });
            Assert.True(output.Wait(60000), "no end of input");
            // Once the input has ended the child can still be running, so it is killed; after that
            // both pipes close and err.Result can complete.
            if (!p.HasExited)
                p.Kill();
            p.WaitForExit();
            return new Run { Out = output.Result, Err = err.Result };
        }
    }

    static int Count(string text, string start)
    {
        return text.Split('\n').Count(l => l.StartsWith(start));
    }

    /// <summary>
    /// Notices are expected for calls 42, 43 and 44 only, answered 1 (pick up), 2 (reject) and 3
    /// (hide). The repeated ringing line for 42, the outgoing 45, the in-progress 46 and 47 under
    /// DoNotDisturb give none. Had one of them shown a notice, it would have taken the next script
    /// line as its answer.
    /// </summary>
    [Fact]
    public void IncomingCall_PickUpRejectHide_AndNoticeOnlyForRingingIncomingCallsOutsideDoNotDisturb()
    {
        Directory.CreateDirectory(Path.Combine(Dir, "web", "images"));
        // An empty file is enough: WebLib only checks that the picture exists.
        File.WriteAllText(Path.Combine(Dir, "web", "images", "alice.png"), "");
        Run r = Start("status Online|call 42 IncomingPSTN Ringing alice Alice Smith|1" +
            "|call 42 IncomingPSTN Ringing alice Alice Smith|call 43 IncomingP2P Ringing bob Bob|2" +
            "|call 44 IncomingP2P Ringing carol Carol|3|call 45 OutgoingPSTN Ringing dave Dave" +
            "|call 46 IncomingPSTN InProgress erin Erin|status DoNotDisturb|call 47 IncomingPSTN Ringing fred Fred");

        Assert.Equal(3, Count(r.Out, "Dialog: Incoming Skype call"));
        Assert.Contains("  text: Alice Smith\n  image: " + Path.Combine(Dir, "web", "images", "alice.png") + "\n  [1] Pick up\n  [2] Reject\n  [3] Hide\n" +
            "Skype: call 42 set to cpsInProgress\n" +
            "NavigateToPage: {3798c7a7-c31f-46c4-9782-655f64b5920f} file://C:\\mcePhone\\web\\main.html?subpage=call.html%3Fcallid%3D42\n", r.Out);
        Assert.Contains("  text: Bob\n  image: " + Path.Combine(Dir, "mcePhone Thumbnail.PNG") + "\n", r.Out);
        Assert.Contains("Skype: call 43 set to cpsCancelled\n", r.Out);
        // Only pick up and reject change a call; hiding 44 sends nothing to Skype.
        Assert.Equal(2, Count(r.Out, "Skype: call"));
        Assert.Equal(1, Count(r.Out, "NavigateToPage"));
        Assert.Contains("incoming call 42: Alice Smith", r.Err);
    }

    /// <summary>
    /// Voicemail 7 gets a notice answered 1 (play). Its repeat, the outgoing 8, the played 6 and
    /// voicemail 9 under each of the five other statuses give none. Voicemail 9 then gets a notice
    /// once the status is Online again, answered 2 (hide).
    /// </summary>
    [Fact]
    public void NewVoicemail_Play_AndNoNoticeWhenRepeatedOutgoingOrInTheListedStatuses()
    {
        Run r = Start("status Online|voicemail 7 Incoming Unplayed bob Bob|1|voicemail 7 Incoming Unplayed bob Bob" +
            "|voicemail 8 Outgoing Unplayed carol Carol|voicemail 6 Incoming Played carol Carol" +
            "|status DoNotDisturb|voicemail 9 Incoming Unplayed dave Dave|status NotAvailable|voicemail 9 Incoming Unplayed dave Dave" +
            "|status SkypeMe|voicemail 9 Incoming Unplayed dave Dave|status SkypeOut|voicemail 9 Incoming Unplayed dave Dave" +
            "|status Unknown|voicemail 9 Incoming Unplayed dave Dave|status Online|voicemail 9 Incoming Unplayed dave Dave|2");

        Assert.Equal(2, Count(r.Out, "Dialog: New Skype voicemail"));
        Assert.Contains("Dialog: New Skype voicemail\n  text: Bob\n  image: " + Path.Combine(Dir, "mcePhone Thumbnail.PNG") + "\n  [1] Play\n  [2] Hide\n" +
            "NavigateToPage: {3798c7a7-c31f-46c4-9782-655f64b5920f} file://C:\\mcePhone\\web\\main.html?subpage=calllist.html%3Fcmd%3Dplayvoicemail%26vmid%3D7\n" +
            "Dialog: New Skype voicemail\n  text: Dave\n", r.Out);
        Assert.Equal(1, Count(r.Out, "NavigateToPage"));
    }

    [Fact]
    public void NoCallOrVoicemailNotice_WhenTheSettingsAreOff()
    {
        Run r = Start("status Online|call 42 IncomingPSTN Ringing alice Alice|voicemail 7 Incoming Unplayed bob Bob", show: "0");

        Assert.Equal(0, Count(r.Out, "Dialog"));
    }

    [Fact]
    public void StartUpNotice_CountsMissedCallsAndUnplayedVoicemails_AndOpensMcePhone()
    {
        // All these lines come before the first status line, so they are read while attaching and
        // raise no events. They leave two missed calls (call 3 is cancelled) and one unplayed
        // voicemail (5 is played), and the answer 1 opens the main page.
        Run r = Start("call 1 IncomingPSTN Missed a A|call 2 IncomingP2P Missed b B|call 3 IncomingPSTN Cancelled c C" +
            "|voicemail 4 Incoming Unplayed d D|voicemail 5 Incoming Played e E|status Online|1", infoOnStart: "1");

        Assert.Contains("Dialog: mcePhone for Skype Info\n  text: You have 2 missed calls.\n1 Voicemails are unplayed.\n\n" +
            "  image: C:\\mcePhone\\mcePhone Thumbnail.PNG\n  [1] Open mcePhone\n  [2] Hide\n" +
            "NavigateToPage: {3798c7a7-c31f-46c4-9782-655f64b5920f} C:\\mcePhone\\web\\main.html\n", r.Out);
    }

    [Fact]
    public void NoStartUpNotice_WithoutMissedCallsOrUnplayedVoicemails()
    {
        Run r = Start("voicemail 5 Incoming Played e E|status Online", infoOnStart: "1");

        Assert.Equal(0, Count(r.Out, "Dialog"));
    }

    [Fact]
    public void Texts_AreGerman_WithTheNumberFilledIn()
    {
        Run r = Start("voicemail 4 Incoming Unplayed d D|voicemail 5 Incoming Unplayed e E|status Online|2", infoOnStart: "1", lang: "de_DE.UTF-8");

        // With no missed calls, the text begins with the voicemail sentence.
        Assert.Contains("Dialog: mcePhone für Skype Info\n  text: 2 Sprachnachrichten sind nicht abgespielt.\n\n", r.Out);
        Assert.Contains("  [1] mcePhone öffnen\n  [2] Ausblenden\n", r.Out);
    }

    [Fact]
    public void SkypeNotRunning_LogsTheError_AndLaunchReturnsWithNoNotice()
    {
        // Without a status line the attach reads to the end of input and throws. The timer never
        // starts, so nothing reaches standard output, not even the end-of-input line.
        Run r = Start("call 1 IncomingPSTN Missed a A", infoOnStart: "1");

        Assert.Equal("", r.Out);
        Assert.Contains("Skype is not running", r.Err);
        Assert.DoesNotContain("StartHook", r.Err);
        Assert.Contains("StopHook", r.Err);
    }
}
