using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

// The type-inference helpers the Razor compiler generates beside the compiled Ou and Eigen panels:
// each opens the panel's MudTable over its rows (five flags on, class, height, header and row
// template).
namespace __Blazor.SeldaTia.Component.Pages.Tests.Cointegration.JohansonEigenPanel
{
    internal static class TypeInference
    {
        /// <summary>
        /// T is inferred from Items, so the RowTemplate's context has the row type. Each __seqN
        /// goes with its __argN and must stay the same on every render so the diff matches
        /// attributes.
        /// </summary>
        public static void CreateMudTable_0<T>(RenderTreeBuilder __builder, int seq, int __seq0, IEnumerable<T> __arg0,
            int __seq1, bool __arg1, int __seq2, bool __arg2, int __seq3, bool __arg3, int __seq4, bool __arg4, int __seq5, bool __arg5,
            int __seq6, string __arg6, int __seq7, string __arg7, int __seq8, RenderFragment __arg8, int __seq9, RenderFragment<T> __arg9)
        {
            // Every attribute added between this open and the close belongs to the table.
            __builder.OpenComponent<MudTable<T>>(seq);
            __builder.AddAttribute(__seq0, "Items", __arg0);
            __builder.AddAttribute(__seq1, "Dense", __arg1);
            __builder.AddAttribute(__seq2, "Hover", __arg2);
            __builder.AddAttribute(__seq3, "Striped", __arg3);
            __builder.AddAttribute(__seq4, "Bordered", __arg4);
            __builder.AddAttribute(__seq5, "FixedHeader", __arg5);
            __builder.AddAttribute(__seq6, "Class", __arg6);
            __builder.AddAttribute(__seq7, "Height", __arg7);
            __builder.AddAttribute(__seq8, "HeaderContent", __arg8);
            __builder.AddAttribute(__seq9, "RowTemplate", __arg9);
            __builder.CloseComponent();
        }
    }
}

namespace __Blazor.SeldaTia.Component.Pages.Tests.Cointegration.JohansonOuPanel
{
    internal static class TypeInference
    {
        /// <summary>
        /// Forwards to the Eigen panel's helper, so both signatures and the order of their
        /// arguments must stay the same.
        /// </summary>
        public static void CreateMudTable_0<T>(RenderTreeBuilder __builder, int seq, int __seq0, IEnumerable<T> __arg0,
            int __seq1, bool __arg1, int __seq2, bool __arg2, int __seq3, bool __arg3, int __seq4, bool __arg4, int __seq5, bool __arg5,
            int __seq6, string __arg6, int __seq7, string __arg7, int __seq8, RenderFragment __arg8, int __seq9, RenderFragment<T> __arg9) =>
            JohansonEigenPanel.TypeInference.CreateMudTable_0(__builder, seq, __seq0, __arg0, __seq1, __arg1, __seq2, __arg2, __seq3, __arg3,
                __seq4, __arg4, __seq5, __arg5, __seq6, __arg6, __seq7, __arg7, __seq8, __arg8, __seq9, __arg9);
    }
}
