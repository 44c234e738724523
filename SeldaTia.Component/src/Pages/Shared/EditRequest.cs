/*
 * Carries an edit from script: record identifiers plus numeric values keyed by field name.
 */
namespace SeldaTia.Component.Pages.Shared;

public class EditRequest
{
    public string? RecId { get; set; }

    public string? AccountNumber { get; set; } 

    /// <summary>
    /// Returns the edited value or the fallback, e.g. FieldDatas {"qty":5} gives 5 for "qty" and
    /// refData for "price".
    /// </summary>
    public double UpdateData(string name, double refData)
    {
        if(FieldDatas.TryGetValue(name, out var data))
        {
            return data;
        }

        return refData;
    }

    public Dictionary<string, double> FieldDatas { get; set; } = [];
}
