using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 一根手指的当前角度及最小/最大值
/// </summary>
public struct FingerAngle
{
    /// <summary>
    /// 手指当前角度
    /// </summary>
    public float curValue;

    /// <summary>
    /// 观测到的最小角度
    /// </summary>
    public float minValue;

    /// <summary>
    /// 观测到的最大角度
    /// </summary>
    public float maxValue;
}
