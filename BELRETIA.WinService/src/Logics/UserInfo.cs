/*
 * Holds the account record deserialized from the cloud login response; UserInfoJson wraps it with
 * a result code and message, and GetUserInfo returns data only when result is 1, after filling
 * PassWord.
 */
using System;
using System.Windows.Forms;

using BRIVEVEL.Utility.Library;
using BELRETIA.USBPlus.Library;
namespace BELRETIA.WinService.Logics
{
    public class UserInfo
    {
        public string LoginId { get; set; }
        public string PriLoginId { get; set; }
        public string UserName { get; set; }
        public string NickName { get; set; }
        public string UserId { get; set; }
        public string AccountId { get; set; }
        public int Total { get; set; }
        public string UserCount { get; set; }
        public DateTime? EndTime { get; set; }
        public String Version { get; set; }
        public String FilesId { get; set; }
        public int FileSizeSUM { get; set; }
        public String ParentUserId { get; set; }
        public String RoleId { get; set; }
        public int IsManager { get; set; }
        /// <summary>
        /// true only when EndTime has a value later than the local clock: tomorrow gives true,
        /// while yesterday or a null EndTime gives false.
        /// </summary>
        public bool IsEnd
        {
            get
            {
                if (EndTime.HasValue)
                {
                    if (EndTime.Value > DateTime.Now)
                    {
                        return true;
                    }
                    return false;
                }
                return false;
            }
        }
        /// <summary>
        /// GetUserInfo overwrites whatever the response put here with the lowercase hex hashed
        /// password.
        /// </summary>
        public String PassWord { get; set; }

        public String WxOpenId { get; set; }

        public String WxUnionId { get; set; }


    }

    public class UserInfoJson
    {
        public int result { get; set; }

        public string msg { get; set; }

        public UserInfo data { get; set; }

    }
}
