using Lanrafen.Analytics.PythonEngines;
using Lanrafen.Model.Configs;
using MudBlazor;

namespace SeldaTia.Component.Interfaces
{
    /// <summary>
    /// interface for platform operations.
    /// </summary>
    public interface IPlatformService
    {
        /// <summary>
        /// Running flag of the platform. Callers can both read and set it.
        /// </summary>
        bool IsRunning { get; set; }
        
        /// <summary>
        /// Gets the stream delay as a plain int.
        /// </summary>
        int GetStreamDelay();
        
        /// <summary>
        /// Navigates to a specific uri.
        /// </summary>
        void NavigateToNew(string page);
		
        /// <summary>
        /// Refreshes a specific page.
        /// </summary>
        void Refresh(string page);
        
        /// <summary>
        /// Adds a notification.
        /// </summary>
        void Add(string message, Severity severity);
        
        /// <summary>
        /// Invokes a JavaScript function asynchronously.
        /// </summary>
        Task<T> InvokeJSAsync<T>(string identifier, params object?[]? args);
        /// <summary>
        /// Invokes a JavaScript function synchronously.
        /// </summary>
        void InvokeJSVoid(string function, params object?[]? args);
        
        /// <summary>
        /// Runs an external script through the given Python engine. The response carries the result
        /// as a string.
        /// </summary>
        Task<ActionResponse<string>> RunExternalScript(BasePythonEngine engine);
    }
}
