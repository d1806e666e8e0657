using System;

namespace RalteVex.DzielnikIntegration.Services
{
    /// <summary>
    /// Odpowiedź Dzielnika inna niż sukces - z jego komunikatem i kodem HTTP.
    /// </summary>
    public class DzielnikApiException : Exception
    {
        /// <summary>
        /// The message is Dzielnik's response body unchanged, and the status is its HTTP code, for
        /// example 401 or 422.
        /// </summary>
        public DzielnikApiException(string message, int statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
