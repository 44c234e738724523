/*
 * Builds the Blazor authentication state from the current user returned by the user engine. An
 * authenticated user becomes a principal with email, name and role claims, and is also stored on
 * the shared UserStateProvider. Any other result gives an anonymous principal.
 */
using Lanrafen.Model.Node;
using SeldaTia.Component.Containers;
using SeldaTia.Component.Interfaces;
using Microsoft.AspNetCore.Components.Authorization;
using System.Security.Claims;

namespace SeldaTia.Component.Helpers
{
	internal class CustomStateProvider : AuthenticationStateProvider
	{
		private UserStateProvider _userState;
	
		private readonly IUserEngine _userEngine;
		public CustomStateProvider(IUserEngine userEngine, UserStateProvider provider)
		{
			this._userState = provider;
	
			_userEngine = userEngine;
		}
		public override async Task<AuthenticationState> GetAuthenticationStateAsync()
		{
			CurrentUser user = await this.GetUserByJWTAsync();
	
			if (user?.IsAuthenticated == true)
			{
				List<Claim> claims = new List<Claim>
				{
					new Claim(ClaimTypes.Email,user.EmailAddress),
					new Claim(ClaimTypes.Name,user.UserName)
				};
	
				_userState.CurrentUser = user;
				// A missing role counts as "User". A comma list such as "Admin,User" becomes one
				// role claim per item, with no trimming, so "Admin, User" gives the role " User".
				var roles = (user.Role ?? "User").Split(',');
	
				foreach (var role in roles) claims.Add(new Claim(ClaimTypes.Role, role));
	
				return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity(claims, authenticationType: "serverAuth")));
			}

			// An identity with no authentication type reports IsAuthenticated as false, which
			// makes this the signed-out state.
			return new AuthenticationState(new ClaimsPrincipal(new ClaimsIdentity()));
		}

		/// <summary>
		/// Any unsuccessful response collapses to null, so errors and anonymous users are handled
		/// the same way.
		/// </summary>
		private async Task<CurrentUser?> GetUserByJWTAsync()
		{
			var resp = await this._userEngine.GetCurrentUser();
			if (resp.Success == true) return resp.Data;
			return null;
		}
	}
}
