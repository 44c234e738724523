/*
 * JSON envelope that pairs a "type" string with a typed "data" payload.
 */
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App
{
    public class SocketContainer<T>
    {
        public SocketContainer()
        {
        }

        /// <summary>
        /// Takes the type name from the runtime object, so a DataPoint payload gives "DataPoint".
        /// Null data throws NullReferenceException here.
        /// </summary>
        public SocketContainer(T data)
        {
            Type = data.GetType().Name;
            Data = data;
        }

        public SocketContainer(string message, T data)
        {
            Type = message;
            Data = data;
        }

        [JsonPropertyName("type")] public string Type { get; set; }
        [JsonPropertyName("data")] public T Data { get; set; }
    }
}
