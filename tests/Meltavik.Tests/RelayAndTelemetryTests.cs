/*
 * Runs the game's relay-bound jobs (feedback reports, crash reports and run telemetry) against an
 * in-process RelayServer on a free loopback port. Each test points the host's relay.example name
 * at that port, drives the game, and polls with Until, which runs 0.2 s of game frames at a time
 * until files appear in the relay's store or a real-time limit passes. Some tests start the relay
 * only after a start, or kill the host instead of quitting it, to check what is kept on disk and
 * sent again on the next start.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Meltavik;
using MeltavikPlayer;
using MeltavikRelay;
using UnityEngine.Networking;
using Xunit;

namespace Meltavik.Tests
{
    // The relay jobs (feedback, crash reporter, run telemetry) through the game's own code against the
    // relay stand-in, run in-process on a free loopback port.
    public class RelayAndTelemetryTests
    {
        static int FreePort()
        {
            // Port 0 makes the OS pick a free loopback port. The listener is stopped at once so
            // the relay can bind that port.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static RelayServer StartRelay(int port)
        {
            // The relay writes what it receives as JSON files in a fresh temp directory of its
            // own.
            RelayServer relay = new RelayServer(port, Fresh.Dir());
            relay.Start();
            return relay;
        }

        // A start pointed at the relay's port; `deploy` skips the first start's briefing and deploys, and level-ups
        // pick themselves so a lethal hit always lands.
        static PlayerHost StartHost(string dir, int port, bool deploy = false)
        {
            // The extra -hosts pair is appended after Fresh.Host's default mapping and points
            // relay.example at this test's port.
            PlayerHost host = Fresh.Host(dir, null, "-hosts", "relay.example=127.0.0.1:" + port);
            host.Command("wait 0.5");
            if (!deploy) return host;
            RunManager.AutoPick = true;
            host.Command("press Escape");
            Fresh.Deploy(host);
            return host;
        }

        // Runs frames until cond holds or `seconds` of real time pass.
        static bool Until(PlayerHost host, Func<bool> cond, double seconds = 20)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // The condition is checked before each batch of frames. Nothing runs when it already
            // holds, and false is returned once the real-time limit is past.
            while (!cond())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                host.Command("wait 0.2");
                // The short real sleep gives the relay and network threads time between frame
                // batches.
                Thread.Sleep(5);
            }
            return true;
        }

        static string[] Stored(RelayServer relay, string prefix)
        {
            // The relay names its files by kind, for example feedback-<id>.json or run-<id>.json.
            return Directory.GetFiles(relay.Store, prefix + "*.json");
        }

        // Types `text` into the open panel's message field and clicks SEND REPORT.
        static void Report(PlayerHost host, string text)
        {
            Assert.True(Fresh.Click(host, l => l.StartsWith("field ")));   // the message, drawn before the contact field
            host.Command("type " + text);
            Assert.True(Fresh.Click(host, "SEND REPORT"));
        }

        // Ends the current run the way a lethal hit does.
        static void Die(PlayerHost host)
        {
            // Two seconds of frames get past the deploy's grace, so a hit can count.
            host.Command("wait 2");
            Assert.True(Until(host, () => {
                // Each try deals ten times MaxHp. The loop repeats until the state is Dead or 10 s
                // pass.
                PlayerController.I.TakeDamage(PlayerController.I.MaxHp * 10f, "contact");
                return RunManager.I.State == RunState.Dead;
            }, 10));
        }

        [Fact]
        public void FeedbackPanelSendsAfterMinAgeShowsStoredIdAndKeepsTextOn503()
        {
            RelayServer relay = StartRelay(FreePort());
            PlayerHost host = StartHost(Fresh.Dir(), relay.Port);
            try
            {
                // The briefing is closed directly, since this start took no Escape.
                Onboarding.Dismiss();
                host.Command("press F8");
                host.Command("wait 0.2");
                Assert.True(FeedbackPanel.IsOpen);

                // an empty message cannot be sent
                Assert.True(Fresh.Click(host, "SEND REPORT"));
                // Three seconds after clicking SEND REPORT on an empty message, nothing is stored
                // and SENDING never shows.
                host.Command("wait 3");
                Assert.Empty(Stored(relay, "feedback-"));
                Assert.DoesNotContain("SENDING", host.Screen());

                Report(host, "drone clips through the pillars");
                Assert.True(Until(host, () => host.Screen().Contains("REPORT SENT")));
                string file = Assert.Single(Stored(relay, "feedback-"));
                // The id shown on screen is the file name without its feedback- prefix.
                string id = Path.GetFileNameWithoutExtension(file).Substring("feedback-".Length);
                Assert.Contains("REPORT SENT  #" + id, host.Screen());
                Assert.Contains("\"message\":\"drone clips through the pillars\"", File.ReadAllText(file));

                // The relay now answers 503, so the game must show it as offline and keep the
                // typed text in the field.
                relay.Fail = 503;
                Report(host, "aim snaps late");
                Assert.True(Until(host, () => host.Screen().Contains("OFFLINE (503)")));
                Assert.Contains("aim snaps late", host.Screen());
                // The failed report added no file.
                Assert.Single(Stored(relay, "feedback-"));
            }
            finally { host.Quit(); relay.Stop(); }
        }

        [Fact]
        public void RunJsonIsUploadedKeptWhileRelayDownResentAtNextStartAndNotSentWhenSharingOff()
        {
            string dir = Fresh.Dir();
            // No relay listens on this port yet, so the run's upload fails.
            int port = FreePort();
            PlayerHost host = StartHost(dir, port, deploy: true);
            Die(host);
            string id = RunTelemetry.LastRecord.Id;
            // The test waits until no request is in flight before checking the pending file.
            Assert.True(Until(host, () => UnityWebRequest.InFlight == 0));
            host.Command("wait 0.5");
            // The failed run record is kept on disk under its record id.
            Assert.True(File.Exists(Path.Combine(AnalyticsClient.PendingPath, id + ".json")));
            host.Quit();

            // The relay comes up on the same port only now, so the next start has to resend the
            // kept record.
            RelayServer relay = StartRelay(port);
            host = StartHost(dir, port);
            try
            {
                string stored = Path.Combine(relay.Store, "run-" + id + ".json");
                Assert.True(Until(host, () => File.Exists(stored)));
                Assert.Contains("\"end\":\"dead\"", File.ReadAllText(stored));
                // Once the stored run appears, the pending directory empties.
                Assert.True(Until(host, () => Directory.GetFiles(AnalyticsClient.PendingPath).Length == 0));

                // with the relay up the next run goes straight to the store
                RunManager.AutoDeploy = true;
                // With AutoDeploy set, the restart goes straight into a new run without the
                // hangar.
                RunManager.I.Restart();
                host.Command("wait 0.5");
                Die(host);
                string second = Path.Combine(relay.Store, "run-" + RunTelemetry.LastRecord.Id + ".json");
                Assert.True(Until(host, () => File.Exists(second)));

                // SHARE RUN DATA off: nothing is sent or kept
                Settings.ShareRuns = false;
                RunManager.AutoDeploy = true;
                RunManager.I.Restart();
                host.Command("wait 0.5");
                Die(host);
                host.Command("wait 3");
                // Only the resent run and the second run reached the store.
                Assert.Equal(2, Stored(relay, "run-").Length);
                // With sharing off, nothing is kept for a later retry either.
                Assert.Empty(Directory.GetFiles(AnalyticsClient.PendingPath));
            }
            finally { host.Quit(); relay.Stop(); }
        }

        [Fact]
        public void KilledProcessSendsOneCrashReportWithPreviousLogReloadAndCleanQuitNone()
        {
            string dir = Fresh.Dir();
            RelayServer relay = StartRelay(FreePort());
            try
            {
                PlayerHost host = StartHost(dir, relay.Port, deploy: true);
                host.Command("wait 6");
                // Killing the host skips the clean shutdown, so the next start sees a dirty exit.
                host.Kill();

                host = StartHost(dir, relay.Port);
                Assert.True(Until(host, () => Stored(relay, "feedback-").Length > 0, 30));
                // The extra two seconds give a duplicate report time to arrive, which
                // Assert.Single would then catch.
                host.Command("wait 2");
                string report = File.ReadAllText(Assert.Single(Stored(relay, "feedback-")));
                Assert.Contains("\"category\":\"crash\"", report);
                // The report carries the previous session's log lines, marked [prev].
                Assert.Contains("[prev]", report);
                Assert.Contains("CRASH dirty exit detected", File.ReadAllText(Trace.FilePath));

                // the crash report spent its token: a feedback report right after it fetches its own
                Onboarding.Dismiss();
                host.Command("press F8");
                host.Command("wait 0.2");
                Report(host, "shots clip the rail");
                Assert.True(Until(host, () => host.Screen().Contains("REPORT SENT")));
                host.Quit();

                // a clean quit, and a scene reload in between: neither is a crash
                host = StartHost(dir, relay.Port);
                RunManager.I.Restart();
                host.Command("wait 6");
                host.Quit();
                // Only the crash report and the one feedback report are stored. The restart
                // followed by a clean quit added none.
                Assert.Equal(2, Stored(relay, "feedback-").Length);
            }
            finally { relay.Stop(); }
        }

        [Fact]
        public void PreviousMenuSessionThatLeftNoLogIsNotReported()
        {
            string dir = Fresh.Dir();
            Directory.CreateDirectory(dir);
            // The marker left behind records a menu-phase session with an empty log tail.
            File.WriteAllText(Path.Combine(dir, CrashReporter.MarkerFileName), "{\"v\":1,\"phase\":\"menu\",\"runSeconds\":3,\"logTail\":[]}");
            PlayerHost host = Fresh.Host(dir);
            host.Command("wait 1");
            host.Quit();
            // The trace shows that the start saw the marker and suppressed the automatic crash
            // report.
            Assert.Contains("CRASH AUTO suppressed", File.ReadAllText(Trace.FilePath));
        }
    }
}
