/*
 * Defines named trading windows per container. TimeTemplateData resolves a template into actual
 * start and end times, either as stored or as offsets from another template named by NordnetName.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Lanrafen.Model.Configs;

public class TimeTemplate
{
    [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
    public string Id { get; set; }
    [Required(AllowEmptyStrings = false)] 
    public string Name { get; set; }
    public TimeSpan StartTime { get; set; }
    public TimeSpan EndTime { get; set; }
    public bool IsActive { get; set; }
    
    [Required(AllowEmptyStrings = false)]
    public string ContainerName { get; set; }
    
    public bool UseNordnetOpenOffset { get; set; }
    public bool UseNordnetCloseOffset { get; set; }
    
    public string NordnetName { get; set; }
    
    [NotMapped] public bool HasUpdate { get; set; }
}

public class TimeTemplateData
{
    public TimeSpan StartTime { get; }
    public TimeSpan EndTime { get; }
    public string Name { get; }
    public string ContainerName { get; }
    public string NordnetName { get; }
    /// <summary>
    /// The constructor does not set this, so it starts false.
    /// </summary>
    public bool IsActive { get; set; }

    public TimeTemplateData(TimeTemplate template, TimeTemplate[] nordnetTemplates)
    {
        Name = template.Name;
        ContainerName = template.ContainerName;
        NordnetName = template.NordnetName;
        StartTime = template.StartTime;
        EndTime = template.EndTime;
        // Times stay as stored when no reference name is set or neither offset flag is on;
        // nordnetTemplates is read only after this point and must then be non-null.
        if (string.IsNullOrEmpty(template.NordnetName) ||
            template.UseNordnetOpenOffset == false && template.UseNordnetCloseOffset == false)
            return;
        // The first template with a matching name wins; if none matches, the stored times are
        // kept.
        var nordnetTemplate = nordnetTemplates.FirstOrDefault(x => x.Name == template.NordnetName);
        if (nordnetTemplate == null)
            return;
        var nOpen = nordnetTemplate.StartTime;
        var nClose = nordnetTemplate.EndTime;
        // Both flags use the reference open for the start and the reference close for the end: a
        // reference of 09:00–17:30 with stored 00:15 and -00:05 gives 09:15–17:25. TimeSpan sums
        // are not wrapped past midnight.
        if (template.UseNordnetOpenOffset && template.UseNordnetCloseOffset)
        {
            StartTime = nOpen.Add(template.StartTime);
            EndTime = nClose.Add(template.EndTime);
        }
        else if (template.UseNordnetOpenOffset)
        {
            StartTime = nOpen.Add(template.StartTime);
            EndTime = nOpen.Add(template.EndTime);
        }
        else if (template.UseNordnetCloseOffset)
        {
            StartTime = nClose.Add(template.StartTime);
            EndTime = nClose.Add(template.EndTime);
        }
    }
}
