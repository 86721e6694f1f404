/*
 * Drives an OYMotion dexterous hand over a serial port, either from the model's left-hand finger
 * bones or from recorded motions. After OpenSerialPortDevice succeeds, GetProtocolVersion probes
 * hand IDs 0 to 9. A reply parsed by DataManager calls SetOYInfo, which sets isOYDevice and
 * handID; both send paths and GetAllFingerInit require that flag. In real-time mode, Update maps
 * six bone angles through GetMappingPWM into a 25-byte frame closed by an XOR checksum. In record
 * mode, the DriveRecordMotion coroutine plays DexterousHandMotion sequences as hex strings. All
 * traffic goes to curDevice, which the UI sets to the selected open port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;

public class Driver_OY : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the last instance to wake is the one that UIManager_OY and DataManager
    /// reach.
    /// </summary>
    public static Driver_OY Instance;
    public TransformProperty thumb1L;
    public TransformProperty thumb2L;
    public TransformProperty indexFingerL;
    public TransformProperty middleFingerL;
    public TransformProperty ringFingerL;
    public TransformProperty littleFingerL;
    public TransformProperty handL;

    uint count;//数据包序号
    string curDevice = string.Empty;//当前设备
    /// <summary>
    /// Update sends on every modulus-th frame, so the value must not be 0. The default 2 gives 30
    /// sends a second at the 60 fps set in Awake.
    /// </summary>
    int modulus = 2;//数据发送模数
    bool isOYDevice = false;//是否是OYMotion设备
    byte handID;//手设备ID
    DriverModel driverModel = DriverModel.RealTime;//驱动模式 实时模式、录制模式
    bool isShowModel = false;//是否展示模型

    public DexterousHandMotion[] dexterousHandMotions;
    private DexterousHandMotion curDexterousHandMotion;
    private int curMotionIndex = 0;

    private void Awake()
    {
        Instance = this;
        // A 60 fps target makes each modulus chosen in UIManager_OY map to a whole number of sends
        // per second.
        Application.targetFrameRate = 60;
    }

    private void Start()
    {
       
        
    }

    // Update is called once per frame
    void Update()
    {
        // Sends only after a hand has answered the probe and while real-time mode is on; count
        // keeps rising in either case and wraps at uint's limit.
        if (count % modulus == 0 && isOYDevice && driverModel == DriverModel.RealTime)
        {
            SyncMotion_RealTime();
        }
        count += 1;
    }

    public static float ExtractFullRangePitch(Quaternion q)
    {
        float qx = q.x;
        float qy = q.y;
        float qz = q.z;
        float qw = q.w;

        // 按完整的旋转范围计算绕x轴的俯仰角(度)
        float sinPitch = 2.0f * (qw * qx - qy * qz);
        float cosPitch = 1.0f - 2.0f * (qx * qx + qz * qz);

        return Mathf.Atan2(sinPitch, cosPitch) * Mathf.Rad2Deg;
    }

    //打开OYMotion设备
    public bool OpenSerialPortDevice(string portName)
    {
        // 115200 baud, no parity, 8 data bits and one stop bit.
        bool result = Singleton<DorbedexSerialPort>.Instance.OpenSerialPort(portName, 115200, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One, true, false);
        if (result)
        {
            // The probe's ten sends end about 1.2 s after opening, ahead of the 1.5 s position
            // request. That request only sends if isOYDevice is already true and otherwise logs a
            // warning.
            Invoke("GetProtocolVersion", 0.2f);
            Invoke("GetAllFingerInit", 1.5f);
        }
        return result;
    }

    //关闭OYMotion设备
    public bool CloseSerialPortDevice(string portName)
    {
        // Cancelled so that neither scheduled call fires after the port is closed.
        CancelInvoke("GetProtocolVersion");
        CancelInvoke("GetAllFingerInit");
        return Singleton<DorbedexSerialPort>.Instance.CloseSerialPort(portName);
    }

    //数据包帧格式 0x55 AA ID LEN Flag1 Flag2 Data Checksum
    public void SyncMotion_RealTime()
    {
        // Layout: 55 AA, handID, LEN 0x01, Flag1 0x51, Flag2 0x12 (18 data bytes), then six groups
        // of low byte, high byte and 0xFF, with the checksum at index 24.
        byte[] buffer = new byte[25];
        buffer[0] = 0x55;
        buffer[1] = 0xAA;
        buffer[2] = handID;
        buffer[3] = 0x01;
        buffer[4] = 0x51;//Flag1 (bit7 = 0, bit0-6 = 0x51)
        buffer[5] = 0x12;//Flag2

        //第2指
        var dataLE = SplitShort((short)GetMappingPWM(0, 0, thumb2L));
        buffer[6] = dataLE.Item2;//低8位
        buffer[7] = dataLE.Item1;//高8位
        buffer[8] = 0xFF;
        //第3指
        var dataLE1 = SplitShort((short)GetMappingPWM(0, 1, indexFingerL));
        buffer[9] = dataLE1.Item2;
        buffer[10] = dataLE1.Item1;
        buffer[11] = 0xFF;
        //第4指
        var dataLE2 = SplitShort((short)GetMappingPWM(0, 2, middleFingerL));
        buffer[12] = dataLE2.Item2;
        buffer[13] = dataLE2.Item1;
        buffer[14] = 0xFF;
        //第5指
        var dataLE3 = SplitShort((short)GetMappingPWM(0, 3, ringFingerL));
        buffer[15] = dataLE3.Item2;
        buffer[16] = dataLE3.Item1;
        buffer[17] = 0xFF;
        //第6指
        var dataLE4 = SplitShort((short)GetMappingPWM(0, 4, littleFingerL));
        buffer[18] = dataLE4.Item2;
        buffer[19] = dataLE4.Item1;
        buffer[20] = 0xFF;
        //第1指
        var dataLE5 = SplitShort((short)GetMappingPWM(0, 5, thumb1L));
        buffer[21] = dataLE5.Item2;
        buffer[22] = dataLE5.Item1;
        buffer[23] = 0xFF;
        //校验码
        buffer[24] = CalculateLRC(buffer, 18);
        Singleton<DorbedexSerialPort>.Instance.SendMessage(curDevice, buffer); 
    }

    /// <summary>
    /// 运行录制帧
    /// </summary>
    /// <param name="dexterousHandMotion"></param>
    /// <param name="loopCount"></param>
    public void SetRecordMotion(DexterousHandMotion dexterousHandMotion, int loopCount)
    {   
        // Playing a single motion turns auto-show off, so the coroutine stops after its sequences
        // instead of moving on through dexterousHandMotions.
        curDexterousHandMotion = dexterousHandMotion;
        isShowModel = false;
        //移除所有线程
        StopAllCoroutines();
        //启动线程
        StartCoroutine(DriveRecordMotion());
    }

    IEnumerator DriveRecordMotion() {
        
            if (curDexterousHandMotion != null)
            {
                // Both conditions are checked once at the start; later, SetDriverModel(RealTime)
                // stops the coroutine itself.
                if (!isOYDevice)
                {
                    Debug.Log("不是oy设备");
                    yield break;
                }
                if (driverModel != DriverModel.Record)
                {
                    Debug.Log("不是录制模式");
                    yield break;
                }
                Debug.Log("开始指令:" + curDexterousHandMotion.title);
                for (int motionIndex = 0; motionIndex < curDexterousHandMotion.motionSequences.Length; motionIndex++)
                {
                    MotionSequences motion = curDexterousHandMotion.motionSequences[motionIndex];
                    //先延时
                    yield return new WaitForSeconds(motion.delay / 1000.0f);
                    string hexString = string.Empty;
                    hexString += "55AA";
                    hexString += handID.ToString("X2");
                    hexString += "01";//长度
                    // Flag1 0x4F and Flag2 0x12 (18 data bytes); the 01 above fills the LEN byte.
                    hexString += "4F";
                    hexString += "12";

                    // Each entry adds a four-digit position and a two-digit speed, both passed
                    // through Common.BigSmallConvert, so each finger takes three bytes.
                    for (int i = 0; i < motion.position.Count; i++)
                    {
                        Debug.Log(string.Format("10进制:{0}  16进制:{1}  16进制:{2}", motion.position[i], motion.position[i].ToString("X4"), Common.BigSmallConvert(motion.position[i].ToString("X4"))));
                        hexString += Common.BigSmallConvert(motion.position[i].ToString("X4"));
                        hexString += Common.BigSmallConvert(motion.speed[i].ToString("X2"));
                    }
                    // 0x12 makes the checksum cover 22 bytes after 55 AA. motion.position
                    // therefore needs at least six entries, or the parsed byte array is too short
                    // for the XOR loop.
                    string jyCode = CalculateLRC(hexString, 0x12);
                    hexString += jyCode;
                    Singleton<DorbedexSerialPort>.Instance.SendMessage(curDevice, 0, hexString);
                }
                //显示完成延时
                if (isShowModel)
                {
                    yield return new WaitForSeconds(2.0f);
                    curMotionIndex += 1;
                    if (curMotionIndex >= dexterousHandMotions.Length)
                    {
                        curMotionIndex = 0;
                    }
                    curDexterousHandMotion = dexterousHandMotions[curMotionIndex];
                    //移除所有线程
                    StopAllCoroutines();
                    //启动线程
                    StartCoroutine(DriveRecordMotion());
                }
                Debug.Log("结束指令:" + curDexterousHandMotion.title);

            }
            else
            {
                Debug.Log("MotionSequences==null");
            }
    }

    /// <summary>
    /// 骨骼角度映射pwm值
    /// </summary>
    /// <param name="type">0代表OYMotion</param>
    /// <param name="index">TransformProperty类型：拇指1，拇指2，食指，中指，无名指，小指</param>
    /// <returns></returns>
    public int GetMappingPWM(int type, int index, TransformProperty transformProperty)
    {
        // -1 is returned for an unknown index or for any type other than 0.
        int value = -1;
        Vector3 vector3 = transformProperty.GetEulerAngle();
        if (type == 0)
        {
            // Index 0 (thumb2) uses the y angle clamped to -5..12. y = 12 gives 33.54, times 100 =
            // 3354; each degree below 12 lowers the value by 2.24764 before scaling.
            if (index == 0)
            {
                float valueZ = vector3.y;
                if (valueZ > 12.0f)
                {
                    valueZ = 12.0f;
                }
                if (valueZ < -5.0f)
                {
                    valueZ = -5.0f;
                }
                valueZ = 33.54f + (valueZ - 12) * 2.24764f;
                valueZ *= 100.0f;
                value = (int)valueZ;
            }
            else if (index == 1)
            {
                // Indices 1 to 4 (index to little finger) use z clamped to 0..80 on a falling
                // line. For index 1, z = 0 gives 173.83 and z = 80 gives 173.83 - 73.36 = 100.47,
                // so about 17383 down to 10047 after scaling.
                float valueZ = vector3.z;
                if (valueZ > 80.0f)
                {
                    valueZ = 80.0f;
                }
                if (valueZ < 0.0f)
                {
                    valueZ = 0.0f;
                }
                valueZ = 173.83f - valueZ * 0.917f;
                valueZ *= 100.0f;
                value = (int)valueZ;
            }
            else if (index == 2)
            {
                float valueZ = vector3.z;
                if (valueZ > 80.0f)
                {
                    valueZ = 80.0f;
                }
                if (valueZ < 0.0f)
                {
                    valueZ = 0.0f;
                }
                valueZ = 171.68f - valueZ * 0.9135f;
                valueZ *= 100.0f;
                value = (int)valueZ;
            }
            else if (index == 3)
            {
                float valueZ = vector3.z;
                if (valueZ > 80.0f)
                {
                    valueZ = 80.0f;
                }
                if (valueZ < 0.0f)
                {
                    valueZ = 0.0f;
                }
                valueZ = 172.1f - valueZ * 0.8985f;
                valueZ *= 100.0f;
                value = (int)valueZ;
            }
            else if (index == 4)
            {
                float valueZ = vector3.z;
                if (valueZ > 80.0f)
                {
                    valueZ = 80.0f;
                }
                if (valueZ < 0.0f)
                {
                    valueZ = 0.0f;
                }
                valueZ = 174.71f - valueZ * 0.9475f;
                valueZ *= 100.0f;
                value = (int)valueZ;
            }
            else if (index == 5)
            {
                // Index 5 (thumb1) uses y clamped to -8..0. y = 0 gives 1.0 and y = -8 gives 1 +
                // 88.84 = 89.84, so about 100 up to 8984 after scaling.
                float valueZ = vector3.y;
                if (valueZ > 0.0f)
                {
                    valueZ = 0.0f;
                }
                if (valueZ < -8.0f)
                {
                    valueZ = -8.0f;
                }
                valueZ = 1.0f - valueZ * 11.105f;
                valueZ *= 100.0f;
                value = (int)valueZ;
            }
            else
            {
                Debug.LogError(string.Format("1未知类型:{0}", index));
            }
        }
        else if (type != 1)
        {
            Debug.Log(string.Format("2未知类型:{0}", type));
        }
        return value;
    }

    /// <summary>
    /// 设置串口
    /// </summary>
    /// <param name="curDev"></param>
    public void SetCurDevice(string curDev)
    {
        // An empty name clears the target device.
        this.curDevice = curDev;
    }

    /// <summary>
    /// 设置模数
    /// </summary>
    public void SetModulus(int tarValue)
    {
        this.modulus = tarValue;
        Debug.Log("模数:" + tarValue.ToString());
    }
    /// <summary>
    /// 设置驱动模式
    /// </summary>
    public void SetDriverModel(DriverModel driverModel)
    {
        // Leaving record mode stops any playing motion and auto-show. Switching to Record only
        // changes the flag, and the check in Update then stops real-time sending.
        this.driverModel = driverModel;
        if (driverModel == DriverModel.RealTime)
        {
            StopAllCoroutines();
            isShowModel = false;
        }
    }
    /// <summary>
    /// 设置是否显示模型
    /// </summary>
    /// <param name="isOn"></param>
    public void SetShowModel(bool isOn)
    {
        // Acts only in record mode and starts again from the first motion; dexterousHandMotions
        // must have at least one entry.
        if (driverModel == DriverModel.Record)
        {
            isShowModel = isOn;
            curMotionIndex = 0;
            curDexterousHandMotion = dexterousHandMotions[curMotionIndex];
            //移除所有线程
            StopAllCoroutines();
            //启动线程
            StartCoroutine(DriveRecordMotion());
        }
    }

    public (byte, byte) SplitShort(short value)
    {
        byte low = (byte)(value & 0xFF); // 低字节
        byte high = (byte)((value >> 8) & 0xFF); // 高字节

        // Returned as (high, low); callers write Item2 first, which sends the value little-endian.
        return (high, low);
    }

    //拆分short成小端或大端
    private byte SplitShort(short value, int type)
    {
        byte low = (byte)(value & 0xFF); // 低字节
        byte high = (byte)((value >> 8) & 0xFF); // 高字节
        // type 0 returns the low byte; any other value returns the high byte.
        if (type == 0)
        {
            return low;
        }
        return high;
    }

    //获取协议版本
    public void GetProtocolVersion()
    {
        Debug.Log("扫描设备");
        // Seven bytes: 55 AA, ID, LEN 0x01, Flag1 0x00, Flag2 0x00 and a checksum at index 6.
        byte[] command = new byte[7];
        command[0] = 0x55;//帧头
        command[1] = 0xAA;//帧头
        command[2] = 0x00;//灵巧手ID
        command[3] = 0x01;//数据段长度
        command[4] = 0x00;//Flag1 bit7 = 0
        command[5] = 0x00;
        // Runs as a thread-pool task so the ten 100 ms waits do not block Unity's main thread;
        // nothing is sent if curDevice has no DataManager.
        Task.Run(() =>
        {
            DataManager dataManager = Singleton<DorbedexSerialPort>.Instance.GetDataManager(curDevice);
            if (dataManager != null)
            {
                dataManager.isOYDevice = false;
                for (int i = 0; i < 10; i++)
                {
                    // The ID changes on each pass, so the checksum is recomputed. With dataLen 0
                    // it XORs bytes 2..5; for example, ID 3 gives 03^01^00^00 = 0x02.
                    command[2] = (byte)i;
                    command[6] = CalculateLRC(command, 0);
                    // The DataManager flag is cleared before every send, so only a reply processed
                    // afterwards sets it again.
                    dataManager.isOYDevice = false;
                    //发送获取协议版本指令
                    string sendHex = ByteToHex(command);
                    Singleton<DorbedexSerialPort>.Instance.SendMessage(curDevice, 0, sendHex);
                    System.Threading.Thread.Sleep(100);
                }
            }

        });
    }

    /// <summary>
    /// 设置OYMotion类型
    /// </summary>
    /// <param name="isOYDevice"></param>
    public void SetOYInfo(bool isOYDevice, string handID_Hex)
    {
        this.isOYDevice = isOYDevice;
        // Convert.ToByte with base 16 throws if the pair is not valid hex.
        handID = Convert.ToByte(handID_Hex, 16);
        Debug.Log("灵巧手ID:" + handID.ToString());
    }

    //获取所有手指绝对位置
    public void GetAllFingerInit()
    {
        Debug.Log("获取手指绝对位置限制值");
        if (isOYDevice)
        {
            // Eight bytes: header, handID, LEN 0x01, Flag1 0x09, Flag2 0x01, one data byte 0, and
            // a checksum over indices 2..6 (dataLen 1).
            byte[] buffer = new byte[8];
            buffer[0] = 0x55;//帧头
            buffer[1] = 0xAA;//帧头
            buffer[2] = handID;
            buffer[3] = 0x01;
            buffer[4] = 0x09;

            buffer[5] = 0x01;
            buffer[6] = 0;
            buffer[7] = CalculateLRC(buffer, 1);
            string sendHex = ByteToHex(buffer);
            Singleton<DorbedexSerialPort>.Instance.SendMessage(curDevice, 0, sendHex);
        }
        else
        {
            Debug.LogWarning("不是OY设备");
        }

    }

    /// <summary>
    /// 获取两个旋转状态之间的轴向角度
    /// </summary>
    /// <returns></returns>
    public float GetPitchDifference(Quaternion fromRotation, Quaternion toRotation)
    {
        // 计算旋转的差异四元数
        Quaternion rotationDifference = toRotation * Quaternion.Inverse(fromRotation);

        // 将差异四元数转换为旋转轴和角度
        rotationDifference.ToAngleAxis(out float angle, out Vector3 axis);

        // 假设 fromRotation 是一个旋转，其中 forward 是局部空间中的向前方向
        Vector3 forwardInLocalSpace = fromRotation * Vector3.right;

        // 计算旋转轴在 fromRotation 空间中的向前分量
        float forwardComponent = Vector3.Dot(axis.normalized, forwardInLocalSpace);

        // 绕向前轴的角度
        float anglea = angle * forwardComponent;
        if (anglea < -180)
        {
            anglea += 360;
        }
        if (anglea > 180)
        {
            anglea -= 360;
        }
        return anglea;
    }

    public byte CalculateLRC(byte[] buf, byte dataLen)
    {
        byte checksum = 0;
        uint dataStartIndex = 4;
        // XORs 4 + dataLen bytes starting at index 2, skipping the 55 AA header: ID, LEN, Flag1,
        // Flag2 and dataLen data bytes. buf must hold at least 6 + dataLen bytes.
        for (int i = 0; i < dataStartIndex + dataLen; i++)
        {
            checksum ^= buf[2 + i];
        }
        return checksum;
    }

    public string CalculateLRC(string hex, byte dataLen)
    {
        if (hex == null)
        {
            return null;
        }
        // Each pair of characters becomes one byte, and an odd trailing character is dropped. The
        // XOR covers the same range as the byte overload, and the result is returned as two
        // uppercase hex digits.
        byte[] bytes = new byte[hex.Length / 2];
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        }

        byte checksum = 0;
        uint dataStartIndex = 4;
        for (int i = 0; i < dataStartIndex + dataLen; i++)
        {
            checksum ^= bytes[2 + i];
        }
        return checksum.ToString("X2");
    }

    /// <summary>
    /// 字节数组转16进制字符串
    /// </summary>
    /// <param name="buffer"></param>
    /// <returns></returns>
    public string ByteToHex(byte[] buffer)
    {
        // Two uppercase digits per byte, the same form DataManager produces and the string
        // overload of CalculateLRC parses.
        StringBuilder sb = new StringBuilder(buffer.Length * 2);
        foreach (byte b in buffer)
        {
            sb.Append(b.ToString("X2"));
        }
        return sb.ToString();
    }

    private void OnApplicationQuit()
    {
        Singleton<DorbedexSerialPort>.Instance.Destroy();
    }

    private void OnDestroy()
    {
        
    }
}
