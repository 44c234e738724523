/*
 * A Blazor component with no markup of its own. On initialization it turns its parameters into a
 * ColumnDefinition and appends it to the cascaded list the parent grid collects. The render text
 * it builds is the body of a JavaScript template literal, so ${record.X} placeholders are filled
 * per row by script. Icon and button markup calls handleClick with the grid Id and an action key,
 * which ActionHandler maps back to a GridButton. Decimal formatting, a button command and a button
 * list are mutually exclusive and are checked in that order.
 */
using Microsoft.AspNetCore.Components;

using System.Runtime.InteropServices;

namespace SeldaTia.Component.Pages.Shared;

public class UIColumn : ComponentBase
{
    [CascadingParameter(Name = "Id")]
    public string? Id { get; set; }

    [Parameter]
    public string Field { get; set; } = default!;

    [Parameter]
    public string? RowToolTip { get; set; } = default!;

    [Parameter]
    public string Header { get; set; } = default!;

    [Parameter]
    public string? HeaderToolTip { get; set; } = default!;

    [Parameter]
    public bool PrimaryKey { get; set; } = false;

    [Parameter]
    public int? DecimalPoint { get; set; }

    [Parameter]
    public string? DecimalField { get; set; }

    [Parameter]
    public UIAlign Align { get; set; }

    [Parameter]
    public bool Hidden { get; set; } = false;

    [Parameter]
    public IEnumerable<GridButton>? Buttons { get; set; }

    [Parameter]
    public Action<string>? ButtonCommand { get; set; }

    [Parameter]
    public bool Editable { get; set; } = false;

    [Parameter]
    public string? ButtonKey { get; set; }

    [Parameter]
    public string? ButtonIcon { get; set; }

    [Parameter]
    public string? Render { get; set; }

    [Parameter]
    public bool RenderFunction { get; set; } = false;

    [Parameter]
    public string? Size { get; set; }

    [Parameter]
    public bool Sortable { get; set; } = false;

    [Parameter]
    public int IconSize { get; set; } = 18;

    [Parameter]
    public string ClassId { get; set; } = "";

    [Parameter]
    public UIAlign IconAlign { get; set; }

    [CascadingParameter(Name = "ColumnDefinition")]
    public List<ColumnDefinition> ColumnDefinitions { get; set; } = [];

    protected override void OnInitialized()
    {
        // A command makes its own render text, which would replace a Render the caller supplied.
        if (ButtonCommand != null && Render != null)
        {
            throw new Exception("Can not set both command and Render");
        }

        // The lowercased enum name becomes the align value, e.g. UIAlign.Right gives align=right.
        string headerTitle = !string.IsNullOrWhiteSpace(HeaderToolTip) ? 
            $"<div align={Align.ToString().ToLower()} title='{HeaderToolTip}'>{Header}</div>": 
            
            $"<div align={Align.ToString().ToLower()}>{Header}</div>";

        string? content = null;

        var cd = new ColumnDefinition
        {
            Field = Field,
            Header = Header,
            Title = headerTitle,
            PrimaryKey = PrimaryKey,
            Attribute = "align=" + Align.ToString().ToLower(),
            Hidden = Hidden,
            Render = Render,
            RenderFunction = RenderFunction,
            Size = Size,
            Sortable = Sortable
        };

        // With IconAlign Left the icon precedes the value, and with Right it follows; any other
        // alignment leaves only the icon.
        if(!string.IsNullOrWhiteSpace(ButtonIcon))
        {
            cd.RenderFunction = true;

            var iconHtml = CreateIcon(ButtonIcon, ButtonKey!, IconSize, ClassId) ?? "";

            if(IconAlign == UIAlign.Left)
            {
                iconHtml += $"${{record.{Field}}}</span>";
            }
            else if(IconAlign == UIAlign.Right)
            {
                iconHtml = $"${{record.{Field}}}</span>" + iconHtml;
            }

            content = iconHtml;
        }

        if (DecimalPoint.HasValue)
        {
            cd.Render = $"float:{DecimalPoint.Value}";
        }
        else if (!string.IsNullOrWhiteSpace(DecimalField))
        {
            // Precision comes from another field of the same row, e.g. DecimalField "dp" gives
            // record.Price.toFixed(record.dp).
            content = $"${{record.{Field}.toFixed(record.{DecimalField})}}";
            cd.RenderFunction = true;
        }
        else if (ButtonCommand != null)
        {
            cd.RenderFunction = true;

            // The key defaults to the field name and must equal the GridButton ActionId for
            // ActionHandler to route the click.
            ButtonKey ??= Field;

            // Any ButtonIcon markup built above is kept; without it, the cell value itself becomes
            // clickable.
            if (string.IsNullOrWhiteSpace(content))
            {
                content = $"<span onClick=\"handleClick('${{record[extra.self.recid]}}','{Id}', '{ButtonKey}')\">" +
                    $"${{record.{Field}}}</span>";
            }

            var added = new GridButton(ButtonKey, ButtonCommand);
            
            cd.Buttons.Add(added);
        }
        else if (Buttons != null)
        {
            cd.RenderFunction = true;

            var list = new List<string>();

            // Each button gets its own icon keyed by its ActionId and is added to cd.Buttons so
            // its click can be routed.
            foreach(var btn in Buttons)
            {
                list.Add(CreateIcon(btn.Icon, btn.ActionId, IconSize, btn.ClassId)!);
                cd.Buttons.Add(btn);
            }

            if(IconAlign == UIAlign.Left)
            {
                list.Add($"${{record.{Field}}}</span>");
            }
            else if(IconAlign == UIAlign.Right)
            {
                list.Insert(0, $"${{record.{Field}}}</span>");
            }

            content = "<span>" + string.Join("", list) + "</span>";
        }

        // The tooltip wraps the content from the earlier steps, or the plain value if there is
        // none. Its text is read from another field of the row.
        if (!string.IsNullOrEmpty(RowToolTip))
        {
            cd.RenderFunction = true;

            if(string.IsNullOrWhiteSpace(content))
            {
                content = $"${{record.{Field}}}";
            }

            content = $"<div data-placement=\"top\" data-toggle=\"tooltip\" data-html=\"true\" "
           + $"title='${{record.{RowToolTip}}}'>{content}</div>";
        }

        // The markup becomes a function body, e.g. content ${record.Name} turns into return
        // `${record.Name}`.
        if(cd.RenderFunction && !string.IsNullOrWhiteSpace(content))
        {
            cd.Render = $"return `{content}`";
        }

        if (Editable)
        {
            // Every editable column is declared as a float editor.
            cd.Editable = new { type = "float" };
        }
        
        ColumnDefinitions.Add(cd);
    }

    /// <summary>
    /// Returns markup for one icon and never null. A value containing '/' becomes a 12x10 img after
    /// every "Test" substring is removed, and size and action are ignored. Any other value becomes
    /// a Material Icons ligature, clickable only when action is not blank.
    /// </summary>
    private string? CreateIcon(string icon, string action, int size = 18, string classId = "")
    {
        if (icon.Contains('/'))
        {
            icon = icon.Replace("Test", string.Empty).Trim();

           // Under WebAssembly the image path stays relative; elsewhere a fixed absolute host is
           // prefixed.
           var baseUrlPath = RuntimeInformation.ProcessArchitecture == Architecture.Wasm ? string.Empty 
                : "https://app.example/";


            return $"<img src='{baseUrlPath}_content/SeldaTia.Component/{icon}' class='me-2 {classId}' width='12' height='10'/>";
        }

        if (string.IsNullOrWhiteSpace(action))
        {
            return $"<i style=\"font-size:{size}px\" class=\"material-icons {classId}\" " +
                $"focusable=\"false\">{icon}</i>";
        }

        return $"<i style=\"font-size:{size}px\" class=\"material-icons {classId}\" " +
           $"focusable=\"false\" " + 
           $"onClick=\"handleClick('${{record[extra.self.recid]}}','{Id}', '{action}')\">{icon}</i>";
    }
}
