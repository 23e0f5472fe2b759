/*
 * Pairs lists of successful and failed backup records, the two names that BackUpConvention's
 * Result JSON mentions.
 */
using System.Collections.Generic;
using LiteDB;
namespace BELRETIA.DB.Library
{
   public class BackUpDB
    {
       
       public List<BackUpRecord> BackUpRecord { get; set; }

       public List<FailBackUpRecord> FailBackUpRecord { get; set; }

    }
}
