/*
 * Generic result of an HTTP call, carrying either typed data or an error message and status code.
 */
using System.Net;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App
{
    public class HttpResponse<T>
    {
        public string RequestPath { get; set; }
        public T Data { get; set; }
        public string ErrorMessage { get; set; }
        public HttpStatusCode Status { get; set; }
        /// <summary>
        /// True only for 200 OK. Other 2xx codes count as failure.
        /// </summary>
        public bool Success => Status == HttpStatusCode.OK;

        /// <summary>
        /// Excluded from JSON serialization.
        /// </summary>
        [JsonIgnore]
        public string RawMessage { get; set; }

        /// <summary>
        /// Error form: Data stays at its default.
        /// </summary>
        public HttpResponse(HttpStatusCode code, string message)
        {
            ErrorMessage = message;
            Status = code;
        }

        public HttpResponse(T data)
        {
            Data = data;
            Status = HttpStatusCode.OK;
        }
    }
}
