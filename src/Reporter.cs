/*
 * Carries log lines and progress from a running backup, check or restore test to whoever shows
 * them, and the cancel request back. Log and Progress start as no-ops, so a reporter with only
 * Log set, or with nothing set, can be handed to any run.
 */
using System;

namespace TorsaNia
{
    /// <summary>Rückmeldungen eines Laufs (Protokollzeilen, Fortschritt) und der Abbruchwunsch.</summary>
    public sealed class Reporter
    {
        public Action<string> Log = delegate { };
        /// <summary>Prozent (0 bis 100) und ein kurzer Text.</summary>
        public Action<int, string> Progress = delegate { };
        /// <summary>
        /// Set by the window's thread and read by the worker, hence volatile.
        /// </summary>
        public volatile bool Cancel;

        public void Line(string text) { Log(text); }
    }
}
