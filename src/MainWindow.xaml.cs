/*
 * Runs a small always-on-top update popup pinned to a bottom corner of the work area, with
 * reminder, download progress and failure pages. SetPageShow shows the grid whose id matches and
 * collapses the rest, resizing and repositioning the window for it. Pipe events switch pages,
 * update progress, open the agreement dialog or close the window, each deferring its UI work
 * through the dispatcher. Button handlers send the user's choice back through the Pipe singleton.
 * isInitOk is set only when Init gets through the validity check and Pipe.Init, and Window_Closed
 * stops the logging thread.
 */
using System.Windows;
using System.Windows.Controls;
using System;
using System.Collections.Generic;
using System.Windows.Documents;

namespace UpgradeUI
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : System.Windows.Window
    {
        /// <summary>
        /// Progress values above this are clamped before reaching the bar.
        /// </summary>
        private const double PROGRESS_MAX_VALUE = 100;

        /// <summary>
        /// Id of the visible page; 0 until the first SetPageShow, so progress messages are dropped
        /// until then.
        /// </summary>
        private int showPage;
        /// <summary>
        /// Stays null when Init returns early, which SetPageShow checks.
        /// </summary>
        private List<PageAttribute> pageList;
        public bool isInitOk;

        /// <summary>
        /// Ids start at 1, so the initial showPage of 0 matches none of them; MAX_PAGE has no entry
        /// in the page list.
        /// </summary>
        enum UPGRADE_PAGE
        {
            REMINDER_PAGE = 1,
            DOWNLOAD_PAGE = 2,
            FAIL_PAGE = 3,
            MAX_PAGE = 4,
        }

        public MainWindow()
        {
            InitializeComponent();
            Init();
        }

        private void Init()
        {
            // An invalid process closes at once and leaves isInitOk false, which App reports as a
            // failure over the pipe.
            if (!App.mIsProcessValid) //非法处理
            {
                LogHelper.LogError("The parent process is invalid, exit.");
                Close();
                return;
            }

            Topmost = true;
            // Right-to-left puts the window at the work area's left edge, otherwise flush with the
            // right edge: a right of 1920 and width 420 give Left 1500. Top keeps it flush with
            // the bottom.
            Left = App.mWndRtlTag ? System.Windows.SystemParameters.WorkArea.Left : System.Windows.SystemParameters.WorkArea.Right - this.Width; //左边界
            Top = System.Windows.SystemParameters.WorkArea.Bottom - this.Height; //上边界

            pageList = new List<PageAttribute>
            {
                 new PageAttribute()
                 {
                     // Reminder and failure pages share the default size and the download page has
                     // its own, all possibly changed by the language at startup.
                     page = (int)UPGRADE_PAGE.REMINDER_PAGE,
                     gridControl = gridUpgradeReminder,
                     wnWidth = App.mWnWidthDefault,
                     wnHeight = App.mWnHeightDefault
                 },
                 new PageAttribute()
                 {
                     page = (int)UPGRADE_PAGE.DOWNLOAD_PAGE,
                     gridControl = gridDownload,
                     wnWidth = App.mWnWidthDownload,
                     wnHeight = App.mWnHeightDownload
                 },
                 new PageAttribute()
                 {
                     page = (int)UPGRADE_PAGE.FAIL_PAGE,
                     gridControl = gridFail,
                     wnWidth = App.mWnWidthDefault,
                     wnHeight = App.mWnHeightDefault
                 }
            };

            // Handlers are attached before Pipe.Init is called.
            Pipe.GetInstance().OnRecvBiosUpdateEvent += new Pipe.OnRecvBiosUpdateEventHandler(MainWindow_OnRecvBiosUpdateEvent);
            Pipe.GetInstance().OnRecvBiosDlPercentEvent += new Pipe.OnRecvBiosDlPercentEventHandler(MainWindow_OnRecvBiosDlPercentEvent);
            Pipe.GetInstance().OnRecvBiosUpdateOverEvent += new Pipe.OnRecvBiosUpdateOverEventHandler(MainWindow_OnRecvBiosUpdateOverEvent);
            Pipe.GetInstance().OnRecvBiosDlFailEvent += new Pipe.OnRecvBiosDlFailEventHandler(MainWindow_OnRecvBiosDlFailEvent);
            Pipe.GetInstance().OnRecvPrivaryNoticeEvent += new Pipe.OnRecvPrivaryNoticeEventHandler(MainWindow_OnRecvPrivaryNoticeEvent);
            if (!Pipe.GetInstance().Init())
            {
                Close();
                return;
            }
            //初始化成功标志
            isInitOk = true;
        }

        private void MainWindow_OnRecvPrivaryNoticeEvent()
        {
            LogHelper.LogInfo("MainWindow_OnRecvPrivaryNoticeEvent");
            // Each pipe handler queues its UI work through the dispatcher so it runs on the
            // window's thread.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                OpenAgreementWn();
            }));
        }

        private void MainWindow_OnRecvBiosDlFailEvent()
        {
            LogHelper.LogInfo("MainWindow_OnRecvBiosDlFailEvent");
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                SetPageShow((int)UPGRADE_PAGE.FAIL_PAGE);
            }));
        }

        private void MainWindow_OnRecvBiosUpdateOverEvent()
        {
            LogHelper.LogInfo("MainWindow_OnRecvBiosUpdateOverEvent");
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Close();
            }));
        }

        private void MainWindow_OnRecvBiosDlPercentEvent(string percent)
        {
            // Checked before dispatching; a percent arriving while another page is shown is
            // discarded.
            if (showPage != (int)UPGRADE_PAGE.DOWNLOAD_PAGE)
            {
                return;
            }

            // The text must parse as an integer. It is clamped to 100 for the bar while the label
            // shows the original text, so "120" sets the bar to 100 and the label to 120%.
            int value = Convert.ToInt32(percent);
            if (value > PROGRESS_MAX_VALUE)
            {
                value = (int)PROGRESS_MAX_VALUE;
            }

            this.Dispatcher.BeginInvoke(new Action<int, string>((int currentValueBk, string percentBk) =>
            {
                pbarDownload.Value = currentValueBk;
                textPercent.Text = percentBk + "%";
            }), new object[] { value, percent });
        }

        private void MainWindow_OnRecvBiosUpdateEvent(bool isValid)
        {
            LogHelper.LogInfo("MainWindow_OnRecvBiosUpdateEvent, flag = " + isValid);
            this.Dispatcher.BeginInvoke(new Action<bool>((bool isValidBk) =>
            {
                LogHelper.LogInfo("MainWindow_OnRecvBiosUpdateEvent, isValidBk = " + isValidBk);
                // True shows the window on the reminder page; false tells the pipe the update is
                // cancelled and closes.
                if (isValidBk)
                {
                    this.Visibility = Visibility.Visible;
                    SetPageShow((int)UPGRADE_PAGE.REMINDER_PAGE);
                }
                else
                {
                    Pipe.GetInstance().UpdateCancleClicked();
                    Close();
                }
            }), new object[] { isValid });
        }

        /// <summary>
        /// Each switch resets the bar and label to zero, so a retry starts from 0%. The window
        /// takes the page's size and is moved back to the bottom corner, since resizing keeps Left
        /// and Top and would shift the right and bottom edges.
        /// </summary>
        private void SetPageShow(int page)
        {
            if (pageList == null)
            {
                return;
            }

            pbarDownload.Value = 0;
            textPercent.Text = "0%";

            foreach (var pageAttribute in pageList)
            {
                if (page == pageAttribute.page)
                {
                    this.Width = pageAttribute.wnWidth;
                    this.Height = pageAttribute.wnHeight;
                    this.Left = App.mWndRtlTag ? System.Windows.SystemParameters.WorkArea.Left : System.Windows.SystemParameters.WorkArea.Right - this.Width; //左边界;
                    this.Top = System.Windows.SystemParameters.WorkArea.Bottom - this.Height; //上边界;
                    pageAttribute.gridControl.Visibility = Visibility.Visible;
                }
                else
                {
                    pageAttribute.gridControl.Visibility = Visibility.Collapsed;
                }
            }

            // Recorded after the grids are switched.
            showPage = page;
        }

        private void btnRemindLater_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogHelper.LogInfo("RemindLater_Clicked");
            Pipe.GetInstance().UpdateCancleClicked();
            Close();
        }

        private void btnOK_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogHelper.LogInfo("OK_Clicked");
            // The download page is shown before the pipe request, so showPage already accepts the
            // first progress message.
            SetPageShow((int)UPGRADE_PAGE.DOWNLOAD_PAGE);
            Pipe.GetInstance().UpdateNowClicked();
        }

        private void btnCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogHelper.LogInfo("Cancel_Clicked");
            Pipe.GetInstance().UpdateCancleClicked();
            Close();
        }

        private void btnFailCancel_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogHelper.LogInfo("FailCancel_Clicked");
            Pipe.GetInstance().UpdateCancleClicked();
            Close();
        }

        private void btnRetry_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogHelper.LogInfo("Retry_Clicked");
            // Retry repeats the OK path from the failure page.
            SetPageShow((int)UPGRADE_PAGE.DOWNLOAD_PAGE);
            Pipe.GetInstance().UpdateNowClicked();
        }

        private void btnClose_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            LogHelper.LogInfo("Close_Clicked");
            Pipe.GetInstance().UpdateCancleClicked();
            Close();
        }

        private void OpenAgreementWn()
        {
            AgreementWindow agreement = new AgreementWindow();
            if (App.mWndRtlTag)
            {
                agreement.SetRTL();
            }
            // Subscribed before ShowDialog because the dialog's Loaded handler, which runs during
            // ShowDialog, may raise PrivacyFailEvent.
            agreement.PrivacyFailEvent += Agreement_PrivacyFailEvent;
            LogHelper.LogInfo("Agreement ShowDialog!");
            // Modal: this call returns only after the agreement window closes.
            agreement.ShowDialog();
            LogHelper.LogInfo("Show agreement!");
        }

        private void Agreement_PrivacyFailEvent()
        {
            LogHelper.LogInfo("Agreement_PrivacyFailEvent");
            // Queued rather than run inline, so the main window closes after the agreement
            // window's load handler has finished.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                Pipe.GetInstance().UpdateCancleClicked();
                Close();
            }));
        }

        private void btnDownloadCancle_Click(object sender, RoutedEventArgs e)
        {
            LogHelper.LogInfo("Close_Clicked");
            Pipe.GetInstance().UpdateCancleClicked();
            Close();
        }

        public void SetRTL()
        {
            this.FlowDirection = FlowDirection.RightToLeft;
        }

        /// <summary>
        /// One entry per page: its id, the grid to show, and the window size to use.
        /// </summary>
        struct PageAttribute
        {
            public int page;
            public Grid gridControl;
            public double wnWidth;
            public double wnHeight;
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            LogHelper.LogInfo("LogHelper.ExitThread");
            // Stops the logging thread once the window has closed.
            LogHelper.ExitThread();
        }
    }
}
