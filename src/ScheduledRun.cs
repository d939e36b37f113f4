/*
 * Runs one scheduled or forced backup from start to finish and reports the outcome as a
 * ScheduledResult with an exit code. Execute takes the run lock first, then reloads the saved
 * settings. It checks schedule, configuration, due time and target reachability before running the
 * backup engine and the optional verification. Results are recorded into the config after a second
 * reload and then saved, so settings the UI wrote during the run are kept.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorsaNia
{
    /// <summary>Ergebnis eines Zeitplan-Laufs, getrennt von der Oberfläche testbar.</summary>
    public sealed class ScheduledResult
    {
        /// <summary>
        /// Exit stays 0 for every early return that is not an error, such as a held lock, no
        /// schedule or not yet due.
        /// </summary>
        public int Exit;          // 0 ok · 1 Ziel nicht erreichbar oder Dateien übersprungen · 2 Fehler
        public bool Ran;          // tatsächlich gelaufen (nicht wegen Sperre oder Fälligkeit ausgelassen)
        public RunResult Backup;
        public VerifyResult Verify;
        public string Message = "";
    }

    public static class ScheduledRun
    {
        /// <summary>Holt eine extern geänderte Konfiguration NACH der Sperre ein (Oberfläche kann
        /// inzwischen gespeichert haben) und übernimmt sie in das laufende Objekt.</summary>
        public static bool Refresh(Config cfg, string path)
        {
            // A missing config file is not an error and the in-memory config is used as it is;
            // only a failed load returns false.
            if (String.IsNullOrEmpty(path) || !File.Exists(path)) return true;
            Config fresh = Config.Load(path);
            if (fresh.LoadFailed) return false;
            cfg.CopyFrom(fresh);
            return true;
        }

        private static void TrySave(Config cfg, string path, Reporter rep)
        {
            try { cfg.Save(path); }
            catch (Exception e) { rep.Line("Hinweis: Einstellungen konnten nicht gespeichert werden: " + e.Message); }
        }

        /// <summary>
        /// Führt einen (geplanten) Lauf aus. <paramref name="force"/> wertet den Zeitplan nicht aus
        /// (immer sichern). Ohne force ist die Fälligkeit ausschlaggebend. Der Zeitplan ist gleichzeitig
        /// die Aktivierung: ohne ihn tut Anmelden nichts.
        /// </summary>
        public static ScheduledResult Execute(Config cfg, string cfgPath, Reporter rep, DateTime nowLocal, bool force, Func<string, long> freeFn = null)
        {
            rep = rep ?? new Reporter();
            ScheduledResult res = new ScheduledResult();
            // Taken once, so the skip record and the backup and verify records of this call share
            // one timestamp.
            DateTime attemptUtc = nowLocal.ToUniversalTime();

            // A null handle means another run holds the lock; disposing the handle at the end of
            // the using block releases it on every return path.
            using (RunLock.Handle lk = RunLock.TryAcquire())
            {
                if (lk == null)
                {
                    res.Message = "Es läuft bereits eine Sicherung. Dieser Aufruf wurde ausgelassen.";
                    return res;
                }
                // Nach Sperre: das aktuell gespeicherte Ziel/die Optionen verwenden (Oberfläche!), nicht
                // die beim Start gecachte Auswahl.
                if (!Refresh(cfg, cfgPath))
                {
                    res.Exit = 2;
                    res.Message = "Die Einstellungen konnten nicht gelesen werden. Es wurde nichts gesichert.";
                    return res;
                }
                // force bypasses only the Off check and the due check; missing sources or target
                // still stop a forced run.
                if (cfg.Mode == ScheduleMode.Off && !force)
                {
                    res.Message = "Kein Zeitplan eingerichtet. Es wurde nichts gesichert.";
                    return res;
                }
                if (cfg.Sources.Count == 0 || String.IsNullOrWhiteSpace(cfg.Target))
                {
                    res.Exit = 2;
                    res.Message = "Zeitplan kann nicht laufen: Quellordner oder Ziel fehlen.";
                    return res;
                }

                if (!force && !Schedule.IsDue(cfg, nowLocal))
                {
                    res.Message = "Noch nicht fällig. Nächste Sicherung: " + Schedule.NextText(cfg, nowLocal) + ".";
                    return res;
                }

                // Ziel nicht erreichbar → KEIN Backup (sonst würde auf einem fehlenden Stick
                // ein lokaler Ordner angelegt). Das ist der Normalfall, wenn der Stick nicht steckt.
                bool targetReachable = false;
                // Any exception while checking the target counts as unreachable.
                try { targetReachable = Fs.DirExists(PathUtil.Normalize(cfg.Target)); } catch { }
                if (!targetReachable)
                {
                    // The skip is saved so the status text can explain a missed automatic run with
                    // this reason.
                    cfg.LastSkipUtc = attemptUtc;
                    cfg.LastSkipReason = "Ziel nicht erreichbar";
                    TrySave(cfg, cfgPath, rep);
                    res.Exit = 1;
                    res.Message = "Ziel nicht erreichbar (Stick nicht eingesteckt oder Netzlaufwerk getrennt?). Der nächste Auslöser versucht es erneut.";
                    return res;
                }

                BackupOptions opts = new BackupOptions();
                opts.Sources = new List<string>(cfg.Sources);
                opts.Target = cfg.Target;
                opts.ExpectedTargetId = cfg.TargetId; // Ziel muss noch die gewählte Sicherung sein
                opts.FreeSpace = freeFn;
                bool autoVerify = cfg.AutoVerify;

                RunResult result;
                bool fail = false;
                // An unexpected exception from the engine becomes an aborted RunResult, so
                // recording, saving and the exit code below still happen.
                try { result = new BackupEngine(opts, rep).Run(); }
                catch (Exception e)
                {
                    result = new RunResult();
                    result.Aborted = true;
                    result.AbortReason = "Unerwarteter Fehler: " + e.Message;
                    rep.Line("ABGEBROCHEN: " + result.AbortReason);
                }
                // Ran is true even after such an abort, because the run itself was started.
                res.Ran = true;
                res.Backup = result;

                // Verification runs only on a backup that completed and wrote its manifest, and
                // only when AutoVerify was set before the backup.
                if (!result.Aborted && result.ManifestWritten && autoVerify)
                {
                    rep.Line("Prüfe die Sicherung gegen die Prüfliste ...");
                    try { res.Verify = Verifier.Verify(opts.Target, rep, null); }
                    catch (Exception e) { fail = true; rep.Line("Die Prüfung ist unerwartet fehlgeschlagen: " + e.Message); }
                }

                // Einstellungen kurz vor dem Speichern neu einlesen, damit zwischenzeitliche Änderungen
                // der Oberfläche nicht mit dem alten Arbeitsstand überschrieben werden.
                Refresh(cfg, cfgPath);
                // Recording after the reload applies this run's results on top of the freshest
                // settings instead of the state loaded at the start.
                cfg.RecordBackup(result, attemptUtc);
                if (res.Verify != null) cfg.RecordVerify(res.Verify, attemptUtc);
                TrySave(cfg, cfgPath, rep);

                // Exit 2 for an abort, failed files, a verifier exception or verification
                // differences; exit 1 when files were only skipped; otherwise 0.
                if (result.Aborted || result.Failed.Count > 0 || fail || (res.Verify != null && !res.Verify.AllOk)) res.Exit = 2;
                else if (result.Skipped.Count > 0) res.Exit = 1;
                res.Message = result.Summary();
                return res;
            }
        }
    }
}
