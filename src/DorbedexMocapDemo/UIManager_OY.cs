/*
 * Connects the control panel to two outputs: TCP broadcasting through MotionSourceManager and the
 * serial hand device through Driver_OY. The COM dropdown follows DorbedexSerialPort's
 * deviceChangeEvent. Every change of selection or connection ends in RefreshComPortBtnText, which
 * also tells Driver_OY which open port is current. The frame-rate, drive-mode and auto-show
 * controls forward straight to Driver_OY. Status messages go through ShowLog, which shows one at a
 * time and queues the rest.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;

public class UIManager_OY : MonoBehaviour
{

    //总面板
    public GameObject totalPanel;
    public MotionSourceManager sourceManager;

    [Header("socket广播")]
    //输入框
    public InputField serverIpInputField;
    public InputField serverPortInputField;
    //连接按钮
    public Button socketConnectBtn;

    [Header("串口设备")]
    //功能面板
    public Dropdown comDropdown;//串口下拉框
    public Button portConnectBtn;
    private Text portConnectBtnText;
    public Dropdown frameRateDropdown;//帧速率
    public Dropdown driverModelDropdown;//驱动模式
    public Button autoShowBtn;//录制模式下的自动展示指令

    //tips
    public Text tipsText;

    private ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();

    private void Start()
    {
        socketConnectBtn.onClick.AddListener(SocketConnectBtnEvent);
        portConnectBtn.onClick.AddListener(PortConnectBtnEvent);
        // The button label must be a Text on the button's first child.
        portConnectBtnText = portConnectBtn.transform.GetChild(0).GetComponent<Text>();
        //串口列表值改变事件
        comDropdown.onValueChanged.AddListener(OnComDropdownValueChangeEvent);
        //帧速率
        frameRateDropdown.onValueChanged.AddListener(OnFrameRateDropdownValueChangeEvent);
        //驱动模式
        driverModelDropdown.onValueChanged.AddListener(OnDriverModelChangeEvent);
        //自动展示事件
        autoShowBtn.onClick.AddListener(OnAutoShowBtnEvent);
        //监听设备变化
        Singleton<DorbedexSerialPort>.Instance.deviceChangeEvent += RefreshComList;
    }

    private void Update()
    {
        // H toggles the whole panel on and off.
        if (Input.GetKeyDown(KeyCode.H))
        {
            if (totalPanel.activeInHierarchy)
            {
                totalPanel.SetActive(false);
            }
            else
            {
                totalPanel.SetActive(true);
            }
        }
    }

    //连接
    private void SocketConnectBtnEvent()
    {
        string curIp = serverIpInputField.text;
        string curPort = serverPortInputField.text;
        // Both fields must be non-empty and then pass Common's checks before anything on
        // sourceManager is changed.
        if (curIp.Length > 0 && curPort.Length > 0)
        {
            if (!Common.IsValidIpAddress(curIp) || !Common.IsValidPort(curPort))
            {
                ShowLog("请输入正确的ip和端口号");
                return;
            }
            sourceManager.server_ip = curIp;
            sourceManager.server_port = curPort;
            string localIp = Common.GetLocalIP("192");
            sourceManager.client_ip = localIp;
            string curLocalPort = string.Empty;
            // Up to five random local ports in 2000..59999 are tried, since Random.Range's int
            // upper bound is exclusive. If all five are taken, client_port keeps its previous
            // value and the log shows an empty client port.
            for (int i = 0; i < 5; i++)
            {
                int tarPort = UnityEngine.Random.Range(2000, 60000);
                if (Common.IsPortAvailable(tarPort, ProtocolType.Tcp))
                {
                    curLocalPort = tarPort.ToString();
                    sourceManager.client_port = curLocalPort;
                    break;
                }
            }
            Debug.Log("serverIp:" + curIp + "  serverPort:" + curPort + "  clientIp:" + localIp + "  clientPort:" + curLocalPort);
            if (sourceManager.Connect(SocketType.TCP) == ConnectSocketResult.SUCCESS)
            {
                ShowLog("MS数据广播(TCP)连接成功");
            }
            else
            {
                ShowLog("MS数据广播(TCP)连接失败");
            }
        }
        else
        {
            ShowLog("请输入ip和端口号");
        }

    }

    //与设备连接
    private void PortConnectBtnEvent()
    {
        // With no ports listed nothing is toggled, but the button text is still refreshed.
        if (comDropdown.options.Count > 0)
        {
            int curValue = comDropdown.value;
            string serialPortName = comDropdown.options[curValue].text;
            // The same button opens or closes: an open port is closed and a closed one is opened.
            if (Singleton<DorbedexSerialPort>.Instance.GetSerialPortState(serialPortName))
            {
                if (Driver_OY.Instance.CloseSerialPortDevice(serialPortName))
                {
                    ShowLog("关闭设备成功");
                }
                else
                {
                    ShowLog("关闭设备失败");
                }
            }
            else
            {
                if (Driver_OY.Instance.OpenSerialPortDevice(serialPortName))
                {
                    ShowLog("打开设备成功");
                }
                else
                {
                    ShowLog("打开设备失败，可能被占用");
                }
            }
        }

        //刷新com端口按钮文本
        RefreshComPortBtnText();
    }

    private void RefreshComList(string portName, int type)
    {
        if (type == 0)
        {
            //新增
            Dropdown.OptionData optionData = new Dropdown.OptionData();
            optionData.text = portName;
            comDropdown.options.Add(optionData);
        }
        else if (type == 1)
        {
            //移除
            int curRemoveIndex = -1;
            // There is no break, so if a name appears twice the last match is removed.
            for (int i = 0; i < comDropdown.options.Count; i++)
            {
                if (comDropdown.options[i].text == portName)
                {
                    curRemoveIndex = i;
                }
            }
            if (curRemoveIndex != -1)
            {
                //移除选中项或其前面的项时,选中项前移,避免下标越界
                if (curRemoveIndex <= comDropdown.value && comDropdown.value > 0)
                {
                    comDropdown.value -= 1;
                }
                comDropdown.options.Remove(comDropdown.options[curRemoveIndex]);
            }
        }
        //刷新下拉框显示
        RefreshComDropdownText();
        //刷新com端口按钮文本
        RefreshComPortBtnText();
    }

    //串口列表值改变事件
    private void OnComDropdownValueChangeEvent(int curValue)
    {
        Debug.Log("串口列表值改变事件:" + curValue);
        string serialPortName = comDropdown.options[curValue].text;
        if (Singleton<DorbedexSerialPort>.Instance.GetSerialPortState(serialPortName))
        {
            portConnectBtnText.text = "断开连接";
        }
        else
        {
            portConnectBtnText.text = "连接设备";
        }
        RefreshComDropdownText();
        // RefreshComPortBtnText rewrites the label again and also updates Driver_OY's current
        // device.
        RefreshComPortBtnText();

    }

    //刷新COM端口按钮文本
    private void RefreshComPortBtnText()
    {
        if (comDropdown.options.Count > 0)
        {
            int curValue = comDropdown.value;
            string serialPortName = comDropdown.options[curValue].text;
            if (Singleton<DorbedexSerialPort>.Instance.GetSerialPortState(serialPortName))
            {
                portConnectBtnText.text = "断开连接";
                //设置当前设备
                Driver_OY.Instance.SetCurDevice(serialPortName);
            }
            else
            {
                portConnectBtnText.text = "连接设备";
                //设置当前设备
                Driver_OY.Instance.SetCurDevice(string.Empty);
            }
        }
        else
        {
            portConnectBtnText.text = "连接设备";
            //设置当前设备
            Driver_OY.Instance.SetCurDevice(string.Empty);
        }
    }

    //刷新com下列框显示文本
    private void RefreshComDropdownText()
    {
        if (comDropdown.options.Count > 0)
        {
            int curValue = comDropdown.value;
            comDropdown.captionText.text = comDropdown.options[curValue].text;
        }
        else
        {
            comDropdown.captionText.text = "";
        }
    }

    //帧速率变化回调
    private void OnFrameRateDropdownValueChangeEvent(int curValue)
    {
        // Driver_OY targets 60 frames per second and sends when its frame count is a multiple of
        // the modulus, so modulus = 60 / Hz. Example: "20" gives 3, one send every third frame.
        // Any unlisted text falls back to 60, about 1 Hz.
        string curFrameHZ = frameRateDropdown.options[curValue].text;
        if (curFrameHZ == "1")
        {
            Driver_OY.Instance.SetModulus(60);
            return;
        }
        if (curFrameHZ == "5")
        {
            Driver_OY.Instance.SetModulus(12);
            return;
        }
        if (curFrameHZ == "10")
        {
            Driver_OY.Instance.SetModulus(6);
            return;
        }
        if (curFrameHZ == "20")
        {
            Driver_OY.Instance.SetModulus(3);
            return;
        }
        if (curFrameHZ == "30")
        {
            Driver_OY.Instance.SetModulus(2);
            return;
        }
        if (curFrameHZ == "60")
        {
            Driver_OY.Instance.SetModulus(1);
            return;
        }
        Driver_OY.Instance.SetModulus(60);
    }

    //驱动模式回调
    private void OnDriverModelChangeEvent(int curValue)
    {
        // Dropdown index 0 is real-time and 1 is record; other indices leave the mode unchanged.
        if (curValue == 0)
        {
            Driver_OY.Instance.SetDriverModel(DriverModel.RealTime);
        }
        else if (curValue == 1)
        {
            Driver_OY.Instance.SetDriverModel(DriverModel.Record);
        }
    }

    //自动展示指令
    private void OnAutoShowBtnEvent()
    {
        // Has an effect only while Driver_OY is in record mode.
        Driver_OY.Instance.SetShowModel(true);
    }

    public void ShowLog(string log)
    {
        // While a tip is on screen, new messages wait in logQueue. HideLog shows the next one
        // after each two-second display, so three quick calls take about six seconds to show.
        if (tipsText.gameObject.activeInHierarchy)
        {
            logQueue.Enqueue(log);
            return;
        }
        tipsText.gameObject.SetActive(true);
        tipsText.text = log;
        Invoke("HideLog", 2.0f);
    }


    /// <summary>
    /// Called by Invoke from ShowLog; calling ShowLog with a queued message starts the next
    /// two-second cycle, until the queue is empty.
    /// </summary>
    private void HideLog()
    {
        tipsText.gameObject.SetActive(false);
        if (logQueue.TryDequeue(out string log))
        {
            ShowLog(log);
        }
    }

    /// <summary>
    ///APP退出
    /// </summary>
    private void OnApplicationQuit()
    {
        // Unsubscribing stops the singleton's event from calling into this component after quit.
        Singleton<DorbedexSerialPort>.Instance.deviceChangeEvent -= RefreshComList;
        CancelInvoke("RefreshComList");
    }

    /// <summary>
    /// 对象销毁
    /// </summary>
    private void OnDestroy()
    {
        
    }
}
