/*
 * Reads the worker's four launch parameters from process environment variables and validates them
 * once at startup. The host uses the pipe name to create the pipe, the token to check each
 * request, and the parent PID and start ticks to bind the worker to its parent.
 */
using System;
using System.Globalization;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    internal sealed class WorkerStartupSettings
    {
        private WorkerStartupSettings(
            string pipeName,
            string sessionToken,
            int parentProcessId,
            long parentProcessStartTimeUtcTicks)
        {
            PipeName = pipeName;
            SessionToken = sessionToken;
            ParentProcessId = parentProcessId;
            ParentProcessStartTimeUtcTicks = parentProcessStartTimeUtcTicks;
        }

        public string PipeName { get; }
        public string SessionToken { get; }
        public int ParentProcessId { get; }
        public long ParentProcessStartTimeUtcTicks { get; }

        /// <summary>
        /// Any missing or invalid value throws InvalidOperationException, which Program logs before
        /// returning 1.
        /// </summary>
        public static WorkerStartupSettings FromEnvironment()
        {
            string pipeName = ReadRequired("SELROVEL_GEOMAPPING_PIPE_NAME");
            string sessionToken = ReadRequired("SELROVEL_GEOMAPPING_SESSION_TOKEN");
            int parentProcessId;
            // NumberStyles.None accepts digits only, so "1234" parses while "+1234", "-1" or
            // "1,234" fail; zero is rejected by the separate check.
            if (!int.TryParse(
                    ReadRequired("SELROVEL_GEOMAPPING_PARENT_PID"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out parentProcessId) ||
                parentProcessId <= 0)
                throw new InvalidOperationException("Некорректный PID родительского AutoCAD.");
            long startTicks;
            // These are the parent's start time in UTC ticks. ParentMatches compares them for
            // exact equality on Windows, so any rounding by the parent makes the match fail there;
            // on Unix it allows a difference under one second.
            if (!long.TryParse(
                    ReadRequired("SELROVEL_GEOMAPPING_PARENT_START_UTC_TICKS"),
                    NumberStyles.None,
                    CultureInfo.InvariantCulture,
                    out startTicks) ||
                startTicks <= 0)
                throw new InvalidOperationException(
                    "Некорректное время запуска родительского AutoCAD.");
            return new WorkerStartupSettings(
                pipeName,
                sessionToken,
                parentProcessId,
                startTicks);
        }

        private static string ReadRequired(string name)
        {
            string value = Environment.GetEnvironmentVariable(
                name,
                EnvironmentVariableTarget.Process);
            // Blank or whitespace-only values count as missing; other values are trimmed, so " 42
            // " reaches the parser as "42".
            if (string.IsNullOrWhiteSpace(value))
                throw new InvalidOperationException(
                    "Не задан параметр запуска Worker: " + name + ".");
            return value.Trim();
        }
    }
}
