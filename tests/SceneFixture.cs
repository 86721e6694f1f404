// 测试共用:启动程序搭建的同一个场景,逐帧推进;测试扮演串口另一端的设备
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class SceneFixture : IDisposable
{
    public readonly MocapScene scene;
    public readonly StringWriter log = new StringWriter();

    public SceneFixture()
    {
        // Standard error goes into log before the scene is built, so startup messages are caught
        // too; tests search it for messages such as the hand ID and error code.
        Console.SetError(TextWriter.Synchronized(log));
        scene = MocapScene.Build();
    }

    public void Dispose()
    {
        // ToList copies the list because Device.Dispose removes each device from it.
        Application.Quit();
        Device.all.ToList().ForEach(d => d.Dispose());
    }

    /// <summary>逐帧运行,直到条件成立或超时</summary>
    public static bool Until(Func<bool> condition, double seconds = 10)
    {
        // Runs a frame before each check, so the condition sees that frame's effects; with seconds
        // 0 or less it returns false without checking.
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.Elapsed.TotalSeconds < seconds)
        {
            Application.RunFrame();
            if (condition()) return true;
            Thread.Sleep(10);
        }
        return false;
    }
}

[CollectionDefinition("scene")]
public class SceneCollection : ICollectionFixture<SceneFixture> { }

/// <summary>按源码中的顺序运行(退出放在最后)</summary>
public class SourceOrderer : ITestCaseOrderer
{
    /// <summary>
    /// The metadata token rises with a method's place in the class, so facts run as written.
    /// </summary>
    public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
        testCases.OrderBy(t => t.TestMethod.Method.ToRuntimeMethod().MetadataToken);
}

/// <summary>socat 伪终端对:程序一端链接为 /dev/ttyUSB9n(插入),测试在另一端扮演设备</summary>
public sealed class Device : IDisposable
{
    public static readonly List<Device> all = new List<Device>();
    public readonly string port;
    private readonly Process socat;
    private readonly SerialPort line;
    private readonly List<byte> received = new List<byte>();

    public Device(int n)
    {
        // n fixes both link paths, so live devices need different n; the program opens port, the
        // test the far end.
        port = "/dev/ttyUSB9" + n;
        string far = "/tmp/mocap-test-device" + n;
        socat = Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={far}");
        Assert.True(SpinWait.SpinUntil(() => File.Exists(port) && File.Exists(far), 5000));
        line = new SerialPort(far, 115200);
        line.Open();
        all.Add(this);
    }

    public void Write(params byte[] bytes) => line.Write(bytes, 0, bytes.Length);

    /// <summary>至今收到的全部字节</summary>
    public byte[] Received()
    {
        // Reads only bytes already waiting; Read may return fewer than asked, hence Take.
        byte[] bytes = new byte[line.BytesToRead];
        if (bytes.Length > 0)
        {
            received.AddRange(bytes.Take(line.Read(bytes, 0, bytes.Length)));
        }
        return received.ToArray();
    }

    /// <summary>等线路静下来,丢弃至今收到的字节</summary>
    public void Clear()
    {
        // Repeats until 50 ms pass with no new byte, so frames still in transit are dropped too.
        do
        {
            Received();
            received.Clear();
        } while (SpinWait.SpinUntil(() => line.BytesToRead > 0, 50));
    }

    /// <summary>收到的 OY 帧:55 AA dst src cmd count data LRC</summary>
    public List<byte[]> Frames()
    {
        byte[] bytes = Received();
        List<byte[]> frames = new List<byte[]>();
        // A frame with count 0x12 spans 7 + 18 = 25 bytes; a frame running past the end is left
        // out, and other bytes are skipped one at a time.
        for (int i = 0; i + 6 < bytes.Length; i++)
        {
            if (bytes[i] == 0x55 && bytes[i + 1] == 0xAA && i + 7 + bytes[i + 5] <= bytes.Length)
            {
                frames.Add(bytes.Skip(i).Take(7 + bytes[i + 5]).ToArray());
                i += 6 + bytes[i + 5];
            }
        }
        return frames;
    }

    public void Dispose()
    {
        // Remove fails on a second call, so disposing twice does nothing.
        if (!all.Remove(this)) return;
        line.Close();
        Process.Start("kill", socat.Id.ToString()).WaitForExit();
        socat.WaitForExit();
        // Waits for the link to vanish so the program's port scan can see the device gone.
        SpinWait.SpinUntil(() => !File.Exists(port), 2000);
    }
}
