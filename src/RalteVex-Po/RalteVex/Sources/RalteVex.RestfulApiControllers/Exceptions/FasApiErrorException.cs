using System;

namespace RalteVex.RestfulApiControllers.Exceptions
{
    /// <summary>
    /// Błąd, który API zwraca klientowi z podanym kodem HTTP i komunikatem.
    /// </summary>
    public class FasApiErrorException : Exception
    {
        /// <summary>
        /// statusCode is what goes back to the API client, for example 400 for refusals or 404 for
        /// an unknown id.
        /// </summary>
        public FasApiErrorException(string message, int statusCode)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public int StatusCode { get; }
    }
}
