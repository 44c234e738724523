/*
 * Describes a socket message serialized as JSON with "type" and "message" fields; the constants
 * are the subscription request names used for Type.
 */
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App
{
    public class SocketData
    {
        [JsonPropertyName("type")]
        public string Type { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }

        public const string Subscribe = "Subscribe";
        public const string Unsubscribe = "Unsubscribe";

        public const string SubscribeOrderbook = "SubscribeOrderbook";
        public const string UnsubscribeOrderbook = "UnsubscribeOrderbook";

        public SocketData()
        {
        }
    }
}
