/*
 * Starts the update UI: it sets the DLL search path, kills other instances and checks that the
 * parent process is the expected executable. It then reads up to four positional arguments,
 * language, pipe read handle, pipe write handle and area, into static fields. These statics are
 * the state the windows share: language and area pick the agreement file, the size fields and RTL
 * flag shape MainWindow, and mIsProcessValid decides whether MainWindow initialises. The language
 * must be set before MainWindow is constructed, because IsSupportLanguage changes the window sizes
 * as a side effect, and the result of initialisation is reported over the pipe.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Runtime.InteropServices;
using System.Reflection;

namespace UpgradeUI
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays "root" unless a supported language argument is given.
        /// </summary>
        public static string mLanguage = LANGUAGE_ROOT; //多语言区分
        /// <summary>
        /// Stays empty when fewer than four arguments are passed; otherwise CN or OVER_SEA.
        /// </summary>
        public static string mArea = ""; // client区域信息
        public const string LANGUAGE_ROOT = "root";

        /// <summary>
        /// Only a parent process at this exact path counts as valid in IsRunningInstanceValid.
        /// </summary>
        public static string PARENT_FULL_PATH = "C:\\Program Files\\Galvorio\\Bus\\GalvorioBus.exe";
        //多语言特殊窗体大小
        public static double mWnWidthDefault = 420;
        public static double mWnHeightDefault = 180;
        public static double mWnWidthDownload = 420;
        public static double mWnHeightDownload = 140;
        /// <summary>
        /// Copied into the active size fields by IsSupportLanguage for languages that need them;
        /// only the download height differs from the starting values (150 instead of 140).
        /// </summary>
        public static double MAIN_WINDOW_WIDTH_MIDDLE = 420;
        public static double MAIN_WINDOW_HEIGHT_MIDDLE = 180;
        public static double DOWNLOAD_WIDTH_MIDDLE = 420;
        public static double DOWNLOAD_HEIGHT_MIDDLE = 150;

        //多语言从右向左显示的标志
        public static bool mWndRtlTag = false;

        //进程是否合法标志
        public static bool mIsProcessValid = true;

        //通道句柄
        public static IntPtr mClientReadHandle = IntPtr.Zero;
        public static IntPtr mClientWriteHandle = IntPtr.Zero;

        /// <summary>
        /// Positions of the command-line arguments read in Application_Startup.
        /// </summary>
        private const int UI_MULTILANGUAGE_INDEX = 0;
        private const int UI_CLIENTREAD_INDEX = 1;
        private const int UI_CLIENTWRITE_INDEX = 2;
        private const int UI_AREA_INDEX = 3;

        private const string AREA_CN = "CN";
        private const string AREA_OVERSEA = "OVER_SEA";

        /// <summary>
        /// Besides answering whether the language is supported, it changes state: the middle group
        /// switches the window sizes to the MIDDLE values and ar-SA sets the right-to-left flag.
        /// Calling it only as a query still changes the layout used by later windows.
        /// </summary>
        public static bool IsSupportLanguage(string language)
        {
            switch (language)
            {
                case "en-US":
                case "zh-CN":
                    return true;
                case "en-GB":
                case "da-DK":
                case "fi-FI":
                case "de-DE":
                case "el-GR":
                case "ko-KR":
                case "nb-NO":
                case "pl-PL":
                case "ru-RU":
                case "sv-SE":
                case "th-TH":
                case "tr-TR":
                    return true;
                case "fr-CA":
                case "es-ES":
                case "es-MX":
                case "pt-PT":
                case "ja-JP":
                case "fr-FR":
                case "it-IT":
                case "nl-NL":
                case "cs-CZ":
                    mWnWidthDefault = App.MAIN_WINDOW_WIDTH_MIDDLE;
                    mWnHeightDefault = App.MAIN_WINDOW_HEIGHT_MIDDLE;
                    mWnWidthDownload = App.DOWNLOAD_WIDTH_MIDDLE;
                    mWnHeightDownload = App.DOWNLOAD_HEIGHT_MIDDLE;
                    return true;
                case "ar-SA":
                    mWndRtlTag = true;
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Loads language/&lt;code&gt;.xaml as the only merged resource dictionary; an unsupported
        /// code leaves mLanguage and the resources unchanged.
        /// </summary>
        private void SetLanguage(string language)
        {
            if (IsSupportLanguage(language))
            {
                mLanguage = language;
                ResourceDictionary resourceDictionary = Application.LoadComponent(new Uri("language/" + language + ".xaml", UriKind.Relative)) as ResourceDictionary;
                this.Resources.MergedDictionaries.Clear();
                this.Resources.MergedDictionaries.Add(resourceDictionary);
            }
        }

        /// <summary>
        /// Returns false only when the parent process path differs from PARENT_FULL_PATH; killing
        /// other instances happens before that check either way.
        /// </summary>
        private static bool IsRunningInstanceValid()
        {
            LogHelper.LogInfo("Enter IsRunningInstanceValid.");
            System.Diagnostics.Process current = System.Diagnostics.Process.GetCurrentProcess();
            var processes = System.Diagnostics.Process.GetProcessesByName(current.ProcessName);

            //遍历与当前进程名称相同的进程列表
            LogHelper.LogInfo("Start foreach processes.");
            foreach (var process in processes)
            {
                if (process.Id != current.Id)
                {
                    LogHelper.LogInfo("process.Id = " + process.Id + " current.Id = " + current.Id);
                    // The comparison uses the current process's own paths, so when they match,
                    // every other process of the same name is killed.
                    string localLocation = Assembly.GetExecutingAssembly().Location;

                    // 如果当前程序集路径与当前进程路径相同，则杀死同名的其他进程
                    if (localLocation.Replace("/", "\\") == current.MainModule.FileName)
                    {
                        LogHelper.LogInfo("Start to kill previous process.");
                        process.Kill();
                        LogHelper.LogInfo("Kill previous process succeed.");
                    }
                }
            }
            LogHelper.LogInfo("End foreach processes.");

            //检查父进程是否为合法子进程
            string parentFilePath = Pipe.GetInstance().GetParentProcessFilePath();
            // The path is compared as an exact string, so any difference in case or form counts as
            // invalid.
            if (parentFilePath != PARENT_FULL_PATH)
            {
                LogHelper.LogError("The name of parent process is " + parentFilePath);
                return false;
            }

            LogHelper.LogInfo("Leave IsRunningInstanceValid.");

            return true;
        }

        [DllImport("Kernel32.dll")]
        public static extern int SetDefaultDllDirectories(UInt32 DirectoryFlags);
        /// <summary>
        /// Combines LOAD_LIBRARY_SEARCH_APPLICATION_DIR (0x200) and LOAD_LIBRARY_SEARCH_SYSTEM32
        /// (0x800), so later DLL loads search the application folder and System32.
        /// </summary>
        private const UInt32 DLL_SEARCH_APPLICATION_DIR_AND_SYSTEM32 = 0x00000a00;

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // Set first so every DLL loaded afterwards uses this search order.
            SetDefaultDllDirectories(DLL_SEARCH_APPLICATION_DIR_AND_SYSTEM32);
            mIsProcessValid = IsRunningInstanceValid();
            if (e.Args.Length > UI_MULTILANGUAGE_INDEX)
            {
                LogHelper.LogInfo("SetLanguage = " + e.Args[UI_MULTILANGUAGE_INDEX]);
                SetLanguage(e.Args[UI_MULTILANGUAGE_INDEX]);
            }

            if (e.Args.Length > UI_CLIENTREAD_INDEX)
            {
                LogHelper.LogInfo("mClientReadHandle = " + e.Args[UI_CLIENTREAD_INDEX]);
                // Handles arrive as decimal text, e.g. "1234" becomes handle value 1234;
                // non-numeric text throws.
                mClientReadHandle = new IntPtr(Convert.ToUInt32(e.Args[UI_CLIENTREAD_INDEX]));
            }

            if (e.Args.Length > UI_CLIENTWRITE_INDEX)
            {
                LogHelper.LogInfo("mClientWriteHandle = " + e.Args[UI_CLIENTWRITE_INDEX]);
                mClientWriteHandle = new IntPtr(Convert.ToUInt32(e.Args[UI_CLIENTWRITE_INDEX]));
            }

            if (e.Args.Length > UI_AREA_INDEX)
            {
                LogHelper.LogInfo("Arg area = " + e.Args[UI_AREA_INDEX]);
                // Any value other than CN or OVER_SEA is replaced with OVER_SEA.
                mArea = (e.Args[UI_AREA_INDEX] == AREA_CN || e.Args[UI_AREA_INDEX] == AREA_OVERSEA) ? e.Args[UI_AREA_INDEX] : AREA_OVERSEA; // 异常输入值设置为 OVERSEA
                LogHelper.LogInfo("Set area = " + mArea);
            }

            // Both pipe handles must be non-zero and the instance check must have passed;
            // MainWindow reads this flag in its constructor.
            mIsProcessValid = mClientReadHandle != IntPtr.Zero && mClientWriteHandle != IntPtr.Zero && mIsProcessValid;
            // Construction runs Init, which closes the window early and leaves isInitOk false when
            // the flag is false or the pipe fails to start.
            MainWindow mainWindow = new MainWindow();
            if (mainWindow != null)
            {
                // The RTL flag was set while the language argument was handled above.
                if (mWndRtlTag)
                {
                    mainWindow.SetRTL();
                }

                if (mainWindow.isInitOk)
                {
                    Pipe.GetInstance().SendClientInitOkMsg();
                }
                else
                {
                    Pipe.GetInstance().SendClientFailedMsg();
                }
            }
        }
    }
}
