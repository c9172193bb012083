namespace WellaFen.EvtaZo.Business.MainApplication.Common
{
    #region theme enum
    /// <summary>
    /// VistaTheme control type
    /// </summary>
    public enum HitTest
    {
        /// <summary>
        ///HitTestCode.HTERROR
        /// </summary>
        HTERROR = -2,
        /// <summary>
        ///HitTestCode.HTTRANSPARENT
        /// </summary>
        HTTRANSPARENT = -1,
        /// <summary>
        ///HitTestCode.HTNOWHERE
        /// </summary>
        HTNOWHERE = 0,
        /// <summary>
        ///HitTestCode.HTCLIENT
        /// </summary>
        HTCLIENT = 1,
        /// <summary>
        ///HitTestCode.HTCAPTION
        /// </summary>
        HTCAPTION = 2,
        /// <summary>
        ///HitTestCode.HTSYSMENU
        /// </summary>
        HTSYSMENU = 3,
        /// <summary>
        ///HitTestCode.HTGROWBOX
        /// </summary>
        HTGROWBOX = 4,
        /// <summary>
        ///HitTestCode.HTSIZE
        /// </summary>
        HTSIZE = 4,
        /// <summary>
        ///HitTestCode.HTMENU
        /// </summary>
        HTMENU = 5,
        /// <summary>
        ///HitTestCode.HTHSCROLL
        /// </summary>
        HTHSCROLL = 6,
        /// <summary>
        ///HitTestCode.HTVSCROLL
        /// </summary>
        HTVSCROLL = 7,
        /// <summary>
        ///HitTestCode.HTMINBUTTON
        /// </summary>
        HTMINBUTTON = 8,
        /// <summary>
        ///HitTestCode.HTMAXBUTTON
        /// </summary>
        HTMAXBUTTON = 9,
        /// <summary>
        ///HitTestCode.HTLEFT
        /// </summary>
        HTLEFT = 10,
        /// <summary>
        ///HitTestCode.HTRIGHT
        /// </summary>
        HTRIGHT = 11,
        /// <summary>
        ///HitTestCode.HTTOP
        /// </summary>
        HTTOP = 12,
        /// <summary>
        ///HitTestCode.HTTOPLEFT
        /// </summary>
        HTTOPLEFT = 13,
        /// <summary>
        ///HitTestCode.HTTOPRIGHT
        /// </summary>
        HTTOPRIGHT = 14,
        /// <summary>
        ///HitTestCode.HTBOTTOM
        /// </summary>
        HTBOTTOM = 15,
        /// <summary>
        ///HitTestCode.HTBOTTOMLEFT
        /// </summary>
        HTBOTTOMLEFT = 16,
        /// <summary>
        ///HitTestCode.HTBOTTOMRIGHT
        /// </summary>
        HTBOTTOMRIGHT = 17,
        /// <summary>
        ///HitTestCode.HTBORDER
        /// </summary>
        HTBORDER = 18,
        /// <summary>
        ///HitTestCode.HTREDUCE，equal to HTMINBUTTON
        /// </summary>
        HTREDUCE = 8,
        /// <summary>
        ///HitTestCode.HTZOOM, equal to HTMAXBUTTON
        /// </summary>
        HTZOOM = 9,
        /// <summary>
        ///HitTestCode.HTSIZEFIRST, equal to HTLEFT
        /// </summary>
        HTSIZEFIRST = 10,
        /// <summary>
        ///HitTestCode.HTSIZELAST, equal to HTBOTTOMRIGHT
        /// </summary>
        HTSIZELAST = 17,
        //Windows Vista
        /// <summary>
        ///HitTestCode.HTOBJECT
        /// </summary>
        HTOBJECT = 0x0013,
        /// <summary>
        ///HitTestCode.HTCLOSE
        /// </summary>
        HTCLOSE = 0x0014,
        /// <summary>
        ///HitTestCode.HTHELP
        /// </summary>
        HTHELP = 0x0015
    }
    #endregion

    #region log type
    /// <summary>
    /// Members take implicit values in declaration order: None = 0, Debug = 1, Info = 2, Audit = 3,
    /// Warning = 4, Error = 5. An unset LogLevel is therefore None. Inserting or reordering members
    /// changes the number behind every later level and any comparison made on those numbers.
    /// </summary>
    internal enum LogLevel
    {
        None,
        Debug,
        Info,
        Audit,
        Warning,
        Error
    }
    #endregion
}
