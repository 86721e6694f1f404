/*
 * Keeps every open serial port in a concurrent dictionary keyed by port name, watches the system
 * port list for plugged and unplugged devices, and lets callers open, close, query, write to, and
 * get the DataManager of a port by its name. The constructor starts a background task that waits 2
 * s and then starts a repeating 1.5 s UniversalTimer. On each tick the current port names are
 * compared with the previous list. deviceChangeEvent is raised with 0 for each added port and 1
 * for each removed one, and removed ports are closed. Public methods catch their own exceptions,
 * log them, and return false or null. Destroy stops polling, drops every subscriber and closes all
 * registered ports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using UnityEngine;

/// <summary>
/// 动捕类(串口)
/// </summary>
public class DorbedexSerialPort : Singleton<DorbedexSerialPort>
{
    #region ================对外属性
    /// <summary>
    /// 设备插拔事件
    /// </summary>
    public event Action<string, int> deviceChangeEvent;
    #endregion

    #region ================定义变量
    /// <summary>
    /// 串口连接信息
    /// </summary>
    private ConcurrentDictionary<string, SerialPortInfo> serialPortInfoDic = new ConcurrentDictionary<string, SerialPortInfo>();
    /// <summary>
    /// 搜索设备定时器
    /// </summary>
    private UniversalTimer searchDeviceTimer;
    /// <summary>
    /// 先前串口列表
    /// </summary>
    private List<string> prePortList = new List<string> { };
    #endregion

    #region ================初始化
    public DorbedexSerialPort()
    {
        Debug.Log("执行DorbedexSerialPort");

        // Runs off the calling thread so the 2 s delay does not block whoever first touches
        // Instance. The first port scan lands about 3.5 s after construction: the 2 s wait plus
        // the 1.5 s interval.
        Task.Run(() =>
        {
            Thread.Sleep(2000);
            searchDeviceTimer = new UniversalTimer(OnSearchDeviceTimerEvent, 1500);  //监视COM口变化
            searchDeviceTimer.StartTimer();
        });
    }
    #endregion

    #region ================定时器事件
    /// <summary>
    /// 搜索设备定时器
    /// </summary>
    /// <param name="source"></param>
    /// <param name="e"></param>
    private void OnSearchDeviceTimerEvent(object source, ElapsedEventArgs e)
    {
        // If Loom has no instance yet, this tick does nothing and the next tick retries with
        // prePortList unchanged.
        if (Loom.Instance == null)
        {
            return;
        }
        // The diff runs inside the callback passed to AddEventOnMainThread, not on the
        // System.Timers thread pool thread that raised this event.
        Loom.Instance.AddEventOnMainThread(() =>
        {
            List<string> curPortList = GetSerialPortList();
            // Only the count decides the branch. For example, going from [COM3] to [COM3, COM5]
            // gives Except = [COM5] and raises (COM5, 0). When the count is unchanged no events
            // fire, even if one port was swapped for another between ticks.
            if (curPortList.Count > prePortList.Count)
            {
                //变多
                List<string> insertPortList = curPortList.Except(prePortList).ToList();
                if (insertPortList != null)
                {
                    for (int i = 0; i < insertPortList.Count; i++)
                    {
                        string port = insertPortList[i];
                        deviceChangeEvent?.Invoke(port, 0);
                        Debug.Log("插入设备:" + port);
                    }
                }
            }
            else if (curPortList.Count != prePortList.Count)
            {
                //变少
                List<string> removePortList = prePortList.Except(curPortList).ToList();
                if (removePortList != null)
                {
                    for (int i = 0; i < removePortList.Count; i++)
                    {
                        string port = removePortList[i];
                        deviceChangeEvent?.Invoke(port, 1);
                        Debug.Log("拔掉设备:" + port);
                    }
                    // Subscribers are told about every removal before any port is closed, so a
                    // handler can still query the port's state for the removed name.
                    for (int i = 0; i < removePortList.Count; i++)
                    {
                        //关闭设备端口
                        string port = removePortList[i];
                        CloseSerialPort(port);
                    }
                }
            }

            //赋值上次的设备列表
            prePortList = curPortList;
        });
    }
    #endregion

    #region ================串口操作方法
    /// <summary>
    /// 获取串口端口列表
    /// </summary>
    /// <returns></returns>
    public List<string> GetSerialPortList()
    {
        List<string> list = new List<string>();
        try
        {
            // Distinct guards against the same name being listed twice. If the call throws, the
            // empty list is returned and logged.
            string[] serialPorts = SerialPort.GetPortNames();
            if (serialPorts != null)
            {
                list = serialPorts.Distinct().ToList();
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("获取串口列表错误:" + ex);
        }
        return list;
    }
    /// <summary>
    /// 打开串口链接
    /// </summary>
    /// <param name="portName"></param>
    /// <param name="baudRate"></param>
    /// <param name="parity"></param>
    /// <param name="dataBits"></param>
    /// <param name="stopbits"></param>
    /// <param name="dtrEnable"></param>
    /// <param name="rtsEnable"></param>
    /// <returns></returns>
    public bool OpenSerialPort(string portName, int baudRate, Parity parity, int dataBits, StopBits stopbits, bool dtrEnable, bool rtsEnable)
    {
        bool res = false;
        try
        {
            // A port that is already registered returns true without being reopened, and the new
            // baud rate and other settings are ignored.
            if (serialPortInfoDic.TryGetValue(portName, out SerialPortInfo spi))
            {
                res = true;
            }
            else
            {
                SerialPort sp = new SerialPort(portName, baudRate, parity, dataBits, stopbits);
                // An 8192-byte driver read buffer leaves room for bursts before the DataManager
                // reads them.
                sp.ReadBufferSize = 8192;
                sp.DtrEnable = dtrEnable;
                sp.RtsEnable = rtsEnable;
                sp.Open();

                DataManager dm = new DataManager(sp);

                spi.deviceId = portName;
                spi.sp = sp;
                spi.dataManager = dm;

                // The entry is added only after Open succeeds. If Open throws, nothing is
                // registered and false is returned.
                bool addRes = serialPortInfoDic.TryAdd(portName, spi);
                Debug.Log("打开设备:" + portName + "  结果:" + addRes);

                res = true;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("打开串口失败:" + ex);
            res = false;
        }
        return res;
    }
    /// <summary>
    /// 关闭串口链接
    /// </summary>
    /// <param name="portName"></param>
    /// <returns></returns>
    public bool CloseSerialPort(string portName)
    {
        bool res = false;
        try
        {
            // TryRemove runs first, so the entry is gone even if disposing the port or the
            // DataManager then throws. Returns false for a name that was never opened.
            if (serialPortInfoDic.TryRemove(portName, out SerialPortInfo spi))
            {
                if (spi.sp != null && spi.sp.IsOpen)
                {
                    spi.sp.Dispose();
                    spi.sp.Close();
                }
                if (spi.dataManager != null)
                {
                    spi.dataManager.Destroy();
                }
                res = true;
                Debug.Log(string.Format("设备:{0}  资源释放成功", portName));
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("设备:{0}  资源释放失败{1}", portName, ex));
        }
        return res;
    }
    /// <summary>
    /// 获取串口连接状态
    /// </summary>
    /// <param name="portName"></param>
    /// <returns></returns>
    public bool GetSerialPortState(string portName)
    {
        bool res = false;
        try
        {
            if (serialPortInfoDic.TryGetValue(portName, out SerialPortInfo spi))
            {
                // Returns false for unknown names. A registered entry whose port has been closed
                // also reads as false.
                res = spi.sp.IsOpen;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("获取串口{0}连接状态错误{1}", portName, ex));
        }
        return res;
    }
    #endregion

    #region ================数据器操作方法
    /// <summary>
    /// 写入字符串发送消息
    /// </summary>
    public bool SendMessage(string portName, int msgType, string msg)
    {
        bool res = false;
        try
        {
            if (serialPortInfoDic.TryGetValue(portName, out SerialPortInfo serialPortInfo) && serialPortInfo.sp != null)
            {
                if (serialPortInfo.sp.IsOpen)
                {
                    if (msg != null)
                    {
                        Debug.Log("发送的消息:" + msg);

                        // msgType 0 treats msg as contiguous hex digit pairs: "F310A1" becomes
                        // three bytes F3, 10, A1. Length/2 drops a trailing odd character. A pair
                        // that is not valid hex throws, and the catch returns false. Any other
                        // msgType writes the text as is.
                        if (msgType == 0)
                        {
                            /*
                             * HEX格式获取消息数组的字节大小
                             * HEX是两两字符组成一个字节  所以除以2是可以的 例如:F3 10 A1
                             */
                            byte[] arry = new byte[msg.Length / 2];
                            //循环将string转换到byte数组中
                            for (int i = 0; i < arry.Length; i++)
                            {
                                arry[i] = Convert.ToByte(msg.Substring(i * 2, 2), 16);
                            }
                            serialPortInfo.sp.Write(arry, 0, arry.Length);
                        }
                        else if (msgType == 1)
                        {
                            //ASCII格式直接写入字符串
                            serialPortInfo.sp.Write(msg);
                        }
                        else
                        {
                            //默认ASCII
                            serialPortInfo.sp.Write(msg);
                        }
                    }
                    else
                    {
                        Debug.LogError("发送的消息:NULL");
                    }
                    // Once the port is open, the method returns true, even for a null msg that was
                    // only logged.
                    res = true;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("发送消息失败:" + msg + "\n" + ex);
        }
        return res;
    }
    /// <summary>
    /// 写入字符串发送消息
    /// </summary>
    public bool SendMessage(string portName, byte[] bytes)
    {
        bool res = false;
        try
        {
            if (serialPortInfoDic.TryGetValue(portName, out SerialPortInfo serialPortInfo) && serialPortInfo.sp != null)
            {
                if (serialPortInfo.sp.IsOpen)
                {
                    if (bytes != null)
                    {
                        StringBuilder stringBuilder = new StringBuilder(bytes.Length * 2);
                        foreach (byte b in bytes)
                        {
                            // The bytes are logged as uppercase hex with no separators; for
                            // example, {0x0A, 0xFF} logs as "0AFF".
                            stringBuilder.Append(b.ToString("X2"));
                        }
                        Debug.Log("发送的消息:" + stringBuilder);
                        serialPortInfo.sp.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        Debug.LogError("发送的消息:NULL");
                    }
                    res = true;
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("发送消息失败:{0}", ex));
        }
        return res;
    }
    /// <summary>
    /// 获取数据管理器
    /// </summary>
    public DataManager GetDataManager(string portName)
    {
        DataManager dataManager = null;
        try
        {
            if (serialPortInfoDic.TryGetValue(portName, out SerialPortInfo serialPortInfo))
            {
                // Returns null when the port is not open here.
                dataManager = serialPortInfo.dataManager;
            }
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("获取DataManager错误:{0}", ex));
        }
        return dataManager;

    }
    #endregion

    #region ================析构资源
    /// <summary>
    /// 析构资源
    /// </summary>
    public bool Destroy()
    {
        bool res = false;
        try
        {
            if (searchDeviceTimer != null)
            {
                searchDeviceTimer.DestroyTimer();
                searchDeviceTimer = null;
            }
            if (deviceChangeEvent != null)
            {
                deviceChangeEvent = null;
            }
            // The keys are copied to a list first, because CloseSerialPort removes entries from
            // the dictionary while this loop runs.
            List<string> portList = serialPortInfoDic.Keys.ToList();
            for (int i = 0; i < portList.Count; i++)
            {
                CloseSerialPort(portList[i]);
            }
            res = true;
        }
        catch (Exception ex)
        {
            Debug.LogError("释放串口资源失败:" + ex);
        }
        return res;
    }
    #endregion
}
