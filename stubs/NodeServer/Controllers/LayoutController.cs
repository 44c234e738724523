// Part of the trading-server stand-in, see Program.cs.
using System.Text;
using System.Text.Json;
using Lanrafen.Model.App;
using Lanrafen.Model.Configs;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace NodeServer.Controllers;

/// <summary>
/// ILayoutEngine: the caller's layouts, grid templates and time templates, and a backup of all three.
/// </summary>
public class LayoutController(NodeState state) : NodeController(state)
{
    /// <summary>A user without layouts gets an empty one to start from.</summary>
    private void EnsureLayout()
    {
        if (Caller.Layouts.Count > 0) return;
        var layout = new LayoutRoot { Id = Guid.NewGuid().ToString("N"), Name = "Default", ContainerName = Caller.UserId, RawWebLayout = "{\"content\":[]}" };
        Caller.Layouts[layout.Id] = layout;
    }

    [HttpGet]
    public ActionResponse<LayoutInfo[]> GetLayoutInfos()
    {
        lock (Caller)
        {
            EnsureLayout();
            return new(Caller.Layouts.Values.Select(x => new LayoutInfo { Id = x.Id, Name = x.Name, ContainerName = x.ContainerName }).ToArray());
        }
    }

    /// <summary>Renames a stored layout.</summary>
    [HttpPost]
    public ActionResponse<bool> UpdateLayoutInfos([FromBody] LayoutInfo info)
    {
        lock (Caller)
        {
            if (info.Id == null || !Caller.Layouts.TryGetValue(info.Id, out var layout)) return new ActionResponse<bool>(false);
            layout.Name = info.Name;
            return new ActionResponse<bool>(true);
        }
    }

    /// <summary>The UI sends no id (a GET) when it knows no layout; then the first stored one is answered.</summary>
    [HttpGet, HttpPost]
    public ActionResponse<LayoutRoot> GetLayoutRoot([FromBody(EmptyBodyBehavior = EmptyBodyBehavior.Allow)] string id)
    {
        lock (Caller)
        {
            EnsureLayout();
            return new(id == null ? Caller.Layouts.Values.FirstOrDefault() : Caller.Layouts.GetValueOrDefault(id));
        }
    }

    [HttpPost]
    public ActionResponse<bool> DeleteLayout([FromBody] string id)
    {
        lock (Caller) return new(Caller.Layouts.Remove(id));
    }

    [HttpPost]
    public ActionResponse<bool> AddUpdateLayoutRoot([FromBody] LayoutRoot layout)
    {
        lock (Caller)
        {
            if (string.IsNullOrEmpty(layout.Id)) layout.Id = Guid.NewGuid().ToString("N");
            layout.ContainerName = Caller.UserId;
            Caller.Layouts[layout.Id] = layout;
        }
        return new ActionResponse<bool>(true);
    }

    [HttpPost]
    public ActionResponse<bool> AddUpdateGridTemplate([FromBody] GridTemplate template)
    {
        lock (Caller)
        {
            if (string.IsNullOrEmpty(template.Id)) template.Id = Guid.NewGuid().ToString("N");
            template.Container = Caller.UserId;
            Caller.GridTemplates[template.Id] = template;
        }
        return new ActionResponse<bool>(true);
    }

    [HttpPost]
    public ActionResponse<bool> DeleteGridTemplate([FromBody] string id)
    {
        lock (Caller) return new(Caller.GridTemplates.Remove(id));
    }

    /// <summary>An empty panel type means every template.</summary>
    [HttpPost]
    public ActionResponse<GridTemplate[]> GetGridTemplates([FromBody] string panelType)
    {
        lock (Caller) return new(Caller.GridTemplates.Values.Where(x => string.IsNullOrEmpty(panelType) || x.TemplateType == panelType).ToArray());
    }

    [HttpGet]
    public ActionResponse<TimeTemplate[]> GetTimeTemplates()
    {
        lock (Caller) return new(Caller.TimeTemplates.Values.ToArray());
    }

    [HttpPost]
    public ActionResponse<bool> AddUpdateTimeTemplate([FromBody] TimeTemplate template)
    {
        lock (Caller)
        {
            if (string.IsNullOrEmpty(template.Id)) template.Id = Guid.NewGuid().ToString("N");
            template.ContainerName = Caller.UserId;
            Caller.TimeTemplates[template.Id] = template;
        }
        return new ActionResponse<bool>(true);
    }

    [HttpPost]
    public ActionResponse<bool> DeleteTimeTemplate([FromBody] string id)
    {
        lock (Caller) return new(Caller.TimeTemplates.Remove(id));
    }

    /// <summary>The exchange sessions of settings.json, which time templates may be offset from.</summary>
    [HttpGet]
    public ActionResponse<TimeTemplate[]> GetNordnetTimeTemplates() => new(State.Settings.ExchangeSessions);

    /// <summary>Marks each time template active when the time of day (UTC) lies inside its window.</summary>
    [HttpGet]
    public ActionResponse<bool> RestartTimers()
    {
        var now = DateTime.UtcNow.TimeOfDay;
        lock (Caller)
        {
            foreach (var template in Caller.TimeTemplates.Values)
            {
                var window = new TimeTemplateData(template, State.Settings.ExchangeSessions);
                template.IsActive = window.StartTime <= now && now < window.EndTime;
            }
        }
        return new ActionResponse<bool>(true);
    }

    [HttpGet]
    public ActionResponse<byte[]> DownloadBackup()
    {
        lock (Caller)
        {
            var backup = new Backup { Layouts = [.. Caller.Layouts.Values], GridTemplates = [.. Caller.GridTemplates.Values], TimeTemplates = [.. Caller.TimeTemplates.Values] };
            return new(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(backup)));
        }
    }

    /// <summary>Replaces the caller's layouts and templates with those of a DownloadBackup file.</summary>
    [HttpPost]
    public ActionResponse<bool> UploadBackup([FromBody] string data)
    {
        Backup backup;
        try { backup = JsonSerializer.Deserialize<Backup>(data); }
        catch (JsonException) { return new ActionResponse<bool>("Not a layout backup"); }
        if (backup?.Layouts == null) return new ActionResponse<bool>("Not a layout backup");
        lock (Caller)
        {
            Caller.Layouts.Clear();
            Caller.GridTemplates.Clear();
            Caller.TimeTemplates.Clear();
            foreach (var x in backup.Layouts) Caller.Layouts[x.Id] = x;
            foreach (var x in backup.GridTemplates ?? []) Caller.GridTemplates[x.Id] = x;
            foreach (var x in backup.TimeTemplates ?? []) Caller.TimeTemplates[x.Id] = x;
        }
        return new ActionResponse<bool>(true);
    }

    private class Backup
    {
        public LayoutRoot[] Layouts { get; set; }
        public GridTemplate[] GridTemplates { get; set; }
        public TimeTemplate[] TimeTemplates { get; set; }
    }
}
