/*
 * Holds process-wide static state (a packet sequence counter, the current user and one shared UDP
 * sender) plus a thin UdpClient wrapper that sends datagrams to a given endpoint. The
 * NetWorkServer property stays null until a caller assigns it.
 */
using System;
using System.Net;
using System.Net.Sockets;


namespace Solredex.CC.AppStaticHelper
{
    /// <summary>
    /// 应用静态数据
    /// </summary>
    public static class AppStaticData
    {
        /// <summary>
        /// Starts at 0, so the first Sequence read returns 1; after int.MaxValue,
        /// Interlocked.Increment wraps to negative values, which the uint cast turns into values
        /// above 2147483647.
        /// </summary>
        private static int sequence;
        private static Solredex.CC.MainModel.UserInfo currentUserInfo;
        private static NetWorkServer netWorkServer;

        /// <summary>
        /// 下一个数据包序列号(线程安全)
        /// </summary>
        public static uint Sequence { get => (uint)System.Threading.Interlocked.Increment(ref sequence); }

        /// <summary>
        /// 当前登录用户
        /// </summary>
        public static Solredex.CC.MainModel.UserInfo CurrentUserInfo { get => currentUserInfo; set => currentUserInfo = value; }

        /// <summary>
        /// UDP网络服务
        /// </summary>
        public static NetWorkServer NetWorkServer { get => netWorkServer; set => netWorkServer = value; }
    }

    /// <summary>
    /// 客户端UDP套接字
    /// </summary>
    public class NetWorkServer
    {
        private UdpClient udpClient;

        /// <summary>
        /// 绑定本地端口(0 为任意端口)
        /// </summary>
        /// <param name="port">本地端口</param>
        public NetWorkServer(int port)
        {
            // The socket is bound here, so a port already in use makes the UdpClient constructor
            // throw SocketException.
            udpClient = new UdpClient(port);
        }

        /// <summary>
        /// 发送一个数据报
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="remotePoint">接收方UDP地址和端口</param>
        public void Send(byte[] data, IPEndPoint remotePoint)
        {
            // Sends the whole array as one datagram.
            udpClient.Send(data, data.Length, remotePoint);
        }
    }
}
