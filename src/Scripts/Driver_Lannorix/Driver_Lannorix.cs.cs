/*
 * Streams a right hand's pose to a serial servo controller. On every second frame, seven
 * TransformProperty joints are mapped to pulse widths between 500 and 2500, built into one ASCII
 * command string and sent to the port set by SetCurDevice. Awake fixes the frame rate at 60 and
 * publishes Instance, which the UI uses to open and close ports, restart the controller, choose
 * the target port and switch wrist output on or off. All serial work goes through the
 * DorbedexSerialPort singleton, which is torn down when the application quits.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net.Sockets;
using UnityEngine;

public class Driver_Lannorix : MonoBehaviour
{
    public static Driver_Lannorix Instance;

    private string curDevice = string.Empty;

    /// <summary>
    /// Not read or written anywhere in this class.
    /// </summary>
    private Dictionary<int, int> pwmDic = new Dictionary<int, int>();

    public TransformProperty thumb1R;
    public TransformProperty thumb2R;
    public TransformProperty indexFingerR;
    public TransformProperty middleFingerR;
    public TransformProperty ringFingerR;
    public TransformProperty littleFingerR;
    public TransformProperty handR;

    /// <summary>
    /// Frame counter that spaces out sends. Because a uint wraps at an even number, 2^32, the
    /// every-other-frame rhythm survives the wrap.
    /// </summary>
    private uint count = 0;
    private bool isUseHandRotationR = false;

    #region Unity event functions

    void Awake()
    {
        Instance = this;

        //设置帧率60
        Application.targetFrameRate = 60;
    }

    void Start()
    {

    }

    void Update()
    {
        // With targetFrameRate 60, this sends about 30 commands per second.
        if (count % 2 == 0)
        {
            SyncMotion();
        }
        count++;
    }
    #endregion

    /// <summary>
    /// Gives the rotation about the local x axis across the full -180..180 range. For a pure x
    /// rotation of θ, sinPitch = sin θ and cosPitch = cos θ, so 120° returns 120 and the identity
    /// returns 0.
    /// </summary>
    public static float ExtractFullRangePitch(Quaternion q)
    {
        var x = q.x; var y = q.y; var z = q.z; var w = q.w;
        float sinPitch = 2f * (w * x - y * z);
        float cosPitch = 1f - 2f * (x * x + z * z);
        return Mathf.Atan2(sinPitch, cosPitch) * Mathf.Rad2Deg;
    }
    public bool OpenSerialPortDevice(string portName)
    {
        // The controller is opened at 115200 baud, 8 data bits, no parity, 1 stop bit, with DTR
        // and RTS off.
        return DorbedexSerialPort.Instance.OpenSerialPort(portName, 115200, Parity.None, 8, StopBits.One, false, false);
    }
    public bool CloseSerialPortDevice(string portName)
    {
        return DorbedexSerialPort.Instance.CloseSerialPort(portName);
    }
    /// <summary>
    /// 重启控制器
    /// </summary>
    /// <returns></returns>
    public bool RestartController(string portName)
    {
        bool res = false;
        try
        {
            // Sent as plain ASCII, using msgType 1.
            string msg = "$RST!";
            res = DorbedexSerialPort.Instance.SendMessage(portName, 1, msg);
        }
        catch (Exception ex)
        {
            Debug.LogError(string.Format("设备:{0}  重启控制器失败:{1}", portName, ex));
        }
        return res;
    }


    public void SyncMotion()
    {
        string orderStr = "{";
        string thumb1Str = string.Empty;
        string thumb2Str = string.Empty;
        string indexStr = string.Empty;
        string middleStr = string.Empty;
        string ringStr = string.Empty;
        string littleStr = string.Empty;
        string handStr = string.Empty;

        thumb1Str = "#000";
        // Each segment reads "#" + channel + "P" + a four-digit pulse + "T" + a four-digit time,
        // for example "#000P1500T0300!". The thumbs use 0300 and the other channels use 0100.
        thumb1Str += "P" + GetMappingPWM(1, 0, thumb1R).ToString("D4");
        thumb1Str += "T0300!";

        thumb2Str = "#001";
        thumb2Str += "P" + GetMappingPWM(1, 1, thumb2R).ToString("D4");
        thumb2Str += "T0300!";

        indexStr = "#002";
        indexStr += "P" + GetMappingPWM(1, 2, indexFingerR).ToString("D4");
        indexStr += "T0100!";

        middleStr = "#003";
        middleStr += "P" + GetMappingPWM(1, 3, middleFingerR).ToString("D4");
        middleStr += "T0100!";

        ringStr = "#004";
        ringStr += "P" + GetMappingPWM(1, 4, ringFingerR).ToString("D4");
        ringStr += "T0100!";

        littleStr = "#005";
        littleStr += "P" + GetMappingPWM(1, 5, littleFingerR).ToString("D4");
        littleStr += "T0100!";

        handStr = "#006";
        handStr += "P" + GetMappingPWM(1, 6, handR).ToString("D4");
        handStr += "T0100!";


        // The channel order on the wire is index, middle, ring, little, thumb 1, thumb 2, and then
        // the wrist (channel 006) only when the toggle is on.
        orderStr += indexStr;
        orderStr += middleStr;
        orderStr += ringStr;
        orderStr += littleStr;
        orderStr += thumb1Str;
        orderStr += thumb2Str;
        if (isUseHandRotationR)
            orderStr += handStr;
        orderStr += "}";

        // When curDevice is empty or not open, SendMessage finds no port and the frame is dropped.
        DorbedexSerialPort.Instance.SendMessage(curDevice, 1, orderStr);
    }

    public int GetMappingPWM(int type, int index, TransformProperty transformProperty)
    {
        // Stays -1 when type is not 1 or index is outside 0..6. Only type 1 is mapped.
        int pwm = -1;
        // This is read for every index, so a null transformProperty throws even for thumb and
        // wrist indexes that do not use it.
        Vector3 eulerAngle = transformProperty.GetEulerAngle();

        if (type == 0)
        {
        }
        else if (type == 1)
        {
            if (index == 0)
            {
                // The thumb indexes ignore the transformProperty argument. They measure the angle
                // between the hand's and the thumb's right axes, clamped to 15..35: 15°→2500,
                // 25°→1500, 35°→500.
                float angle = Vector3.Angle(handR.transform.right, thumb1R.transform.right);
                if (angle > 35)
                {
                    angle = 35;
                }
                if (angle < 15)
                {
                    angle = 15;
                }
                angle = 2500 - (angle - 15) * 100;
                pwm = (int)angle;
            }
            else if (index == 1)
            {
                float angle = Vector3.Angle(handR.transform.right, thumb2R.transform.right);
                if (angle > 35)
                {
                    angle = 35;
                }
                if (angle < 15)
                {
                    angle = 15;
                }
                angle = 2500 - (angle - 15) * 100;
                pwm = (int)angle;
            }
            else if (index == 2)
            {
                // This reads the cached Inspector z angle clamped to -80..0. Index and ring map
                // 0→500, -40→1500, -80→2500. Middle and little use 2500 - 25·|angle|, the reverse
                // direction.
                float angle = eulerAngle.z;
                if (angle > 0)
                {
                    angle = 0;
                }
                if (angle < -80)
                {
                    angle = -80;
                }
                angle = Math.Abs(angle);
                angle = 500 + angle * 25;
                pwm = (int)angle;
            }
            else if (index == 3)
            {
                float angle = eulerAngle.z;
                if (angle > 0)
                {
                    angle = 0;
                }
                if (angle < -80)
                {
                    angle = -80;
                }
                angle = Math.Abs(angle);
                angle = 2500 - angle * 25;
                pwm = (int)angle;
            }
            else if (index == 4)
            {
                float angle = eulerAngle.z;
                if (angle > 0)
                {
                    angle = 0;
                }
                if (angle < -80)
                {
                    angle = -80;
                }
                angle = Math.Abs(angle);
                angle = 500 + angle * 25;
                pwm = (int)angle;
            }
            else if (index == 5)
            {
                float angle = eulerAngle.z;
                if (angle > 0)
                {
                    angle = 0;
                }
                if (angle < -80)
                {
                    angle = -80;
                }
                angle = Math.Abs(angle);
                angle = 2500 - angle * 25;
                pwm = (int)angle;
            }
            else if (index == 6)
            {
                // The wrist pitch is clamped to -170..-10 and mapped linearly: -10→2500, -90→1500,
                // -170→500.
                float angle = ExtractFullRangePitch(transformProperty.transform.rotation);
                if (angle > -10)
                {
                    angle = -10;
                }
                if (angle < -170)
                {
                    angle = -170;
                }
                angle = 2500 + (angle + 10) * 12.5f;
                pwm = (int)angle;
            }
            else
            {
                Debug.LogError(string.Format("1未知类型:{0}", index));
            }
        }
        else
        {
            Debug.Log(string.Format("2未知类型:{0}", type));
        }
        return pwm;
    }

    public void SetCurDevice(string curDev)
    {
        // Set by the UI to the selected port when it is open, and to empty otherwise.
        curDevice = curDev;
    }
    public void SetHandRotationToggle(bool isOn)
    {
        isUseHandRotationR = isOn;
    }

    #region Utility function
    public static float GetPitchDifference(Quaternion fromRotation, Quaternion toRotation)
    {
        // The delta rotation is projected onto fromRotation's right axis to get a signed pitch,
        // then wrapped to -180..180. For example, from the identity to a 30° rotation about x, the
        // axis is (1,0,0), the dot product is 1, and the result is 30.
        Quaternion deltaRotation = toRotation * Quaternion.Inverse(fromRotation);
        Vector3 axis;
        float angle;
        deltaRotation.ToAngleAxis(out angle, out axis);
        Vector3 forwardAxis = fromRotation * Vector3.right;
        float dotProduct = Vector3.Dot(axis.normalized, forwardAxis);
        float pitchChange = angle * dotProduct;
        if (pitchChange < -180)
        {
            pitchChange += 360;
        }
        if (pitchChange > 180)
        {
            pitchChange -= 360;
        }
        return pitchChange;
    }

    #endregion

    private void OnApplicationQuit()
    {
        // Closes every serial port and stops the scan timer when the app exits.
        DorbedexSerialPort.Instance.Destroy();
    }
    private void OnDestroy()
    {
    }
}
