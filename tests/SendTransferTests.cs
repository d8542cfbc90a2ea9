/*
 * xUnit tests that send through SendTransfer and FileTransfer to a loopback UdpClient and decode
 * each datagram by the BasicFamily and IMRequest layout. The helpers keep static state: current
 * user, network server, FileTransfer lists and sending thread. For that reason, parallel test runs
 * are disabled, the constructor resets user and server, and Dispose stops sending and clears
 * lists, streams and temp files. Payloads of file requests and fragments are
 * BinaryFormatter-serialized models, which Packet.Model rebuilds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Threading;
using Solredex.CC.AppStaticHelper;
using Solredex.CC.ChatModel;
using Solredex.CC.MainModel;
using Solredex.CC.TransferHelper;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Solredex.CC.Tests
{
    /// <summary>
    /// 每个任务一个测试, 经回环 UDP 收回数据报
    /// </summary>
    public class SendTransferTests : IDisposable
    {
        /// <summary>
        /// Port 0 lets the system pick a free port; Target reads it back so the senders address
        /// this socket.
        /// </summary>
        private readonly UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly List<string> files = new List<string>();

        public SendTransferTests()
        {
            // A missing datagram makes Receive throw a SocketException after 5 seconds instead of
            // hanging the test.
            receiver.Client.ReceiveTimeout = 5000;
            AppStaticData.CurrentUserInfo = new UserInfo() { USER_IDENTITY = "alice" };
            AppStaticData.NetWorkServer = new NetWorkServer(0);
        }

        public void Dispose()
        {
            // The list is cleared first so that Stop ends the sending thread; the fragment test
            // shows Stop alone keeps the thread alive while entries remain.
            FileTransfer.FileTransferList.Clear();
            FileTransfer.Stop();
            FileTransfer.m_TransferInfoList.Clear();
            // Disposing the queued streams releases the temp files that are deleted next.
            FileTransfer.FileFileStream.ForEach(m => m.Value.Dispose());
            FileTransfer.FileFileStream.Clear();
            files.ForEach(File.Delete);
            receiver.Close();
        }

        private IPEndPoint Target => (IPEndPoint)receiver.Client.LocalEndPoint;

        private class Packet
        {
            public ushort Version, Command;
            public uint Sequence;
            public byte FragmentID;
            public string Sender, Receiver;
            public byte[] Message;
            /// <summary>
            /// Deserializes on every access, so each read yields a fresh object.
            /// </summary>
            public object Model => new BinaryFormatter().Deserialize(new MemoryStream(Message));
        }

        /// <summary>
        /// 按协议格式读一个数据报
        /// </summary>
        private Packet Receive()
        {
            IPEndPoint from = null;
            BinaryReader reader = new BinaryReader(new MemoryStream(receiver.Receive(ref from)));
            // Initializer order fixes the read order: version, sequence, command, matching the
            // header written by Serialize.
            Packet packet = new Packet() { Version = reader.ReadUInt16(), Sequence = reader.ReadUInt32(), Command = reader.ReadUInt16() };
            packet.FragmentID = reader.ReadByte();
            packet.Sender = reader.ReadString();
            packet.Receiver = reader.ReadString();
            // Reads the int32 count first, then exactly that many message bytes.
            packet.Message = reader.ReadBytes(reader.ReadInt32());
            return packet;
        }

        /// <summary>
        /// Writes length pseudo-random bytes to a temp file, seeded by length so the content
        /// repeats between runs. It then opens the file for the sender under its path as ID and
        /// queues a sending model aimed at Target.
        /// </summary>
        private byte[] QueueFile(int length)
        {
            byte[] content = new byte[length];
            new Random(length).NextBytes(content);
            string path = Path.GetTempFileName();
            files.Add(path);
            File.WriteAllBytes(path, content);
            FileTransferModel model = new FileTransferModel() { ID = path, IsSend = true, RemotePoint = Target };
            FileTransfer.FileFileStream.Add(new KeyValuePair<string, FileStream>(model.ID, File.OpenRead(path)));
            FileTransfer.FileTransferList.Add(model);
            return content;
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about 5 seconds, then checks once more so a
            // condition that turns true during the last sleep still passes.
            for (int i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(50);
            }
            return condition();
        }

        [Fact]
        public void ChatMessageArrives()
        {
            FriedCarte friend = new FriedCarte() { UserAccount = "bob", RemotePoint = Target };
            SendTransfer.SendiMRequestInfo(0x40, friend, "你好, bob");
            SendTransfer.SendiMRequestInfo(0x40, friend, "again");

            Packet first = Receive();
            Assert.Equal(1, first.Version);
            Assert.Equal(170, first.Command);
            Assert.Equal(0x40, first.FragmentID);
            Assert.Equal("alice", first.Sender);
            Assert.Equal("bob", first.Receiver);
            Assert.Equal("你好, bob", Encoding.UTF8.GetString(first.Message));
            // Two sends must carry different sequence numbers.
            Assert.NotEqual(first.Sequence, Receive().Sequence);
        }

        [Fact]
        public void FileTransferRequestArrives()
        {
            FriedCarte friend = new FriedCarte() { UserAccount = "bob", RemotePoint = Target };
            SendTransfer.SendiMRequestInfo(0x41, friend, new FileTransferModel() { ID = "file-1", RemotePoint = Target });

            FileTransferModel model = (FileTransferModel)Receive().Model;
            Assert.Equal("file-1", model.ID);
            Assert.Equal(Target, model.RemotePoint);
        }

        [Fact]
        public void QueuedFileGoesOutInFragmentsUntilStopped()
        {
            // With S the fragment size, 2·S+100 and 3·S+50 give files of 3 and 4 fragments, each
            // ending in a partial one.
            byte[] content = QueueFile(2 * FileTransfer.file_SubcontractSize + 100);
            byte[] resumed = QueueFile(3 * FileTransfer.file_SubcontractSize + 50);
            FileTransfer.FileTransferList[1].CurrentReceiver = 1; //续传: 从第 1 个包开始
            FileTransfer.Start();

            void AssertFragment(byte[] file, int number)
            {
                Packet packet = Receive();
                Assert.Equal(0x42, packet.FragmentID);
                TransferModel fragment = (TransferModel)packet.Model;
                Assert.Equal(number, fragment.FileNumber);
                byte[] expected = new byte[FileTransfer.file_SubcontractSize];
                int offset = number * FileTransfer.file_SubcontractSize;
                // The last fragment is zero-padded to full size; for content's fragment 2, only
                // 100 bytes are copied and the rest stay 0.
                Array.Copy(file, offset, expected, 0, Math.Min(expected.Length, file.Length - offset));
                Assert.Equal(expected, fragment.FileByte);
            }
            // Files take turns, one fragment each per round: round 0 brings content's fragment 0
            // and then resumed's fragment 1, up to fragments 2 and 3.
            for (int number = 0; number < 3; number++)
            {
                AssertFragment(content, number);
                AssertFragment(resumed, number + 1);
            }

            Thread thread = FileTransfer.m_SendThread;
            FileTransfer.Stop();
            // Stop with entries still queued leaves the thread running; after clearing, a second
            // Stop sets m_SendThread to null and the thread ends within 5 seconds.
            Assert.True(thread.IsAlive);
            FileTransfer.FileTransferList.Clear();
            FileTransfer.Stop();
            Assert.Null(FileTransfer.m_SendThread);
            Assert.True(thread.Join(5000));
        }

        [Fact]
        public void AtMostThirtyInFlightAndOldOnesSentAgain()
        {
            // A record sent once, ten seconds ago, which the sender is expected to send again.
            TransferInfo old = new TransferInfo()
            {
                RemotePoint = Target,
                SendCount = 1,
                SendDateTime = DateTime.Now.AddSeconds(-10),
                Transfer = new TransferModel() { Id = "old", FileByte = new byte[0] },
            };
            FileTransfer.m_TransferInfoList.Add(old);
            QueueFile(50 * FileTransfer.file_SubcontractSize);
            FileTransfer.Start();

            Assert.True(WaitFor(() => FileTransfer.m_TransferInfoList.Count >= 30));
            Thread.Sleep(500);
            // In-flight records stop at 30: the old one plus 29 fragments, so the file's
            // CurrentReceiver holds at 29 even after a further half-second wait.
            Assert.Equal(30, FileTransfer.m_TransferInfoList.Count);
            Assert.Equal(29, FileTransfer.FileTransferList[0].CurrentReceiver);
            Assert.True(WaitFor(() => old.SendCount > 1));
            // Only the old record is resent; the fresh fragments keep SendCount 1.
            Assert.Equal(1, FileTransfer.m_TransferInfoList.Count(m => m.SendCount > 1));
        }

        [Fact]
        public void ToIntGivesDefaultForNoNumber()
        {
            // ToInt returns the supplied default, here 7, when the text holds no number.
            Assert.Equal(7, Solredex.CC.DigitalHelper.DigitalConvert.ToInt("no number", 7));
        }

        [Fact]
        public void MainSendsMessageRequestAndFile()
        {
            string path = Path.GetTempFileName();
            files.Add(path);
            // S + 1 bytes give exactly two fragments, numbers 0 and 1, the second holding one
            // byte.
            File.WriteAllBytes(path, new byte[FileTransfer.file_SubcontractSize + 1]);

            // Main returns only after the fragment counter covers the file. The datagrams are then
            // read in send order: message, file request, fragment 0, fragment 1.
            Assert.Equal(0, Program.Main(new[] { "alice", "bob", "127.0.0.1", Target.Port.ToString(), "hi", path }));
            Assert.Equal("hi", Encoding.UTF8.GetString(Receive().Message));
            Assert.Equal(0x41, Receive().FragmentID);
            Assert.Equal(0, ((TransferModel)Receive().Model).FileNumber);
            Assert.Equal(1, ((TransferModel)Receive().Model).FileNumber);
        }
    }
}
