/*
 * Describes an outgoing HTTP call as a method, a path and a map of named parameters. The Add
 * overloads filter values before storing them.
 */
using System.Collections.Generic;
using System.Net.Http;

namespace Lanrafen.Model.App
{
    public class HttpRequest
    {
        public HttpMethod Method { get; }
        public string Path { get; }

        public Dictionary<string, object> AllKeys { get; } = new Dictionary<string, object>();

        public HttpRequest(HttpMethod method, string path)
        {
            Method = method;
            Path = path;
        }

        /// <summary>
        /// Skips null or empty strings and keeps the first value stored for a key.
        /// </summary>
        public void Add(string key, string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                if (!AllKeys.ContainsKey(key))
                {
                    AllKeys.Add(key, data);
                }
            }
        }

        /// <summary>
        /// Zero is treated as "not set" and is skipped, so a real 0 value cannot be sent. The first
        /// value for a key wins.
        /// </summary>
        public void Add(string key, int data)
        {
            if (data != 0)
            {
                if (!AllKeys.ContainsKey(key))
                {
                    AllKeys.Add(key, data);
                }
            }
        }
        /// <summary>
        /// Unlike the other overloads, this one stores false as well and does not check for an
        /// existing key, so a repeated key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public void Add(string key, bool data)
        {
            AllKeys.Add(key, data);
        }

        /// <summary>
        /// Stores the double as a string formatted with the current culture. Zero is skipped, and
        /// the first value for a key wins.
        /// </summary>
        public void Add(string key, double data)
        {
            if (data != 0)
            {
                if (!AllKeys.ContainsKey(key))
                {
                    AllKeys.Add(key, data.ToString());
                }
            }
        }
    }
}
