/*
 * Maps the JSON fields of a Google reCAPTCHA v3 verification reply onto typed properties through
 * System.Text.Json property names.
 */
using System;
using System.Text.Json.Serialization;

namespace Lanrafen.Model.App
{
    public class GooglereCAPTCHAv3Response
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("score")]
        public double Score { get; set; }

        [JsonPropertyName("action")]
        public string Action { get; set; }

        [JsonPropertyName("challenge_ts")]
        public DateTime ChallengeTs { get; set; }

        [JsonPropertyName("hostname")]
        public string Hostname { get; set; }
    }
}
