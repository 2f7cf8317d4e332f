using System;
using System.Collections;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace Meltavik
{
    /// Run-data uploader. Each finished run's JSON goes to the relay the
    /// feedback panel uses, from the bootstrap's coroutine host.
    ///
    /// A record is written to persistentDataPath/runs-pending/<id>.json before
    /// its POST and removed once the relay has it (or refused it for good), so
    /// a failed post, a quit or a crash mid-post leaves the file for OnBoot to
    /// resend at the next start. Sharing off, an invalid record or a QA-offline
    /// launch sends nothing. Every outcome goes to the trace.
    public static class AnalyticsClient
    {
        private const string RunUrl = "https://relay.example/api/run";
        private const int RequestTimeoutSeconds = 10;
        private const string PendingDir = "runs-pending";

        private static MonoBehaviour _host;
        private static bool _qa;
        private static bool _qaOffline;

        public static string PendingPath
        {
            get { return Path.Combine(Application.persistentDataPath, PendingDir); }
        }

        public static void Install(MonoBehaviour host, bool qa, bool qaOffline)
        {
            _host = host;
            _qa = qa;
            _qaOffline = qaOffline;
        }

        /// Resends every run a previous session could not deliver.
        public static void OnBoot()
        {
            string[] files;
            // A missing folder means nothing is pending. A scan that throws is logged and leaves
            // any files for the next start.
            try { files = Directory.Exists(PendingPath) ? Directory.GetFiles(PendingPath, "*.json") : new string[0]; }
            catch (Exception e) { Trace.Log("ANALYTICS pending scan failed: " + e.Message); return; }
            Trace.Log("ANALYTICS boot pending=" + files.Length + " share=" + (Settings.ShareRuns ? 1 : 0) + " qa=" + (_qa ? 1 : 0));
            // Kept files stay on disk whenever sharing is off, the launch is QA-offline or no host
            // is installed, so a later start can still send them.
            if (files.Length == 0 || !Settings.ShareRuns || _qaOffline || _host == null) return;
            // The ordinal sort gives a fixed resend order by file name, whatever order the file
            // system lists them in.
            Array.Sort(files, StringComparer.Ordinal);
            _host.StartCoroutine(ResendRoutine(files));
        }

        public static void OnRunFinished(RunRecord rec, string json, string validationError, bool qaLaunched)
        {
            string id = rec != null ? rec.Id : "-";
            if (!Settings.ShareRuns) { Trace.Log("ANALYTICS run not sent id=" + id + " share=off"); return; }
            if (validationError != null) { Trace.Log("ANALYTICS run not sent id=" + id + " invalid: " + validationError); return; }
            if (_qaOffline) { Trace.Log("ANALYTICS run not sent id=" + id + " qa-offline"); return; }

            string path;
            try
            {
                Directory.CreateDirectory(PendingPath);
                path = Path.Combine(PendingPath, id + ".json");
                // The record is on disk before the POST starts, so a quit or crash mid-request
                // leaves it for OnBoot. No BOM is written, so the file holds only the JSON.
                File.WriteAllText(path, json, new UTF8Encoding(false));
            }
            catch (Exception e) { Trace.Log("ANALYTICS run keep failed id=" + id + " " + e.Message); return; }

            if (_host == null) { Trace.Log("ANALYTICS run kept id=" + id + " no host"); return; }
            Trace.Log("ANALYTICS run send id=" + id + " bytes=" + json.Length + " qa=" + (qaLaunched ? 1 : 0));
            _host.StartCoroutine(PostRoutine(path));
        }

        private static IEnumerator ResendRoutine(string[] files)
        {
            for (int i = 0; i < files.Length; i++)
            {
                Trace.Log("ANALYTICS resend " + Path.GetFileName(files[i]));
                // Yielding the nested routine finishes one POST before the next starts, so resends
                // go out one at a time.
                yield return PostRoutine(files[i]);
            }
        }

        // POSTs one kept record; 2xx or a 400 (the relay will never take it)
        // removes the file, anything else keeps it for the next start.
        private static IEnumerator PostRoutine(string path)
        {
            string id = Path.GetFileNameWithoutExtension(path);
            string json;
            try { json = File.ReadAllText(path); }
            catch (Exception e) { Trace.Log("ANALYTICS run read failed id=" + id + " " + e.Message); yield break; }

            int code;
            string error, response;
            using (UnityWebRequest req = UnityWebRequest.Post(RunUrl, json, "application/json"))
            {
                req.timeout = RequestTimeoutSeconds;
                req.SetRequestHeader("Accept", "application/json");
                yield return req.SendWebRequest();
                // Everything is read before the using block disposes the request. A request that
                // got no response reports code 0 and falls through to keeping the file.
                code = (int)req.responseCode;
                error = req.error;
                response = req.downloadHandler != null ? req.downloadHandler.text : null;
            }

            bool ok = code >= 200 && code < 300;
            // A 400 is dropped too; otherwise the same rejected record would be resent at every
            // start.
            if (ok || code == 400)
            {
                // A failed delete is ignored, and the file is then resent at the next start.
                try { File.Delete(path); } catch (Exception) { }
                Trace.Log(ok ? "ANALYTICS run sent id=" + id + " code=" + code
                             : "ANALYTICS run refused id=" + id + " code=400 " + response);
                yield break;
            }
            Trace.Log("ANALYTICS run kept id=" + id + " code=" + code + " err=" + (error ?? "-"));
        }
    }
}
