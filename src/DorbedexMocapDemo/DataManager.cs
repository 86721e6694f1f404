/*
 * Reads raw bytes from one serial port on a background thread, turns each chunk into an uppercase
 * hex string and rebuilds OYMotion frames from that text. DataReceived polls the port and passes
 * each chunk to HandleMsg, which routes it by deviceType to JointPackage_OY. JointPackage_OY puts
 * any leftover partial frame from redundancyData in front of the chunk, cuts out complete frames
 * by their length byte and hands each one to HandleOYMsg. A reply to the protocol-version probe
 * sets isOYDevice and forwards the hand ID to Driver_OY through Loom, instead of from the receive
 * thread. Destroy ends the polling loop.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Text;
using System.Threading;
using UnityEngine;

//数据解析逻辑
public class DataManager
{
    //串口
    private SerialPort sp;
    private string portName;

    //数据接收线程
    private Thread receiveMsgThread;

    //处理消息线程
    private Thread handleMsgThread;

    //线程休眠时间
    private TimeSpan sleepTime;

    //消息队列
    private ConcurrentQueue<string> msgQueue;

    public bool isOYDevice = false;

    private StringBuilder receiveMsg = new StringBuilder(3072);

    private object lock_obj = new object();

    private StringBuilder jointData = new StringBuilder(2048);//拼接数据

    /// <summary>
    /// Holds the tail of the hex stream that did not yet form a whole frame; JointPackage_OY puts
    /// it in front of the next chunk so that frames split across reads are joined again.
    /// </summary>
    public string redundancyData = string.Empty;//冗余数据
    /// <summary>
    /// Cleared by Destroy; DataReceived checks it once per pass, so the thread stops after its
    /// current read finishes.
    /// </summary>
    private bool isWorking = true;


    public DeviceType deviceType = DeviceType.OYMotion;
    
    public DataManager(SerialPort sp)
    {
        this.sp = sp;
        portName = sp.PortName;
        msgQueue = new ConcurrentQueue<string>();
        // 100 ticks is 10 microseconds; Thread.Sleep(TimeSpan) truncates to whole milliseconds, so
        // each pass sleeps 0 ms and only yields the thread.
        sleepTime = TimeSpan.FromTicks(100);
        //启动数据接收线程
        receiveMsgThread = new Thread(DataReceived) { IsBackground = true, Priority = ThreadPriority.Highest };
        receiveMsgThread.Start();

    }

    //接收数据
    private void DataReceived()
    {
        while (isWorking)
        {
            if (sp.IsOpen)
            {
                try
                {
                    // Takes exactly what is buffered at this moment; an empty buffer skips
                    // straight to the sleep.
                    int bytes = sp.BytesToRead;
                    if (bytes > 0)
                    {
                        byte[] receivedBytes = new byte[bytes];
                        sp.Read(receivedBytes, 0, bytes);
                        StringBuilder sb = new StringBuilder(bytes * 2);
                        foreach (byte b in receivedBytes)
                        {
                            // Each byte becomes two uppercase hex characters, so every frame
                            // offset further on is counted in characters, twice the byte offset.
                            sb.Append(b.ToString("X2"));
                        }
                        Debug.Log("接收消息:" + sb.ToString());
                        HandleMsg(sb.ToString());
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("串口:" + portName + "  接收数据错误:" + e);
                }
            }
            Thread.Sleep(sleepTime);
        }
    }

    //处理消息
    private void HandleMsg(string dataStr)
    {
        if (deviceType == DeviceType.OYMotion)
        {
            JointPackage_OY(dataStr);
        }
    }

    #region OYMotion

    //拼接数据
    private void JointPackage_OY(string inputData)
    {
        lock (lock_obj)
        {
            try
            {
                inputData = redundancyData + inputData;
                redundancyData = string.Empty;
                int curIndex = 0;
                curIndex = inputData.IndexOf("55AA", curIndex);
                if (curIndex == -1)
                {
                    redundancyData = inputData;
                    return;
                }

                //分离数据
                while (curIndex != -1)
                {
                    // The length byte Flag2 is byte 5, characters 10 and 11; if those two
                    // characters have not arrived yet, the rest is kept for the next chunk.
                    if (curIndex + 2 + 10 > inputData.Length)
                    {
                        redundancyData = inputData.Substring(curIndex);
                        break;
                    }
                    //计算出长度
                    int dataLen = int.Parse(inputData.Substring(curIndex + 10, 2), System.Globalization.NumberStyles.HexNumber) * 2 + 14;//(减去帧头，启位，数据长度，校验码)
                    if (curIndex + dataLen > inputData.Length)
                    {
                        redundancyData = inputData.Substring(curIndex);
                        break;
                    }
                    HandleOYMsg(inputData.Substring(curIndex, dataLen));
                    curIndex += dataLen;
                    //跳过帧间的杂散数据,从下一个帧头继续
                    int nextIndex = inputData.IndexOf("55AA", curIndex);
                    if (nextIndex != -1)
                    {
                        curIndex = nextIndex;
                    }
                }
            }
            catch (Exception)
            {
                Debug.LogError("拼接数据异常");
            }
        }

    }

    /// <summary>
    /// 处理OYMotion消息
    /// </summary>
    /// <param name="dataStr"></param>
    private void HandleOYMsg(string dataStr)
    {
        if (dataStr.Contains("55AA") == false)
        {
            return;
        }
        // Characters 8-9 are byte 4, Flag1. Bit 7 clear marks the replies handled here, and the
        // low seven bits select the command.
        string flag1 = dataStr.Substring(8, 2);
        bool isResponseMsg = HighestBit(flag1);
        flag1 = ConvertLow7(flag1);
        if (isResponseMsg)
        {
            // Low bits 00 answer the probe from Driver_OY.GetProtocolVersion. The pair at
            // characters 6-7 (byte 3) is passed on as the hand ID through Loom's main-thread
            // queue.
            if (flag1 == "00")
            {
                //保持连接
                isOYDevice = true;
                Loom.Instance.AddEventOnMainThread(() =>
                {
                    Driver_OY.Instance.SetOYInfo(true, dataStr.Substring(6, 2));
                });
            }
            else if (flag1 == "01")
            {

            }
            else if (flag1 == "51")
            {
                //灵巧手状态查询
            }
        }
        else
        {
            // With bit 7 set, byte 5 is logged as the error code.
            Debug.Log("错误码:" + dataStr.Substring(10, 2));
        }
    }
    #endregion

    /// <summary>
    /// 清除缓存
    /// </summary>
    public void ClearCacheMsg()
    {
        this.receiveMsg.Clear();
    }
    /// <summary>
    /// 判断最高位是否为零
    /// </summary>
    private bool HighestBit(string hex)
    {
        // Throws on non-hex input, which the catch in JointPackage_OY absorbs. Example: "51"
        // returns true, "D1" returns false.
        byte bitValue = Convert.ToByte(hex, 16);
        // 通过按位与操作检查最高位是否为0
        return (bitValue & 0x80) == 0;
    }

    /// <summary>
    /// 获取低7bit位
    /// </summary>
    private string ConvertLow7(string hexInput)
    {
        // 将16进制字符串转换为字节
        byte byteValue = Convert.ToByte(hexInput, 16);

        // 掩码，用于提取后7位
        const byte lowerSevenMask = 0b0111_1111;

        // 提取后7位
        byte lowerSevenBits = (byte)(byteValue & lowerSevenMask);

        // 将提取后的后7位的结果转换为字符串
        return lowerSevenBits.ToString("X2");
    }

    public bool Destroy()
    {
        bool result = false;
        try
        {
            // Only stops the receive loop; the SerialPort object is left untouched here.
            isWorking = false;
        }
        catch (Exception e)
        {
            Debug.LogError("DM释放资源失败:" + e);
        }
        return result;
    }

}
