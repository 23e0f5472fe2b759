/*
 * Static wrappers around a cloud HTTP form API for login, account upkeep, file listing, upload
 * tokens, download links and deletion, plus helpers that open shop pages in a browser. Most calls
 * sign the request with the lowercase, hyphen-free MD5 of user name, a password form, a timestamp
 * and a random number, and send Sig, Time, Random and UserName rather than the password. Responses
 * are parsed from JSON, and most treat result 1 as success. Most methods catch every exception and
 * return an empty value, but the upload-token, download-link and delete calls let exceptions reach
 * the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Forms;
using BELRETIA.DB.Library;
using BELRETIA.Config.Library;
using BELRETIA.OSS.Libaray;
using BRIVEVEL.Utility.WinForm.Library;
using System.Net.Sockets;
using System.Management;
using System.IO.Compression;
using BELRETIA.USBPlus.Library;
using BRIVEVEL.Utility.Library;

namespace BELRETIA.WinService.Logics
{
    public class GJPCloudHandler
    {

        /// <summary>
        /// Every cloud endpoint below is this value plus a path; the getter calls
        /// CommParams.Setting with the CloudServiceHost key and a built-in fallback each time it is
        /// read.
        /// </summary>
        private static string CloudServiceHostName
        {
            get
            {
                return CommParams.Setting("CloudServiceHost", "http://cloud.vendor.example");
            }
        }

        #region 微信相关

        /// <summary>
        /// Posts only the scan code, with no signature, and returns the raw response body; an
        /// exception yields an empty string, so callers cannot tell a failed request from an empty
        /// reply.
        /// </summary>
        public static String WeiXinScanLogin(String code)
        {
            try
            {
             
                String weixinhost = CloudServiceHostName + "/BelretiaPub/GetScanQrLogin";
                NameValueCollection nv = new NameValueCollection();
                nv.Add("code", code);
                return HttpHelper.HttpPost(weixinhost, nv, 120);


            }
            catch (Exception ex)
            {

                return "";
            }
        }

        public static String WeiXinBind(String username, String pwd,string code)
        {
            try
            {
                String weixinhost = CloudServiceHostName + "/BelretiaOpen/BindWeChatInfo";
                // Next(1, 99999999) excludes the upper bound, so the nonce is 1 to 99999998; it
                // goes into both the signature and the Random field, so the server can recompute
                // Sig from the posted values.
                Random rd = new Random();
                Int32 randomvalue = rd.Next(1, 99999999);

                String timestamp = DateHelper.GetTimeStamp();
                // pwd enters the signature unchanged; for example user "a", pwd "b", time "T" and
                // random 7 sign MD5("abT7").
                String p = username + pwd + timestamp + randomvalue;
                String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

                NameValueCollection nv = new NameValueCollection();
                nv.Add("Sig", Sig);
                nv.Add("Time", timestamp);
                nv.Add("Random", randomvalue.ToString());
                nv.Add("UserName", username);
                nv.Add("code", code);


                // Any exception from the post or the JSON parse falls to the catch and returns the
                // fixed failure text; success is reported as the literal "ok", otherwise the
                // server's msg is passed back.
                var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(weixinhost, nv, 120));

                if (msg.result == 1)
                {
                    return "ok";
                }
                else
                {
                    return msg.msg;
                }
            }
            catch (Exception ex)
            {

                return "微信绑定失败";
            }
        }

        #endregion

        #region 云服务登录接口
        /// <summary>
        /// The defaults let it be called with no arguments, which signs empty strings; the raw
        /// response string is returned unparsed, or "" on any exception.
        /// </summary>
        public static String CloudLogin(string username = "", string pwd = "", bool pwdismd5 = false)
        {
            try
            {
                String cloudhost = CloudServiceHostName + "/BelretiaOpen/Login";
                Random rd = new Random();
                Int32 randomvalue = rd.Next(1, 99999999);

                String timestamp = DateHelper.GetTimeStamp();
                string p = "";
                if (pwdismd5)
                {
                    p = username + pwd + timestamp + randomvalue;
                }
                else
                {
                    // With pwdismd5 false the plain pwd is hashed first, so user "a" and pwd "b"
                    // sign MD5("a" + lowercase MD5 hex of "b" + time + random); with true, pwd is
                    // taken to be that hash already.
                    p = username + EncryptHelper.MD5(pwd).Replace("-", "").ToLower() + timestamp + randomvalue;
                }

                String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

                NameValueCollection nv = new NameValueCollection();

                nv.Add("Sig", Sig);
                nv.Add("Time", timestamp);
                nv.Add("Random", randomvalue.ToString());
                nv.Add("UserName", username);

                return HttpHelper.HttpPost(cloudhost, nv, 120);

            }
            catch (Exception ex)
            {

                return "";
            }

        }

        /// <summary>
        /// 获取用户信息
        /// </summary>
        public static UserInfo GetUserInfo(string username, string pwd, bool pwdismd5 = false)
        {
            try
            {
                String cloudhost = CloudServiceHostName + "/BelretiaOpen/Login";
                Random rd = new Random();
                Int32 randomvalue = rd.Next(1, 99999999);

                String timestamp = DateHelper.GetTimeStamp();
                string p = "";
                if (pwdismd5)
                {
                    p = username + pwd + timestamp + randomvalue;
                }
                else
                {
                    p = username + EncryptHelper.MD5(pwd).Replace("-", "").ToLower() + timestamp + randomvalue;
                }

                String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

                NameValueCollection nv = new NameValueCollection();

                nv.Add("Sig", Sig);
                nv.Add("Time", timestamp);
                nv.Add("Random", randomvalue.ToString());
                nv.Add("UserName", username);
                // Same /Login request and signature as CloudLogin, but the body is parsed into
                // UserInfoJson instead of being returned raw.
                var msg = JsonHelper.JsonToObject<UserInfoJson>(HttpHelper.HttpPost(cloudhost, nv, 120));

                if (msg.result == 1)
                {
                    
                    // On success PassWord is set to the lowercase hex hash, copied from pwd when
                    // pwdismd5 is true and computed otherwise, matching the password form
                    // CloudLogin puts in its signature.
                    if (pwdismd5)
                    {
                        msg.data.PassWord = pwd;
                    }
                    else
                    {
                        msg.data.PassWord = EncryptHelper.MD5(pwd).Replace("-", "").ToLower();
                    }
                    return msg.data;
                }
                else
                {
                    // A non-1 result and any exception both give null, so callers must null-check.
                    return null;
                }
            }
            catch (Exception ex)
            {

                return null;
            }

        }

        /// <summary>
        /// 发送验证码
        /// </summary>
        public static Boolean SendVerifyCode(string tel, out string code)
        {
            try
            {
                String cloudhost = CloudServiceHostName + "/Sms/SendValidCodeApi";
                NameValueCollection nv = new NameValueCollection();
                nv.Add("TelNo", tel);

                var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));
                // code receives the server's msg before result is checked, so on failure it holds
                // the server's message; the catch assigns "" because an out parameter must be set
                // on every path.
                code = msg.msg;
                if (msg.result == 1)
                {
                    return true;
                }
                else
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                code = "";
                return false;
            }
        }

        /// <summary>
        /// 重置密码 
        /// </summary>
        public static string RestPassWord(string username, string pwd)
        {
            try
            {
                String cloudhost = CloudServiceHostName + "/BelretiaPub/ResetAccountPwd";

                NameValueCollection nv = new NameValueCollection();
                nv.Add("PriLoginId", username);
                // No signature here: the account id and the hashed new password are the only
                // fields posted.
                nv.Add("Pwd", EncryptHelper.MD5(pwd).Replace("-", "").ToLower());

                var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));

                if (msg.result == 1)
                {
                    return "ok";
                }
                else
                {
                    return msg.msg;
                }
            }
            catch (Exception ex)
            {

                // This fixed text only comes from the catch; a server-side refusal returns the
                // server's own msg instead.
                return "重置密码时出现异常, 请检查网络连接后重试";
            }

        }

        public static string UpdateUserInfo(string tel, string username, string pwd)
        {
            try
            {
                // Uses a /BelretiaOpen path with the same final segment as RestPassWord's
                // /BelretiaPub call, but is signed, and it also sends the hashed password and the
                // phone number as plain fields.
                String cloudhost = CloudServiceHostName + "/BelretiaOpen/ResetAccountPwd";

                Random rd = new Random();
                Int32 randomvalue = rd.Next(1, 99999999);

                String timestamp = DateHelper.GetTimeStamp();
                String p = username + EncryptHelper.MD5(pwd).Replace("-", "").ToLower() + timestamp + randomvalue;
                String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

                NameValueCollection nv = new NameValueCollection();
                nv.Add("Sig", Sig);
                nv.Add("Time", timestamp);
                nv.Add("Random", randomvalue.ToString());
                nv.Add("UserName", username);
                nv.Add("Password", EncryptHelper.MD5(pwd).Replace("-", "").ToLower());
                nv.Add("Phone", tel);

                var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));

                if (msg.result == 1)
                {
                    return "ok";
                }
                else
                {
                    return msg.msg;
                }
            }
            catch (Exception ex)
            {

                return "更新用户信息时出现异常, 请检查网络连接后重试";
            }
        }

        public static List<CloudFile> GetCloudFilesList(string username, string pwd)
        {
            try
            {
                String cloudhost = CloudServiceHostName + "/BelretiaOpen/SearchFileList";

                Random rd = new Random();
                Int32 randomvalue = rd.Next(1, 99999999);

                String timestamp = DateHelper.GetTimeStamp();
                // Unlike CloudLogin, pwd is signed as given; GetUserInfo's PassWord supplies the
                // hashed form.
                String p = username + pwd + timestamp + randomvalue;
                String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

                NameValueCollection nv = new NameValueCollection();
                nv.Add("Sig", Sig);
                nv.Add("Time", timestamp);
                nv.Add("Random", randomvalue.ToString());
                nv.Add("UserName", username);

                var msg = JsonHelper.JsonToObject<CloudFileListJson>(HttpHelper.HttpPost(cloudhost, nv, 120));

                if (msg.result == 1)
                {
                    // Never returns null: null data, a non-1 result and an exception all yield a
                    // new empty list, so callers cannot tell a failure from an account with no
                    // files.
                    return (msg.data != null) ? msg.data : new List<CloudFile>();
                }
                else
                {
                    return new List<CloudFile>();
                }
            }
            catch (Exception ex)
            {

                return new List<CloudFile>();
            }
        }

        /// <summary>
        /// 检测账号是否存在
        /// </summary>
        public static bool VerifyUserName(string username)
        {
            try
            {
                String cloudhost = CloudServiceHostName + "/BelretiaPub/CheckAccountInfo";

                NameValueCollection nv = new NameValueCollection();
                nv.Add("PriLoginId", username);

                var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));

                // true only for result 1; a non-1 result and a network or parse exception both
                // give false, so an unreachable server reads the same as a failed check.
                if (msg.result == 1)
                {

                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

                return false;
            }

        }

        #endregion

        #region 升级
        /// <summary>
        /// 跳转到云服务注册页面
        /// </summary>
        public static void RegistryCloud(string tel, string sn)
        {

            try
            {
                // Opens the shop page in a browser with tel and sn placed in the query string as
                // given; any exception is swallowed, so a failure to launch is silent.
                HttpHelper.OpenHtmlPageByBrowser("https://m.shop.example/Customer/BuyGCS?mobile=" + tel + "&zytserialnumber=" + sn);
            }
            catch (Exception ex)
            {

            }
        }

        public static void UpdateCloud(string tel)
        {
            try
            {
                // Same pattern as RegistryCloud with only the phone number; launch errors are
                // discarded.
                HttpHelper.OpenHtmlPageByBrowser("https://m.shop.example/Customer/GCSUpgradeServer?mobile=" + tel);
            }
            catch (Exception ex)
            {

            }
        }

        #endregion

        #region 续费

        /// <summary>
        /// 跳转到云服务续费页面
        /// </summary>
        public static void CloudRenew(string tel)
        {

            try
            {
                // Same silent pattern, with a different page.
                HttpHelper.OpenHtmlPageByBrowser("https://m.shop.example/Customer/GCSRenew?mobile=" + tel);
            }
            catch (Exception ex)
            {

            }
        }

        #endregion

        #region 阿里云相关
        /// <summary>
        /// 获取阿里云STS
        /// </summary>
        /// <returns></returns>
        public static AlipayOSSUploadToken GetUploadToken(string username, string pwd, string belretia_sn, string address, int FileSize)
        {
            // No try block: a failed post or parse throws to the caller, and a non-1 result
            // returns null, so callers must handle both.
            String cloudhost = CloudServiceHostName + "/BelretiaOpen/UploadFile_AutoBak";


            Random rd = new Random();
            Int32 randomvalue = rd.Next(1, 99999999);

            String timestamp = DateHelper.GetTimeStamp();
            String p = username + pwd + timestamp + randomvalue;
            String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

            NameValueCollection nv = new NameValueCollection();
            nv.Add("Sig", Sig);
            nv.Add("Time", timestamp);
            nv.Add("Random", randomvalue.ToString());
            nv.Add("UserName", username);
            nv.Add("Address", address);
            nv.Add("FileSize", FileSize.ToString());
            // Besides the signed fields, this call sends the address, the file size as a decimal
            // string (1048576 becomes "1048576") and the serial as ZSN.
            nv.Add("ZSN", belretia_sn);

            var msg = JsonHelper.JsonToObject<AlipayOSSUploadTokenJson>(HttpHelper.HttpPost(cloudhost, nv, 120));
            if (msg.result == 1)
            {
                return msg.data;
            }
            else
            {
                return null;
            }
        }
        /// <summary>
        /// 获取阿里云STS
        /// </summary>
        /// <returns></returns>
        public static AlipayOSSUploadToken GetUploadTokenAgain(string username, string pwd)
        {
            // Requests a token with only the signed fields and no address, size or serial; like
            // GetUploadToken, it throws on failure and returns null on a non-1 result.
            String cloudhost = CloudServiceHostName + "/BelretiaOpen/GetSTS";


            Random rd = new Random();
            Int32 randomvalue = rd.Next(1, 99999999);

            String timestamp = DateHelper.GetTimeStamp();
            String p = username + pwd + timestamp + randomvalue;
            String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

            NameValueCollection nv = new NameValueCollection();
            nv.Add("Sig", Sig);
            nv.Add("Time", timestamp);
            nv.Add("Random", randomvalue.ToString());
            nv.Add("UserName", username);


            var msg = JsonHelper.JsonToObject<AlipayOSSUploadTokenJson>(HttpHelper.HttpPost(cloudhost, nv, 120));
            if (msg.result == 1)
            {
                return msg.data;
            }
            else
            {
                return null;
            }
        }

        #endregion

        #region 云代发
        public static Boolean GetYunOrderState(string username, int cate)
        {
            try
            {
                // Uses its own URL setting instead of CloudServiceHost, and signs with the fixed
                // app id and key instead of user credentials.
                String cloudhost = CommParams.Setting("CloudOrderStateUrl", "http://203.0.113.10:8011/api/ZYB/GetOrderState");
                String appid = "YOUR_APP_ID";
                String appuserkey = "YOUR_APP_KEY";
                Random rd = new Random();
                // Next(1, 100000000) gives 1 to 99999999, and the "00000000" format zero-pads to
                // eight digits, so 42 becomes "00000042"; the same padded string is signed and
                // sent.
                String ran = rd.Next(1, 100000000).ToString("00000000");
                String timestamp = DateHelper.GetTimeStamp();
                String p = string.Format("{0}{1}{2}{3}", appid, appuserkey, timestamp, ran);
                String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

                NameValueCollection nv = new NameValueCollection();
                nv.Add("AppId", appid);
                nv.Add("Time", timestamp);
                nv.Add("Random", ran);
                nv.Add("Sig", Sig);

                nv.Add("Mobile", username);
                nv.Add("Type", cate.ToString());

                var msg = JsonHelper.JsonToObject<CloudOrderState>(HttpHelper.HttpPost(cloudhost, nv, 120));
                // Here success is result 0, not 1 as in the other calls; any other result or an
                // exception returns false.
                if (msg.result == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {

                return false;
            }


        }


        /// <summary>
        /// 获取文件下载路径
        /// </summary>
        public static String GetFileDownLoadUrl(string username, string pwd, string fileid)
        {
            String cloudhost = CloudServiceHostName + "/BelretiaOpen/FileDownLoadUrl";

            Random rd = new Random();
            Int32 randomvalue = rd.Next(1, 99999999);

            String timestamp = DateHelper.GetTimeStamp();
            String p = username + pwd + timestamp + randomvalue;
            String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

            NameValueCollection nv = new NameValueCollection();
            nv.Add("Sig", Sig);
            nv.Add("Time", timestamp);
            nv.Add("Random", randomvalue.ToString());
            nv.Add("UserName", username);
            nv.Add("FileId", fileid);

            var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));
            if (msg.result == 1)
            {
                // No try block; on result 1 the URL comes from MsgJson's string data field,
                // otherwise an empty string is returned.
                return msg.data;
            }
            else
            {
                return "";
            }
        }


        #endregion

        #region 云文件删除
        /// <summary>
        /// 删除云备份文件
        /// </summary>
        public static Int32 DeleteCloudFile(string username, string pwd, string fileid,string zty_sn)
        {
            String cloudhost = CloudServiceHostName + "/BelretiaOpen/DeleteFile";

            Random rd = new Random();
            Int32 randomvalue = rd.Next(1, 99999999);

            String timestamp = DateHelper.GetTimeStamp();
            String p = username + pwd + timestamp + randomvalue;
            String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

            NameValueCollection nv = new NameValueCollection();
            nv.Add("Sig", Sig);
            nv.Add("Time", timestamp);
            nv.Add("Random", randomvalue.ToString());
            nv.Add("UserName", username);
            // Wraps the single id in a one-element list, so FilesId has the same JSON array form
            // that the list overload sends.
            var fileids = new List<String>() { fileid };
            var filesIdJson = JsonHelper.ObjectToJson(fileids);
            nv.Add("FilesId", filesIdJson);
            nv.Add("ZSN", zty_sn);

            var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));
            // Returns the server's raw result code rather than a bool, and has no try block, so
            // transport or parse errors throw.
            return msg.result;
        }

        /// <summary>
        /// 删除云备份文件
        /// </summary>
        public static Int32 DeleteCloudFile(string username, string pwd, List<string> fileids, string zty_sn)
        {
            String cloudhost = CloudServiceHostName + "/BelretiaOpen/DeleteFile";

            Random rd = new Random();
            Int32 randomvalue = rd.Next(1, 99999999);

            String timestamp = DateHelper.GetTimeStamp();
            String p = username + pwd + timestamp + randomvalue;
            String Sig = EncryptHelper.MD5(p).Replace("-", "").ToLower();

            NameValueCollection nv = new NameValueCollection();
            nv.Add("Sig", Sig);
            nv.Add("Time", timestamp);
            nv.Add("Random", randomvalue.ToString());
            nv.Add("UserName", username);
            // The whole list is serialized into one FilesId field; an empty list is still posted.
            var filesIdJson = JsonHelper.ObjectToJson(fileids);
            nv.Add("FilesId", filesIdJson);
            nv.Add("ZSN", zty_sn);

            var msg = JsonHelper.JsonToObject<MsgJson>(HttpHelper.HttpPost(cloudhost, nv, 120));
            return msg.result;
        }

        #endregion
    }

    /// <summary>
    /// Generic response envelope: result is the status code (1 means success for most callers), msg
    /// is the server text, and data is a string payload such as a download URL.
    /// </summary>
    public class MsgJson
    {
        public int result { get; set; }

        public string msg { get; set; }

        public string data { get; set; }
    }
}
