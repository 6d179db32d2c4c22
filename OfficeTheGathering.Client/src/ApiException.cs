namespace OfficeTheGathering.Client
{
    using System = global::System;

    /// <summary>
    /// Thrown for every answer outside 2xx; the message carries the status and the server's text,
    /// because the screens show it as it is.
    /// </summary>
    public partial class ApiException : System.Exception
    {
        public int StatusCode { get; private set; }

        public string Response { get; private set; }

        public ApiException(int statusCode, string response)
            : base(string.IsNullOrEmpty(response) ? $"HTTP {statusCode}" : $"HTTP {statusCode}: {response}")
        {
            StatusCode = statusCode;
            Response = response;
        }
    }
}
