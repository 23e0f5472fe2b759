/*
 * A plain data holder whose properties are all set from outside, except two read-only strings
 * derived from the end and sale times.
 */
using System;

namespace BELRETIA.Config.Library
{
    public class BELRETIACloudInfo
    {
        public int Id { get; set; }

        /// <summary>
        /// Product name
        /// </summary>
        public string ProductName { get; set; }
        public int ProductNum { get; set; }
        public decimal Size { get; set; }
        public DateTime EndDateTime { get; set; }
        /// <summary>
        /// Gives the date part of EndDateTime only, as four-digit year, month and day joined by
        /// hyphens, dropping the time of day; it has no setter.
        /// </summary>
        public string EndDateTime_str { get { return EndDateTime.ToString("yyyy-MM-dd"); } }
        public DateTime ServerTime { get; set; }

        public string UserId { get;set;}
        public string UserTel { get; set; }
        public string SalerId { get; set; }
        public string SalerMobile { get; set; }
        public DateTime SaleTime { get; set; }
        /// <summary>
        /// Formats SaleTime the same way as EndDateTime_str.
        /// </summary>
        public string SaleTime_str { get { return SaleTime.ToString("yyyy-MM-dd"); } }
        public string Remark {get;set;}

        public DateTime CreateTime { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
