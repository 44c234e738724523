using System.Text.Json;

namespace Lanrafen.Model.App;

/// <summary>
/// Keeps arbitrary named values as one JSON object in ExtraData. Each value is keyed by the calling
/// member's name.
/// </summary>
public abstract class BaseExtraModel
{
    bool _init;

    public string ExtraData { get; set; }

    Dictionary<string, object> DictionaryData = new Dictionary<string, object>();

    static readonly JsonSerializerOptions ReadOptions = new JsonSerializerOptions { Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } };

    /// <summary>
    /// Initializes base extra model
    /// </summary>
    public BaseExtraModel()
    {
        // The base constructor runs before any derived initializer or deserializer sets ExtraData.
        // Loading therefore normally happens on the first GetData call.
        if (!string.IsNullOrEmpty(ExtraData) && !_init)
        {
            _init = true;
            DictionaryData = JsonSerializer.Deserialize<Dictionary<string, object>>(ExtraData);
        }
    }

    /// <summary>
    /// Retrieve the customer data from the extra data container.
    /// Name refers to the member name that the method is invoked from. 
    /// </summary>
    /// <typeparam name="T">return data type</typeparam>
    /// <param name="name">Variable / field name that you want to read</param>
    /// <returns></returns>
    protected T GetData<T>([System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Loaded once. Later changes to ExtraData are not reread because _init stays true.
        if (!string.IsNullOrEmpty(ExtraData) && !_init)
        {
            _init = true;
            DictionaryData = JsonSerializer.Deserialize<Dictionary<string, object>>(ExtraData);
        }

        if (!string.IsNullOrEmpty(name) && DictionaryData.TryGetValue(name, out var o))
        {
            if (o == null)
            {
                return default;
            }

            // System.Text.Json gives JsonElement for object values, so this usually fails on the
            // first read. Converted values are stored back so later reads return here.
            if (o is T tData)
            {
                return tData;
            }

            // Handles simple types from their text form. Complex types fall through to JSON
            // deserialization, which throws if the text does not fit T.
            if (TryConvertTo(o.ToString(), out T data))
            {
                DictionaryData[name] = data;
                return data;
            }

            var returnData = JsonSerializer.Deserialize<T>(o is JsonElement element ? element.GetRawText() : o.ToString(), ReadOptions);
            DictionaryData[name] = returnData;
            return returnData;
        }

        return default;
    }

    static bool TryConvertTo<T>(object input, out T data)
    {
        try
        {
            var converted = Convert.ChangeType(input, typeof(T));
            data = (T)converted;

            return true;
        }
        catch
        {
            data = default;
            return false;
        }
    }

    /// <summary>
    /// Set customer data to be sent back to the server. Refresh must be set to update the state.
    /// Refresh will also be called when the configurion Save method is called
    /// </summary>
    /// <typeparam name="T">object type</typeparam>
    /// <param name="data">object to be set</param>
    /// <param name="name">Variable / field name that you want to read, that you are setting the value for</param>
    protected void SetData<T>(T data, [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Forces the lazy load first, so Refresh keeps the entries already in ExtraData instead of
        // dropping them.
        if (DictionaryData.Count == 0)
        {
            //this is here because it reads from where we set new and I don't want to create a new object
            GetData<T>(name);
        }

        DictionaryData[name] = data;
        //this does not really make sense, but will update the getter function
        Refresh();
    }


    /// <summary>
    /// Refreshes the extra data so that it can be stored
    /// </summary>
    public void Refresh()
    {
        // Values still held as JsonElement serialize back as their original JSON.
        ExtraData = JsonSerializer.Serialize(DictionaryData);
    }
}
