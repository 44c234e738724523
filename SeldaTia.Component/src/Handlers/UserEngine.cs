using Blazored.LocalStorage;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Handlers
{
    /// <summary>
    /// Sign-in calls. The session token the server answers (in TwoFAId once signed in) is kept in
    /// local storage under "jwt_token", as CompleteExternalLogin keeps it, and handed to the nodes.
    /// </summary>
    internal class UserEngine(NodeFactory nodeFactory, ILocalStorageService localStorage) : BaseEngine(nodeFactory), IUserEngine
    {
        private const string TokenKey = "jwt_token";
        private bool _restored;

        protected override string Controller => "user";

        public async Task<ActionResponse<CurrentUser>> GetCurrentUser()
        {
            // The stored token is read once per session, so a page reload keeps the user signed in.
            if (!_restored)
            {
                _restored = true;
                var token = await localStorage.GetItemAsync<string>(TokenKey);
                if (!string.IsNullOrEmpty(token)) _factory.SetToken(token);
            }
            return await SendRequest<CurrentUser>();
        }

        public async Task<ActionResponse<CurrentUser>> Login(LoginRequest loginRequest)
        {
            var res = await SendRequest<CurrentUser>(loginRequest);
            // With 2FA on, TwoFAId is the pending sign-in that Verify2FA completes, not a token.
            if (res.Success && !res.Data.Require2FA) await KeepToken(res.Data.TwoFAId);
            return res;
        }

        public async Task<ActionResponse<CurrentUser>> Verify2FA(Login2FARequest login2FARequest)
        {
            var res = await SendRequest<CurrentUser>(login2FARequest);
            if (res.Success) await KeepToken(res.Data.TwoFAId);
            return res;
        }

        public Task<ActionResponse<bool>> Enable2FA(Enable2FARequest enable2FARequest) => SendRequest<bool>(enable2FARequest);

        public Task<ActionResponse<bool>> Register(RegisterRequest registerRequest) => SendRequest<bool>(registerRequest);

        public Task<ActionResponse<string>> ForgotPassword(string email) => SendRequest<string>(email);

        public Task<ActionResponse<long>> CheckVersion(string os) => SendRequest<long>(os);

        public Task<ActionResponse<bool>> TouchLogin() => SendRequest<bool>();

        public Task<ActionResponse<string>> Get2FACode() => SendRequest<string>();

        private async Task KeepToken(string token)
        {
            await localStorage.SetItemAsync("date", DateTime.UtcNow);
            await localStorage.SetItemAsync(TokenKey, token);
            _factory.SetToken(token);
            _restored = true;
        }
    }
}
