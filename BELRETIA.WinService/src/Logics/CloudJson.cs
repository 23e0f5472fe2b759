/*
 * JSON shapes for cloud-server replies. The two envelope classes pair an integer result code with
 * a typed data payload, and CloudOrderState carries only the code. Property names serve as the
 * JSON field names, so their lowercase spelling must stay.
 */
using System.Collections.Generic;

namespace BELRETIA.WinService.Logics
{
    /// <summary>
    /// 云盘文件
    /// </summary>
    public class CloudFile
    {
    }

    public class CloudFileListJson
    {
        public int result { get; set; }

        public List<CloudFile> data { get; set; }
    }

    /// <summary>
    /// OSS上传临时凭证
    /// </summary>
    public class AlipayOSSUploadToken
    {
    }

    public class AlipayOSSUploadTokenJson
    {
        public int result { get; set; }

        public AlipayOSSUploadToken data { get; set; }
    }

    /// <summary>
    /// 订单状态，result为0表示正常
    /// </summary>
    public class CloudOrderState
    {
        public int result { get; set; }
    }
}
