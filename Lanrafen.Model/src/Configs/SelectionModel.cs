/*
 * A selectable item: its Id, display Name and checked state.
 */
namespace Lanrafen.Model.Configs;

public class SelectionModel
{
    public bool Selected { get; set; }
    public string Name { get; set; }
    public string Id { get; set; }
}
