namespace SELROVEL.GenPlan.GeoMapping.Worker.Contracts
{
    public enum WorkerOperation
    {
        Handshake,
        Shutdown,
        ReprojectRaster,
        TransformCoordinates
    }

    public enum WorkerErrorCategory
    {
        Protocol,
        Native,
        Cancelled,
        Unknown,
        /// <summary>The request's parameters can't be used.</summary>
        Input,
        /// <summary>GDAL refused or failed the operation.</summary>
        Gdal
    }

    /// <summary>
    /// One message from the client. Payload holds the operation's parameters as a JSON string.
    /// </summary>
    public sealed class WorkerRequest
    {
        public int ProtocolVersion { get; set; }
        public string RequestId { get; set; }
        public string SessionToken { get; set; }
        public WorkerOperation Operation { get; set; }
        public string Payload { get; set; }
    }

    /// <summary>
    /// The answer to one request. Result holds the operation's result as a JSON string; Error is
    /// set only when Success is false.
    /// </summary>
    public sealed class WorkerResponse
    {
        public int ProtocolVersion { get; set; }
        public string RequestId { get; set; }
        public bool Success { get; set; }
        public string Result { get; set; }
        public WorkerError Error { get; set; }
    }

    public sealed class WorkerError
    {
        public string Code { get; set; }
        public WorkerErrorCategory Category { get; set; }
        public string UserMessage { get; set; }
        public string TechnicalMessage { get; set; }
        public int GdalErrorNumber { get; set; }
        public string GdalErrorMessage { get; set; }
    }

    public sealed class WorkerHandshakeRequest
    {
        public int ParentProcessId { get; set; }
        public long ParentProcessStartTimeUtcTicks { get; set; }
    }

    public sealed class WorkerHandshakeResult
    {
        public string WorkerVersion { get; set; }
        public string GdalVersion { get; set; }
        public bool Ready { get; set; }
    }
}
