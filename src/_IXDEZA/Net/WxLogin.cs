/*
 * Runs a QR-code login against external connect pages on a background thread and reports progress
 * through the WxLoginResult event. Login stores either the parameters or a getter and then starts
 * the thread. The thread fetches the login page through the host's HtmlGetter, extracts a uuid,
 * raises a QrCode event with the image URL and long-polls the result endpoint. When a code arrives
 * it blocks ResetState, requests the redirect URI with the code and state, and raises Succeed.
 * Expiry or an unlisted status restarts with a new uuid, and Cancel aborts the thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace _IXDEZA.Net
{
    /// <summary>
    /// 微信登陆代码辅助类
    /// </summary>
    public class WxLogin
    {
        /// <summary>
        /// QrCodeUrl plus a uuid is the image address handed to event handlers. GetLoginResultUrl
        /// is both the polling endpoint and the marker that GetUuid searches for in the login page.
        /// </summary>
        private static string QrCodeUrl = "https://open.weixin.qq.com/connect/qrcode/";
        private static string GetLoginPageUrl = "https://open.weixin.qq.com/connect/qrconnect";
        private static string GetLoginResultUrl = "https://long.open.weixin.qq.com/connect/l/qrconnect";

        private HtmlGetter htmlGetter;
        private WxLoginParasGetter wxLoginParasGetter;

        /// <summary>
        /// Only one login thread runs at a time. StartLoginThread aborts a live one first, unless
        /// it is the login thread itself restarting, which then simply ends.
        /// </summary>
        private Thread loginThread;

        public WxLoginParas WxLoginParas
        {
            get;
            private set;
        }

        /// <summary>
        /// Stays true until a login code is received. After that ResetState throws, because the
        /// state has already been sent to the redirect URI.
        /// </summary>
        public bool CanResetState
        {
            get;
            set;
        } = true;

        /// <summary>
        /// Raised on the login thread, not on the caller's thread. QrCode comes before any Scan,
        /// Cancel or Succeed event.
        /// </summary>
        public event EventHandler<WxLoginResultEventArgs> WxLoginResult;

        public WxLogin(HtmlGetter htmlGetter)
        {
            this.htmlGetter = htmlGetter;
        }

        /// <summary>
        /// The getter is called only on the login thread and only while WxLoginParas is still null,
        /// so parameters set by an earlier Login take precedence.
        /// </summary>
        public void Login(WxLoginParasGetter wxLoginParasGetter)
        {
            this.wxLoginParasGetter = wxLoginParasGetter ?? throw new ArgumentNullException("wxLoginParasGetter", "参数不可为空");
            StartLoginThread();
        }

        public void Login(WxLoginParas wxLoginParas)
        {
            this.WxLoginParas = wxLoginParas ?? throw new ArgumentNullException("wxLoginParas", "参数不可为空");
            StartLoginThread();
        }

        /// <summary>
        /// The abort runs through Tools.ThreadPoolTryCatch, off the caller's thread. Login swallows
        /// ThreadAbortException, so cancelling raises no event.
        /// </summary>
        public void Cancel()
        {
            Tools.ThreadPoolTryCatch(() =>
            {
                if (loginThread != null && loginThread.IsAlive)
                {
                    loginThread.Abort();
                }
            });
        }


        /// <summary>
        /// Keeps appid, scope and redirect URI and replaces only the state. WxLoginParas must
        /// already be set. A new state reaches the redirect request if it is set before a code
        /// arrives.
        /// </summary>
        public void ResetState(string state)
        {
            if (!this.CanResetState)
            {
                throw new InvalidOperationException("已调用回调接口，不可再修改state参数");
            }

            this.WxLoginParas = new WxLoginParas(this.WxLoginParas.Appid, this.WxLoginParas.Scope, this.WxLoginParas.RedirectUri, state);
        }

        private void StartLoginThread()
        {
            if (loginThread != null && loginThread.IsAlive && loginThread != Thread.CurrentThread)
            {
                loginThread.Abort();
            }
            // IsBackground lets the process exit while a poll is still waiting.
            loginThread = new Thread(() =>
            {
                Login();
            })
            { IsBackground = true };
            loginThread.Start();
        }

        private void Login()
        {
            try
            {
                if (WxLoginParas == null)
                {
                    WxLoginParas = wxLoginParasGetter();
                }
                string uuid = GetUuid(WxLoginParas);
                WxLoginResult?.Invoke(this, new WxLoginResultEventArgs(QrCodeUrl + uuid));
                string wxCode = CheckWXLoginResult(GetLoginResultUrl + "?uuid=" + uuid);
                // A null or empty code means polling ended without success, so a new thread
                // fetches a fresh uuid and QR code.
                if (!string.IsNullOrEmpty(wxCode))
                {
                    CanResetState = false;
                    // The response text is discarded; this call only delivers the code and the
                    // current state to the redirect URI through the host's HtmlGetter.
                    htmlGetter(WxLoginParas.RedirectUri + "?code=" + wxCode + "&state=" + WxLoginParas.State);
                    WxLoginResult?.Invoke(this, new WxLoginResultEventArgs(WxLoginResultType.Succeed));
                }
                else
                {
                    StartLoginThread();
                }
            }
            catch (Exception ex)
            {
                // Aborts from Cancel or StartLoginThread end the thread silently. Any other
                // failure, including parse errors in GetUuid, is reported as an Error event.
                if (!(ex is ThreadAbortException))
                {
                    WxLoginResult?.Invoke(this, new WxLoginResultEventArgs(ex));
                }
            }
        }

        /// <summary>
        /// 解析出uuid
        /// </summary>
        /// <param name="wxLoginParas"></param>
        /// <returns></returns>
        private string GetUuid(WxLoginParas wxLoginParas)
        {

            Dictionary<string, string> paras = new Dictionary<string, string>();
            paras.Add("appid", wxLoginParas.Appid);
            paras.Add("scope", wxLoginParas.Scope);
            paras.Add("redirect_uri", wxLoginParas.RedirectUri);
            paras.Add("state", wxLoginParas.State);

            // MakeUrl appends the four parameters as given.
            string html = htmlGetter(CookiedHttp.MakeUrl(GetLoginPageUrl, paras));

            string uuidPartOfSearch = GetLoginResultUrl + "?uuid=";

            // Example: with the marker at index 100, a marker length of 50 and the next quote or
            // ampersand at 160, Substring(150, 10) returns the ten characters between the marker
            // and the delimiter.
            int uuidStartIndex = html.IndexOf(uuidPartOfSearch);
            int uuidEndIndex = html.IndexOfAny(new char[] { '"', '&' }, uuidStartIndex + 1);

            return html.Substring(uuidStartIndex + uuidPartOfSearch.Length, uuidEndIndex - uuidStartIndex - uuidPartOfSearch.Length);
        }


        /// <summary>
        /// Each poll passes the previous status as lastCode. Every non-final status recurses into
        /// another poll, so one call keeps polling until success, expiry or an unlisted status.
        /// </summary>
        private string CheckWXLoginResult(string checkResultUrl, int? lastCode = null)
        {
            Tuple<int, string> tuple = GetWXLoginResult(checkResultUrl, lastCode);

            int wxCode = tuple.Item1;

            switch (wxCode)
            {
                case 405:
                    //成功:
                    return tuple.Item2;
                case 404:
                    //用户已扫码
                    Thread.Sleep(100);
                    // Scan is raised after every poll that returns this status, not only the
                    // first.
                    WxLoginResult?.Invoke(this, new WxLoginResultEventArgs(WxLoginResultType.Scan));
                    return CheckWXLoginResult(checkResultUrl, wxCode);
                case 403:
                    //用户取消
                    Thread.Sleep(2000);
                    // The same uuid is kept and polling resumes after a two-second pause.
                    WxLoginResult?.Invoke(this, new WxLoginResultEventArgs(WxLoginResultType.Cancel));
                    return CheckWXLoginResult(checkResultUrl, wxCode);
                case 402:
                case 500:
                    //这两种都发生在二维码已经超时又要检测登陆结果时发生
                    //重新获取uuid
                    Thread.Sleep(50);
                    // The replacement thread is started from the login thread itself, so it is not
                    // aborted. This call then returns null.
                    StartLoginThread();
                    break;
                case 408:
                    //未操作
                    Thread.Sleep(2000);
                    return CheckWXLoginResult(checkResultUrl, wxCode);
            }
            // Statuses not listed above also end polling with null.
            return null;
        }

        /// <summary>
        /// 解析返回结果
        /// </summary>
        /// <param name="checkResultUrl"></param>
        /// <returns></returns>
        public Tuple<int, string> GetWXLoginResult(string checkResultUrl, int? lastCode = null)
        {
            // Example: a last code of 408 appends &last=408 to the uuid URL. The first poll sends
            // no last parameter.
            checkResultUrl += lastCode == null ? "" : "&last=" + lastCode;

            string html = htmlGetter(checkResultUrl);

            int codeStartIndex = html.IndexOf("wx_errcode=");
            int codeEndIndex = html.IndexOf(";", codeStartIndex);

            // 11 is the length of wx_errcode=, so for wx_errcode=408; the digits 408 are parsed.
            int code = Convert.ToInt32(html.Substring(codeStartIndex + 11, codeEndIndex - codeStartIndex - 11));

            int codeIndex = html.IndexOf("wx_code='");

            int codeIndexEnd = html.IndexOf("';", codeIndex);

            // 9 is the length of wx_code=' . An empty value, wx_code='';, gives a distance of
            // exactly 9 and therefore an empty string, which Login treats like null.
            string wxCode = codeIndexEnd - codeIndex > 8
                ? html.Substring(codeIndex + 9, codeIndexEnd - codeIndex - 9)
                : null;

            return new Tuple<int, string>(code, wxCode);
        }

        /// <summary>
        /// The host supplies this fetcher, which returns the page text for a URL. Every request
        /// here goes through it, including the redirect call.
        /// </summary>
        public delegate string HtmlGetter(string url, int timeout = 60000);
        /// <summary>
        /// Called on the login thread to supply the parameters lazily.
        /// </summary>
        public delegate WxLoginParas WxLoginParasGetter();
    }

    public class WxLoginParas
    {
        public string Appid { get; private set; }
        public string Scope { get; private set; }
        public string RedirectUri { get; private set; }
        public string State { get; private set; }

        /// <summary>
        /// All four values must be non-null. An empty state is allowed, and it is what
        /// GetWXLoginParas supplies.
        /// </summary>
        public WxLoginParas(string appid, string scope, string redirectUri, string state)
        {
            Appid = appid ?? throw new ArgumentNullException("appid");
            Scope = scope ?? throw new ArgumentNullException("scope");
            RedirectUri = redirectUri ?? throw new ArgumentNullException("redirectUri");
            State = state ?? throw new ArgumentNullException("state");
        }
    }

    /// <summary>
    /// Each constructor fixes the result type: an exception gives Error, a URL gives QrCode, and
    /// otherwise the given type is used.
    /// </summary>
    public class WxLoginResultEventArgs : EventArgs
    {
        public WxLoginResultType WxLoginResult { get; private set; }

        public string QrCodeUrl { get; set; }

        public Exception Exception { get; set; }

        public WxLoginResultEventArgs(Exception exception)
        {
            this.WxLoginResult = WxLoginResultType.Error;
            this.Exception = exception;
        }

        public WxLoginResultEventArgs(WxLoginResultType wxLoginResult)
        {
            this.WxLoginResult = wxLoginResult;
        }

        public WxLoginResultEventArgs(string qrCodeUrl)
        {
            this.WxLoginResult = WxLoginResultType.QrCode;
            this.QrCodeUrl = qrCodeUrl;
        }
    }
}
