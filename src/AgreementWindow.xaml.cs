/*
 * Shows the privacy agreement as a modal dialog. On load it picks a text file by the startup
 * language and area and reads it line by line. The first line becomes the title and the second
 * starts the main text box. Each later line is routed by its markers: a line with '[' goes to
 * ProcessBoldText, a line with '*' goes to ProcessLinkText, and plain lines go to whichever box is
 * current, switching to the link box after the first link line. A missing file or malformed marked
 * line raises PrivacyFailEvent and closes the window, while the agree button reports to the pipe
 * and closes it.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.IO;
using System.Diagnostics;

namespace UpgradeUI
{
    /// <summary>
    /// AgreementWindow.xaml 的交互逻辑
    /// </summary>
    public partial class AgreementWindow : Window
    {
        public delegate void PrivacyFailEventHandler();
        /// <summary>
        /// Raised when the agreement file cannot be loaded; loading runs in Window_Loaded, so a
        /// subscriber must be attached before the window is shown.
        /// </summary>
        public event PrivacyFailEventHandler PrivacyFailEvent;
        /// <summary>
        /// Folder holding the agreement files; Window_Loaded appends a language-specific file name
        /// to it.
        /// </summary>
        private const string FILE_PATH = "C:\\ProgramData\\Galvorio\\BiosUpdateService\\Privacy\\";
        private const string FILE_NAME = "agreement.txt";
        /// <summary>
        /// Browser executable started by UriClicked with the link's URI as its argument.
        /// </summary>
        private const string EXPLORE_PATH = "C:\\\\Program Files (x86)\\\\Internet Explorer\\\\iexplore.exe";

        private const int SPLIT_NUM = 2;
        /// <summary>
        /// Indices into the pieces of a split marked line: text before the marker, the marked part,
        /// and text after it.
        /// </summary>
        private const int SPLIT_BEGIN = 0;
        private const int SPLIT_MID = 1;
        private const int SPLIT_END = 2;
        /// <summary>
        /// Font size given to the line break inserted after a bold line.
        /// </summary>
        private const double AGREE_FONT_SIZE = 12.0;

        public AgreementWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reports acceptance over the pipe, then closes the dialog so the caller's ShowDialog
        /// returns.
        /// </summary>
        private void btnAgree_Click(object sender, RoutedEventArgs e)
        {
            Pipe.GetInstance().PrivaryNoticeClicked();
            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            string fullPath;
            // The file name comes from the static language and area set at startup: the root
            // language gives root_agreement.txt, and any other gives area_language_agreement.txt,
            // e.g. area CN and language zh-CN give CN_zh-CN_agreement.txt.
            if (App.mLanguage == App.LANGUAGE_ROOT)
            {
                fullPath = FILE_PATH + App.mLanguage + "_" + FILE_NAME;
            }
            else
            {
                fullPath = FILE_PATH + App.mArea + "_" + App.mLanguage + "_" + FILE_NAME;
            }

            // A failed load raises PrivacyFailEvent before closing, so the owner hears of it while
            // the dialog is still open.
            if (!LoadAgreementFile(fullPath))
            {
                PrivacyFailEventProcess();
                Close();
            }
        }

        /// <summary>
        /// Handles a line such as "a[b]c": splitting on both brackets gives "a", "b", "c", so at
        /// least three pieces are needed, and "a[b" (two pieces) fails. "a" is appended as is, "b"
        /// in bold, "c" at normal weight, then a carriage return at AGREE_FONT_SIZE. It then reads
        /// the following line from the same reader and appends it unprocessed, so the caller's loop
        /// never sees that line.
        /// </summary>
        private bool ProcessBoldText(string line,StreamReader agreeRead)
        {
            string[] splitString = line.Split(new Char[] { '[', ']' });
            if (splitString.Length <= SPLIT_END)
            {
                LogHelper.LogError("ProcessBoldText, no ']' in the line.");
                return false;
            }
            rtAgreement.AppendText(splitString[SPLIT_BEGIN]);


            // Each range is created empty at the document's end, so setting its Text appends and
            // the formatting applies to just that piece.
            var rangeOfBoldExact = new TextRange(rtAgreement.Document.ContentEnd, rtAgreement.Document.ContentEnd);
            if (rangeOfBoldExact == null)
            {
                LogHelper.LogError("rangeOfBoldExact new failed.");
                return false;
            }
            rangeOfBoldExact.Text = splitString[SPLIT_MID];
            rangeOfBoldExact.ApplyPropertyValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            
            var rangeOfBoldAfter = new TextRange(rtAgreement.Document.ContentEnd, rtAgreement.Document.ContentEnd);
            if(rangeOfBoldAfter == null)
            {
                LogHelper.LogError("rangeOfBoldAfter new failed.");
                return false;
            }

            rangeOfBoldAfter.Text = splitString[SPLIT_END];
            rangeOfBoldAfter.ApplyPropertyValue(TextBlock.FontWeightProperty, FontWeights.Normal);

            var rangeOfBoldNext = new TextRange(rtAgreement.Document.ContentEnd, rtAgreement.Document.ContentEnd);
            if (rangeOfBoldNext == null)
            {
                LogHelper.LogError("rangeOfBoldNext new failed.");
                return false;
            }
            rangeOfBoldNext.Text = "\r";
            rangeOfBoldNext.ApplyPropertyValue(TextBlock.FontSizeProperty, AGREE_FONT_SIZE);

            line = agreeRead.ReadLine();
            if (line != null)
            {
                rtAgreement.AppendText(line);
            }
            return true;
        }

        private bool ProcessLinkText(string line)
        {
            string[] splitString = line.Split(new Char[] { '*' });
            if (splitString.Length <= SPLIT_END)
            {
                LogHelper.LogError("ProcessLinkText, no second '*' in the line.");
                return false;
            }
            rtAgreementLink.AppendText(splitString[SPLIT_BEGIN]);
            string[] splitLinkString = splitString[SPLIT_MID].Split(new Char[] { '(', ')' });
            // The part inside the parentheses must be an absolute URI.
            if (splitLinkString.Length <= SPLIT_MID || !Uri.TryCreate(splitLinkString[SPLIT_MID], UriKind.Absolute, out Uri navigateUri))
            {
                LogHelper.LogError("ProcessLinkText, no absolute URI in the line.");
                return false;
            }

            var rangeOfLinkExact = new TextRange(rtAgreementLink.Document.ContentEnd, rtAgreementLink.Document.ContentEnd);
            if (rangeOfLinkExact == null)
            {
                LogHelper.LogError("rangeOfLinkExact new failed.");
                return false;
            }
            rangeOfLinkExact.Text = splitLinkString[SPLIT_BEGIN];

            // The hyperlink wraps the text just inserted, between the range's start and end.
            var agreeLink = new Hyperlink(rangeOfLinkExact.Start, rangeOfLinkExact.End);
            if (agreeLink == null)
            {
                LogHelper.LogError("agreeLink new failed.");
                return false;
            }
            agreeLink.IsEnabled = true;
            agreeLink.NavigateUri = navigateUri;
            if (agreeLink.NavigateUri == null)
            {
                LogHelper.LogError("agreeLink.NavigateUri new failed.");
                return false;
            }

            // Clicks are routed to UriClicked, which starts the browser itself.
            RequestNavigateEventHandler requestHandle = new RequestNavigateEventHandler(UriClicked);
            if (requestHandle == null)
            {
                LogHelper.LogError("requestHandle new failed.");
                return false;
            }

            agreeLink.RequestNavigate += requestHandle;
            var rangeOfLinkAfter = new TextRange(rtAgreementLink.Document.ContentEnd, rtAgreementLink.Document.ContentEnd);
            if (rangeOfLinkAfter == null)
            {
                LogHelper.LogError("rangeOfLinkAfter new failed.");
                return false;
            }
            // Text after the closing '*' is appended after the link and set to normal weight.
            rangeOfLinkAfter.Text = splitString[SPLIT_END];
            rangeOfLinkAfter.ApplyPropertyValue(TextBlock.FontWeightProperty, FontWeights.Normal);
            return true;
        }

        /// <summary>
        /// Returns false when the file is missing or any marked line is malformed; Window_Loaded
        /// then fails the dialog.
        /// </summary>
        private bool LoadAgreementFile(string fileFullPath)
        {
            LogHelper.LogInfo("Start to open " + fileFullPath);
            if (!File.Exists(fileFullPath))
            {
                LogHelper.LogError(fileFullPath + " is not found.");
                return false;
            }

            var fileStream = File.OpenRead(fileFullPath);
            if (fileStream == null)
            {
                LogHelper.LogError(fileFullPath + " is opened failed.");
                return false;
            }
            // The file is read as UTF-8.
            StreamReader agreeRead = new StreamReader(fileStream, Encoding.UTF8);

            // The first line is trimmed into the title, and the second starts the main agreement
            // box before any marker handling.
            string line = agreeRead.ReadLine();
            textRemindTitle0.Text = line.Trim();
            line = agreeRead.ReadLine();
            rtAgreement.AppendText(line);
            // Becomes true at the first '*' line and never resets, so all later plain lines go to
            // the link box.
            bool isLinkText = false;
            while ((line = agreeRead.ReadLine()) != null)
            {
                // '[' is checked first, so a line holding both '[' and '*' is treated as bold
                // text.
                if (line.Contains("["))
                {
                    if (!ProcessBoldText(line, agreeRead))
                    {
                        return false;
                    }
                }
                else if (line.Contains("*"))
                {
                    isLinkText = true;
                    if (!ProcessLinkText(line))
                    {
                        return false;
                    }
                }
                else
                {
                    if (isLinkText)
                    {
                        // Plain lines get a leading carriage return so each starts on a new line
                        // after the previous text.
                        rtAgreementLink.AppendText("\r" + line);
                    }
                    else
                    {
                        rtAgreement.AppendText("\r" + line);
                    }
                }
            }

            agreeRead.Close();
            fileStream.Close();

            LogHelper.LogInfo("End to close " + fileFullPath);
            return true;
        }

        /// <summary>
        /// Launches the browser process with the link's absolute URI rather than navigating inside
        /// the window.
        /// </summary>
        private void UriClicked(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(EXPLORE_PATH, e.Uri.AbsoluteUri);
        }

        /// <summary>
        /// Mirrors the window layout for right-to-left languages; MainWindow applies it before
        /// showing the dialog.
        /// </summary>
        public void SetRTL()
        {
            this.FlowDirection = FlowDirection.RightToLeft;
        }

        private void PrivacyFailEventProcess()
        {
            LogHelper.LogInfo("PrivacyFailEventProcess");
            // With no subscriber only the log line is written.
            if (PrivacyFailEvent != null)
            {
                LogHelper.LogInfo("PrivacyFailEvent");
                PrivacyFailEvent();
            }
        }
    }
}
