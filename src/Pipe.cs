/*
 * Wraps a native pipe library for the client end of an update dialog. Init opens the pipe from the
 * read and write handles held in App and registers a receive callback. SendMessage and its button
 * helpers push numbered client messages, and UnInit releases both handles. Incoming service
 * messages reach OnRecvBiosUpdateMessage, which switches on the type number and raises one of five
 * events for subscribers. The pipe handle and the registration handle are the shared state: sends
 * fail until Init has set the pipe handle, and release happens only when both handles are
 * non-zero.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace UpgradeUI
{
    class Pipe
    {
        /// <summary>
        /// Every import binds to the library at DLL_PATH with the Cdecl convention. The library is
        /// loaded on the first call, so a missing file fails there rather than when the class
        /// loads.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "InitCommunicationPipeClient", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr InitCommunicationPipeClient(IntPtr clientRead, IntPtr clientWrite);

        /// <summary>
        /// The returned registration handle is what UnInit later passes to ReleasePipe. The
        /// delegate given here must stay reachable for as long as the registration lives, which is
        /// why Init stores it in a field.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "RegisterRcvMessageCallback", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr RegisterRcvMessageCallback(IntPtr handle, int terminalRole, WndCallback fun);

        /// <summary>
        /// The struct is marshalled by value, with its body copied into the fixed-size buffer
        /// declared on Communication_Message.
        /// </summary>
        [DllImport(DLL_PATH, EntryPoint = "PipeSendMessage", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern bool PipeSendMessage(IntPtr handle, int terminalRole, Communication_Message message);

        [DllImport(DLL_PATH, EntryPoint = "ReleasePipe", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern void ReleasePipe(IntPtr pipeHandle, IntPtr rcvProcess, int terminalRole);

        [DllImport(DLL_PATH, EntryPoint = "GetParentProcessPath", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr GetParentProcessPath();

        /// <summary>
        /// The finalizer releases the native handles if the object is collected while still
        /// initialized. After an explicit UnInit both handles are zero, so this call does nothing.
        /// </summary>
        ~Pipe()
        {
            UnInit();
        }

        /// <summary>
        /// Native code calls this through the registered delegate. Type numbers outside the five
        /// cases, including SERVICE_MAX_MESSAGE, are logged and then ignored.
        /// </summary>
        private int OnRecvBiosUpdateMessage(Communication_Message message)
        {
            LogHelper.LogInfo($"OnRecvBiosUpdateMessage, Type = {message.type} body = {message.messageBody}");
            switch(message.type)
            {
                case (uint)SERVICE_MESSAGE_TYPE.SERVICE_BIOS_UPDATE:
                    OnRecvBiosUpdateProcess(message.messageBody);
                    break;
                case (uint)SERVICE_MESSAGE_TYPE.SERVICE_BIOS_DL_PERCENT:
                    OnRecvBiosDlPercentProcess(message.messageBody);
                    break;
                case (uint)SERVICE_MESSAGE_TYPE.SERVICE_BIOS_UPDATE_OVER:
                    OnRecvBiosUpdateOverProcess();
                    break;
                case (uint)SERVICE_MESSAGE_TYPE.SERVICE_BIOS_DL_FAILED:
                    OnRecvBiosDlFailProcess();
                    break;
                case (uint)SERVICE_MESSAGE_TYPE.SERVICE_PRIVACY_NOTICE:
                    OnRecvPrivaryNoticeProcess();
                    break;
            }
            // The result is 0 for every type, handled or not, so the native side gets no signal
            // about whether a message was recognised.
            return 0;
        }

        private bool IsNumber(string value)
        {
            // NUM_PATTERN accepts only digits, one dot, then digits. For example, "1.05" matches,
            // while "1", "1." and "-1.0" do not.
            return Regex.IsMatch(value, NUM_PATTERN);
        }

        private void OnRecvBiosUpdateProcess(string messageBody)
        {
            bool isValid = false;

            // Example: "1.05+1.10" splits into "1.05" and "1.10". Both match the pattern and parse
            // to 1.05 < 1.10, so isValid becomes true. Parts after the second are ignored, and a
            // body with no '+' leaves one part and fails.
            string[] substr = messageBody.Split(new[] { '+' });
            if (substr.Length < 2 || !IsNumber(substr[0]) || !IsNumber(substr[1]))
            {
                LogHelper.LogError("OnRecvBiosUpdateProcess, IsNumber failed.");
            }
            else if (!double.TryParse(substr[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double versionOld)
                || !double.TryParse(substr[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double versionNew))
            {
                LogHelper.LogError("OnRecvBiosUpdateProcess, double.TryParse failed.");
            }
            else if (versionOld >= versionNew)
            {
                LogHelper.LogError("OnRecvBiosUpdateProcess, versionOld >= versionNew.");
            }
            else
            {
                isValid = true;
            }

            LogHelper.LogInfo("Start OnRecvBiosUpdateProcess");
            // The event is raised whether or not validation passed; subscribers receive the
            // outcome as the flag rather than being skipped.
            if (OnRecvBiosUpdateEvent != null)
            {
                LogHelper.LogInfo("OnRecvBiosUpdateProcess, OnRecvBiosUpdateEvent. Flag = " + isValid);
                OnRecvBiosUpdateEvent(isValid);
            }
            LogHelper.LogInfo("End OnRecvBiosUpdateProcess");
        }

        private void OnRecvBiosDlPercentProcess(string messageBody)
        {
            LogHelper.LogInfo("Start OnRecvBiosDlPercentProcess");
            if (OnRecvBiosDlPercentEvent != null)
            {
                LogHelper.LogInfo("OnRecvBiosDlPercentProcess event success.");
                // The body is handed on as raw text, with no parsing or range check on the
                // percentage.
                OnRecvBiosDlPercentEvent(messageBody);
            }
            LogHelper.LogInfo("End OnRecvBiosDlPercentProcess");
        }

        private void OnRecvBiosUpdateOverProcess()
        {
            LogHelper.LogInfo("Start OnRecvBiosUpdateOverProcess");
            if (OnRecvBiosUpdateOverEvent != null)
            {
                LogHelper.LogInfo("OnRecvBiosUpdateOverProcess event success.");
                OnRecvBiosUpdateOverEvent();
            }
            LogHelper.LogInfo("End OnRecvBiosUpdateOverProcess");
        }

        private void OnRecvBiosDlFailProcess()
        {
            LogHelper.LogInfo("Start OnRecvBiosDlFailProcess");
            if (OnRecvBiosDlFailEvent != null)
            {
                LogHelper.LogInfo("OnRecvBiosDlFailProcess event success.");
                OnRecvBiosDlFailEvent();
            }
            LogHelper.LogInfo("End OnRecvBiosDlFailProcess");
        }

        private void OnRecvPrivaryNoticeProcess()
        {
            LogHelper.LogInfo("Start OnRecvPrivaryNoticeProcess");
            if (OnRecvPrivaryNoticeEvent != null)
            {
                LogHelper.LogInfo("OnRecvPrivaryNoticeProcess event success.");
                OnRecvPrivaryNoticeEvent();
            }
            LogHelper.LogInfo("End OnRecvPrivaryNoticeProcess");
        }

        public bool SendMessage(uint messageType)
        {
            // A zero pipe handle means Init has not succeeded, or UnInit has already run, so
            // nothing is sent.
            if (pipeHandle == IntPtr.Zero)
            {
                LogHelper.LogError("SendMessage failed!, type = " + messageType);
                return false;
            }

            Communication_Message message = new Communication_Message();
            message.type = messageType;
            // Client messages carry only their type number; the body is always empty.
            message.messageBody = "";
            LogHelper.LogInfo("SendMessage, type = " + messageType);
            return PipeSendMessage(pipeHandle, (int)TerminalRole.CLIENT_TERMINAL, message);
        }

        /// <summary>
        /// The helpers below differ only in the type number they send, and each returns
        /// SendMessage's result.
        /// </summary>
        public bool UpdateCancleClicked()
        {
            return SendMessage((uint)CLIENT_MESSAGE_TYPE.CLIENT_CLICK_CANCLE);
        }

        public bool UpdateNowClicked()
        {
            return SendMessage((uint)CLIENT_MESSAGE_TYPE.CLIENT_CLICK_UPDATE_NOW);
        }

        public bool PrivaryNoticeClicked()
        {
            return SendMessage((uint)CLIENT_MESSAGE_TYPE.CLIENT_CLICK_PRIVACY_NOTICE);
        }

        public bool SendClientFailedMsg()
        {
            return SendMessage((uint)CLIENT_MESSAGE_TYPE.CLIENT_FAILED);
        }

        public bool SendClientInitOkMsg()
        {
            return SendMessage((uint)CLIENT_MESSAGE_TYPE.CLIENT_INIT_OK);
        }

        public string GetParentProcessFilePath()
        {
            // The pointer is read as a null-terminated ANSI string, and a zero pointer yields
            // null.
            return Marshal.PtrToStringAnsi(GetParentProcessPath());
        }

        public bool Init()
        {
            LogHelper.LogInfo("Enter pipe init.");

            // App.mClientReadHandle and App.mClientWriteHandle must already hold the pipe handles
            // before Init is called.
            pipeHandle = InitCommunicationPipeClient(App.mClientReadHandle, App.mClientWriteHandle);
            if (pipeHandle == IntPtr.Zero)
            {
                LogHelper.LogError("InitCommunicationPipeClient failed");
                return false;
            }

            // Storing the delegate in a field keeps the garbage collector from reclaiming it while
            // native code still holds a pointer to it.
            wndBiosUpdateCallback = new WndCallback(OnRecvBiosUpdateMessage);
            // A zero registration handle is not treated as failure here, so Init still returns
            // true. UnInit will then skip the release, though.
            rcvProcess = RegisterRcvMessageCallback(pipeHandle, (int)TerminalRole.CLIENT_TERMINAL, wndBiosUpdateCallback);
            LogHelper.LogInfo("Leave pipe init.");

            return true;
        }

        public bool UnInit()
        {
            LogHelper.LogInfo("Enter pipe Uninit.");
            // This returns false if Init never ran, failed, registration returned zero, or the pipe
            // was already released. In that case nothing is released.
            if (pipeHandle == IntPtr.Zero || rcvProcess == IntPtr.Zero)
            {
                LogHelper.LogInfo("Pipe handle is null.");
                return false;
            }
            ReleasePipe(pipeHandle, rcvProcess, (int)TerminalRole.CLIENT_TERMINAL);
            // Zeroing both handles turns later UnInit calls, including the one from the finalizer,
            // into no-ops, and makes SendMessage refuse to send.
            pipeHandle = IntPtr.Zero;
            rcvProcess = IntPtr.Zero;
            LogHelper.LogInfo("Leave pipe Uninit.");

            return true;
        }

        private static Pipe instance = null;

        /// <summary>
        /// The instance is created lazily on the first call, and later calls return that same
        /// object.
        /// </summary>
        public static Pipe GetInstance()
        {
            if (instance == null)
            {
                instance = new Pipe();
            }
            return instance;
        }

        /// <summary>
        /// Each event is raised from the receive callback only when it has at least one subscriber;
        /// otherwise the message is logged and dropped.
        /// </summary>
        public delegate void OnRecvBiosUpdateEventHandler(bool isValid);
        public event OnRecvBiosUpdateEventHandler OnRecvBiosUpdateEvent;

        public delegate void OnRecvBiosDlPercentEventHandler(string percent);
        public event OnRecvBiosDlPercentEventHandler OnRecvBiosDlPercentEvent;

        public delegate void OnRecvBiosUpdateOverEventHandler();
        public event OnRecvBiosUpdateOverEventHandler OnRecvBiosUpdateOverEvent;

        public delegate void OnRecvPrivaryNoticeEventHandler();
        public event OnRecvPrivaryNoticeEventHandler OnRecvPrivaryNoticeEvent;

        public delegate void OnRecvBiosDlFailEventHandler();
        public event OnRecvBiosDlFailEventHandler OnRecvBiosDlFailEvent;

        public const string DLL_PATH = "C:\\\\Program Files\\\\Galvorio\\\\Bus\\\\pipeDll.dll";
        public const string PIPE_NAME = "\\\\.\\pipe\\busPipe_666";
        public const string NUM_PATTERN = "^\\d+\\.\\d+$";
        /// <summary>
        /// SIZE_COUNT fixes the length of the inline body buffer in Communication_Message.
        /// </summary>
        public const int SIZE_COUNT = 256;

        private IntPtr pipeHandle = IntPtr.Zero;
        private IntPtr rcvProcess = IntPtr.Zero;

        /// <summary>
        /// Only the numeric values cross the pipe. CLIENT_INIT_OK takes 5 implicitly and
        /// CLIENT_MAX_MESSAGE takes 6.
        /// </summary>
        public enum CLIENT_MESSAGE_TYPE
        {
            CLIENT_CLICK_PRIVACY_NOTICE = 1,
            CLIENT_CLICK_UPDATE_NOW = 2,
            CLIENT_CLICK_CANCLE = 3,
            CLIENT_FAILED = 4,
            CLIENT_INIT_OK,
            CLIENT_MAX_MESSAGE,
        };

        /// <summary>
        /// These numbers are matched against the type field of incoming messages, and
        /// SERVICE_MAX_MESSAGE takes 5 implicitly.
        /// </summary>
        public enum SERVICE_MESSAGE_TYPE
        {
            SERVICE_PRIVACY_NOTICE = 0,
            SERVICE_BIOS_UPDATE = 1,
            SERVICE_BIOS_DL_PERCENT = 2,
            SERVICE_BIOS_DL_FAILED = 3,
            SERVICE_BIOS_UPDATE_OVER = 4,
            SERVICE_MAX_MESSAGE,
        };

        public enum TerminalRole
        {
            SERIVE_TERMINAL = 0,
            CLIENT_TERMINAL = 1,
            MAX_TERMINAL = 2,
        };

        /// <summary>
        /// Pack = 1 leaves no padding between the four-byte type and the body buffer, so the layout
        /// is exactly those two fields back to back.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct Communication_Message
        {
            [MarshalAs(UnmanagedType.U4)]
            public uint type;
            /// <summary>
            /// ByValTStr stores the string inline as a fixed array of SIZE_COUNT characters, so a
            /// longer body is truncated when marshalled.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = SIZE_COUNT)]
            public string messageBody;
        };

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate int WndCallback(Communication_Message message);

        /// <summary>
        /// This field is the only managed reference to the callback registered with the native
        /// library.
        /// </summary>
        private WndCallback wndBiosUpdateCallback;
    }
}
