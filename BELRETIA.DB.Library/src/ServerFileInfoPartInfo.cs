/*
 * Plain data holder with an id, a FileId, a FileLength, a PartNumber, a PartName and an md5
 * string, and no behaviour.
 */
using System;

namespace BELRETIA.DB.Library
{ 
    public class ServerFileInfoPartInfo
    {
        /// <summary>
        /// ID
        /// </summary>
        public Guid id { get; set; }

        public Guid FileId { get; set; }

        public long FileLength { get; set; }

        public int PartNumber { get; set; }

        public string PartName { get; set; }

        public string md5 { get; set; }
    }
}
