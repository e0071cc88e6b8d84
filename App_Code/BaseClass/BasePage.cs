using System;
using System.Web;

namespace BaseClass.Web
{
    /// <summary>
    /// 網頁共用基底
    /// </summary>
    public class BasePage : System.Web.UI.Page
    {
        /// <summary>
        /// 取得 request 值 (query string 或 form)，沒有或無法轉型時回傳 dflt；bUrlDecode 再解碼一次
        /// </summary>
        public T GetQueryString<T>(string sKey, T dflt, bool bUrlDecode = false)
        {
            string sValue = Request.QueryString[sKey] ?? Request.Form[sKey];
            if (sValue == null) return dflt;
            if (bUrlDecode) sValue = HttpUtility.UrlDecode(sValue);
            try
            {
                return (T)System.Convert.ChangeType(sValue, typeof(T));
            }
            catch (Exception)
            {
                return dflt;
            }
        }

        public string UrlEncode(string sValue)
        {
            return HttpUtility.UrlEncode(sValue);
        }

        /// <summary>
        /// 本頁網址 (grid 的 Ajax 呼叫使用)
        /// </summary>
        public string GetPageUrl()
        {
            return Request.RawUrl;
        }
    }
}
