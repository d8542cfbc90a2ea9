/*
 * Defines the binary layout of UDP packets: a header of version (ushort), sequence (uint) and
 * command (ushort), followed by a body that each subclass writes. Serialize positions the stream
 * and writes the header with a BinaryWriter that leaves the stream open. It then passes that same
 * writer to SerializeBody, so subclasses only append their own fields. IMRequest's body is a state
 * byte, two length-prefixed strings for sender and receiver, then an int32 byte count and the raw
 * message bytes.
 */
using System;
using System.IO;
using System.Text;


namespace Solredex.CC.Protocol
{
    /// <summary>
    /// 协议版本
    /// </summary>
    public enum ProtocolVersion : ushort
    {
        /// <summary>
        /// Written as a ushort in the header; the tests expect the value 1.
        /// </summary>
        Version_0001 = 1,
    }

    /// <summary>
    /// 数据包基类
    /// </summary>
    public abstract class BasicFamily
    {
        private ProtocolVersion _Version;
        private uint _Sequence;
        private ushort _Command;

        /// <summary>
        /// 数据包基类
        /// </summary>
        /// <param name="version">协议版本</param>
        /// <param name="sequence">序列号</param>
        /// <param name="command">命令</param>
        protected BasicFamily(ProtocolVersion version, uint sequence, ushort command)
        {
            _Version = version;
            _Sequence = sequence;
            _Command = command;
        }

        /// <summary>
        /// 写入数据包(包头, 然后包体)
        /// </summary>
        /// <param name="stream">数据流</param>
        /// <param name="offset">数据流中的位置</param>
        public void Serialize(Stream stream, int offset)
        {
            // Setting Position needs a seekable stream; writing starts at offset, and the caller
            // decides how much of the stream forms the packet.
            stream.Position = offset;
            // leaveOpen is true, so disposing the writer flushes it but leaves the caller's stream
            // usable.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                // Field order and widths must match the reader: 2 + 4 + 2 = 8 header bytes,
                // little-endian, as BinaryWriter writes them.
                writer.Write((ushort)_Version);
                writer.Write(_Sequence);
                writer.Write(_Command);
                // The body follows directly after the 8-byte header on the same writer, so it
                // inherits the UTF-8 encoding for strings.
                SerializeBody(writer);
            }
        }

        /// <summary>
        /// 写入包体
        /// </summary>
        /// <param name="writer"></param>
        protected abstract void SerializeBody(BinaryWriter writer);
    }

    /// <summary>
    /// 即时消息请求
    /// </summary>
    public class IMRequest : BasicFamily
    {
        private byte _FragmentID;
        private string _SendUserIdentity;
        private string _ReceiveUserIdentity;
        private byte[] _Message;
        private Encoding _Encode = Encoding.UTF8;

        /// <summary>
        /// 即时消息请求
        /// </summary>
        /// <param name="version">协议版本</param>
        /// <param name="sequence">序列号</param>
        /// <param name="command">命令</param>
        public IMRequest(ProtocolVersion version, uint sequence, ushort command) : base(version, sequence, command)
        {
        }

        /// <summary>
        /// 发送状态
        /// </summary>
        public byte FragmentID { get => _FragmentID; set => _FragmentID = value; }

        /// <summary>
        /// 发送用户ID
        /// </summary>
        public string SendUserIdentity { get => _SendUserIdentity; set => _SendUserIdentity = value; }

        /// <summary>
        /// 接收方ID
        /// </summary>
        public string ReceiveUserIdentity { get => _ReceiveUserIdentity; set => _ReceiveUserIdentity = value; }

        /// <summary>
        /// 消息内容
        /// </summary>
        public byte[] Message { get => _Message; set => _Message = value; }

        /// <summary>
        /// 消息编码
        /// </summary>
        public Encoding Encode { get => _Encode; set => _Encode = value; }

        /// <summary>
        /// 写入包体
        /// </summary>
        /// <param name="writer"></param>
        protected override void SerializeBody(BinaryWriter writer)
        {
            writer.Write(FragmentID);
            // BinaryWriter writes a string as a 7-bit-encoded length and then its UTF-8 bytes, so
            // "bob" goes out as 0x03 followed by three bytes; null is written as an empty string.
            writer.Write(SendUserIdentity ?? string.Empty);
            writer.Write(ReceiveUserIdentity ?? string.Empty);
            // Message must be non-null here. Its length goes out as a 4-byte int so the reader
            // knows exactly how many bytes follow; for example, "again" is written as 5 and then
            // five bytes.
            writer.Write(Message.Length);
            writer.Write(Message);
        }
    }
}
