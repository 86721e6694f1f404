/// <summary>
/// 设备类型
/// </summary>
public enum DeviceType
{
    NULL,
    OYMotion,

}
/// <summary>
/// 动作驱动模式
/// </summary>
public enum DriverModel
{
    Null,
    /// <summary>
    /// 实时驱动
    /// </summary>
    RealTime,
    /// <summary>
    /// 录制
    /// </summary>
    Record,
}
/// <summary>
/// UDP还是TCP
/// </summary>
public enum SocketType
{
    TCP, UDP
}
