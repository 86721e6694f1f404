using System;
using System.Collections.Generic;

/// <summary>
/// 灵巧手录制动作
/// </summary>
[Serializable]
public class DexterousHandMotion
{
    //动作名称
    public string title;
    //动作帧序列
    public MotionSequences[] motionSequences;
}

/// <summary>
/// 录制动作帧:六指顺序为 拇指2、食指、中指、无名指、小指、拇指1(同实时帧)
/// </summary>
[Serializable]
public class MotionSequences
{
    //发送前延时(毫秒)
    public int delay;
    //六指位置
    public List<int> position;
    //六指速度
    public List<int> speed;
}
