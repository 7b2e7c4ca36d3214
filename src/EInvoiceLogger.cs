/*
 * Builds one-line log strings for web requests. GetIPAddress picks the client address from the
 * request headers. The LogContent overloads put that address, the session ID, a company id and a
 * username in square brackets before the message. The overloads that take an EInvoiceContext only
 * pull the company id and username out of it and pass them to the string overloads, which do all
 * the formatting. When the HTTP context, its session or its request is null, only the content part
 * is written, and the timed overloads also add begin and end stamps and the elapsed ticks.
 */
using System;
using System.Linq;
using System.Web;

namespace EInvoice.Core
{
    public class EInvoiceLogger
    {
        /// <summary>
        /// Trả về địa chỉ IP thiết bị client sử dụng dịch vụ/
        /// </summary>
        public static string GetIPAddress(HttpRequest Request)
        {
            //IP was forwarded from a proxy or load balancer
            if (Request.Headers["CF-CONNECTING-IP"] != null)
                return Request.Headers["CF-CONNECTING-IP"].ToString();

            // The forwarded-for variable is read only when there is no CF-CONNECTING-IP header,
            // which takes precedence. The list may hold several comma-separated hops, and the
            // first entry is returned untrimmed, so "client, proxy1" yields "client".
            if (Request.ServerVariables["HTTP_X_FORWARDED_FOR"] != null)
            {
                string sProxyForwardedValue = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (!string.IsNullOrEmpty(sProxyForwardedValue))
                {
                    var ar = sProxyForwardedValue.Split(',');
                    if (ar.Length != 0)
                    {
                        return ar[0];
                    }
                }
            }
            // This address of the direct peer is used when neither header gives a value, including
            // when the forwarded-for variable exists but is empty.
            return Request.UserHostAddress;
        }

        /// <summary>
        /// A null EInvoiceContext, missing company or user, or null content becomes an empty
        /// string, which the four-string overload then logs as APPLICATION or UNAUTHORIZED.
        /// </summary>
        public static string LogContent(HttpContext pContext, EInvoiceContext pEInvoiceContext, object pContent)
        {
            return LogContent(pContext,
                              (pEInvoiceContext != null && pEInvoiceContext.CurrentCompany != null) ? pEInvoiceContext.CurrentCompany.id.ToString() : string.Empty,
                              (pEInvoiceContext != null && pEInvoiceContext.CurrentUser != null) ? pEInvoiceContext.CurrentUser.username : string.Empty,
                              (pContent != null) ? pContent.ToString() : string.Empty);
        }
        public static string LogContent(HttpContext pContext, EInvoiceContext pEInvoiceContext, string pContent)
        {
            return LogContent(pContext,
                              (pEInvoiceContext != null && pEInvoiceContext.CurrentCompany != null) ? pEInvoiceContext.CurrentCompany.id.ToString() : string.Empty,
                              (pEInvoiceContext != null && pEInvoiceContext.CurrentUser != null) ? pEInvoiceContext.CurrentUser.username : string.Empty,
                              pContent);
        }

        /// <summary>
        /// Trả về chuỗi log
        /// </summary>
        /// <param name="pContext">Request</param>
        /// <param name="pComID">mã công ty đang đăng nhập</param>
        /// <param name="pUsername">User đang đăng nhập</param>
        /// <param name="pContent">Nội dung bản ghi log</param>
        public static string LogContent(HttpContext pContext, string pComID, string pUsername, string pContent)
        {
            string result = string.Empty;
            // All three must be present for the prefix; a handler without session state has a null
            // Session and keeps only the content. Example: IP "a", session "s", empty company,
            // user "u" and content "x" give "[a][s][APPLICATION][u][CONTENT:x]".
            if (pContext != null && pContext.Session != null && pContext.Request != null)
            {
                result = string.Format("[{0}][{1}][{2}][{3}][CONTENT:{4}]",
                    GetIPAddress(pContext.Request),
                    pContext.Session.SessionID,
                    !string.IsNullOrEmpty(pComID) ? pComID : "APPLICATION",
                    !string.IsNullOrEmpty(pUsername) ? pUsername : "UNAUTHORIZED",
                    pContent);
            }
            else
            {
                result = string.Format("[CONTENT:{0}]", pContent);
            }
            return result;
        }

        public static string LogContent(HttpContext pContext, string pContent)
        {
            string result = string.Empty;
            if (pContext != null && pContext.Session != null && pContext.Request != null)
            {
                // Unlike the four-string overload, this layout has no username group and always
                // writes APPLICATION, so it has four bracket groups instead of five.
                result = string.Format("[{0}][{1}][APPLICATION][CONTENT:{2}]",
                    GetIPAddress(pContext.Request),
                    pContext.Session.SessionID,
                    pContent);
            }
            else
            {
                result = string.Format("[CONTENT:{0}]", pContent);
            }
            return result;
        }


        public static string LogContent(HttpContext pContext, EInvoiceContext pEInvoiceContext, string pContent, DateTime pStartDate, DateTime pEndDate)
        {
            return LogContent(pContext,
                   (pEInvoiceContext != null && pEInvoiceContext.CurrentCompany != null) ? pEInvoiceContext.CurrentCompany.id.ToString() : string.Empty,
                              (pEInvoiceContext != null && pEInvoiceContext.CurrentUser != null) ? pEInvoiceContext.CurrentUser.username : string.Empty,
                              pContent,
                              pStartDate,
                              pEndDate);
        }
        public static string LogContent(HttpContext pContext, string pComID, string pUsername, string pContent, DateTime pStartDate, DateTime pEndDate)
        {
            string result = string.Empty;
            // The elapsed time is the end minus the start and is negative if the end comes first.
            // It is logged as 100-nanosecond ticks, so 1.5 seconds appears as 15000000.
            TimeSpan duration = pEndDate - pStartDate;
            if (pContext != null && pContext.Session != null && pContext.Request != null)
            {
                // Stamps carry seven fractional-second digits, matching tick precision; in this
                // custom format "/" and ":" become the current culture's date and time separators.
                result = string.Format("[{0}][{1}][{2}][{3}][CONTENT:{4}][BEGIN {5}  END {6}  EXECUTE TIME {7}]",
                GetIPAddress(pContext.Request),
                pContext.Session.SessionID,
                !string.IsNullOrEmpty(pComID) ? pComID : "APPLICATION",
                !string.IsNullOrEmpty(pUsername) ? pUsername : "UNAUTHORIZED",
                pContent,
                pStartDate.ToString("dd/MM/yyyy - HH:mm:ss.fffffff"),
                pEndDate.ToString("dd/MM/yyyy - HH:mm:ss.fffffff"),
                duration.Ticks
                );
            }
            else
            {
                result = string.Format("[CONTENT:{0}][BEGIN {1}  END {2}  EXECUTE TIME {3}]", pContent,
                                                                                                pStartDate.ToString("dd/MM/yyyy - HH:mm:ss.fffffff"),
                                                                                                pEndDate.ToString("dd/MM/yyyy - HH:mm:ss.fffffff"),
                                                                                                duration.Ticks);
            }
            return result;
        }
    }
}
