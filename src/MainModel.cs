/*
 * Plain data holders: a friend's account paired with the UDP endpoint used to reach it, and a
 * user's identity string, which AppStaticData keeps as the current user.
 */
using System;
using System.Net;


namespace Solredex.CC.MainModel
{
    /// <summary>
    /// 好友名片
    /// </summary>
    public class FriedCarte
    {
        private string _UserAccount;
        /// <summary>
        /// Carries both address and port, so it can be passed directly as the remotePoint of
        /// NetWorkServer.Send.
        /// </summary>
        private IPEndPoint _RemotePoint;

        /// <summary>
        /// 好友账号
        /// </summary>
        public string UserAccount { get => _UserAccount; set => _UserAccount = value; }

        /// <summary>
        /// 好友UDP地址和端口
        /// </summary>
        public IPEndPoint RemotePoint { get => _RemotePoint; set => _RemotePoint = value; }
    }

    /// <summary>
    /// 用户信息
    /// </summary>
    public class UserInfo
    {
        private string _USER_IDENTITY;

        /// <summary>
        /// 用户ID
        /// </summary>
        public string USER_IDENTITY { get => _USER_IDENTITY; set => _USER_IDENTITY = value; }
    }
}
