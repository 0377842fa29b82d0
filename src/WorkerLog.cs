/*
 * Appends timestamped lines to a per-process log file, and the host and its monitor thread can
 * both write to it concurrently. Create does not fail on IO or access errors: it returns a log
 * without a writer, which drops every message but still reports its path.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    internal sealed class WorkerLog : IDisposable
    {
        private readonly StreamWriter _writer;
        private readonly object _syncRoot = new object();

        private WorkerLog(string path, StreamWriter writer)
        {
            LogPath = path;
            _writer = writer;
        }

        public string LogPath { get; }

        public static WorkerLog Create()
        {
            string directory = Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                "SELROVEL",
                "GenPlan",
                "GeoMapping",
                "Logs");
            // One file per worker PID, for example Worker-4321.log; a later process that reuses
            // the PID appends to the same file.
            string path = Path.Combine(
                directory,
                "Worker-" + Process.GetCurrentProcess().Id.ToString(
                    CultureInfo.InvariantCulture) + ".log");
            try
            {
                Directory.CreateDirectory(directory);
                // Append mode keeps earlier content, and FileShare.ReadWrite lets other processes
                // open the file while the worker holds it.
                var stream = new FileStream(
                    path,
                    FileMode.Append,
                    FileAccess.Write,
                    FileShare.ReadWrite);
                // AutoFlush flushes after every write, so each line reaches the file immediately;
                // the encoding is UTF-8 without a byte-order mark.
                return new WorkerLog(
                    path,
                    new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true });
            }
            catch (Exception exception) when (
                exception is IOException ||
                exception is UnauthorizedAccessException)
            {
                Trace.WriteLine(
                    "SELROVEL.GenPlan.GeoMapping.Worker: журнал недоступен: " +
                    exception.Message);
                return new WorkerLog(path, null);
            }
        }

        public void Write(string message)
        {
            if (_writer == null)
                return;
            // The lock serialises writes from the Run and monitor threads; each line starts with a
            // round-trip UTC timestamp and the PID.
            lock (_syncRoot)
                _writer.WriteLine(
                    DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture) + " PID=" +
                    Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture) +
                    " " + message);
        }

        public void Dispose()
        {
            // Runs under the same lock, so closing never interleaves with a write in progress.
            lock (_syncRoot)
                _writer?.Dispose();
        }
    }
}
