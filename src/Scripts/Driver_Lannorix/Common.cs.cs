/*
 * Static helpers for network setup and hex text: finding a local IPv4 address by substring,
 * checking IP and port strings, testing whether a port is already in use, and reversing the byte
 * order of a hex string. The methods share no state and can be called in any order.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public class Common
{
    #region 获取当前ip
    public static string GetLocalIP(string filter)
    {
        foreach (var item in NetworkInterface.GetAllNetworkInterfaces())
        {
            // 只取已启用的网卡
            if (item.OperationalStatus == OperationalStatus.Up)
            {
                foreach (var item2 in item.GetIPProperties().UnicastAddresses)
                {
                    // 只显示IPv4地址
                    if (item2.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        string ipAddress = item2.Address.ToString();
                        if (ipAddress.Contains(filter))
                        {
                            return item2.Address.ToString();
                        }
                    }
                }
            }
        }
        // Loopback is the fallback when no address matches.
        return "127.0.0.1";
    }
    #endregion


    #region 验证端口号与ip地址
    /// <summary>
    /// 是否是正确的ip地址
    /// </summary>
    /// <param name="ipAddress"></param>
    /// <returns></returns>
    public static bool IsValidIpAddress(string ipAddress)
    {
        if (string.IsNullOrWhiteSpace(ipAddress))
        {
            return false;
        }
        // TryParse accepts both IPv4 and IPv6 text, so either form counts as valid.
        return IPAddress.TryParse(ipAddress, out var _);
    }
    /// <summary>
    /// 是否是正确的端口号
    /// </summary>
    /// <param name="portString"></param>
    /// <returns></returns>
    public static bool IsValidPort(string portString)
    {
        if (string.IsNullOrWhiteSpace(portString))
        {
            return false;
        }
        if (!int.TryParse(portString, out int port))
        {
            return false;
        }
        // "0" and "65536" parse but fall outside 1 to 65535, so they are rejected.
        return port >= 1 && port <= 65535;
    }
    /// <summary>
    /// 检查端口是否可用
    /// </summary>
    /// <param name="port"></param>
    /// <param name="protocol">端口类型</param>
    /// <returns></returns>
    public static bool IsPortAvailable(int port, ProtocolType protocol)
    {
        var ipGlobalProperties = IPGlobalProperties.GetIPGlobalProperties();
        if (protocol == ProtocolType.Tcp)
        {
            // For TCP, a port counts as busy if any active connection or any listener uses it
            // locally. Only the port number is compared, not the address.
            foreach (TcpConnectionInformation tcpi in ipGlobalProperties.GetActiveTcpConnections())
            {
                if (tcpi.LocalEndPoint.Port == port)
                {
                    return false;
                }
            }
            foreach (IPEndPoint ipe in ipGlobalProperties.GetActiveTcpListeners())
            {
                if (ipe.Port == port)
                {
                    return false;
                }
            }
        }
        else if (protocol == ProtocolType.Udp)
        {
            foreach (IPEndPoint ipe in ipGlobalProperties.GetActiveUdpListeners())
            {
                if (ipe.Port == port)
                {
                    return false;
                }
            }
        }
        else
        {
            // Protocols other than TCP and UDP are always reported as unavailable.
            return false;
        }
        return true;
    }
    #endregion


    #region 高低交换
    /// <summary>
    /// 将高低字节交换
    /// </summary>
    /// <param name="originStr"></param>
    /// <returns></returns>
    public static string BigSmallConvert(string originStr)
    {
        // Input of odd length is returned unchanged.
        if (originStr.Length % 2 == 0)
        {
            string ret = null;
            // Two-character pairs are appended from the end, so "12AB34" becomes "34AB12".
            for (int i = originStr.Length - 2; i >= 0; i -= 2)
            {
                ret += originStr.Substring(i, 2);
            }
            return ret;
        }
        else
        {
            return originStr;
        }

    }
    #endregion
}
