/*
 * Wraps the layout, grid-template, time-template and backup requests. Each method hands its single
 * argument, or none, to BaseEngine's SendRequest under the "Layout" controller and returns the
 * ActionResponse unchanged, keeping no state of its own.
 */
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using SeldaTia.Component.Helpers;
using SeldaTia.Component.Interfaces;

namespace SeldaTia.Component.Handlers
{
    /// <summary>
    /// Unlike the instrument calls that act on a config, none of these passes a node id to
    /// SendRequest.
    /// </summary>
    internal class LayoutEngine(NodeFactory nodeFactory) : BaseEngine(nodeFactory), ILayoutEngine
    {
        protected override string Controller => "Layout";

        public Task<ActionResponse<LayoutInfo[]>> GetLayoutInfos() => SendRequest<LayoutInfo[]>();

        public Task<ActionResponse<bool>> UpdateLayoutInfos(LayoutInfo info) => SendRequest<bool>(info);

        public Task<ActionResponse<LayoutRoot>> GetLayoutRoot(string id) => SendRequest<LayoutRoot>(id);

        public Task<ActionResponse<bool>> DeleteLayout(string id) => SendRequest<bool>(id);

        public Task<ActionResponse<bool>> AddUpdateLayoutRoot(LayoutRoot layoutRoot) => SendRequest<bool>(layoutRoot);

        public Task<ActionResponse<bool>> AddUpdateGridTemplate(GridTemplate template) => SendRequest<bool>(template);

        public Task<ActionResponse<bool>> DeleteGridTemplate(string id) => SendRequest<bool>(id);

        public Task<ActionResponse<GridTemplate[]>> GetGridTemplates(string panelType) => SendRequest<GridTemplate[]>(panelType);

        /// <summary>
        /// The backup is downloaded as a byte array but uploaded as a string; any conversion
        /// between the two is left to the caller.
        /// </summary>
        public Task<ActionResponse<byte[]>> DownloadBackup() => SendRequest<byte[]>();

        public Task<ActionResponse<bool>> UploadBackup(string data) => SendRequest<bool>(data);

        public Task<ActionResponse<TimeTemplate[]>> GetTimeTemplates() => SendRequest<TimeTemplate[]>();

        public Task<ActionResponse<bool>> AddUpdateTimeTemplate(TimeTemplate template) => SendRequest<bool>(template);

        public Task<ActionResponse<bool>> DeleteTimeTemplate(string id) => SendRequest<bool>(id);

        public Task<ActionResponse<bool>> RestartTimers() => SendRequest<bool>();

        public Task<ActionResponse<TimeTemplate[]>> GetNordnetTimeTemplates() => SendRequest<TimeTemplate[]>();
    }
}
