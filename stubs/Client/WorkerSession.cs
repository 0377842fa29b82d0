// Stand-in for the CAD plugin's side of the worker, which is not rebuilt here: it starts the worker
// with its four launch variables, connects to its pipe and exchanges messages with it.
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Client
{
    public sealed class WorkerSession : IDisposable
    {
        private const int ConnectTimeoutMilliseconds = 30000;

        private readonly NamedPipeClientStream _pipe;
        private readonly WorkerHandshakeRequest _parent;

        private WorkerSession(
            Process worker, NamedPipeClientStream pipe, string sessionToken, WorkerHandshakeRequest parent)
        {
            Worker = worker;
            _pipe = pipe;
            SessionToken = sessionToken;
            _parent = parent;
        }

        public Process Worker { get; }
        public string SessionToken { get; }

        /// <summary>
        /// Starts the worker with a fresh pipe name and token, naming the given process as its
        /// parent, and connects to the pipe.
        /// </summary>
        public static WorkerSession Start(string workerPath, Process parent)
        {
            string pipeName = "SELROVEL.GeoMapping." + Guid.NewGuid().ToString("N");
            string sessionToken = Guid.NewGuid().ToString("N");
            var handshake = new WorkerHandshakeRequest
            {
                ParentProcessId = parent.Id,
                ParentProcessStartTimeUtcTicks = parent.StartTime.ToUniversalTime().Ticks
            };
            var startInfo = new ProcessStartInfo(Path.GetFullPath(workerPath)) { UseShellExecute = false };
            startInfo.EnvironmentVariables["SELROVEL_GEOMAPPING_PIPE_NAME"] = pipeName;
            startInfo.EnvironmentVariables["SELROVEL_GEOMAPPING_SESSION_TOKEN"] = sessionToken;
            startInfo.EnvironmentVariables["SELROVEL_GEOMAPPING_PARENT_PID"] =
                handshake.ParentProcessId.ToString();
            startInfo.EnvironmentVariables["SELROVEL_GEOMAPPING_PARENT_START_UTC_TICKS"] =
                handshake.ParentProcessStartTimeUtcTicks.ToString();
            Process worker = Process.Start(startInfo);
            var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
            pipe.Connect(ConnectTimeoutMilliseconds);
            return new WorkerSession(worker, pipe, sessionToken, handshake);
        }

        /// <summary>A version 1 request with a new id and this session's token.</summary>
        public WorkerRequest CreateRequest(WorkerOperation operation, string payload)
        {
            return new WorkerRequest
            {
                ProtocolVersion = 1,
                RequestId = Guid.NewGuid().ToString("N"),
                SessionToken = SessionToken,
                Operation = operation,
                Payload = payload
            };
        }

        /// <summary>The handshake payload that names this session's parent.</summary>
        public string CreateHandshakePayload()
        {
            return PipeMessageSerializer.SerializePayload(_parent);
        }

        public WorkerResponse Send(WorkerRequest request)
        {
            PipeMessageSerializer.Write(_pipe, request);
            return PipeMessageSerializer.Read<WorkerResponse>(_pipe);
        }

        /// <summary>Closes the pipe, waits for the worker and returns its exit code.</summary>
        public int Close()
        {
            _pipe.Dispose();
            Worker.WaitForExit();
            return Worker.ExitCode;
        }

        public void Dispose()
        {
            _pipe.Dispose();
            Worker.Dispose();
        }
    }
}
