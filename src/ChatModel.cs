/*
 * Holds the state of one file transfer: its ID, whether sending is on, the next fragment number
 * and the receiver's UDP endpoint. It is [Serializable] so the model can travel inside a 0x41
 * request and be rebuilt with BinaryFormatter.
 */
using System;
using System.Net;


namespace Solredex.CC.ChatModel
{
    /// <summary>
    /// 文件传输模型
    /// </summary>
    [Serializable]
    public class FileTransferModel
    {
        private string _ID;
        private bool _IsSend;
        /// <summary>
        /// Main treats the file as sent once this times file_SubcontractSize reaches the file
        /// length; setting it to 1 makes sending resume at the second fragment.
        /// </summary>
        private long _CurrentReceiver;
        private IPEndPoint _RemotePoint;

        /// <summary>
        /// ID
        /// </summary>
        public string ID { get => _ID; set => _ID = value; }

        /// <summary>
        /// 是否发送
        /// </summary>
        public bool IsSend { get => _IsSend; set => _IsSend = value; }

        /// <summary>
        /// 下一个发送的文件编号
        /// </summary>
        public long CurrentReceiver { get => _CurrentReceiver; set => _CurrentReceiver = value; }

        /// <summary>
        /// 接收方UDP地址和端口
        /// </summary>
        public IPEndPoint RemotePoint { get => _RemotePoint; set => _RemotePoint = value; }
    }
}
