/*
 * Wraps an operation result as data plus error text, with Success derived from whether data is
 * present.
 */
namespace Lanrafen.Model.Configs;

public class ActionResponse<T>
{
    public T Data { get; set; }
    public string Error { get; set; }
    public bool Success { get; set; }

    public ActionResponse() { }
    public ActionResponse(T data)
    {
        Data = data;
        Success = true;
        // For a null reference, e.g. new ActionResponse<string>(null), Success is false and Error
        // is set; a value-type T always succeeds.
        if (Data == null)
        {
            Error = "Invalid Request";
            Success = false;
        }
    }

    public ActionResponse(string error)
    {
        Error = error;
        Success = false;
    }

    public ActionResponse(T data, string error)
    {
        Data = data;
        Error = error;
        // Error has no effect on Success.
        Success = data != null;
    }
    
}
