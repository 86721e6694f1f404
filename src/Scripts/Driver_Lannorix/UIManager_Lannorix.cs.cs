/*
 * Connects the control panel to the drivers. The socket form validates a server IP and port, fills
 * MotionSourceManager with them plus a local IP and a randomly chosen free local port, and tries a
 * TCP connection. The COM dropdown mirrors DorbedexSerialPort's plug and unplug events. Its button
 * opens or closes the selected port. After each change, RefreshComPortBtnText makes the selected
 * port Driver_Lannorix's send target only while that port is open. Other controls restart the
 * controller, toggle wrist output and hide the panel with H. Messages show one at a time for 2 s
 * each, with extras queued.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;

public class UIManager_Lannorix : MonoBehaviour
{
    public GameObject totalPanel;

    public MotionSourceManager sourceManager;

    public InputField serverIpInputField;
    public InputField serverPortInputField;
    public Button socketConnectBtn;

    public Dropdown comDropdown;
    public Button portConnectBtn;
    private Text portConnectBtnText;
    public Button restartBtn;
    public Toggle handRotationRToggle;

    public Text tipsText;
    /// <summary>
    /// Holds messages that arrive while another one is on screen. HideLog drains it.
    /// </summary>
    ConcurrentQueue<string> logQueue = new ConcurrentQueue<string>();

    void Start()
    {
        socketConnectBtn.onClick.AddListener(SocketConnectBtnEvent);
        portConnectBtn.onClick.AddListener(PortConnectBtnEvent);
        // Assumes the button's first child carries the label Text.
        portConnectBtnText = portConnectBtn.transform.GetChild(0).GetComponent<Text>();
        restartBtn.onClick.AddListener(RestartBtnEvent);

        comDropdown.onValueChanged.AddListener(OnComDropdownValueChangeEvent);
        handRotationRToggle.onValueChanged.AddListener(OnToggleValueChangeEvent);

        // Accessing Instance creates the serial singleton if it does not exist yet, which starts
        // its port scan.
        DorbedexSerialPort.Instance.deviceChangeEvent += RefreshComList;
    }
    // Update is called once per frame
    void Update()
    {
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
    /// <summary>
    /// 建立UDP\TCP链接
    /// </summary>
    private void SocketConnectBtnEvent()
    {
        string ip = serverIpInputField.text;
        string port = serverPortInputField.text;
        // Empty fields are rejected before the IP and port format checks, so each case gets its
        // own message.
        if (ip.Length > 0 && port.Length > 0)
        {
            bool ipResult = Common.IsValidIpAddress(ip);
            bool portResult = Common.IsValidPort(port);
            if (ipResult && portResult)
            {
                //设置服务端ip和端口
                sourceManager.server_ip = ip;
                sourceManager.server_port = port;

                string newClientIp = Common.GetLocalIP("192");
                sourceManager.client_ip = newClientIp;

                string newClientPort = string.Empty;
                //尝试5次从本机随机端口库中随机选择一个可用端口接收数据
                for (int i = 0; i < 5; i++)
                {
                    // Random.Range with ints excludes the max, so the candidates run from 2000 to
                    // 59999. If all five tries are busy, newClientPort stays empty and client_port
                    // keeps its previous value.
                    int tempPort = UnityEngine.Random.Range(2000, 60000);
                    if (Common.IsPortAvailable(tempPort, ProtocolType.Tcp))
                    {
                        newClientPort = tempPort.ToString();
                        sourceManager.client_port = newClientPort;
                        break;
                    }
                }

                Debug.Log(string.Format("serverIp:{0}  serverPort:{1}  clientIp:{2}  clientPort:{3}", ip, port, newClientIp, newClientPort));

                //尝试TCP连接
                ConnectSocketResult result = sourceManager.Connect(SocketType.TCP);
                if (result == ConnectSocketResult.SUCCESS)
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
                ShowLog("请输入正确的ip和端口号");
            }
        }
        else
        {
            ShowLog("请输入ip和端口号");
        }
    }
    /// <summary>
    /// COM口列表连接按钮点击事件
    /// </summary>
    private void PortConnectBtnEvent()
    {
        if (comDropdown.options.Count > 0)
        {
            //数值
            int optionIndex = comDropdown.value;
            string comPort = comDropdown.options[optionIndex].text;
            // The button toggles: an open port is closed, and any other port is opened with the
            // driver's fixed settings.
            if (DorbedexSerialPort.Instance.GetSerialPortState(comPort))
            {
                //已经连接设备,执行断开操作
                //断开设备动作
                Driver_Lannorix.Instance.CloseSerialPortDevice(comPort);
            }
            else
            {
                //执行连接动作
                Driver_Lannorix.Instance.OpenSerialPortDevice(comPort);
            }
        }
        // Runs even when the list is empty, so the label and the driver's target always match the
        // port state.
        RefreshComPortBtnText();
    }
    /// <summary>
    /// 刷新串口列表
    /// </summary>
    /// <param name="portName"></param>
    /// <param name="type">0添加  1删除</param>
    private void RefreshComList(string portName, int type)
    {
        //先更新串口列表
        if (type == 0)
        {
            Dropdown.OptionData optionData = new Dropdown.OptionData();
            optionData.text = portName;

            // New ports are added at the end, in the order they are detected.
            comDropdown.options.Add(optionData);
        }
        else if (type == 1)
        {
            int removeIndex = -1;
            // Without a break, the last option with this name wins.
            for (int i = 0; i < comDropdown.options.Count; i++)
            {
                if (comDropdown.options[i].text == portName)
                {
                    removeIndex = i;
                }
            }
            if (removeIndex != -1)
            {
                //移除选中项或其前面的项时,选中项前移,避免下标越界
                if (removeIndex <= comDropdown.value && comDropdown.value > 0)
                {
                    comDropdown.value -= 1;
                }
                comDropdown.options.Remove(comDropdown.options[removeIndex]);
            }
        }
        // Options are edited directly, so the caption text is rewritten by hand.
        RefreshComDropdownText();

        RefreshComPortBtnText();
    }
    /// <summary>
    /// 串口下拉列表值改变事件
    /// </summary>
    /// <param name="curValue"></param>
    private void OnComDropdownValueChangeEvent(int curValue)
    {
        Debug.Log("串口列表值改变事件:" + curValue);

        string device = comDropdown.options[curValue].text;
        if (DorbedexSerialPort.Instance.GetSerialPortState(device))
        {
            portConnectBtnText.text = "断开连接";
        }
        else
        {
            portConnectBtnText.text = "连接设备";
        }
        RefreshComDropdownText();

        RefreshComPortBtnText();
    }
    /// <summary>
    /// 刷新端口按钮显示文本
    /// </summary>
    private void RefreshComPortBtnText()
    {
        if (comDropdown.options.Count > 0)
        {
            //数值
            int optionIndex = comDropdown.value;
            string device = comDropdown.options[optionIndex].text;
            // The driver's current device is set in this method, so closing a port or switching
            // the selection away from it stops streaming.
            if (DorbedexSerialPort.Instance.GetSerialPortState(device))
            {
                portConnectBtnText.text = "断开连接";
                Driver_Lannorix.Instance.SetCurDevice(device);
            }
            else
            {
                portConnectBtnText.text = "连接设备";
                Driver_Lannorix.Instance.SetCurDevice(string.Empty);
            }
        }
        else
        {
            portConnectBtnText.text = "连接设备";
            Driver_Lannorix.Instance.SetCurDevice(string.Empty);
        }
    }
    /// <summary>
    /// 重启设备按钮事件
    /// </summary>
    private void RestartBtnEvent()
    {
        if (comDropdown.options.Count > 0)
        {
            //数值
            int optionIndex = comDropdown.value;
            string device = comDropdown.options[optionIndex].text;
            // The reset command is sent only to a port that is open.
            if (DorbedexSerialPort.Instance.GetSerialPortState(device))
            {
                Driver_Lannorix.Instance.RestartController(device);
            }
        }
    }
    /// <summary>
    /// 手腕旋转开关值改变事件
    /// </summary>
    /// <param name="isOn"></param>
    private void OnToggleValueChangeEvent(bool isOn)
    {
        Driver_Lannorix.Instance.SetHandRotationToggle(isOn);
    }
    /// <summary>
    /// 刷新串口列表显示文本
    /// </summary>
    private void RefreshComDropdownText()
    {
        if (comDropdown.options.Count > 0)
        {
            int optionIndex = comDropdown.value;
            comDropdown.captionText.text = comDropdown.options[optionIndex].text;
        }
        else
        {
            comDropdown.captionText.text = "";
        }
    }

    /// <summary>
    /// 输出日志
    /// </summary>
    /// <param name="log"></param>
    public void ShowLog(string log)
    {
        // A message that arrives while another is visible waits in the queue, so each message
        // stays on screen 2 s in arrival order.
        if (tipsText.gameObject.activeInHierarchy)
        {
            logQueue.Enqueue(log);
        }
        else
        {
            tipsText.gameObject.SetActive(true);
            tipsText.text = log;
            Invoke("HideLog", 2);
        }
    }
    /// <summary>
    /// 隐藏悬浮
    /// </summary>
    void HideLog()
    {
        tipsText.gameObject.SetActive(false);
        // Showing the next queued message restarts the 2 s cycle through ShowLog.
        if (logQueue.TryDequeue(out string log))
        {
            ShowLog(log);
        }
    }

    private void OnApplicationQuit()
    {
        // Unsubscribes so the serial singleton stops calling back into this destroyed UI.
        DorbedexSerialPort.Instance.deviceChangeEvent -= RefreshComList;
        CancelInvoke("RefreshComList");
    }
    private void OnDestroy()
    {
    }
}
