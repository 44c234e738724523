/*
 * Connects the app to one back-end node in three ways. The first is HTTP JSON requests, with a
 * bearer token set by SetLogin. The second is a SignalR hub at "signalHub", started lazily on the
 * first stream call or subscription. The third is a JavaScript-side live connection opened through
 * the platform service. Errors are reported to the platform service as error messages instead of
 * being thrown. The main client also builds the other node clients with Create, passing its own
 * token to them. Those clients are kept only if TouchLogin succeeds.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.SignalR.Client;
using MudBlazor;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace SeldaTia.Component.Helpers
{
    public class NodeClient
    {

        public string NodeName { get; internal set; }
        public string[] SourceNames { get; internal set; }

        public string BaseAddress => this._httpClient.BaseAddress.AbsoluteUri;

        private const string DataHub = "signalHub";

        private readonly HttpClient _httpClient;
        private readonly IPlatformService _platform;
        private HubConnection _hub;
        private string? _token;
        /// <summary>
        /// This is set by InitializeJSDataStream so that the JS connection is opened at most once
        /// per client.
        /// </summary>
        private bool _live = false;
        /// <summary>
        /// This is set by Dispose so that Hub_Closed does not restart a hub that was closed on
        /// purpose.
        /// </summary>
        private bool _dispose = false;
        public NodeClient(HttpClient client, IPlatformService platformService)
        {
            this._httpClient = client;
            this._platform = platformService;
        }

        /// <summary>
        /// The hub is started only after a token is set. Without one, this returns false and _hub
        /// stays null.
        /// </summary>
        private async Task<bool> StartHub()
        {
            if (string.IsNullOrEmpty(this._token)) return false;

            try
            {
                var hubUrl = this._httpClient.BaseAddress?.ToString() + DataHub;
                this._hub = new HubConnectionBuilder()
                    .WithAutomaticReconnect()
                    .WithUrl(hubUrl, options =>
                     {
                         // The token is read each time the hub connects, so a later SetLogin also
                         // applies to reconnects.
                         options.AccessTokenProvider = () => Task.FromResult(this._token);
                         options.CloseTimeout = TimeSpan.FromSeconds(70);
                     })
                    .Build();

                this._hub.Closed += this.Hub_Closed;
                this._hub.Reconnecting += this.Hub_Reconnecting;
                this._hub.Reconnected += this.Hub_Reconnected;

                await this._hub.StartAsync();

                return true;
            }
            catch
            {
                // Clearing _hub makes the next RequestStream or Subscribe try to start the hub
                // again.
                this._hub = null;
                return false;
            }
        }

        private Task Hub_Reconnected(string? arg)
        {
            this._platform.InvokeJSVoid("reconnect");
            this._platform.IsRunning = true;

            return Task.CompletedTask;
        }

        private Task Hub_Reconnecting(Exception? arg)
        {
            this._platform.IsRunning = false;
            return Task.CompletedTask;
        }

        /// <summary>
        /// A close that is not caused by Dispose restarts the same connection. Any handlers
        /// registered with Subscribe stay attached to it.
        /// </summary>
        private async Task Hub_Closed(Exception? arg)
        {
            if (this._dispose == false)
            {
                
                await this._hub.StartAsync();
                this._platform.InvokeJSVoid("reconnect");
            }
          
        }

        /// <summary>
        /// This starts the hub if needed. It returns default when there is no token, the hub can't
        /// start, or the call throws, so callers must treat default as failure.
        /// </summary>
        public async Task<T?> RequestStream<T>(string api, object? payload)
        {
            if (this._hub == null && await this.StartHub() == false) return default;

            try
            {
                if (payload != null) return await this._hub.InvokeAsync<T>(api, payload);
                else return await this._hub.InvokeAsync<T>(api);
            }
            catch (Exception error) // Exception for server timeouts
            {
                _platform.Add($"{error.Message}", Severity.Error);
                return default;
            }
        }

        /// <summary>
        /// A null payload sends a GET, and anything else is POSTed as JSON. Every failure is shown
        /// to the user and returned as an ActionResponse built from the error text.
        /// </summary>
        public async Task<ActionResponse<T>?> Request<T>(object? payload, string api)
        {
            try
            {
                if (payload == null)
                {
                    HttpResponseMessage response = await this._httpClient.GetAsync(api);

                    if (response.IsSuccessStatusCode) return await DecodeResponse<T>(response);

                    this._platform.Add(response.ReasonPhrase, Severity.Error);
                    return new ActionResponse<T>(response.ReasonPhrase);
                }

                var post = await this._httpClient.PostAsJsonAsync(api, payload);
                
                if (post.IsSuccessStatusCode) return await DecodeResponse<T>(post);

                _platform.Add(post.ReasonPhrase, Severity.Error);
                return new ActionResponse<T>(post.ReasonPhrase);
            }
            catch (Exception e)
            {
                string msg = "Error Calling " + api + Environment.NewLine + e.Message;
                _platform.Add(msg, Severity.Error);
                return new ActionResponse<T>(e.Message);
            }
        }



        /// <summary>
        /// A JSON error is rethrown with the raw body attached. Request catches it and reports it
        /// like any other failure.
        /// </summary>
        private async Task<ActionResponse<T>> DecodeResponse<T>(HttpResponseMessage responseMessage)
        {
            string str = await responseMessage.Content.ReadAsStringAsync();

            try
            {
               return JsonSerializer.Deserialize<ActionResponse<T>>(str);
            }
            catch(Exception e)
            {
			throw new Exception($"Json error " + e.Message + ". Data " + str);

				}
        }


		internal void SetLogin(string token)
        {
            this._token = token;
            this._httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        /// <summary>
        /// Any exception becomes a response built from false, so Create treats an unreachable node
        /// the same as a rejected token.
        /// </summary>
        internal async Task<ActionResponse<bool>> TouchLogin()
        {
            try {
                return await _httpClient.GetFromJsonAsync<ActionResponse<bool>>("api/user/TouchLogin");
            } catch { return new ActionResponse<bool>(false); }
        }

        /// <summary>
        /// The new client shares the platform service and the current token, but gets its own
        /// HttpClient. A missing node name becomes a new GUID. The client is returned only when the
        /// node confirms the login.
        /// </summary>
        internal async Task<NodeClient?> Create(NodeConfig config)
        {
            var http = new HttpClient() { BaseAddress = new Uri(config.Url) };
            var node = new NodeClient(http, this._platform)
            {
                NodeName = config.NodeName ?? Guid.NewGuid().ToString(),
            };

            node.SetLogin(this._token);

            var touch = await node.TouchLogin();

            if (touch != null && touch.Data) return node;

            return null;
        }

        internal void ClearLogin()
        {
            this._token = null;
            this._httpClient.DefaultRequestHeaders.Authorization = null;
        }

        /// <summary>
        /// The returned handle removes the handler when disposed. Null means the hub could not be
        /// started.
        /// </summary>
        public async Task<IDisposable?> Subscribe<T>(Func<T, Task> callback, string method)
        {
            if (this._hub == null && await this.StartHub() == false) return null;

            return this._hub.On<T>(method, callback);
        }

        /// <summary>
        /// _live is set before the JS call, so a failed open is not tried again on this client. A
        /// null key counts as failure.
        /// </summary>
        internal async Task<bool> InitializeJSDataStream()
        {
            {

                if (this._live) return true;
                this._live = true;
                var hubUrl = this._httpClient.BaseAddress?.ToString() + DataHub;
                var key = await this._platform.InvokeJSAsync<string?>("openConnection", this.NodeName,hubUrl, this._token);

                Console.WriteLine($"Secure Connection @{this._httpClient.BaseAddress}, ID:{key}");

                return key != null;
            }

        }

        internal Task<T> SendLiveDataCommand<T>(string method, object data)
        {
            return this._platform.InvokeJSAsync<T>("liveConnectionCommand", this.NodeName ,method, data);
        }

        /// <summary>
        /// _dispose is set first so that the Closed event raised by stopping the hub does not
        /// restart it.
        /// </summary>
        internal void Dispose()
        {
            this._dispose = true;
            this._httpClient?.Dispose();
            this._hub?.StopAsync();
            this._hub?.DisposeAsync();
            this._hub = null;
        }
    }
}
