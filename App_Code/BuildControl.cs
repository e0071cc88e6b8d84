/*
 * Produces the text of a select's source attribute in one of three ways. A literal array text is
 * flattened onto one line. A table whose text and value columns become single-quoted pairs is
 * written out as an array. A word-list or system-type query can supply such a table. Values are
 * escaped so they stay inside their single quotes.
 */
using System.Collections.Generic;
using System.Data;
using System.Text.RegularExpressions;
using BaseClass.Data;

/// <summary>
/// 下拉選單資料來源 (attribute "source")
/// </summary>
public class BuildControl
{
    /// <summary>陣列文字放成一行</summary>
    public string ArrayObjectFilter(string sArrayText)
    {
        // Each line break and the whitespace around it is removed, so "[a,\n   b]" becomes
        // "[a,b]"; spaces inside a line stay.
        return Regex.Replace(sArrayText, @"\s*[\r\n]+\s*", "");
    }

    /// <summary>text、value 欄位依資料表順序成為 [{'text':'value'},...]</summary>
    public string ArrayObjectFilter(DataTable dt)
    {
        List<string> aItems = new List<string>();
        foreach (DataRow dr in dt.Rows)
        {
            aItems.Add("{'" + Escape(dr["text"].ToString()) + "':'" + Escape(dr["value"].ToString()) + "'}");
        }
        return "[" + string.Join(",", aItems.ToArray()) + "]";
    }

    /// <summary>詞庫 (prefix_WORD) 中 WD_TYPE=sWordType 的詞，依 WD_ORDER：[{'{l10nFile.wordType_CODE}':'CODE'},...]</summary>
    public string ArrayObjectFilter(string sL10nFile, string sPrefix, string sWordType)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));
        DataTable dtWord = new DataTable();
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@WD_TYPE", sWordType));
        // If the query fails, dtWord stays the empty new table. After the text column is added it
        // still has no rows, so the result is [].
        db.GetDataTable(ref dtWord, "select WD_CODE as [value] from " + sPrefix + "_WORD where WD_TYPE=? order by WD_ORDER", aParams.ToArray());
        dtWord.Columns.Add("text");
        foreach (DataRow dr in dtWord.Rows)
        {
            // For file F, type T and code 01, the text is {F.T_01}.
            dr["text"] = "{" + sL10nFile + "." + sWordType + "_" + dr["value"] + "}";
        }
        return ArrayObjectFilter(dtWord);
    }

    /// <summary>使用中的系統別 (value, text, order)</summary>
    public DataTable GetSysType()
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DataTable dt = new DataTable();
        DBParams aParams = new DBParams();
        aParams.Add(new DBParam("@INI_USED", "y"));
        db.GetDataTable(ref dt, "select INI_SYSTYPE as [value], INI_SYSNAME as [text], INI_SYSTYPE as [order] from SYS_INI where INI_USED=? order by INI_SYSTYPE", aParams.ToArray());
        return dt;
    }

    /// <summary>單引號字串中的值：\ 與 ' 前加 \</summary>
    public static string Escape(string sText)
    {
        // Backslashes are doubled first so the ones added before quotes are not doubled again:
        // it's becomes it\'s.
        return sText.Replace("\\", "\\\\").Replace("'", "\\'");
    }
}
