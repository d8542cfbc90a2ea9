/*
 * Sends file-transfer messages over the app's network server, and runs two background loops that
 * stream files in fixed-size chunks and resend chunks after a timeout. SendTransfer wraps each
 * payload in an IMRequest. The request carries the shared sequence number and the current user's
 * identity, is serialized into memory, and the bytes go to NetWorkServer.Send for a given
 * endpoint. FileTransfer.Start launches a sender thread that reads the next chunk of every
 * transfer flagged IsSend and sends it. The chunk comes from a FileStream found by transfer ID,
 * and each send is recorded as a TransferInfo. A second thread scans those records and resends any
 * older than five seconds.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Text;


namespace Solredex.CC.TransferHelper
{
    /// <summary>
    /// Three overloads share one build-serialize-send sequence and differ only in payload and
    /// addressing.
    /// </summary>
    public class SendTransfer
    {
              
   
        /// <summary>
        /// 发送文件请求
        /// </summary>
        /// <param name="FragmentID"></param>
        /// <param name="FriedCarte"></param>
        /// <param name="Message"></param>
        public static void SendiMRequestInfo(byte FragmentID, Solredex.CC.MainModel.FriedCarte FriedCarte, string Message)
        {
            //发送文件

            uint sequence = Solredex.CC.AppStaticHelper.AppStaticData.Sequence;
            // The sequence is read into a local before construction, so the request carries the
            // value current at call time.
            Solredex.CC.Protocol.IMRequest request = new Solredex.CC.Protocol.IMRequest(Solredex.CC.Protocol.ProtocolVersion.Version_0001, sequence, 170);
            request.FragmentID = FragmentID; //发送状态
            request.SendUserIdentity = Solredex.CC.AppStaticHelper.AppStaticData.CurrentUserInfo.USER_IDENTITY;//发送用户ID
            request.ReceiveUserIdentity = FriedCarte.UserAccount;//接收方ID
            // Text is converted with the request's own Encode, so the receiver must decode with
            // the same encoding.
            request.Message = request.Encode.GetBytes(Message);

            //发送数据
            using (MemoryStream RequestData = new MemoryStream())
            {
                // Serialize fills the memory stream and ToArray copies the written bytes out; the
                // using block disposes the stream only after Send has its own array.
                request.Serialize(RequestData, 0);
                Solredex.CC.AppStaticHelper.AppStaticData.NetWorkServer.Send(RequestData.ToArray(), FriedCarte.RemotePoint);
            }
        }

        /// <summary>
        /// 发送文件请求
        /// </summary>
        /// <param name="FragmentID"></param>
        /// <param name="FriedCarte"></param>
        /// <param name="fileTransferModel"></param>
        public static void SendiMRequestInfo(byte FragmentID, Solredex.CC.MainModel.FriedCarte FriedCarte, Solredex.CC.ChatModel.FileTransferModel fileTransferModel)
        {
            //发送文件
            uint sequence = Solredex.CC.AppStaticHelper.AppStaticData.Sequence;
            Solredex.CC.Protocol.IMRequest request = new Solredex.CC.Protocol.IMRequest(Solredex.CC.Protocol.ProtocolVersion.Version_0001, sequence, 170);
            request.FragmentID = FragmentID; //发送状态
            request.SendUserIdentity = Solredex.CC.AppStaticHelper.AppStaticData.CurrentUserInfo.USER_IDENTITY;//发送用户ID
            request.ReceiveUserIdentity = FriedCarte.UserAccount;//接收方ID
            // Here the payload is the transfer model converted by P2PHelper.GetBinaryFormatData
            // instead of encoded text.
            request.Message = Solredex.CC.DigitalHelper.P2PHelper.GetBinaryFormatData(fileTransferModel);

            //发送数据
            using (MemoryStream RequestData = new MemoryStream())
            {
                request.Serialize(RequestData, 0);
                Solredex.CC.AppStaticHelper.AppStaticData.NetWorkServer.Send(RequestData.ToArray(), FriedCarte.RemotePoint);
            }
        }

        /// <summary>
        /// 发送文件请求
        /// </summary>
        /// <param name="FragmentID"></param>
        /// <param name="remotePoint"></param>
        /// <param name="transferModel"></param>
        public static void SendiMRequestInfo(byte FragmentID, IPEndPoint remotePoint, TransferModel transferModel)
        {
            //发送文件

            uint sequence = Solredex.CC.AppStaticHelper.AppStaticData.Sequence;
            // No ReceiveUserIdentity is set in this overload; delivery depends only on
            // remotePoint. Both background threads use it for chunk sends and resends.
            Solredex.CC.Protocol.IMRequest request = new Solredex.CC.Protocol.IMRequest(Solredex.CC.Protocol.ProtocolVersion.Version_0001, sequence, 170);
            request.FragmentID = FragmentID; //发送状态
            request.SendUserIdentity = Solredex.CC.AppStaticHelper.AppStaticData.CurrentUserInfo.USER_IDENTITY;//发送用户ID
            request.Message = Solredex.CC.DigitalHelper.P2PHelper.GetBinaryFormatData(transferModel);

            //发送数据
            using (MemoryStream RequestData = new MemoryStream())
            {
                request.Serialize(RequestData, 0);
                Solredex.CC.AppStaticHelper.AppStaticData.NetWorkServer.Send(RequestData.ToArray(), remotePoint);
            }
        }

    }

    /// <summary>
    /// All state is static, so every caller and both worker threads share one set of transfer
    /// lists, streams and thread handles.
    /// </summary>
    public class FileTransfer
    {
        #region  扩展属性

        /// <summary>
        /// 每个包的长度
        /// </summary>
        public static int file_SubcontractSize = 760;
        /// <summary>
        /// Both handles are set together in Start and cleared together in Stop; m_SendThread alone
        /// serves as the "running" flag.
        /// </summary>
        public static System.Threading.Thread m_SendThread = null;
        public static System.Threading.Thread m_AgainThread = null;
        /// <summary>
        /// Transfers scanned by the sender thread; only entries whose IsSend is true produce
        /// chunks.
        /// </summary>
        private static List<Solredex.CC.ChatModel.FileTransferModel> fileTransferList = new List<Solredex.CC.ChatModel.FileTransferModel>();
        /// <summary>
        /// Chunks already sent and subject to timed resend; access from the two threads is
        /// coordinated by locking this list.
        /// </summary>
        private static List<TransferInfo> m_transferInfoList = new List<TransferInfo>();
        /// <summary>
        /// Pairs a transfer ID with its open stream; List.Find returns the first match, so a
        /// duplicate ID later in the list is never read.
        /// </summary>
        private static List<KeyValuePair<String, System.IO.FileStream>> fileFileStream = new List<KeyValuePair<string, FileStream>>();


        /// <summary>
        /// 文件传输集合
        /// </summary>
        public static List<Solredex.CC.ChatModel.FileTransferModel> FileTransferList
        {
            // Replacing the list takes effect on the sender's next pass, because the loop reads
            // the property each time.
            get { return fileTransferList; }
            set { fileTransferList = value; }
        }

        /// <summary>
        /// 已经发送文件列表
        /// </summary>
        public static List<TransferInfo> m_TransferInfoList
        {
            get { return FileTransfer.m_transferInfoList; }
            set { FileTransfer.m_transferInfoList = value; }
        }

        /// <summary>
        /// 发送文件流
        /// </summary>
        public static List<KeyValuePair<string, FileStream>> FileFileStream
        {
            get { return fileFileStream; }
            set { fileFileStream = value; }
        }
        #endregion


        /// <summary>
        /// 开始发送(线程)
        /// </summary>
        private static void StartSendThread()
        {

            while (true)
            {
                // Any exception, including one from changing FileTransferList during the foreach,
                // abandons the current pass silently; the loop resumes after the sleep.
                try
                {
                    // New chunks are sent only while fewer than 30 records exist. One pass sends a
                    // chunk for every active transfer, so with 29 records and 3 active transfers
                    // the count reaches 32.
                    if (m_TransferInfoList.Count < 30)
                    {
                        foreach (var item in FileTransferList)
                        {
                            if (item.IsSend)
                            {
                                // The chunk number is CurrentReceiver, giving byte offset
                                // CurrentReceiver × 760; chunk 3 starts at byte 2280.
                                TransferModel transferModel = new TransferModel()
                                {
                                    Id = item.ID,
                                    FileNumber = item.CurrentReceiver,
                                    FileByte = GetFileByte(item,item.CurrentReceiver),
                                };
                                SendTransfer.SendiMRequestInfo(0x42, item.RemotePoint, transferModel);
                                // Advanced only after the send, so the next pass reads the
                                // following chunk.
                                item.CurrentReceiver++;
                                // The lock covers just the Add, keeping the insert from
                                // overlapping AgainSendThread's locked scan.
                                lock (m_TransferInfoList)
                                m_TransferInfoList.Add(new TransferInfo()
                                {
                                    RemotePoint = item.RemotePoint,
                                    SendCount = 1,
                                    SendDateTime = System.DateTime.Now,
                                    Transfer = transferModel
                                });//加入已发送包
                            }
                        }
                    }

                }
                catch (Exception)
                {
                }
                // With a 50 ms pause, a transfer gets at most about 20 chunks per second, roughly
                // 760 × 20 = 15,200 bytes/s, before processing time.
                System.Threading.Thread.Sleep(50);
            }
        }


        /// <summary>
        /// 再次发送(进程)
        /// </summary>
        private static void AgainSendThread()
        {
            while (true)
            {
                try
                {
                    // The whole scan holds the lock, so the sender cannot add records while this
                    // foreach enumerates.
                    lock (m_TransferInfoList)
                    foreach (TransferInfo item in m_TransferInfoList)
                    {
                        TimeSpan ts = System.DateTime.Now - item.SendDateTime;
                        // SendDateTime is reset on each resend, and scans run every 2 s. A chunk
                        // sent at t=0 is resent at the first scan after t=5, somewhere between 5
                        // and about 7 seconds.
                        if (ts.TotalSeconds > 5)//超过发送时间)
                        {
                            //再次发送
                            SendTransfer.SendiMRequestInfo(0x42, item.RemotePoint, item.Transfer);
                            item.SendDateTime = System.DateTime.Now;
                            // SendCount is incremented here, but neither loop reads it to limit
                            // resends.
                            item.SendCount++;
                        }
                    }
                }
                catch (Exception)
                {
                }
                System.Threading.Thread.Sleep(2000);
            }

        }



        /// <summary>
        /// 获取发送包
        /// </summary>
        /// <param name="fileTransferModel">传输模型</param>
        /// <param name="FileNumber">发送文件编号(文件偏移量 = FileNumber * file_SubcontractSize)</param>
        /// <returns></returns>
        private static byte[] GetFileByte(Solredex.CC.ChatModel.FileTransferModel fileTransferModel, long FileNumber)
        {
            // The result is always a full 760-byte array. It stays all zeros when no stream is
            // found or an exception occurs, and bytes past end of file also remain zero.
            byte[] FileByte = new byte[file_SubcontractSize];
            try
            {
                // This int form of the offset is used only to compute the copy length; Seek below
                // uses the long product directly.
                int Seeking = Solredex.CC.DigitalHelper.DigitalConvert.ToInt(FileNumber * file_SubcontractSize, 0);
                var file = FileFileStream.Find(m => m.Key == fileTransferModel.ID);
                // When Find matches nothing it returns a default pair whose Value is null, which
                // skips the read.
                if (file.Value != null)
                {
                    byte[] tem = new byte[file_SubcontractSize];
                    file.Value.Seek(FileNumber * file_SubcontractSize, SeekOrigin.Begin);
                    file.Value.Read(tem, 0, file_SubcontractSize);
                    // The copy length is capped at the bytes left in the file. For a 2000-byte
                    // file, chunk 2 starts at 1520, copies 480 bytes, and leaves 280 zeros.
                    Buffer.BlockCopy(tem, 0, FileByte, 0, Solredex.CC.DigitalHelper.DigitalConvert.ToInt((file.Value.Length - Seeking < file_SubcontractSize ? file.Value.Length - Seeking : file_SubcontractSize),0));
                }
            }
            catch (Exception)
            {
            }
            return FileByte;
        }

        /// <summary>
        /// 启动
        /// </summary>
        public static void Start()
        {
            // The guard makes repeated Start calls do nothing while threads exist. Both threads
            // are created and started together.
            if (m_SendThread == null)
            {
                m_SendThread = new System.Threading.Thread(StartSendThread);
                // Background threads do not keep the process alive at exit.
                m_SendThread.IsBackground = true;
                m_SendThread.Name = "SendFile_" + System.DateTime.Now.Ticks.ToString();
                m_SendThread.Start();

                m_AgainThread = new System.Threading.Thread(AgainSendThread);
                m_AgainThread.IsBackground = true;
                m_AgainThread.Name = "m_AgainSend_" + System.DateTime.Now.Ticks.ToString();
                m_AgainThread.Start();
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public static void Stop()
        {
            // Stop does nothing while any transfer remains in FileTransferList or when the threads
            // were never started.
            if (m_SendThread != null && FileTransferList.Count == 0)
            {
                m_SendThread.Abort();
                // Nulling the handles lets a later Start create fresh threads.
                m_SendThread = null;

                m_AgainThread.Abort();
                m_AgainThread = null;
            }
        }
    }

    /// <summary>
    /// 每个发送包的Transfer
    /// </summary>
    public class TransferInfo
    {
        /// <summary>
        /// Records one sent chunk: where it went, when it was last sent, and how many times, so
        /// AgainSendThread can time and repeat it.
        /// </summary>
        private IPEndPoint _remotePoint;
        private DateTime _sendDateTime;
        private int _SendCount;

        /// <summary>
        /// 发送UDP地址和端口
        /// </summary>
        public IPEndPoint RemotePoint
        {
            get { return _remotePoint; }
            set { _remotePoint = value; }
        }

        /// <summary>
        /// 上次发送时间
        /// </summary>
        public DateTime SendDateTime
        {
            get { return _sendDateTime; }
            set { _sendDateTime = value; }
        }

        /// <summary>
        /// 已发送次数
        /// </summary>
        public int SendCount
        {
            get { return _SendCount; }
            set { _SendCount = value; }
        }

        /// <summary>
        /// Holds the very TransferModel instance that was first sent, so a resend carries the same
        /// Id, FileNumber and bytes.
        /// </summary>
        private TransferModel _Transfer;
        /// <summary>
        /// 数据模型
        /// </summary>
        public TransferModel Transfer { get => _Transfer; set => _Transfer = value; }
    }

    /// <summary>
    /// 文件传输
    /// </summary>
    [Serializable]
    public class TransferModel
    {
        /// <summary>
        /// ID
        /// </summary>
        private string _Id;

        /// <summary>
        /// 需要发送文件编号(文件偏移量 = FileNumber * file_SubcontractSize)
        /// </summary>
        private long _FileNumber;

        /// <summary>
        /// ID
        /// </summary>
        public string Id { get => _Id; set => _Id = value; }

        /// <summary>
        /// 需要发送文件编号
        /// </summary>
        public long FileNumber { get => _FileNumber; set => _FileNumber = value; }
        /// <summary>
        /// 文件包
        /// </summary>
        private byte[] fileByte;

        /// <summary>
        /// 文件包
        /// </summary>
        public byte[] FileByte { get => fileByte; set => fileByte = value; }
    }

}
