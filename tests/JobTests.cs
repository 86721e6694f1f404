// 每个功能一个短测试,经由启动程序搭建的场景与面板自己的事件,像用户一样选择、输入、点击
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>
/// Every test runs against the one scene held by SceneFixture, and SourceOrderer runs them in the
/// order written, so ports, dropdown choices and bone angles left by one test are what the next one
/// starts from; QuitReleasesThePorts must stay last because it quits the application.
/// </summary>
[Collection("scene")]
[TestCaseOrderer("SourceOrderer", "Tests")]
public class JobTests
{
    private readonly SceneFixture fixture;
    private readonly MocapScene scene;
    private UIManager_OY oy => scene.panelOY;
    private UIManager_Lannorix lannorix => scene.panelLannorix;

    public JobTests(SceneFixture fixture)
    {
        this.fixture = fixture;
        scene = fixture.scene;
    }

    private static bool Until(Func<bool> condition, double seconds = 10) => SceneFixture.Until(condition, seconds);
    private static bool Listed(Dropdown dropdown, string port) => dropdown.options.Any(o => o.text == port);
    private static void Select(Dropdown dropdown, string text) => dropdown.value = dropdown.options.FindIndex(o => o.text == text);
    /// <summary>
    /// XOR of every byte after the 55 AA header up to but not including the last, the check byte;
    /// e.g. 55 AA 01 05 00 02 01 00 gives 01^05^00^02^01^00 = 07.
    /// </summary>
    private static byte Lrc(byte[] frame) => frame.Skip(2).Take(frame.Length - 3).Aggregate((byte)0, (a, b) => (byte)(a ^ b));
    private static byte[] Reply(byte cmd, byte handId, params byte[] data)
    {
        // Builds a frame as the hand would send it: destination 0x01 (the source byte in the
        // program's own frames), source handId, command, data length, data, then a placeholder
        // that Lrc skips and that is overwritten with the check byte.
        byte[] frame = new byte[] { 0x55, 0xAA, 0x01, handId, cmd, (byte)data.Length }.Concat(data).Concat(new byte[1]).ToArray();
        frame[frame.Length - 1] = Lrc(frame);
        return frame;
    }
    private static List<byte[]> Commands(Device device, byte cmd) => device.Frames().Where(f => f[4] == cmd).ToList();
    /// <summary>
    /// Data starts at byte 6 in six groups of three bytes (position low, position high, speed); the
    /// shift binds before |, so bytes E8 03 give 1000.
    /// </summary>
    private static int[] Positions(byte[] frame) => Enumerable.Range(0, 6).Select(k => frame[6 + 3 * k] | frame[7 + 3 * k] << 8).ToArray();

    private Device Plug(int n)
    {
        Device device = new Device(n);
        // The port must appear in both panels' dropdowns, showing the program's port scan noticed
        // the new device.
        Assert.True(Until(() => Listed(oy.comDropdown, device.port) && Listed(lannorix.comDropdown, device.port)));
        return device;
    }

    private void Unplug(Device device)
    {
        device.Dispose();
        Assert.True(Until(() => !Listed(oy.comDropdown, device.port) && !Listed(lannorix.comDropdown, device.port)));
    }

    //插入并连接 OY 设备,以 handId 应答 ID 扫描,返回扫描帧
    private List<byte[]> ConnectOY(Device device, byte handId)
    {
        // Connecting sends ID-scan frames to hands 0 to 9; the count must be exactly ten at some
        // poll before the reply is written, and a 0x51 frame whose byte 2, the destination, equals
        // handId shows the program took the ID from the reply.
        Select(oy.comDropdown, device.port);
        oy.portConnectBtn.onClick.Invoke();
        Assert.True(DorbedexSerialPort.Instance.GetSerialPortState(device.port));
        Assert.True(Until(() => Commands(device, 0x00).Count == 10));
        device.Write(Reply(0x00, handId, 0x01, 0x00));
        Assert.True(Until(() => Commands(device, 0x51).Any(f => f[2] == handId)));
        return Commands(device, 0x00);
    }

    private Device ConnectLannorix(int n)
    {
        Device device = Plug(n);
        Select(lannorix.comDropdown, device.port);
        lannorix.portConnectBtn.onClick.Invoke();
        Assert.True(DorbedexSerialPort.Instance.GetSerialPortState(device.port));
        return device;
    }

    private void Disconnect(Button button, Device device)
    {
        button.onClick.Invoke();
        Assert.False(DorbedexSerialPort.Instance.GetSerialPortState(device.port));
        Unplug(device);
    }

    [Fact]
    public void PlugAndUnplugFollowBothComDropdowns()
    {
        // Device 8 comes and goes while device 0 stays connected, checking that refreshing the
        // dropdowns leaves an open port alone.
        Device connected = ConnectLannorix(0);
        Unplug(Plug(8));
        Assert.True(DorbedexSerialPort.Instance.GetSerialPortState(connected.port));//仍插着的设备保持连接
        Disconnect(lannorix.portConnectBtn, connected);
    }

    [Fact]
    public void OyConnectScansIdsTakesTheHandIdAndQueriesLimits()
    {
        Device device = Plug(1);
        List<byte[]> scan = ConnectOY(device, 5);
        // Scan frames go to destinations 0 to 9 in order, each from source 0x01 with command 0x00,
        // no data and a matching check byte.
        Assert.Equal(Enumerable.Range(0, 10), scan.Select(f => (int)f[2]));
        Assert.All(scan, f => Assert.Equal(new byte[] { 0x01, 0x00, 0x00, Lrc(f) }, f.Skip(3).ToArray()));
        Assert.Equal("断开连接", oy.portConnectBtn.transform.GetChild(0).GetComponent<Text>().text);
        Assert.True(Until(() => Commands(device, 0x09).Any(f => f[2] == 5), 3));
        Disconnect(oy.portConnectBtn, device);
        Assert.Equal("连接设备", oy.portConnectBtn.transform.GetChild(0).GetComponent<Text>().text);
    }

    //提示隐藏后点击,返回新提示
    private string Click(MonoBehaviour panel, Button button)
    {
        // Waits for the previous tip to go so the click's message is shown at once instead of
        // queued behind it (queued tips wait about two seconds), then reads the tip set during the
        // click.
        Text tips = panel is UIManager_OY ? oy.tipsText : lannorix.tipsText;
        Assert.True(Until(() => !tips.gameObject.activeSelf, 5));
        button.onClick.Invoke();
        return tips.text;
    }

    [Fact]
    public void BroadcastConnectMessagesAndFramesTurnTheBones()
    {
        Assert.Equal("请输入ip和端口号", Click(oy, oy.socketConnectBtn));
        oy.serverIpInputField.text = "127.0.0.300";
        oy.serverPortInputField.text = "7001";
        Assert.Equal("请输入正确的ip和端口号", Click(oy, oy.socketConnectBtn));

        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
        oy.serverIpInputField.text = lannorix.serverIpInputField.text = "127.0.0.1";
        oy.serverPortInputField.text = lannorix.serverPortInputField.text = port;
        Assert.Equal("MS数据广播(TCP)连接成功", Click(lannorix, lannorix.socketConnectBtn));
        // The Lannorix connection is accepted and closed at once; only the OY panel's stream is
        // written to.
        listener.AcceptTcpClient().Close();
        Assert.Equal("MS数据广播(TCP)连接成功", Click(oy, oy.socketConnectBtn));
        using (TcpClient server = listener.AcceptTcpClient())
        {
            // The first line is not JSON, and the JSON object after it is split over two writes,
            // so the check below needs the bad line skipped and the halves joined at the newline.
            byte[] frames = Encoding.UTF8.GetBytes("不是JSON\n{\"indexFingerL\":[0,0,40],\"thumb1R\":[0,-4,");
            server.GetStream().Write(frames, 0, frames.Length);
            frames = Encoding.UTF8.GetBytes("0]}\n");
            server.GetStream().Write(frames, 0, frames.Length);
            TransformProperty index = scene.bones["indexFingerL"].GetComponent<TransformProperty>();
            TransformProperty thumb = scene.bones["thumb1R"].GetComponent<TransformProperty>();
            Assert.True(Until(() => index.GetEulerAngle().z == 40 && thumb.GetEulerAngle().y == -4));
        }
        listener.Stop();
        // With the listener stopped nothing accepts on that port, so a new attempt reports
        // failure.
        Assert.Equal("MS数据广播(TCP)连接失败", Click(oy, oy.socketConnectBtn));
    }

    [Fact]
    public void OyRealTimeFrameCarriesTheLeftHandPositions()
    {
        Device device = Plug(2);
        ConnectOY(device, 2);
        float[] angles = { -4, 6, 10, 30, 50, 70 };
        string[] bones = { "thumb1L", "thumb2L", "indexFingerL", "middleFingerL", "ringFingerL", "littleFingerL" };
        for (int i = 0; i < 6; i++)
        {
            // Thumbs are turned about y and fingers about z, the same axes the broadcast frames
            // above set.
            scene.bones[bones[i]].localEulerAngles = i < 2 ? new Vector3(0, angles[i], 0) : new Vector3(0, 0, angles[i]);
        }
        Application.RunFrame();
        Driver_OY driver = scene.driverOY;
        TransformProperty[] order = { driver.thumb2L, driver.indexFingerL, driver.middleFingerL, driver.ringFingerL, driver.littleFingerL, driver.thumb1L };
        int[] expected = Enumerable.Range(0, 6).Select(k => driver.GetMappingPWM(0, k, order[k])).ToArray();
        // Frames sent before the angles changed are dropped; the test then waits for one whose
        // positions equal the mapped values, in the frame's slot order thumb 2, index, middle,
        // ring, little, thumb 1.
        device.Clear();
        Assert.True(Until(() => Commands(device, 0x51).Any(f => Positions(f).SequenceEqual(expected))));
        byte[] frame = Commands(device, 0x51).Last();
        // 25 bytes = 6 header bytes + 18 data bytes (six groups of three, count 0x12) + check
        // byte; bytes 2 to 5 are hand 2, source 0x01, command 0x51, count.
        Assert.Equal(25, frame.Length);
        Assert.Equal(new byte[] { 0x02, 0x01, 0x51, 0x12 }, frame.Skip(2).Take(4).ToArray());
        Assert.Equal(Lrc(frame), frame[24]);
        Disconnect(oy.portConnectBtn, device);
    }

    //逐帧运行 frames 帧,等到收齐 expected 个实时帧(有时限),返回收到的实时帧数
    private static int CountRealTime(Device device, int frames, int expected)
    {
        // Runs the frames 2 ms apart, then allows up to 2 s for frames still in transit before
        // counting.
        device.Clear();
        for (int i = 0; i < frames; i++)
        {
            Application.RunFrame();
            System.Threading.Thread.Sleep(2);
        }
        System.Threading.SpinWait.SpinUntil(() => Commands(device, 0x51).Count >= expected, 2000);
        return Commands(device, 0x51).Count;
    }

    [Fact]
    public void FrameRateDropdownSetsTheModulus()
    {
        Device device = Plug(3);
        ConnectOY(device, 2);
        Select(oy.frameRateDropdown, "60");
        // The counts fit one real-time frame per 60/rate frames: at "60" each of 12 frames sends
        // one, at "1" 120 frames send 2; the rate is set back to 30 below for later tests.
        Assert.Equal(12, CountRealTime(device, 12, 12));
        Select(oy.frameRateDropdown, "1");
        Assert.Equal(2, CountRealTime(device, 120, 2));
        Select(oy.frameRateDropdown, "30");
        Disconnect(oy.portConnectBtn, device);
    }

    [Fact]
    public void RecordModeAutoShowPlaysTheMotionsInTurn()
    {
        Device device = Plug(4);
        ConnectOY(device, 2);
        // In record mode auto show sends 0x4F frames from the recorded motions and no real-time
        // frames until "实时" is chosen again.
        Select(oy.driverModelDropdown, "录制");
        Stopwatch watch = Stopwatch.StartNew();
        oy.autoShowBtn.onClick.Invoke();
        device.Clear();
        Assert.True(Until(() => Commands(device, 0x4F).Count >= 3));
        Assert.True(watch.Elapsed.TotalSeconds > 2.9);//2 秒展示间隔与两个 0.5 秒延时
        Assert.Empty(Commands(device, 0x51));
        // Motions are flattened in order, so the first three 0x4F frames must match the first
        // three sequences whichever motion holds them; speed is the third byte of each group, at 8
        // + 3k.
        MotionSequences[] sequences = scene.driverOY.dexterousHandMotions.SelectMany(m => m.motionSequences).ToArray();
        List<byte[]> frames = Commands(device, 0x4F);
        for (int i = 0; i < 3; i++)
        {
            Assert.Equal(sequences[i].position, Positions(frames[i]));
            Assert.Equal(sequences[i].speed, Enumerable.Range(0, 6).Select(k => (int)frames[i][8 + 3 * k]));
            Assert.Equal(Lrc(frames[i]), frames[i][24]);
        }
        Select(oy.driverModelDropdown, "实时");
        Assert.True(Until(() => Commands(device, 0x51).Any()));
        Disconnect(oy.portConnectBtn, device);
    }

    [Fact]
    public void LannorixSendsServoCommandsWristAndRestart()
    {
        // The culture is saved for the end; under de-DE a comma is the decimal separator, which
        // the fractional thumb angles would expose in any culture-dependent number formatting.
        CultureInfo culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");//小数点为逗号的系统
        Device device = ConnectLannorix(5);
        scene.bones["indexFingerR"].localEulerAngles = new Vector3(0, 0, -40);
        scene.bones["middleFingerR"].localEulerAngles = new Vector3(0, 0, -20);
        scene.bones["ringFingerR"].localEulerAngles = new Vector3(0, 0, -60);
        scene.bones["littleFingerR"].localEulerAngles = new Vector3(0, 0, -80);
        scene.bones["thumb1R"].localEulerAngles = new Vector3(0, 20.255f, 0);
        scene.bones["thumb2R"].localEulerAngles = new Vector3(0, 25.255f, 0);
        string text() => Encoding.ASCII.GetString(device.Received());
        // Six servo groups, channels 002 to 005 with T0100 and 000, 001 with T0300, inside braces.
        const string servos = "#002P1500T0100!#003P2000T0100!#004P2000T0100!#005P0500T0100!#000P1974T0300!#001P1474T0300!";
        Assert.True(Until(() => text().Contains("{" + servos + "}")));
        lannorix.handRotationRToggle.isOn = true;
        // With the right-wrist toggle on, a channel 006 group follows the six others inside the
        // same braces.
        Assert.True(Until(() => text().Contains("{" + servos + "#006P")));
        lannorix.restartBtn.onClick.Invoke();
        Assert.True(Until(() => text().Contains("$RST!")));
        lannorix.handRotationRToggle.isOn = false;
        Disconnect(lannorix.portConnectBtn, device);
        CultureInfo.CurrentCulture = culture;
    }

    [Fact]
    public void KeyHTogglesThePanelsAndTipsQueue()
    {
        Input.PressKey(KeyCode.H);
        Application.RunFrame();
        Assert.False(oy.totalPanel.activeInHierarchy || lannorix.totalPanel.activeInHierarchy);
        Input.PressKey(KeyCode.H);
        Application.RunFrame();
        Assert.True(oy.totalPanel.activeInHierarchy && lannorix.totalPanel.activeInHierarchy);

        Assert.True(Until(() => !oy.tipsText.gameObject.activeSelf, 5));
        Stopwatch watch = Stopwatch.StartNew();
        // The second tip waits while the first is up and appears about two seconds later.
        oy.ShowLog("第一条");
        oy.ShowLog("第二条");
        Assert.Equal("第一条", oy.tipsText.text);
        Assert.True(Until(() => oy.tipsText.text == "第二条", 5));
        Assert.InRange(watch.Elapsed.TotalSeconds, 1.9, 3);
    }

    [Fact]
    public void DataManagerJoinsSplitRepliesAndSkipsErrors()
    {
        Device device = Plug(6);
        ConnectOY(device, 2);
        byte[] reply = Reply(0x00, 4, 0x01, 0x00);
        // The reply arrives as 5 bytes, 0.3 s of frames, then the rest; a 0x51 to hand 4 shows the
        // halves were joined.
        device.Write(reply.Take(5).ToArray());
        Until(() => false, 0.3);
        device.Write(reply.Skip(5).ToArray());
        Assert.True(Until(() => Commands(device, 0x51).Any(f => f[2] == 4)));

        //一次读到多帧,帧间夹杂散字节
        device.Write(Reply(0x00, 5, 0x01, 0x00).Concat(Reply(0x00, 6, 0x01, 0x00)).Concat(new byte[] { 0xFF }).Concat(Reply(0x00, 7, 0x01, 0x00)).ToArray());
        // Frames to hand 7 show all three replies in one read were parsed past the stray 0xFF, and
        // the log entry for ID 6 shows the middle one was handled too.
        Assert.True(Until(() => Commands(device, 0x51).Any(f => f[2] == 7)));
        Assert.Contains("灵巧手ID:6", fixture.log.ToString());

        // Command 0x80 from hand 8 with data 01 is logged as error code 01, and afterwards every
        // real-time frame still goes to hand 7.
        device.Write(Reply(0x80, 8, 0x01));
        Assert.True(Until(() => fixture.log.ToString().Contains("错误码:01")));
        device.Clear();
        Assert.True(Until(() => Commands(device, 0x51).Count > 3));
        Assert.All(Commands(device, 0x51), f => Assert.Equal(7, f[2]));
        Disconnect(oy.portConnectBtn, device);
    }

    [Fact]
    public void QuitReleasesThePorts()
    {
        Device device = ConnectLannorix(7);
        Application.Quit();
        Assert.False(DorbedexSerialPort.Instance.GetSerialPortState(device.port));
        device.Dispose();
    }
}
