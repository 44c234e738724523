/*
 * Holds the two option sets for the Kalman filter test page. The model choice applies only to
 * single-variable runs.
 */
using Lanrafen.Model.Core;
using Microsoft.AspNetCore.Components;

namespace SeldaTia.Component.Pages.Tests
{
    /// <summary>
    /// 卡尔曼滤波测试页运行模式。
    /// </summary>
    public enum KalmanRunMode
    {
        Pairs,
        Single
    }

    /// <summary>
    /// 单变量卡尔曼模型类型。
    /// </summary>
    public enum KalmanSingleModel
    {
        LocalLevel,
        LevelSlope
    }
}
