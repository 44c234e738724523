/*
 * Lets a page add a MudTable<T> without naming T: the generic methods infer T from the Items
 * sequence and put that table component, with its parameters, on the render tree.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace __Blazor.SeldaTia.Component.Pages.Admin.UserDetailsPage
{
    /// <summary>
    /// The type-inference helpers the Razor compiler writes beside a component it compiles, which
    /// the compiled UserDetailsPage calls for its two tables (MudTable of T inferred from Items).
    /// </summary>
    internal static class TypeInference
    {
        /// <summary>
        /// Each parameter comes with its own sequence number from the caller, which the render tree
        /// uses to match frames between renders, so callers must pass the same numbers on every
        /// render.
        /// </summary>
        public static void CreateMudTable_0<T>(RenderTreeBuilder __builder, int seq, int __seq0, IEnumerable<T> __arg0, int __seq1, string __arg1,
            int __seq2, bool __arg2, int __seq3, bool __arg3, int __seq4, bool __arg4, int __seq5, bool __arg5, int __seq6, bool __arg6,
            int __seq7, RenderFragment __arg7, int __seq8, RenderFragment<T> __arg8)
        {
            // Parameters must be added between OpenComponent and CloseComponent to belong to this
            // table, and the component must be closed before any sibling frame is added.
            __builder.OpenComponent<MudTable<T>>(seq);
            __builder.AddComponentParameter(__seq0, "Items", __arg0);
            __builder.AddComponentParameter(__seq1, "Height", __arg1);
            __builder.AddComponentParameter(__seq2, "Dense", __arg2);
            __builder.AddComponentParameter(__seq3, "Hover", __arg3);
            __builder.AddComponentParameter(__seq4, "Striped", __arg4);
            __builder.AddComponentParameter(__seq5, "FixedHeader", __arg5);
            __builder.AddComponentParameter(__seq6, "ReadOnly", __arg6);
            __builder.AddComponentParameter(__seq7, "HeaderContent", __arg7);
            __builder.AddComponentParameter(__seq8, "RowTemplate", __arg8);
            __builder.CloseComponent();
        }

        /// <summary>
        /// Forwards all its arguments unchanged to CreateMudTable_0, so both tables are built the
        /// same way.
        /// </summary>
        public static void CreateMudTable_1<T>(RenderTreeBuilder __builder, int seq, int __seq0, IEnumerable<T> __arg0, int __seq1, string __arg1,
            int __seq2, bool __arg2, int __seq3, bool __arg3, int __seq4, bool __arg4, int __seq5, bool __arg5, int __seq6, bool __arg6,
            int __seq7, RenderFragment __arg7, int __seq8, RenderFragment<T> __arg8) =>
            CreateMudTable_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3, __seq4, __arg4, __seq5, __arg5, __seq6, __arg6, __seq7, __arg7, __seq8, __arg8);
    }
}
