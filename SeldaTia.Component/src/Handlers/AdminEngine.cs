/*
 * Forwards admin operations to the back end through the request helpers inherited from BaseEngine,
 * with the method name as the action name and the user, settings or log page as the payload. Most
 * members are one-line wrappers. AcceptUser and BlockUser also restart the affected user through
 * RestartUser. GetLogNames visits each known node and tags every log entry with the node it came
 * from. GetLogs can then use that tag to send a later request back to the same node.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Lanrafen.Model.Node;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;
using System.Linq;

namespace SeldaTia.Component.Handlers {
	internal class AdminEngine : BaseEngine, IAdminEngine, IAdminServerEngine {
		protected override string Controller => "Admin";
		public AdminEngine(NodeFactory factory) : base(factory) {}
		/// <summary>
		/// RestartUser is awaited only for its side effect, and its result is discarded. The caller
		/// gets the accept result even if the restart fails.
		/// </summary>
		public async Task<ActionResponse<bool>> AcceptUser(string user) {
			var value = await this.SendRequest<bool>(user, null, nameof(this.AcceptUser));
			await this.RestartUser(user);

			return value;
		}
		public async Task<ActionResponse<bool>> BlockUser(string user) {
			var value = await this.SendRequest<bool>(user, null, nameof(this.BlockUser));
			await this.RestartUser(user);
			return value;
		}
		
		/// <summary>
		/// This goes through the streaming path rather than a plain request, so the result arrives
		/// as a whole ActionResponse and is not wrapped again.
		/// </summary>
		public Task<ActionResponse<string>> Build() => this.SendRequestStream<ActionResponse<string>>(null, null, nameof(this.Build));
		
		public Task<ActionResponse<CustomSetting[]>> GetAdminSettings() => 
			this.SendRequest<CustomSetting[]>(null, null, nameof(this.GetAdminSettings));
		
		public Task<ActionResponse<AdminState>> GetAdminState() => 
			this.SendRequest<AdminState>(null, null, nameof(this.GetAdminState));
		
		public Task<ActionResponse<InstrumentConfig[]>> GetAllRunningInstrument() => 
			this.SendRequest<InstrumentConfig[]>(null, null, nameof(this.GetAllRunningInstrument));

		public Task<ActionResponse<CurrentUser[]>> GetAllUser() => 
			this.SendRequest<CurrentUser[]>(null, null, nameof(this.GetAllUser));

		public Task<ActionResponse<InstrumentConfig[]>> GetCurrentMillistreamSymbols() => 
			this.SendRequest<InstrumentConfig[]>(null, null, nameof(this.GetCurrentMillistreamSymbols));

		public Task<ActionResponse<CurrentUser>> GetUserInformations(string user) => 
			this.SendRequest<CurrentUser>(user, null, nameof(this.GetUserInformations));
		
		public Task<ActionResponse<InstrumentConfig[]>> GetUserInstruments(string user) => 
			this.SendRequest<InstrumentConfig[]>(user, null, nameof(this.GetUserInstruments));

		public Task<ActionResponse<StrategyInfo[]>> GetUserStrategies(string user) => 
			this.SendRequest<StrategyInfo[]>(user, null, nameof(this.GetUserStrategies));
		
		public Task<ActionResponse<bool>> MakeAdmin(string user) => 
			this.SendRequest<bool>(user, null, nameof(this.MakeAdmin));

		public Task<ActionResponse<bool>> RemoveAdmin(string user) => 
			this.SendRequest<bool>(user, null, nameof(this.RemoveAdmin));

		public Task<ActionResponse<bool>> RemoveUser(string user) => 
			this.SendRequest<bool>(user, null, nameof(this.RemoveUser));

		public Task<ActionResponse<bool>> ResetMillistreamFeed() => 
			this.SendRequest<bool>(null, null, nameof(this.ResetMillistreamFeed));

		public Task<ActionResponse<InstrumentConfig[]>> ResetMillistreamSymbols() => 
			this.SendRequest<InstrumentConfig[]>(null, null, nameof(this.ResetMillistreamSymbols));
		
		public Task<ActionResponse<string>> Restart() => 
			this.SendRequest<string>(null,null,nameof(this.Restart));

		/// <summary>
		/// This uses SendRequestAll rather than SendRequest and passes no node, so it does not
		/// target one chosen node the way the other calls do.
		/// </summary>
		public Task<ActionResponse<bool>> RestartUser(string user) => 
			this.SendRequestAll<bool>(user, nameof(this.RestartUser));

		public Task<ActionResponse<bool>> SaveSettings(CustomSetting[] settings) => 
			this.SendRequest<bool>(settings, null, nameof(this.SaveSettings));

		public Task<ActionResponse<bool>> SendMail(string user) => 
			this.SendRequest<bool>(user, null, nameof(this.SendMail));

		/// <summary>
		/// Node ids are de-duplicated case-insensitively, so the same node listed as "Main" and
		/// "main" is queried only once.
		/// </summary>
		public async Task<ActionResponse<LogData[]>> GetLogNames()
		{
			var all = new List<LogData>();
			var nodes = this._factory.NodeIds
				.Distinct(StringComparer.OrdinalIgnoreCase)
				.ToArray();

			// With no registered nodes, a single "Main" pass still queries the default client.
			if (nodes.Length == 0)
			{
				nodes = new[] { "Main" };
			}

			foreach (var node in nodes)
			{
				// "Main" is sent as a null node, so it takes the same default route as the other
				// admin calls. Any other id is passed through as the target node.
				var resp = await this.SendRequest<LogData[]>(null, node == "Main" ? null : node, nameof(this.GetLogNames));
				// A node that fails is skipped silently. The result is still a success that holds
				// the entries from the nodes that answered.
				if (!resp.Success) continue;

				foreach (var item in resp.Data)
				{
					// Entries without a node name get the node they were fetched from. For
					// example, an entry fetched from node "B" is stored as "B", so GetLogs later
					// routes back to "B".
					if (string.IsNullOrWhiteSpace(item.NodeName)) item.NodeName = node;
					all.Add(item);
				}
			}

			return new ActionResponse<LogData[]>(all.ToArray());
		}

		/// <summary>
		/// The page's NodeName picks the target node. For entries tagged by GetLogNames, this is
		/// the node that listed them.
		/// </summary>
		public Task<ActionResponse<LogLine[]>> GetLogs(LogData logPage) => 
			this.SendRequest<LogLine[]>(logPage, logPage.NodeName, nameof(this.GetLogs));

	}
}
