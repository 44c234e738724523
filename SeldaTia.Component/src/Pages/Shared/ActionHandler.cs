/*
 * Bridges JavaScript grid callbacks to .NET delegates. GetReference wraps the instance in a
 * DotNetObjectReference so script can call the JSInvokable methods. Button, row-menu and
 * header-menu clicks look up a handler by id in lists that the owner must first fill through
 * SetButtons, SetRows and SetHeader. Edit and double-click events go straight to the delegates
 * given to the constructor. Button, row-menu and double-click paths then call the unselect
 * delegate.
 */
using Microsoft.AspNetCore.Components.Web;

using Microsoft.JSInterop;

namespace SeldaTia.Component.Pages.Shared;

public class ActionHandler
{
    private List<GridButton>? _buttons;

    private List<GridMenuItem>? _headers;

    private List<GridMenuItem>? _rows;

    private readonly Action<EditRequest>? _onEditComplete;

    private readonly Action<string, MouseEventArgs>? _dblClick;

    private readonly Action? _unselect;

    public ActionHandler(Action<EditRequest> OnEditComplete, 
        Action<string, MouseEventArgs> dblClick, Action unSelectAction) 
    {
        _onEditComplete = OnEditComplete;
        _dblClick = dblClick;
        _unselect = unSelectAction;
    }

    [JSInvokable]
    public void OnEditRequested(EditRequest request)
    {
        _onEditComplete?.Invoke(request);
    }

    [JSInvokable]
    public void HandleButtonActionClick(string field, string data)
    {
        // The null-forgiving operator means SetButtons must run before script reports a click, or
        // this throws NullReferenceException.
        var b = _buttons!.FirstOrDefault(x => x.ActionId == field);
        if (b != null)
        {
            b.Handler?.Invoke(data);
            _unselect?.Invoke();
        }       
    }

    [JSInvokable]
    public void HandleMenuActionClick(string field, string data)
    {
        var b = _rows!.FirstOrDefault(x => x.Id == field);
        if (b != null)
        {
            b.Handler?.Invoke(data);
            _unselect?.Invoke();
        }
    }

    [JSInvokable]
    public void HandleHeaderActionClick(string field)
    {
        var b = _headers!.FirstOrDefault(x => x.Id == field);
        // Header items get null as their data argument, and no unselect follows.
        b?.Handler?.Invoke(null!);
    }

    [JSInvokable]
    public void HandleDblActionClick(string data, double clinetX, double clientY)
    {
        // Only the client coordinates are carried over; the other MouseEventArgs fields keep their
        // defaults.
        var args = new MouseEventArgs { ClientX = clinetX, ClientY = clientY };
        _dblClick?.Invoke(data, args);
        _unselect?.Invoke();
    }

    public object GetReference()
    {
        // Each call creates a new reference.
        return DotNetObjectReference.Create(this);
    }

    internal void SetButtons(IEnumerable<GridButton> gridButtons)
    {
        // The sequence is copied into a new list, but header and row lists are stored as given.
        this._buttons = [.. gridButtons];
    }

    internal void SetHeader(List<GridMenuItem> headerMenus)
    {
        this._headers = headerMenus;
    }

    internal void SetRows(List<GridMenuItem> rowMenus)
    {
        this._rows = rowMenus;
    }
}
