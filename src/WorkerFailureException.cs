/*
 * Carries a protocol error code, a category and a user-facing message, which the host's
 * CreateFailure copies into the error response. The user message is also passed on as the base
 * Exception message.
 */
using System;
using SELROVEL.GenPlan.GeoMapping.Worker.Contracts;

namespace SELROVEL.GenPlan.GeoMapping.Worker
{
    internal sealed class WorkerFailureException : Exception
    {
        public WorkerFailureException(
            string code,
            WorkerErrorCategory category,
            string userMessage,
            Exception innerException = null)
            : base(userMessage, innerException)
        {
            Code = code;
            Category = category;
            UserMessage = userMessage;
        }

        public string Code { get; }
        public WorkerErrorCategory Category { get; }
        public string UserMessage { get; }
    }
}
