/*
 * Runs the worker side of a single-client named-pipe protocol that is bound to one parent process,
 * identified by its PID and start time. Run checks the parent, creates the pipe and starts a
 * background monitor thread, then blocks reading requests. HandleRequest validates each request,
 * requires the handshake to come first and dispatches to the GDAL raster or coordinate helpers.
 * Every outcome, including an exception, becomes a WorkerResponse that is written back. The
 * monitor thread shares _parentExited and _pipe with Run: when the parent goes away, it sets the
 * flag and disposes the pipe. Dispose stops the monitor and releases the pipe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    /// <summary>
    /// Блокирующий хост именованного канала.
    /// </summary>
    internal sealed class GeoMappingWorkerHost : IDisposable
    {
        /// <summary>
        /// Used as both the input and the output buffer size of the pipe, 64 KiB each.
        /// </summary>
        private const int PipeBufferBytes = 1024 * 64;
        /// <summary>
        /// Polling period of the monitor thread, so a vanished parent is noticed roughly one
        /// interval after it exits.
        /// </summary>
        private const int ParentCheckIntervalMilliseconds = 1000;
        /// <summary>
        /// Dispose waits at most this long for the monitor thread, then carries on even if that
        /// thread is still running.
        /// </summary>
        private const int MonitorJoinTimeoutMilliseconds = 2000;

        private readonly WorkerStartupSettings _settings;
        private readonly WorkerLog _log;
        private readonly GdalRuntimeInitializer _runtimeInitializer;
        private readonly GdalRasterProcessor _rasterProcessor;
        private readonly GdalCoordinateTransformer _coordinateTransformer;
        /// <summary>
        /// Signalled to end the monitor loop; the wait on it also serves as the pause between
        /// parent checks.
        /// </summary>
        private readonly ManualResetEvent _stopMonitor = new ManualResetEvent(false);
        private NamedPipeServerStream _pipe;
        private Thread _monitorThread;
        /// <summary>
        /// Written by the monitor thread and read by the Run loop and its exception filters, hence
        /// volatile.
        /// </summary>
        private volatile bool _parentExited;
        /// <summary>
        /// Set only after a successful handshake; until then only Handshake is served, and any
        /// failed request ends the session.
        /// </summary>
        private bool _handshakeCompleted;
        private bool _disposed;

        /// <summary>
        /// The GDAL helpers are created here, but the runtime itself is initialised only during the
        /// handshake.
        /// </summary>
        public GeoMappingWorkerHost(WorkerStartupSettings settings, WorkerLog log)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _runtimeInitializer = new GdalRuntimeInitializer(log);
            _rasterProcessor = new GdalRasterProcessor();
            _coordinateTransformer = new GdalCoordinateTransformer();
        }

        public void Run()
        {
            ThrowIfDisposed();
            // The parent is checked before any pipe exists, so a worker started for a dead or
            // replaced parent throws without ever listening.
            if (!ParentMatches())
                throw new InvalidOperationException(
                    "Родительский процесс AutoCAD отсутствует или имеет другое время запуска.");
            _pipe = CreatePipe(_settings.PipeName);
            // The monitor starts before the connection wait, so the parent is watched for the
            // whole time the pipe exists.
            StartParentMonitor();
            try
            {
                _pipe.WaitForConnection();
                // Each pass reads one request and writes exactly one response, so replies come
                // back in request order.
                while (!_parentExited && _pipe.IsConnected)
                {
                    WorkerRequest request;
                    try
                    {
                        request = PipeMessageSerializer.Read<WorkerRequest>(_pipe);
                    }
                    catch (EndOfStreamException)
                    {
                        // An EndOfStreamException from the read ends the session without sending a
                        // response.
                        break;
                    }

                    // HandleRequest catches every exception from validation and dispatch, so each
                    // request that was read gets a reply.
                    WorkerResponse response = HandleRequest(request);
                    PipeMessageSerializer.Write(_pipe, response);
                    // The session ends after a successful Shutdown, or after any failed request
                    // while no handshake has completed. For example, a wrong session token on the
                    // first message gets its error response, and then the worker stops.
                    if ((request != null &&
                         request.Operation == WorkerOperation.Shutdown &&
                         response.Success) ||
                        (!_handshakeCompleted && !response.Success))
                        break;
                }
            }
            catch (ObjectDisposedException) when (_parentExited)
            {
                // These filters absorb pipe errors only when the monitor has disposed the pipe;
                // with _parentExited false, the same exceptions propagate out of Run.
                _log.Write("Pipe остановлен после завершения родительского AutoCAD.");
            }
            catch (IOException) when (_parentExited)
            {
                _log.Write("Pipe разорван после завершения родительского AutoCAD.");
            }
            finally
            {
                // Signalling here lets the monitor thread stop at its next wait, whichever way Run
                // exits.
                _stopMonitor.Set();
            }
        }

        private WorkerResponse HandleRequest(WorkerRequest request)
        {
            // The id is taken before validation, so even a rejected request is answered with the
            // id it carried, or with an empty id for a null request.
            string requestId = request?.RequestId ?? string.Empty;
            try
            {
                // ValidateEnvelope throws on a null request, so request is non-null in the switch
                // below.
                ValidateEnvelope(request);
                switch (request.Operation)
                {
                    case WorkerOperation.Handshake:
                        // A second handshake is refused, so Initialize runs at most once per Run.
                        if (_handshakeCompleted)
                            throw new WorkerFailureException(
                                "HANDSHAKE_REPEATED",
                                WorkerErrorCategory.Protocol,
                                "Handshake уже выполнен.");
                        return HandleHandshake(request);
                    // Shutdown also requires the handshake; its success response carries an empty
                    // result and makes Run leave the loop.
                    case WorkerOperation.Shutdown:
                        EnsureHandshake();
                        return CreateSuccess(request.RequestId, string.Empty);
                    case WorkerOperation.ReprojectRaster:
                        EnsureHandshake();
                        return HandleRasterReprojection(request);
                    case WorkerOperation.TransformCoordinates:
                        EnsureHandshake();
                        return HandleCoordinateTransformation(request);
                    // Any other value, including one the enum does not define, is a protocol
                    // error.
                    default:
                        throw new WorkerFailureException(
                            "OPERATION_UNKNOWN",
                            WorkerErrorCategory.Protocol,
                            "Worker не поддерживает запрошенную операцию.");
                }
            }
            catch (Exception exception)
            {
                return CreateFailure(requestId, exception);
            }
        }

        private WorkerResponse HandleHandshake(WorkerRequest request)
        {
            // The payload must name the same parent PID and start ticks the worker was launched
            // with. The comparison here is exact, unlike the one-second tolerance ParentMatches
            // allows on Unix.
            var handshake = PipeMessageSerializer.DeserializePayload<WorkerHandshakeRequest>(request.Payload);
            if (handshake.ParentProcessId != _settings.ParentProcessId ||
                handshake.ParentProcessStartTimeUtcTicks != _settings.ParentProcessStartTimeUtcTicks)
                throw new WorkerFailureException(
                    "PARENT_MISMATCH",
                    WorkerErrorCategory.Protocol,
                    "Worker получил handshake от другого процесса AutoCAD.");
            // The live check then confirms the parent is still running, and reports a Cancelled
            // category rather than a Protocol one.
            if (!ParentMatches())
                throw new WorkerFailureException(
                    "PARENT_TERMINATED",
                    WorkerErrorCategory.Cancelled,
                    "Родительский процесс AutoCAD уже завершён.");

            // The version falls back to "unknown" when the assembly has none. If Initialize
            // throws, the handshake fails, the flag below stays false and Run ends the session.
            var result = new WorkerHandshakeResult
            {
                WorkerVersion =
                    Assembly.GetExecutingAssembly().GetName().Version?.ToString() ??
                    "unknown",
                GdalVersion = _runtimeInitializer.Initialize(),
                Ready = true
            };
            // Reached only after every check and the runtime initialisation have succeeded.
            _handshakeCompleted = true;
            return CreateSuccess(
                request.RequestId,
                PipeMessageSerializer.SerializePayload(result));
        }

        private WorkerResponse HandleRasterReprojection(WorkerRequest request)
        {
            // Deserialisation and processing errors are not caught here; they reach
            // HandleRequest's catch and become a failure response.
            var rasterRequest =
                PipeMessageSerializer.DeserializePayload<RasterReprojectionRequest>(request.Payload);
            RasterReprojectionResult result =
                _rasterProcessor.Process(rasterRequest, request.RequestId);
            return CreateSuccess(
                request.RequestId,
                PipeMessageSerializer.SerializePayload(result));
        }

        /// <summary>
        /// Follows the same flow as raster reprojection, but the transformer receives only the
        /// parameters, not the request id.
        /// </summary>
        private WorkerResponse HandleCoordinateTransformation(WorkerRequest request)
        {
            var transformationRequest =
                PipeMessageSerializer.DeserializePayload<CoordinateTransformationRequest>(request.Payload);
            CoordinateTransformationResult result =
                _coordinateTransformer.Transform(transformationRequest);
            return CreateSuccess(
                request.RequestId,
                PipeMessageSerializer.SerializePayload(result));
        }

        /// <summary>
        /// The checks run in this order and the first failure wins: null, protocol version 1,
        /// RequestId format, session token, then a non-blank payload for every operation except
        /// Shutdown.
        /// </summary>
        private void ValidateEnvelope(WorkerRequest request)
        {
            if (request == null)
                throw new WorkerFailureException(
                    "REQUEST_NULL",
                    WorkerErrorCategory.Protocol,
                    "Worker получил пустой запрос.");
            if (request.ProtocolVersion != 1)
                throw new WorkerFailureException(
                    "PROTOCOL_VERSION_MISMATCH",
                    WorkerErrorCategory.Protocol,
                    "Версия протокола клиента не совпадает с версией Worker.");
            // The "N" format means exactly 32 hex digits with no hyphens or braces:
            // "0123456789abcdef0123456789abcdef" passes, and the same digits split by hyphens
            // fail.
            if (!Guid.TryParseExact(request.RequestId, "N", out _))
                throw new WorkerFailureException(
                    "REQUEST_ID_INVALID",
                    WorkerErrorCategory.Protocol,
                    "RequestId имеет неверный формат.");
            // The comparison is ordinal, so case counts: "abc" and "ABC" are different tokens.
            if (!string.Equals(request.SessionToken, _settings.SessionToken, StringComparison.Ordinal))
                throw new WorkerFailureException(
                    "SESSION_TOKEN_MISMATCH",
                    WorkerErrorCategory.Protocol,
                    "Запрос относится к другому экземпляру Worker.");
            if (request.Operation != WorkerOperation.Shutdown &&
                string.IsNullOrWhiteSpace(request.Payload))
                throw new WorkerFailureException(
                    "PAYLOAD_MISSING",
                    WorkerErrorCategory.Protocol,
                    "В запросе отсутствуют параметры операции.");
        }

        private void EnsureHandshake()
        {
            if (!_handshakeCompleted)
                throw new WorkerFailureException(
                    "HANDSHAKE_REQUIRED",
                    WorkerErrorCategory.Protocol,
                    "Рабочая операция получена до handshake.");
        }

        /// <summary>
        /// A null result becomes an empty string, so Result is never null on success.
        /// </summary>
        private static WorkerResponse CreateSuccess(string requestId, string result)
        {
            return new WorkerResponse
            {
                ProtocolVersion = 1,
                RequestId = requestId,
                Success = true,
                Result = result ?? string.Empty
            };
        }

        /// <summary>
        /// Unclassified exceptions are mapped by ClassifyException. The response keeps the
        /// classified code and category, the user message with the log path appended, and the base
        /// exception's type and message as technical detail.
        /// </summary>
        private WorkerResponse CreateFailure(string requestId, Exception exception)
        {
            WorkerFailureException classified =
                exception as WorkerFailureException ?? ClassifyException(exception);
            int gdalErrorNumber = 0;
            string gdalErrorMessage = string.Empty;
            // The GDAL last-error state is read inside a try: if that read throws, the response
            // still goes out with number 0 and an empty message, and only a log line records the
            // problem.
            try
            {
                gdalErrorNumber = OSGeo.GDAL.Gdal.GetLastErrorNo();
                gdalErrorMessage = OSGeo.GDAL.Gdal.GetLastErrorMsg() ?? string.Empty;
            }
            catch (Exception diagnosticException)
            {
                _log.Write("Диагностика GDAL недоступна: " + diagnosticException.Message);
            }
            // The full exception text, including its stack trace, goes only to the log; the
            // response carries the shorter technical message.
            _log.Write("RequestId=" + requestId +
                       " ErrorCode=" + classified.Code +
                       " Exception=" + exception);
            return new WorkerResponse
            {
                ProtocolVersion = 1,
                RequestId = requestId,
                Success = false,
                Result = string.Empty,
                Error = new WorkerError
                {
                    Code = classified.Code,
                    Category = classified.Category,
                    UserMessage = classified.UserMessage +
                                  " Диагностический лог: " + _log.LogPath,
                    TechnicalMessage = exception.GetBaseException().GetType().FullName +
                                       ": " + exception.GetBaseException().Message,
                    GdalErrorNumber = gdalErrorNumber,
                    GdalErrorMessage = gdalErrorMessage
                }
            };
        }

        /// <summary>
        /// Only native-loading and malformed-message exception types get specific codes; everything
        /// else becomes WORKER_UNKNOWN_ERROR. The original exception is kept as the inner
        /// exception.
        /// </summary>
        private static WorkerFailureException ClassifyException(Exception exception)
        {
            if (exception is DllNotFoundException ||
                exception is EntryPointNotFoundException ||
                exception is BadImageFormatException)
                return new WorkerFailureException(
                    "NATIVE_LOAD_FAILED",
                    WorkerErrorCategory.Native,
                    "Worker не загрузил собственный комплект GDAL.",
                    exception);
            if (exception is System.Runtime.Serialization.SerializationException ||
                exception is InvalidDataException)
                return new WorkerFailureException(
                    "PROTOCOL_JSON_INVALID",
                    WorkerErrorCategory.Protocol,
                    "Worker получил повреждённое IPC-сообщение.",
                    exception);
            return new WorkerFailureException(
                "WORKER_UNKNOWN_ERROR",
                WorkerErrorCategory.Unknown,
                "Worker не выполнил операцию.",
                exception);
        }

        /// <summary>
        /// Both branches create a single-instance, byte-mode, asynchronous pipe with 64 KiB
        /// buffers; only the Windows branch attaches an ACL.
        /// </summary>
        private static NamedPipeServerStream CreatePipe(string pipeName)
        {
            // Mono has no Windows ACLs, so on Unix the same pipe is created without PipeSecurity.
            if (Environment.OSVersion.Platform == PlatformID.Unix)
                return new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    PipeBufferBytes,
                    PipeBufferBytes);
            // Inheritance is disabled and inherited rules are dropped, so the only rule is full
            // control for the current user's SID, which also becomes the owner.
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                // Without a user SID, neither the owner nor the rule can be set, so pipe creation
                // fails rather than falling back to default security.
                if (identity.User == null)
                    throw new InvalidOperationException(
                        "Не удалось определить SID текущего Windows-пользователя.");
                var security = new PipeSecurity();
                security.SetAccessRuleProtection(true, false);
                security.SetOwner(identity.User);
                security.AddAccessRule(new PipeAccessRule(
                    identity.User,
                    PipeAccessRights.FullControl,
                    AccessControlType.Allow));
                return new NamedPipeServerStream(
                    pipeName,
                    PipeDirection.InOut,
                    1,
                    PipeTransmissionMode.Byte,
                    PipeOptions.Asynchronous,
                    PipeBufferBytes,
                    PipeBufferBytes,
                    security);
            }
        }

        private void StartParentMonitor()
        {
            // A background thread, so it does not keep the process alive once Main returns.
            _monitorThread = new Thread(MonitorParent)
            {
                IsBackground = true,
                Name = "SELROVEL.GeoMapping.ParentMonitor"
            };
            _monitorThread.Start();
        }

        private void MonitorParent()
        {
            // WaitOne returns true once _stopMonitor is set, which ends the loop; otherwise it
            // times out after one interval and the parent is checked again.
            while (!_stopMonitor.WaitOne(ParentCheckIntervalMilliseconds))
            {
                if (!ParentMatches())
                {
                    // The flag is set before the pipe is disposed, so Run's exception filters
                    // already see true when the resulting pipe errors arrive.
                    _parentExited = true;
                    _log.Write("Родительский AutoCAD завершён или PID был повторно использован.");
                    try
                    {
                        // Disposing the pipe is how this thread interrupts Run's use of it; Run
                        // then treats the resulting ObjectDisposedException or IOException as a
                        // parent exit.
                        _pipe?.Dispose();
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    // After the first mismatch the monitor stops for good and never checks again.
                    return;
                }
            }
        }

        private bool ParentMatches()
        {
            // A match needs the PID to exist, the process not to have exited, and its start time
            // to equal the startup ticks, which rules out a reused PID. On Unix a 5 ms difference
            // is 50,000 ticks, below TicksPerSecond (10,000,000), so it still matches; on Windows
            // only exact equality passes.
            try
            {
                using (Process parent = Process.GetProcessById(_settings.ParentProcessId))
                    return !parent.HasExited &&
                        (parent.StartTime.ToUniversalTime().Ticks ==
                         _settings.ParentProcessStartTimeUtcTicks ||
                         // On Unix each process estimates the boot time that StartTime rests
                         // on, so the same parent reads a few milliseconds apart here and there.
                         Environment.OSVersion.Platform == PlatformID.Unix &&
                         Math.Abs(parent.StartTime.ToUniversalTime().Ticks -
                                  _settings.ParentProcessStartTimeUtcTicks) < TimeSpan.TicksPerSecond);
            }
            catch (ArgumentException)
            {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as no match.
                return false;
            }
            catch (InvalidOperationException)
            {
                // An InvalidOperationException, for instance when the process exits between the
                // lookup and the property reads, also counts as no match.
                return false;
            }
        }

        private void ThrowIfDisposed()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(GeoMappingWorkerHost));
        }

        public void Dispose()
        {
            // A repeated call returns at once. The first call signals the monitor, disposes the
            // pipe, waits for the monitor, and only then disposes the event the monitor waits on.
            if (_disposed)
                return;
            _disposed = true;
            _stopMonitor.Set();
            _pipe?.Dispose();
            // The join is skipped when Dispose runs on the monitor thread itself, which would
            // otherwise only wait on itself.
            if (_monitorThread != null && _monitorThread != Thread.CurrentThread)
                _monitorThread.Join(MonitorJoinTimeoutMilliseconds);
            _stopMonitor.Dispose();
        }
    }
}
