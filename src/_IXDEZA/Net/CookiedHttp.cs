/*
 * Wraps HttpWebRequest calls to a photo-processing web service in one shared client that keeps
 * login cookies across restarts. DoRequest is the core. It retries failed attempts, saves the
 * cookie header to application settings after each response, and turns web errors into
 * LoginRequiredException or HttpException. DoRequestToString and the GET, POST and PUT helpers
 * read the body as text, and the endpoint methods parse that JSON with Newtonsoft.Json. Endpoint
 * URLs are rebuilt from RootDomain on every read. A picture is uploaded first through
 * UploadPictrue, and the key it returns is the key argument that the cut, beautify and
 * final-picture calls take.
 */
using _IXDEZA.Net.DataTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;

namespace _IXDEZA.Net
{
    /// <summary>
    /// The constructor is private, so instances come only from GetCookiedHttp, and every request
    /// made through the instance methods shares one cookieContainer.
    /// </summary>
    public class CookiedHttp
    {
        /// <summary>
        /// This field is public and writable. The domain property and every endpoint URL below are
        /// recomputed from it on each read, and cookies are saved and restored for this address.
        /// </summary>
        public static string RootDomain = "https://idphoto-service.example/";
        /// <summary>
        /// The service path is joined to RootDomain with no separator, so GetUserBasicInfoUrl
        /// becomes the root plus pc_client/get_user only while RootDomain ends in a slash.
        /// </summary>
        public static string domain
        {
            get
            {
                return RootDomain + "pc_client/";
            }
        }

        /// <summary>
        /// These are fixed absolute URLs that do not depend on RootDomain. CheckUpdate and
        /// NoticeUpdata still fetch them with the same cookie-bearing GET as the service calls.
        /// </summary>
        private static string UpdateInfoUrl = "https://files.example/app/pc/app.json";
        private static string NoticeUrl = "https://files.example/app/pc/notice.json";

        private static string GetUserBasicInfoUrl
        {
            get
            {
                return domain + "get_user";
            }
        }

        private static string GetBasicSpecsUrl
        {
            get
            {
                return domain + "get_specs";
            }
        }

        private static string SearchSpecsUrl
        {
            get
            {
                return domain + "search_specs";
            }
        }

        private static string GetClassifiedSpecsUrl
        {
            get
            {
                return domain + "specs_class";
            }
        }

        private static string GetLoginParasUrl
        {
            get
            {
                return domain + "weichat_login_data";
            }
        }

        private static string GetLoginResultUrl
        {
            get
            {
                return domain + "wechat_state";
            }
        }

        private static string PictureUploadInfoUrl
        {
            get
            {
                return domain + "oss_link";
            }
        }
        private static string GetOriginalCutThumbUrl
        {
            get
            {
                return domain + "bg_cut_pic";
            }
        }
        private static string GetIDPhotoWMUrl
        {
            get
            {
                return domain + "cut_pic";
            }
        }
        private static string SetBeautifulUrl
        {
            get
            {
                return domain + "set_beautiful";
            }
        }
        private static string GetFinalPicsUrl
        {
            get
            {
                return domain + "get_pic";
            }
        }
        private static string GetRechargeQrcodeUrl
        {
            get
            {
                return domain + "get_qrcode";
            }
        }
        private static string GetRechargeResultUrl
        {
            get
            {
                return domain + "payment_confirm";
            }
        }

        private static string ErrorUploadInfoUrl
        {
            get
            {
                return domain + "upload_log_link";
            }
        }

        /// <summary>
        /// Sets how many attempts DoRequest makes per call, read from ConstValues when the class is
        /// first used. Zero or less skips the loop, and DoRequest then returns null.
        /// </summary>
        private static int RetryTimes = ConstValues.MaxRetryTimes;

        /// <summary>
        /// Every DoRequest call shares this container. Its cookies for RootDomain are written to
        /// settings.cookiesHeader after each successful response.
        /// </summary>
        public CookieContainer cookieContainer = new CookieContainer();
        /// <summary>
        /// The application settings supply machineCode for the request header and persist
        /// cookiesHeader. Save is called after each successful DoRequest.
        /// </summary>
        private static Properties.Settings settings = Properties.Settings.Default;

        private static CookiedHttp cookiedHttpInstance;

        /// <summary>
        /// Cookies saved by an earlier run are restored here, before any request is made.
        /// </summary>
        private CookiedHttp()
        {

            if (!string.IsNullOrEmpty(settings.cookiesHeader))
            {
                SetCookiesHeader(settings.cookiesHeader);
            }

            // 解决http请求出现测试环境正常正式环境不正常的问题
            ServicePointManager.DefaultConnectionLimit = 50;
        }

        /// <summary>
        /// Loads cookies from a header string into cookieContainer, scoped to the current
        /// RootDomain. Cookies already stored do not move if RootDomain changes later.
        /// </summary>
        public void SetCookiesHeader(string cookiesHeader)
        {
            cookieContainer.SetCookies(new Uri(RootDomain), cookiesHeader);
        }

        /// <summary>
        /// The first call creates the instance and restores saved cookies. Later calls return the
        /// same object, so all callers share its cookie state.
        /// </summary>
        public static CookiedHttp GetCookiedHttp()
        {
            if (cookiedHttpInstance == null)
            {
                cookiedHttpInstance = new CookiedHttp();
            }
            return cookiedHttpInstance;
        }

        /// <summary>
        /// 发送请求
        /// </summary>
        /// <param name="url"></param>
        /// <param name="method"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <returns>响应结果字符串，没有找到对应的服务返回null</returns>
        /// <exception cref="NetworkException"></exception>
        /// <exception cref="NetworkSystemException"></exception>
        /// <exception cref="ServerErrorException"></exception>
        public HttpWebResponse DoRequest(string url, Methods method, object body = null, int timeout = -1, bool checkLogin = true)
        {
            Logger.Log(method + " " + url);

            try
            {
                // Example with RetryTimes 3: failures on attempts 0 and 1 are swallowed and the
                // loop tries again, while a failure on attempt 2 is rethrown to the outer handlers
                // below.
                for (int i = 0; i < RetryTimes; i++)
                {
                    try
                    {
                        // A new request object is built for each attempt because an HttpWebRequest
                        // cannot be sent a second time.
                        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                        request.Method = method.ToString();
                        request.Accept = "application/json";
                        request.ContentType = "application/json;charset=UTF-8";
                        // A timeout of -1 selects ConstValues.DefaultTimeOut. Any other value is
                        // used as milliseconds.
                        request.Timeout = (timeout == -1) ? ConstValues.DefaultTimeOut : timeout;
                        // Attaching the shared container sends the stored cookies and captures any
                        // Set-Cookie headers in the reply.
                        request.CookieContainer = cookieContainer;
                        request.KeepAlive = false;
                        // Every request sent through DoRequest carries the machine code from
                        // settings.
                        request.Headers.Add("Machine-Code", settings.machineCode);

                        if (body != null)
                        {
                            // Byte-array bodies, such as the file bytes from PUT, are written raw.
                            // Any other body goes through a StreamWriter.
                            if (body.GetType() == typeof(byte[]))
                            {
                                //文件流
                                using (var requestStream = request.GetRequestStream())
                                {
                                    requestStream.Write((byte[])body, 0, ((byte[])body).Length);
                                }
                            }
                            else
                            {
                                // StreamWriter encodes text as UTF-8, which matches the charset
                                // declared in ContentType.
                                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                                {
                                    // A string is sent verbatim. Any other object is written
                                    // through TextWriter.Write(object), which sends its ToString()
                                    // text, so a JObject goes out as its JSON.
                                    if (body.GetType() == typeof(string))
                                    {
                                        //字符串
                                        streamWriter.Write((string)body);
                                    }
                                    else
                                    {
                                        //JSON
                                        streamWriter.Write(body);
                                    }
                                    streamWriter.Flush();
                                    streamWriter.Close();
                                }
                            }
                        }

                        // GetResponse throws WebException for 4xx and 5xx statuses as well as for
                        // network failures, so only a non-error status reaches the lines below.
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                        // The cookie header is persisted after each response so the constructor
                        // can restore the session on the next launch.
                        settings.cookiesHeader = cookieContainer.GetCookieHeader(new Uri(RootDomain));
                        settings.Save();

                        // The caller owns the returned response and must close it.
                        // DoRequestToString does this with a using block.
                        return response;
                    }
                    catch (Exception ex)
                    {
                        // Only the last attempt's exception escapes. Earlier ones are dropped
                        // after their error response is closed, which frees the connection for the
                        // retry.
                        if (i == (RetryTimes - 1))
                        {
                            throw ex;
                        }
                        (ex as WebException)?.Response?.Close();
                    }
                }

            }
            catch (WebException exception)
            {
                // This matches the localized text of a request interrupted by a thread abort. Such
                // a call returns null instead of raising an error.
                if (exception.Message.Equals("正在中止线程。"))
                {
                    return null;
                }

                //服务器相应异常
                if (exception.Status == WebExceptionStatus.ProtocolError)
                {
                    // && binds tighter than || in the test below, so it matches 401 on any URL, or
                    // 415 only on URLs that contain domain. With checkLogin false such a failure
                    // is not thrown, and DoRequest falls through to return null.
                    HttpStatusCode code = ((HttpWebResponse)exception.Response).StatusCode;
                    //判断是否为鉴权失败相关的异常
                    if (code == HttpStatusCode.Unauthorized || code == HttpStatusCode.UnsupportedMediaType && url.Contains(domain))
                    {
                        if (checkLogin)
                        {
                            throw new LoginRequiredException();
                        }
                    }
                    else
                    {
                        // Example: 503 / 100 = 5, so any 5xx reports the connection failure with
                        // the status name appended. A 404 gives 4 and takes the server's own code
                        // and msg from the body.
                        var statusCode = (int)code;
                        if (statusCode / 100 == 5)
                        {
                            throw new HttpException(new Error(-101, "连接服务器失败，请检查网络并重试：" + code), exception);
                        }
                        else
                        {
                            throw new HttpException(GetErrorMessage((HttpWebResponse)exception.Response), exception);
                        }
                    }

                }
                else
                {
                    // Every WebException without an HTTP status, such as a timeout or a refused
                    // connection, maps to error -101.
                    throw new HttpException(new Error(-101, "连接服务器失败，请检查网络并重试"), exception);
                }
            }
            catch (Exception)
            {
                // Exceptions other than WebException propagate unchanged.
                throw;
            }

            // Reached only when RetryTimes is not positive, or when an authorization failure
            // occurs with checkLogin false.
            return null;
        }

        /// <summary>
        /// 发送请求，并把响应数据从流中读取到字符串并返回
        /// </summary>
        /// <param name="url"></param>
        /// <param name="method"></param>
        /// <param name="body"></param>
        /// <param name="timeout"></param>
        /// <exception cref="NetworkException"></exception>
        /// <exception cref="NetworkSystemException"></exception>
        /// <exception cref="ServerErrorException"></exception>
        /// <returns>响应结果字符串，没有找到对应的服务，返回null</returns>
        public string DoRequestToString(string url, Methods method, object body = null, int timeout = -1)
        {
            // checkLogin keeps its default of true here, so an authorization failure raises
            // LoginRequiredException.
            using (HttpWebResponse response = DoRequest(url, method, body, timeout))
            {
                // A null from DoRequest passes through as a null string.
                if (response == null)
                {
                    return null;
                }

                string res = ReadResponse(response);
                response.Close();
                return res;
            }
        }

        /// <summary>
        /// Each helper sends through DoRequestToString with the default timeout and returns the
        /// body text.
        /// </summary>
        public string GET(string url)
        {
            return DoRequestToString(url, Methods.GET);
        }

        /// <summary>
        /// data may be a string, which is sent verbatim, or any object, which is written as its
        /// ToString() text, as handled in DoRequest.
        /// </summary>
        public string POST(string url, object data = null)
        {
            return DoRequestToString(url, Methods.POST, data);
        }

        /// <summary>
        /// Sends the bytes as the raw body. A null array sends no body.
        /// </summary>
        public string PUT(string url, byte[] data = null)
        {
            return DoRequestToString(url, Methods.PUT, data);
        }

        /// <summary>
        /// Reads the whole file into memory first, so a missing file throws from File.ReadAllBytes
        /// before any request is made.
        /// </summary>
        public string PUT(string url, string filePath)
        {
            return DoRequestToString(url, Methods.PUT, File.ReadAllBytes(filePath));
        }


        #region public string PostFormData(string url, FormData form, int timeOut = 90000)

        /// <summary>
        /// 发送FormData请求
        /// </summary>

        public string PostFormData(string url, FormData form, int timeOut = 90000)
        {
            string responseText = "";
            // Unlike DoRequest, this request has no cookie container, no Machine-Code header and
            // no retry, and HTTP errors surface as a raw WebException.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = timeOut;
            // Called before Boundary is read for the content type and before GetFormData supplies
            // the body.
            form.PrepareFormData();

            req.ContentType = "multipart/form-data; boundary=" + form.Boundary;
            req.Method = "POST";
            using (Stream stream = req.GetRequestStream())
            {
                byte[] bret = form.GetFormData();
                foreach (byte by in bret)
                {
                    stream.WriteByte(by);
                }
                stream.Close();
            }

            WebResponse wr = req.GetResponse();
            // The reply is decoded as UTF-8 whatever charset the server declares.
            using (StreamReader sr = new StreamReader(wr.GetResponseStream(), Encoding.GetEncoding("utf-8")))
            {
                responseText = sr.ReadToEnd();
            }
            wr.Close();
            req.Abort();
            return responseText;
        }
        #endregion

        /// <summary>
        /// 获取用户信息
        /// </summary>
        /// <returns></returns>
        public UserBasicInfo GetUserBasicInfo(bool checkLogin = true)
        {
            // Passes checkLogin false, so an authorization failure does not throw. DoRequest
            // returns null, ReadResponse turns that into null, and this method then returns null.
            string json = ReadResponse(DoRequest(GetUserBasicInfoUrl, Methods.GET, null, -1, false));

            if (json == null)
            {
                return null;
            }

            // DeserializeObject yields a JObject for a JSON object body; the cast fails on an
            // array or a plain value.
            return new UserBasicInfo(
                (JObject)
                JsonConvert.DeserializeObject(json));
        }

        /// <summary>
        /// 获取基础规格
        /// </summary>
        /// <returns></returns>
        public SpecCollection GetBasicSpecs(int maxCount = ConstValues.BasicSpecCount)
        {
            // maxCount is handed to Spec.FromJArrayResponse along with the result array. The other
            // spec calls pass -1.
            JObject backBean = (JObject)JsonConvert.DeserializeObject(GET(GetBasicSpecsUrl));

            return Spec.FromJArrayResponse((JArray)backBean["result"], maxCount);
        }

        /// <summary>
        /// 获取分类规则
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, SpecCollection> GetClassifiedSpecs()
        {
            JObject backBean = (JObject)JsonConvert.DeserializeObject(GET(GetClassifiedSpecsUrl));
            // The plural field names under result are stored under singular keys, e.g.
            // school_specs becomes school_spec. A missing field gives a null JArray to
            // FromJArrayResponse.
            return new Dictionary<string, SpecCollection>()
            {
                { "standard_spec",Spec.FromJArrayResponse((JArray)backBean["result"]["standard_specs"], -1)},
                { "school_spec",Spec.FromJArrayResponse((JArray)backBean["result"]["school_specs"], -1)},
                { "identify_spec",Spec.FromJArrayResponse((JArray)backBean["result"]["identify_specs"], -1)},
                { "visa_spec",Spec.FromJArrayResponse((JArray)backBean["result"]["visa_specs"], -1)},
                { "exam_spec",Spec.FromJArrayResponse((JArray)backBean["result"]["exam_specs"], -1)}
            };
        }

        public SpecCollection SearchSpecs(string keyword)
        {
            // Uri.EscapeDataString percent-encodes the keyword, so spaces, ampersands or non-ASCII
            // text stay inside the parameter. A null keyword throws ArgumentNullException.
            JObject backBean = (JObject)JsonConvert.DeserializeObject(
                GET(CookiedHttp.SearchSpecsUrl + "?keyword=" + Uri.EscapeDataString(keyword)));

            return Spec.FromJArrayResponse((JArray)backBean["result"], -1);
        }

        /// <summary>
        /// 获取微信登陆参数
        /// </summary>
        /// <returns></returns>
        public WxLoginParas GetWXLoginParas()
        {
            JObject backBean = (JObject)JsonConvert.DeserializeObject(
                GET(GetLoginParasUrl));

            // Reads appid, scope and redirect_uri from qr_code_data. If any of them is missing it
            // becomes null, and the WxLoginParas constructor throws.
            JObject qrCodeData = (JObject)backBean["qr_code_data"];

            string appid = qrCodeData["appid"]?.ToString();
            string scope = qrCodeData["scope"]?.ToString();
            string redirectUri = qrCodeData["redirect_uri"]?.ToString();

            // The state starts empty. WxLogin.ResetState can replace it before a login code
            // arrives.
            return new WxLoginParas(appid, scope, redirectUri, "");
        }

        /// <summary>
        /// Works in two steps. A GET to uploadInfoUrl with the bare file name returns a key and an
        /// upload URL, and then the bytes are PUT to that URL with WebClient, outside
        /// cookieContainer and the retry loop.
        /// </summary>
        public string UploadFileToOss(string filePath, string uploadInfoUrl)
        {
            //file reader
            byte[] picData = File.ReadAllBytes(filePath);

            JObject backBean = (JObject)JsonConvert.DeserializeObject(GET(uploadInfoUrl + "?file_name=" + Path.GetFileName(filePath)));

            string key = backBean["key"]?.ToString();
            string ossUrl = backBean["oss_url"]?.ToString();

            //oss uploader
            WebClient wc = new WebClient();
            // If this PUT fails, UploadData throws WebException and no key is returned.
            wc.UploadData(ossUrl, "PUT", picData);

            // The returned key is what the picture methods below take as their key argument.
            return key;
        }

        /// <summary>
        /// Both upload methods use the same two-step flow and differ only in which endpoint hands
        /// out the upload URL.
        /// </summary>
        public string UploadPictrue(string filePath)
        {
            return UploadFileToOss(filePath, PictureUploadInfoUrl);
        }

        public string UploadErrorFile(string filePath)
        {
            return UploadFileToOss(filePath, ErrorUploadInfoUrl);
        }

        public string GetOriginalCutThumb(string key)
        {
            // The key is appended as given. readcode then throws HttpException if the body's code
            // is not 200, before the URL is read.
            string v = GET(GetOriginalCutThumbUrl + "?key=" + key);
            readcode(v);
            JObject backBean = (JObject)JsonConvert.DeserializeObject(v);

            return backBean["bg_cut_pic_url"]?.ToString();
        }

        /// <summary>
        /// Returns the foreground URL, the mask URL and a crop box. Example: xy_crop left 10, top
        /// 20, right 110, bottom 170 gives a Rectangle at (10, 20) sized 100 by 150. A missing
        /// coordinate counts as 0 through GetInt.
        /// </summary>
        public System.Tuple<string, string, Rectangle> GetIDPhotoWM(string key, int specID, FBLevel fbl)
        {
            string v = GET(GetIDPhotoWMUrl + "?key=" + key + "&spec_id=" + specID);

            readcode(v);
            JObject backBean = (JObject)JsonConvert.DeserializeObject(v);

            return new System.Tuple<string, string, Rectangle>(
                backBean["fore_big_url"]?.ToString(),
                backBean["mask_big_url"]?.ToString(),
                Rectangle.FromLTRB(GetInt(backBean["xy_crop"]["left"]),
                GetInt(backBean["xy_crop"]["top"]),
                GetInt(backBean["xy_crop"]["right"]),
                GetInt(backBean["xy_crop"]["bottom"])));
        }

        public List<string> GetbeautifulPic(string key, FBLevel fbl, BackgroundColor color)
        {
            // The JSON body is built by string formatting. Colour values and levels go in as raw
            // JSON literals, while key and color.Name are placed inside quotes.
            string colData = @"{" +
                string.Format(@"""enc_color"":{0},""color_name"":""{1}"",""start_color"":{2}", color.EndColor, color.Name, color.StartColor) +
                @"}";
            // enc_color carries EndColor and start_color carries StartColor. faultremove is filled
            // from Quban, contour from facelift, and remove_unbalancelight from Yinyang.
            string parameter = @"{" +
                string.Format("\"key\": \"{0}\",\"color\":{1},\"skinwhite\":{2},\"skinsoft\":{3},\"faultremove\":{4},\"eyebrow\":{5},\"lefteye_large\":{6},\"righteye_large\":{7},\"mouthlarge\":{8},\"contour\":{9},\"remove_unbalancelight\":{10}",
                key, colData, fbl.skinwhite, fbl.skinsoft, fbl.Quban, fbl.Eyebrow, fbl.leyelarge, fbl.reyelarge, fbl.mouthlarge, fbl.facelift, fbl.Yinyang) +
                @"}";
            // The body is a string, so DoRequest writes it verbatim.
            string v = POST(SetBeautifulUrl, parameter);

            readcode(v);
            JObject backBean = (JObject)JsonConvert.DeserializeObject(v);

            // Returns pic_url and then pic_name. If either field is missing, ToString throws
            // NullReferenceException.
            return new List<string>()
            {
                backBean["pic_url"].ToString(),
                backBean["pic_name"].ToString()
            };
        }

        public List<string> GetFinalPics(string key, string picname)
        {

            // Unlike the other picture calls, this one skips readcode, so an error body surfaces
            // only when the pic_urls lookups fail.
            string v = GET(GetFinalPicsUrl + "?key=" + key + "&pic_name=" + picname);


            JObject backBean = (JObject)JsonConvert.DeserializeObject(v);

            // The URLs come back in the order bg_fore_pic_url, bg_mask_pic_url, fore_pic_big_url,
            // beautiful_url.
            return new List<string>()
            {
                backBean["pic_urls"]["bg_fore_pic_url"].ToString(),
                backBean["pic_urls"]["bg_mask_pic_url"].ToString(),
                backBean["pic_urls"]["fore_pic_big_url"].ToString(),
                backBean["pic_urls"]["beautiful_url"].ToString()
            };
        }

        /// <summary>
        /// Throws HttpException with the body's msg when code is anything but 200. A body without
        /// code throws NullReferenceException, and a non-numeric code throws FormatException.
        /// </summary>
        private void readcode(string response)
        {
            JObject backBean = (JObject)JsonConvert.DeserializeObject(response);
            int state = Convert.ToInt32(backBean["code"].ToString());
            if (state != 200)
            {
                throw new HttpException(state, backBean["msg"].ToString());
            }

        }
        public PaymentData GetPaymentData(PayType type, RechargeOption option)
        {
            // The enum values are sent as their integer values in the query string.
            JObject backBean = (JObject)JsonConvert.DeserializeObject(GET(GetRechargeQrcodeUrl + "?pay_type=" + (int)type + "&fee_type=" + (int)option));

            string feeString = backBean["fee"]?.ToString();

            // A missing or empty fee becomes 0.
            decimal fee = string.IsNullOrEmpty(feeString) ? 0 : Convert.ToDecimal(feeString);

            return new PaymentData(option, backBean["order_id"]?.ToString(), backBean["qrcode"]?.ToString(), fee);
        }

        public int GetRechargeResult(PayType payType, string orderID)
        {
            // The order ID goes in the path and pay_type in the query. The result is the order's
            // new_available value, or 0 when it is absent or empty.
            JObject backBean = (JObject)JsonConvert.DeserializeObject(GET(GetRechargeResultUrl + "/" + orderID + "?pay_type=" + (int)payType));

            string feeString = backBean["order"]["new_available"]?.ToString();

            return string.IsNullOrEmpty(feeString) ? 0 : Convert.ToInt32(feeString);
        }

        /// <summary>
        /// 读取响应流到字符串中
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        /// <exception cref="NetworkException"></exception>
        public static string ReadResponse(HttpWebResponse response)
        {
            // Null in gives null out, so a null response from DoRequest flows through as a null
            // string.
            if (response == null)
            {
                return null;
            }

            // Reads the whole body as UTF-8 whatever charset the server sends.
            using (Stream receiveStream = response.GetResponseStream())
            {
                using (StreamReader readStream = new StreamReader(receiveStream, Encoding.UTF8))
                {
                    return readStream.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// 获取在使用require().error()时产生的错误码和错误信息
        /// </summary>
        /// <param name="response"></param>
        /// <returns></returns>
        /// <exception cref="NetworkSystemException"></exception>
        /// <exception cref="HttpServerErrorException"></exception>
        private static Error GetErrorMessage(HttpWebResponse response)
        {
            // Any failure reading or parsing the body, such as a body that is not JSON, yields
            // error -100 with a generic network message instead of an exception.
            try
            {
                string body = ReadResponse(response);

                if (body == null)
                {
                    return null;
                }

                JObject backBean = (JObject)JsonConvert.DeserializeObject(body);

                string msg = backBean["msg"]?.ToString();
                string errorCode = backBean["code"]?.ToString();

                // A missing code becomes 0, and msg may be null.
                return new Error(string.IsNullOrEmpty(errorCode) ? 0 : Convert.ToInt32(errorCode), msg);
            }
            catch (Exception)
            {
                return new Error(-100, "检测到网络问题，请重新连接。\r\n若多次发生，请联系客服解决问题");
            }
        }


        /// <summary>
        /// 拼接出Url
        /// </summary>
        /// <param name="baseUrl"></param>
        /// <param name="paras"></param>
        /// <returns></returns>
        public static string MakeUrl(string baseUrl, Dictionary<string, string> paras)
        {
            // Example: base u with {appid: a, scope: s} gives u?appid=a&scope=s. Pairs come in
            // dictionary enumeration order and are appended as given, and an empty dictionary
            // returns baseUrl unchanged.
            StringBuilder builder = new StringBuilder(baseUrl);

            if (paras.Count > 0)
            {
                builder.Append("?");

                int i = 0;
                foreach (var pair in paras)
                {
                    if (i > 0)
                    {
                        builder.Append("&");
                    }
                    builder.AppendFormat("{0}={1}", pair.Key, pair.Value);
                    i++;
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// 检查更新
        /// </summary>
        /// <returns></returns>
        public UpdateInfo CheckUpdate()
        {
            // Parses the body straight into UpdateInfo with Newtonsoft's typed deserializer.
            return JsonConvert.DeserializeObject<UpdateInfo>(GET(UpdateInfoUrl));
        }

        public NoticeInfo NoticeUpdata()
        {
            return JsonConvert.DeserializeObject<NoticeInfo>(GET(NoticeUrl));
        }
        /// <summary>
        /// Example: a token "12" or 12 gives 12, and a null or empty token gives def. Text like
        /// "1.5" makes Convert.ToInt32 throw FormatException.
        /// </summary>
        public int GetInt(JToken jToken, int def = 0)
        {
            string tokenString = jToken?.ToString();
            if (!string.IsNullOrEmpty(tokenString))
            {
                return Convert.ToInt32(tokenString);
            }
            return def;
        }
    }

    /// <summary>
    /// Thrown by DoRequest when an authorization failure occurs and checkLogin is true.
    /// </summary>
    public class LoginRequiredException : Exception
    {
        public LoginRequiredException()
        {
        }
    }

    /// <summary>
    /// Error holds the code and message for exceptions built from an Error object, and that message
    /// also becomes Exception.Message.
    /// </summary>
    public class HttpException : Exception
    {
        public Error Error { get; private set; }

        public HttpException(Error error, Exception innerException) : base(error.Message, innerException)
        {
            this.Error = error;
        }

        /// <summary>
        /// readcode uses this constructor for a body whose code is not 200.
        /// </summary>
        public HttpException(int code, string message) : base(message)
        {

        }
    }

}
