using Lanrafen.Model.App;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.Tests.Cointegration
{
    public partial class JohansonVecmPanel : ComponentBase
    {
        /// <summary>
        /// VECM 数据列表。
        /// </summary>
        [Parameter] public IEnumerable<DataPoint> Items { get; set; } = [];
    }
}
