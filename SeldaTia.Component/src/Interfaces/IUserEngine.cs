/*
 * Declares the asynchronous user-account contract: login, two-factor verification and setup,
 * registration, password recovery, version checks and a login touch check. Every call wraps its
 * result in an ActionResponse. The type argument shows what each call returns: a CurrentUser for
 * the login steps, or otherwise a flag, a string or a long.
 */
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;

namespace SeldaTia.Component.Interfaces
{
    public interface IUserEngine
    {
        // 获取当前登录用户
        public Task<ActionResponse<CurrentUser>> GetCurrentUser();
        // 登录
        public Task<ActionResponse<CurrentUser>> Login(LoginRequest loginRequest);
        // 登陆2FA验证
        public Task<ActionResponse<CurrentUser>> Verify2FA(Login2FARequest login2FARequest);
        // 激活登录2FA验证
        public Task<ActionResponse<bool>> Enable2FA(Enable2FARequest enable2FARequest);
        // 注册
        public Task<ActionResponse<bool>> Register(RegisterRequest registerRequest);
        // 忘记密码
        public Task<ActionResponse<string>> ForgotPassword(string email);
        // 检查版本
        public Task<ActionResponse<long>> CheckVersion(string os);
        // 触达检测
        public Task<ActionResponse<bool>> TouchLogin();
        // 获取2FA代码
        public Task<ActionResponse<string>> Get2FACode();
    }
}
