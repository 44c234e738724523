namespace Lanrafen.Model.Configs;

/// <summary>
/// Describes one configurable strategy parameter with hints for display, range, slider and
/// grouping. SetData keeps the raw value and copies it into the typed field that matches its
/// runtime type.
/// </summary>
public class StrategyParameter
{
    public string Key { get; set; }
    public string Name { get; set; }
    public object Data { get; private set; }
    public string DataTypeName { get; set; }
    public int IntData { get; set; }
    public double DoubleData { get; set; }
    public bool BoolData { get; set; }
    public double MinValue { get; set; }
    public double MaxValue { get; set; }
    public bool CanSearch { get; set; }
    public bool IsIdentifier { get; set; }
    public string StringData { get; set; }
    public string DependsOn { get; set; }
    public bool Hidden { get; set; }
    public bool HasSlider { get; set; }
    public double Step { get; set; }
    public string SliderParamName { get; set; }
    
    public string GroupName { get; set; }
    public int GroupIndex { get; set; }
    /// <summary>
    /// Only int, double, bool, string and enum values fill a typed field; other types such as long
    /// or float set only Data. Earlier typed values are not cleared, and null matches no case.
    /// </summary>
    public void SetData(object data)
    {
        Data = data;
        switch (Data)
        {
            case int intVal:
                IntData = intVal;
                break;
            case double doubleVal:
                DoubleData = doubleVal;
                break;
            case bool boolVal:
                BoolData = boolVal;
                break;
            case string stringVal:
                StringData = stringVal;
                break;
            // An enum fills both fields, e.g. a value numbered 2 and named Sell gives IntData 2
            // and StringData "Sell"; Convert.ToInt32 throws if the number does not fit in an int.
            case Enum enumVal:
                IntData = Convert.ToInt32(enumVal);
                StringData = enumVal.ToString();
                break;
        }
    }
}
