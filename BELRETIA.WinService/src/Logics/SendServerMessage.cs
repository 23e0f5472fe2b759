/*
 * Plain data holder pairing a server method name and its form fields with an Id, a Count, and
 * Result and ErrorMsg strings.
 */
using System;
using System.Collections.Specialized;
namespace BELRETIA.WinService.Logics
{
    public class SendServerMessage
    {
        public Guid Id { get; set; }

        public string Method { get; set; }

        public NameValueCollection nv { get; set; }

        public int Count { get; set; }

        public string Result { get; set; }

        public string ErrorMsg { get; set; }
    }
}
