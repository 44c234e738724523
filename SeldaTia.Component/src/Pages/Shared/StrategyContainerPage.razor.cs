/*
 * Defines three horizontal alignment options: center, left and right.
 */
using MudBlazor;

namespace SeldaTia.Component.Pages.Shared
{
    public enum UIAlign
    {
        Center,
        Left,
        Right
    }
}
