using Lanrafen.Model.Configs;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// Interface for admin server operations.
    /// </summary>
    public interface IAdminServerEngine
    {
        /// <summary>
        /// Runs a build. The response carries the result as a string.
        /// </summary>
        Task<ActionResponse<string>> Build();
    }
}
