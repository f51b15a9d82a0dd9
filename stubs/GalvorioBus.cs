// Stand-in for the BIOS update service (GalvorioBus.exe at App.PARENT_FULL_PATH), the parent that
// starts UpgradeUI. It creates the two anonymous pipes, starts UpgradeUI.exe with
// <language> <readHandle> <writeHandle> <area>, writes one SERVICE_* record for each command typed
// on its console and prints each CLIENT_* record it receives. It ends when UpgradeUI closes its
// pipe.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace GalvorioBus
{
    class Program
    {
        /// <summary>
        /// A record is Pipe.Communication_Message: a 4-byte type and a 256-byte ANSI body.
        /// </summary>
        private const int SIZE_COUNT = 256;
        private const int TYPE_SIZE = 4;
        private const int MESSAGE_SIZE = TYPE_SIZE + SIZE_COUNT;
        private const string COMMANDS = "commands: privacy | update <old>+<new> | percent <n> | fail | over";

        /// <summary>
        /// Numbered as Pipe.CLIENT_MESSAGE_TYPE and Pipe.SERVICE_MESSAGE_TYPE in UpgradeUI.
        /// </summary>
        enum CLIENT_MESSAGE_TYPE
        {
            CLIENT_CLICK_PRIVACY_NOTICE = 1,
            CLIENT_CLICK_UPDATE_NOW = 2,
            CLIENT_CLICK_CANCLE = 3,
            CLIENT_FAILED = 4,
            CLIENT_INIT_OK = 5,
        };

        enum SERVICE_MESSAGE_TYPE
        {
            SERVICE_PRIVACY_NOTICE = 0,
            SERVICE_BIOS_UPDATE = 1,
            SERVICE_BIOS_DL_PERCENT = 2,
            SERVICE_BIOS_DL_FAILED = 3,
            SERVICE_BIOS_UPDATE_OVER = 4,
        };

        private static readonly Dictionary<string, SERVICE_MESSAGE_TYPE> COMMAND_TYPES = new Dictionary<string, SERVICE_MESSAGE_TYPE>
        {
            { "privacy", SERVICE_MESSAGE_TYPE.SERVICE_PRIVACY_NOTICE },
            { "update", SERVICE_MESSAGE_TYPE.SERVICE_BIOS_UPDATE },
            { "percent", SERVICE_MESSAGE_TYPE.SERVICE_BIOS_DL_PERCENT },
            { "fail", SERVICE_MESSAGE_TYPE.SERVICE_BIOS_DL_FAILED },
            { "over", SERVICE_MESSAGE_TYPE.SERVICE_BIOS_UPDATE_OVER },
        };

        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: GalvorioBus.exe <path of UpgradeUI.exe> <language> <area>");
                return 2;
            }

            using (AnonymousPipeServerStream toClient = new AnonymousPipeServerStream(PipeDirection.Out, HandleInheritability.Inheritable))
            using (AnonymousPipeServerStream fromClient = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(args[0], args[1] + " " + toClient.GetClientHandleAsString() + " " + fromClient.GetClientHandleAsString() + " " + args[2]);
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
                Console.WriteLine("Started " + startInfo.FileName + " " + startInfo.Arguments);
                // Only UpgradeUI keeps the client ends, so its exit closes the pipe here.
                toClient.DisposeLocalCopyOfClientHandle();
                fromClient.DisposeLocalCopyOfClientHandle();

                Thread commandThread = new Thread(() => SendCommands(toClient));
                commandThread.IsBackground = true;
                commandThread.Start();

                byte[] record = new byte[MESSAGE_SIZE];
                while (ReadRecord(fromClient, record))
                {
                    Console.WriteLine("client: " + (CLIENT_MESSAGE_TYPE)BitConverter.ToUInt32(record, 0));
                }
            }
            Console.WriteLine("UpgradeUI closed its pipe.");
            return 0;
        }

        /// <summary>
        /// False when the pipe closed before a whole record came.
        /// </summary>
        private static bool ReadRecord(Stream stream, byte[] record)
        {
            int done = 0;
            while (done < record.Length)
            {
                int count = stream.Read(record, done, record.Length - done);
                if (count == 0)
                {
                    return false;
                }
                done += count;
            }
            return true;
        }

        private static void SendCommands(Stream toClient)
        {
            Console.WriteLine(COMMANDS);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Trim().Split(new[] { ' ' }, 2);
                string body = words.Length > 1 ? words[1].Trim() : "";
                SERVICE_MESSAGE_TYPE type;
                if (COMMAND_TYPES.TryGetValue(words[0], out type))
                {
                    WriteRecord(toClient, type, body);
                }
                else
                {
                    Console.WriteLine(COMMANDS);
                }
            }
        }

        /// <summary>
        /// The body is cut to SIZE_COUNT - 1 ANSI bytes, so that it keeps its terminator.
        /// </summary>
        private static void WriteRecord(Stream toClient, SERVICE_MESSAGE_TYPE type, string body)
        {
            byte[] record = new byte[MESSAGE_SIZE];
            BitConverter.GetBytes((uint)type).CopyTo(record, 0);
            byte[] text = Encoding.Default.GetBytes(body);
            Array.Copy(text, 0, record, TYPE_SIZE, Math.Min(text.Length, SIZE_COUNT - 1));
            try
            {
                toClient.Write(record, 0, record.Length);
                toClient.Flush();
                Console.WriteLine("service: " + type + " " + body);
            }
            catch (IOException exception)
            {
                Console.WriteLine("The pipe to UpgradeUI is closed: " + exception.Message);
            }
        }
    }
}
