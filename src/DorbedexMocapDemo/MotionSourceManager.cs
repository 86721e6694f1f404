/*
 * Receives motion frames over TCP and applies them to bones. Connect accepts only TCP: it binds a
 * local endpoint, connects to the server and starts a background thread that splits the byte
 * stream into newline-ended JSON lines, each mapping a bone name to three local Euler angles.
 * Parsing happens on that thread, while the bone updates are queued through Loom.Instance to run
 * on the main thread. Any failure to parse the address settings or to connect is logged and
 * returned as FAIL.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// 连接结果
/// </summary>
public enum ConnectSocketResult
{
    SUCCESS, FAIL
}

/// <summary>
/// MS数据广播接收:每行一帧JSON(骨骼名 -> 局部欧拉角),在主线程驱动骨骼
/// </summary>
public class MotionSourceManager : MonoBehaviour
{
    public string server_ip;
    public string server_port;
    public string client_ip;
    public string client_port;

    //驱动的骨骼
    public Transform[] bones;

    private TcpClient tcpClient;

    /// <summary>
    /// 连接MS数据广播
    /// </summary>
    public ConnectSocketResult Connect(SocketType socketType)
    {
        if (socketType != SocketType.TCP)
        {
            Debug.LogError("不支持的连接类型:" + socketType);
            return ConnectSocketResult.FAIL;
        }
        try
        {
            // Closing any earlier client makes its blocked Read throw, which ends the old receive
            // thread.
            Close();
            TcpClient client = new TcpClient(new IPEndPoint(IPAddress.Parse(client_ip), int.Parse(client_port)));
            tcpClient = client;
            client.Connect(IPAddress.Parse(server_ip), int.Parse(server_port));
            // The thread gets the local client, so it keeps reading its own connection even after
            // the field is replaced.
            new Thread(() => ReceiveData(client)) { IsBackground = true }.Start();
            return ConnectSocketResult.SUCCESS;
        }
        catch (Exception ex)
        {
            Debug.LogError("MS数据广播连接失败:" + ex.Message);
            return ConnectSocketResult.FAIL;
        }
    }

    //接收数据线程:按行拆帧,不完整的行留到下次
    private void ReceiveData(TcpClient client)
    {
        Decoder decoder = Encoding.UTF8.GetDecoder();
        byte[] buffer = new byte[8192];
        char[] chars = new char[8192];
        StringBuilder line = new StringBuilder();
        try
        {
            NetworkStream stream = client.GetStream();
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                // The Decoder holds back an incomplete multi-byte UTF-8 sequence that is split
                // across reads and finishes it on the next read.
                int charCount = decoder.GetChars(buffer, 0, count, chars, 0);
                for (int i = 0; i < charCount; i++)
                {
                    if (chars[i] != '\n')
                    {
                        line.Append(chars[i]);
                        continue;
                    }
                    // Trim drops a trailing \r from CRLF lines; characters after the last newline
                    // stay in line until more data arrives.
                    HandleFrame(line.ToString().Trim());
                    line.Clear();
                }
            }
            Debug.Log("MS数据广播已断开");
        }
        catch (Exception ex)
        {
            Debug.Log("MS数据广播接收结束:" + ex.Message);
        }
    }

    //解析一帧,交给主线程驱动骨骼
    private void HandleFrame(string frame)
    {
        if (frame.Length == 0)
        {
            return;
        }
        Dictionary<string, float[]> angles;
        try
        {
            angles = JsonConvert.DeserializeObject<Dictionary<string, float[]>>(frame);
        }
        catch (Exception ex)
        {
            Debug.LogError("MS数据帧解析失败:" + ex.Message);
            return;
        }
        Loom.Instance.AddEventOnMainThread(() =>
        {
            foreach (Transform bone in bones)
            {
                // Bones absent from the frame keep their angles and unknown names are ignored,
                // e.g. {"handL":[0,90,0]} turns only handL, to (0, 90, 0).
                if (angles.TryGetValue(bone.name, out float[] angle))
                {
                    bone.localEulerAngles = new Vector3(angle[0], angle[1], angle[2]);
                }
            }
        });
    }

    private void Close()
    {
        if (tcpClient != null)
        {
            tcpClient.Close();
            tcpClient = null;
        }
    }

    private void OnApplicationQuit()
    {
        Close();
    }
}
