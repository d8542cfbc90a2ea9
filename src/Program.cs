/*
 * Command-line entry that sends one chat message to a friend over UDP and, when a sixth argument
 * names a file, announces that file and streams it in fragments. It fills the shared AppStaticData
 * user and network server before any send, because the packets' sender identity comes from there.
 * For a file, it hands an open stream and a transfer model to FileTransfer's shared lists, starts
 * background sending and polls until the model's fragment counter covers the whole file.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.IO;


namespace Solredex.CC
{
    public class Program
    {
        /// <summary>
        /// 启动: 向好友发送消息和文件
        /// </summary>
        /// <param name="args">me friend IP port message [file]</param>
        /// <returns></returns>
        public static int Main(string[] args)
        {
            // With fewer than five arguments it prints usage and returns 1 before touching any
            // shared state.
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: Solredex.CC.exe <me> <friend> <friend's IP> <friend's port> <message> [file]");
                return 1;
            }
            // Must come before the first send; the tests see this identity as the packet's Sender.
            Solredex.CC.AppStaticHelper.AppStaticData.CurrentUserInfo = new Solredex.CC.MainModel.UserInfo() { USER_IDENTITY = args[0] };
            Solredex.CC.AppStaticHelper.AppStaticData.NetWorkServer = new Solredex.CC.AppStaticHelper.NetWorkServer(0);
            // IPAddress.Parse and int.Parse throw on a malformed address or port, so bad input
            // ends Main with an exception rather than a return code.
            Solredex.CC.MainModel.FriedCarte friedCarte = new Solredex.CC.MainModel.FriedCarte()
            {
                UserAccount = args[1],
                RemotePoint = new IPEndPoint(IPAddress.Parse(args[2]), int.Parse(args[3])),
            };
            // 0x40 sends args[4] as a chat message; the 0x41 call below sends the transfer model
            // as a file request.
            Solredex.CC.TransferHelper.SendTransfer.SendiMRequestInfo(0x40, friedCarte, args[4]);

            if (args.Length > 5)
            {
                Solredex.CC.ChatModel.FileTransferModel fileTransferModel = new Solredex.CC.ChatModel.FileTransferModel()
                {
                    ID = Guid.NewGuid().ToString(),
                    RemotePoint = friedCarte.RemotePoint,
                    IsSend = true,
                };
                Solredex.CC.TransferHelper.SendTransfer.SendiMRequestInfo(0x41, friedCarte, fileTransferModel);
                // The stream stays open while the background sender reads from it and is closed
                // only after sending stops.
                using (FileStream file = File.OpenRead(args[5]))
                {
                    Solredex.CC.TransferHelper.FileTransfer.FileFileStream.Add(new KeyValuePair<string, FileStream>(fileTransferModel.ID, file));
                    Solredex.CC.TransferHelper.FileTransfer.FileTransferList.Add(fileTransferModel);
                    Solredex.CC.TransferHelper.FileTransfer.Start();
                    //等待文件的每个包发送完
                    while (fileTransferModel.CurrentReceiver * Solredex.CC.TransferHelper.FileTransfer.file_SubcontractSize < file.Length)
                    {
                        // Example: a file of file_SubcontractSize + 1 bytes keeps waiting until
                        // CurrentReceiver reaches 2; an empty file skips the wait.
                        System.Threading.Thread.Sleep(50);
                    }
                    // The model leaves the list before Stop, because Stop leaves the sending
                    // thread running while the list still holds entries.
                    fileTransferModel.IsSend = false;
                    Solredex.CC.TransferHelper.FileTransfer.FileTransferList.Remove(fileTransferModel);
                    Solredex.CC.TransferHelper.FileTransfer.Stop();
                }
            }
            return 0;
        }
    }
}
