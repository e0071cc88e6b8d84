/*
 * Every value reaches the client as a string, numbers and dates included, because each one goes
 * through ToString before it is serialized. A table with no rows gives [].
 */
using System.Collections.Generic;
using System.Data;
using System.Web;
using System.Web.Script.Serialization;

namespace BaseClass
{
    /// <summary>
    /// 資料轉換
    /// </summary>
    public static class Convert
    {
        /// <summary>
        /// DataTable 轉成 JSON 陣列：每列一個物件 (欄位名稱:文字值，NULL 為空字串)
        /// </summary>
        public static string ConvDtToJSon(DataTable dt, bool bHtmlEncode = true)
        {
            List<Dictionary<string, string>> aRows = new List<Dictionary<string, string>>();
            foreach (DataRow dr in dt.Rows)
            {
                Dictionary<string, string> oRow = new Dictionary<string, string>();
                foreach (DataColumn dc in dt.Columns)
                {
                    string sValue = dr.IsNull(dc) ? "" : dr[dc].ToString();
                    // Encoding is on by default, so a value such as a<b is sent as a&lt;b. Pass
                    // false to keep the raw text.
                    oRow[dc.ColumnName] = bHtmlEncode ? HttpUtility.HtmlEncode(sValue) : sValue;
                }
                aRows.Add(oRow);
            }
            return new JavaScriptSerializer().Serialize(aRows);
        }
    }
}
