using System;

namespace BELRETIA.DB.Library
{
    /// <summary>
    /// Describes a file held on a server together with its split into parts and the counts of fetch
    /// attempts. Nothing here sets or checks these values.
    /// </summary>
    public class ServerFileInfo
    {
        /// <summary>
        /// ID
        /// </summary>
        public Guid id { get; set; }
        /// <summary>
        /// 记录ID
        /// </summary>
        public Guid RecordId { get; set; }
        /// <summary>
        /// 文件名称
        /// </summary>
        public string FileName { get; set; }
        /// <summary>
        /// 文件路径
        /// </summary>
        public string FullName { get; set; }
        /// <summary>
        /// 文件状态
        /// </summary>
        public int State { get; set; }
        /// <summary>
        /// 文件长度
        /// </summary>
        public long FileLength { get; set; }

        /// <summary>
        /// PartCount, PartNumber and md5 carry no rules in this type. How they relate to
        /// ServerFileInfoPartInfo is not shown here.
        /// </summary>
        public int PartCount { get; set; }

        public int PartNumber { get; set; }

        public string md5 { get; set; }
        /// <summary>
        /// 获取文件信息次数
        /// </summary>
        public int GetFileInfoTime { get; set; }
        /// <summary>
        /// 获取文件分段次数
        /// </summary>
        public int GetFilePartTime { get; set; }
        /// <summary>
        /// 服务器
        /// </summary>
        public string ServerHost { get; set; }

        /// <summary>
        /// 最后获取文件信息时间
        /// </summary>
        public DateTime? LastGetInfoDate { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime? CreateTime { get; set; }


    }
}
