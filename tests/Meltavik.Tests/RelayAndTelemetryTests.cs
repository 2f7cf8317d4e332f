using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Meltavik;
using MeltavikPlayer;
using MeltavikRelay;
using UnityEngine.Networking;
using Xunit;

namespace Meltavik.Tests
{
    // The relay jobs (feedback, crash reporter, run telemetry) through the game's own code against the
    // relay stand-in, run in-process on a free loopback port; then the relay refusals the panel's
    // messages rest on.
    public class RelayAndTelemetryTests
    {
        static int FreePort()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        static RelayServer StartRelay(int port)
        {
            RelayServer relay = new RelayServer(port, Fresh.Dir());
            relay.Start();
            return relay;
        }

        // A start pointed at the relay's port; `deploy` skips the first start's briefing and deploys, and level-ups
        // pick themselves so a lethal hit always lands.
        static PlayerHost StartHost(string dir, int port, bool deploy = false)
        {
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
            while (!cond())
            {
                if (sw.Elapsed.TotalSeconds > seconds) return false;
                host.Command("wait 0.2");
                Thread.Sleep(5);
            }
            return true;
        }

        static string[] Stored(RelayServer relay, string prefix)
        {
            return Directory.GetFiles(relay.Store, prefix + "*.json");
        }

        // Ends the current run the way a lethal hit does.
        static void Die(PlayerHost host)
        {
            host.Command("wait 2");
            Assert.True(Until(host, () => {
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
                Onboarding.Dismiss();
                host.Command("press F8");
                host.Command("wait 0.2");
                Assert.True(FeedbackPanel.IsOpen);

                // an empty message cannot be sent
                Assert.True(Fresh.Click(host, "SEND REPORT"));
                host.Command("wait 3");
                Assert.Empty(Stored(relay, "feedback-"));
                Assert.DoesNotContain("SENDING", host.Screen());

                Assert.True(Fresh.Click(host, l => l.StartsWith("field ")));   // the message, drawn before the contact field
                host.Command("type drone clips through the pillars");
                Assert.True(Fresh.Click(host, "SEND REPORT"));
                Assert.True(Until(host, () => host.Screen().Contains("REPORT SENT")));
                string file = Assert.Single(Stored(relay, "feedback-"));
                string id = Path.GetFileNameWithoutExtension(file).Substring("feedback-".Length);
                Assert.Contains("REPORT SENT  #" + id, host.Screen());
                Assert.Contains("\"message\":\"drone clips through the pillars\"", File.ReadAllText(file));

                relay.Fail = 503;
                Assert.True(Fresh.Click(host, l => l.StartsWith("field ")));
                host.Command("type aim snaps late");
                Assert.True(Fresh.Click(host, "SEND REPORT"));
                Assert.True(Until(host, () => host.Screen().Contains("OFFLINE (503)")));
                Assert.Contains("aim snaps late", host.Screen());
                Assert.Single(Stored(relay, "feedback-"));
            }
            finally { host.Quit(); relay.Stop(); }
        }

        [Fact]
        public void RunJsonIsUploadedKeptWhileRelayDownResentAtNextStartAndNotSentWhenSharingOff()
        {
            string dir = Fresh.Dir();
            int port = FreePort();
            PlayerHost host = StartHost(dir, port, deploy: true);
            Die(host);
            string id = RunTelemetry.LastRecord.Id;
            Assert.True(Until(host, () => UnityWebRequest.InFlight == 0));
            host.Command("wait 0.5");
            Assert.True(File.Exists(Path.Combine(AnalyticsClient.PendingPath, id + ".json")));
            host.Quit();

            RelayServer relay = StartRelay(port);
            host = StartHost(dir, port);
            try
            {
                string stored = Path.Combine(relay.Store, "run-" + id + ".json");
                Assert.True(Until(host, () => File.Exists(stored)));
                Assert.Contains("\"end\":\"dead\"", File.ReadAllText(stored));
                Assert.True(Until(host, () => Directory.GetFiles(AnalyticsClient.PendingPath).Length == 0));

                // with the relay up the next run goes straight to the store
                RunManager.AutoDeploy = true;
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
                Assert.Equal(2, Stored(relay, "run-").Length);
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
                host.Kill();

                host = StartHost(dir, relay.Port);
                Assert.True(Until(host, () => Stored(relay, "feedback-").Length > 0, 30));
                host.Command("wait 2");
                string report = File.ReadAllText(Assert.Single(Stored(relay, "feedback-")));
                Assert.Contains("\"category\":\"crash\"", report);
                Assert.Contains("[prev]", report);
                Assert.Contains("CRASH dirty exit detected", File.ReadAllText(Trace.FilePath));
                host.Quit();

                // a clean quit, and a scene reload in between: neither is a crash
                host = StartHost(dir, relay.Port);
                RunManager.I.Restart();
                host.Command("wait 6");
                host.Quit();
                Assert.Single(Stored(relay, "feedback-"));
            }
            finally { relay.Stop(); }
        }

        // ---------------- the relay's refusals ----------------

        static readonly HttpClient Http = new HttpClient();

        static HttpResponseMessage GetToken(RelayServer relay)
        {
            return Http.GetAsync("http://127.0.0.1:" + relay.Port + "/api/feedback-token").Result;
        }

        static string Token(RelayServer relay) { return Body(GetToken(relay)); }

        static HttpResponseMessage Post(RelayServer relay, string path, string json)
        {
            return Http.PostAsync("http://127.0.0.1:" + relay.Port + path, new StringContent(json, Encoding.UTF8, "application/json")).Result;
        }

        static HttpResponseMessage Report(RelayServer relay, string message, string token)
        {
            return Post(relay, "/api/feedback", "{\"category\":\"bug\",\"message\":" + System.Text.Json.JsonSerializer.Serialize(message) + ",\"token\":" + token + "}");
        }

        static string Body(HttpResponseMessage r) { return r.Content.ReadAsStringAsync().Result; }

        [Fact]
        public void RelayRefusesEmptyOversizedYoungReusedForgedTooManyAndAnswers503WhenFailing()
        {
            RelayServer relay = StartRelay(FreePort());
            try
            {
                string[] tokens = Enumerable.Range(0, RelayServer.RateLimit + 1).Select(_ => Token(relay)).ToArray();
                HttpResponseMessage r = Report(relay, "hi", tokens[0]);
                Assert.Equal(400, (int)r.StatusCode);
                Assert.Contains("too young", Body(r));

                Thread.Sleep(2200);
                r = Report(relay, "   ", tokens[0]);
                Assert.Equal(400, (int)r.StatusCode);
                Assert.Contains("\"error\"", Body(r));
                Assert.Equal(413, (int)Report(relay, new string('x', 1001), tokens[0]).StatusCode);
                string forged = Regex.Replace(tokens[0], "\"sig\":\"(.)", m => "\"sig\":\"" + (m.Groups[1].Value == "0" ? "1" : "0"));
                Assert.Contains("token invalid", Body(Report(relay, "hi", forged)));

                r = Report(relay, "hi", tokens[0]);
                Assert.Equal(201, (int)r.StatusCode);
                Assert.Contains("\"id\"", Body(r));
                Assert.Contains("already used", Body(Report(relay, "hi again", tokens[0])));

                for (int i = 1; i < RelayServer.RateLimit; i++)
                    Assert.Equal(201, (int)Report(relay, "report " + i, tokens[i]).StatusCode);
                Assert.Equal(429, (int)Report(relay, "one too many", tokens[RelayServer.RateLimit]).StatusCode);
                Assert.Equal(RelayServer.RateLimit, Stored(relay, "feedback-").Length);

                relay.Fail = 503;
                Assert.Equal(503, (int)GetToken(relay).StatusCode);
                Assert.Equal(503, (int)Report(relay, "hi", tokens[1]).StatusCode);
            }
            finally { relay.Stop(); }
        }

        [Fact]
        public void RelayStoresAValidRunRecordAndRefusesAMissingKeyOrKillsTotalMismatch()
        {
            RelayServer relay = StartRelay(FreePort());
            try
            {
                RunRecord rec = new RunRecord
                {
                    Id = "20261210T120000Z-0a1b2c", Tester = "0badf00d", Build = "0.15.3", Bstamp = "27 Oct 2026 19:22",
                    Plat = "Linux", Layout = "FOUNDRY", StartedAt = "2026-12-10T12:00:00Z", End = "dead", Killer = "Brute"
                };
                rec.Kills.Add(new RunRecord.RunCount("Chaser", 3));
                rec.Kills.Add(new RunRecord.RunCount("Brute", 1));
                rec.KillsTotal = 4;
                Assert.Null(rec.Validate());
                string json = rec.ToJson();

                Assert.Equal(200, (int)Post(relay, "/api/run", json).StatusCode);
                Assert.True(File.Exists(Path.Combine(relay.Store, "run-" + rec.Id + ".json")));

                HttpResponseMessage r = Post(relay, "/api/run", json.Replace("\"killsTotal\":4", "\"killsTotal\":5"));
                Assert.Equal(400, (int)r.StatusCode);
                Assert.Contains("killsTotal", Body(r));
                r = Post(relay, "/api/run", json.Replace("\"tester\":", "\"testr\":"));
                Assert.Equal(400, (int)r.StatusCode);
                Assert.Contains("missing key tester", Body(r));
                Assert.Single(Stored(relay, "run-"));
            }
            finally { relay.Stop(); }
        }
    }
}
