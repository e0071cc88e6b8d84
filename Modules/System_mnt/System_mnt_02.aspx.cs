/*
 * Serves a page that lists, shows, adds, edits and deletes rows of the SYS_INI table, choosing the
 * work from the "action" request value. Page_Load first copies the request values into the m_
 * fields through GetRequestValue, then either writes one JSON or message string for the action and
 * ends the response, or, on a first non-postback load, puts grid settings into attributes of page
 * controls. The list and count queries share the SELECT built by strInnerSql, which also appends
 * its four filter parameters, so the outer query must add its own parameters after them because ?
 * placeholders bind by position. Each database method creates its own connection from the system
 * DSN.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using BaseClass.Data;
using BaseClass;

[ProgramAttribute("01-03-02")]
public partial class Modules_System_mnt_System_mnt_02 : ProjBasePage
{
    // 文件名 : System_mnt_02
    // 功能概述 : (System) 模組設定作業

    #region "屬性"

    private string m_Action;
    private string m_Size;
    private string m_Index;
    private string m_INI_SYSTYPE;
    private string m_INI_SYSNAME;
    private string m_Value;
    /// <summary>
    /// Holds an ORDER BY clause that is inserted as text into the ROW_NUMBER() window of the list
    /// query.
    /// </summary>
    private string m_KeyORDER;
    /// <summary>
    /// Holds the column list that is inserted as text into the outer select of the list query.
    /// </summary>
    private string m_KeyCOLUMN;
    /// <summary>
    /// Holds the column list after FilterL10nColumn; this is what the grid receives, not
    /// m_KeyCOLUMN itself.
    /// </summary>
    private string m_KeyGridColumn;

    /// <summary>
    /// Matches a comma-separated list of word identifiers, each optionally in square brackets.
    /// "[INI_SYSTYPE], INI_SYSNAME" matches, while "a.b" or "a b" fails, because only word
    /// characters, brackets, commas and whitespace are allowed.
    /// </summary>
    private const string ColumnPattern = @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$";
    /// <summary>
    /// Matches "order by" followed by one or more such identifiers, each optionally followed by asc
    /// or desc. With IgnoreCase, "ORDER BY [INI_SYSNAME] DESC, INI_SYSTYPE" matches.
    /// </summary>
    private const string OrderPattern = @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$";

    #endregion

    //=========================================================================================
    /// <summary>取得各項參數值 GetRequestValue()</summary>
    private void GetRequestValue()
    {
        // Both filters default to empty, which strInnerSql treats as "no filter".
        m_INI_SYSTYPE   = GetQueryString<string>("qryINI_SYSTYPE", "");
        m_INI_SYSNAME   = GetQueryString<string>("qryINI_SYSNAME", "");
        
        // Order and column text go into the SQL as text rather than as parameters, so any value
        // that does not wholly match its pattern is replaced with the default.
        m_KeyORDER      = GetQueryString<string>("order", " order by [INI_SYSTYPE] ", true);
        if (!IsSafeSqlPart(m_KeyORDER, OrderPattern)) m_KeyORDER = " order by [INI_SYSTYPE] ";
        m_KeyCOLUMN     = GetQueryString<string>("column", "[INI_SYSTYPE],[INI_SYSNAME],[function]", true);
        if (!IsSafeSqlPart(m_KeyCOLUMN, ColumnPattern)) m_KeyCOLUMN = "[INI_SYSTYPE],[INI_SYSNAME],[function]";
        // The grid column list is derived from the accepted column list, so it follows any
        // fallback made above.
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_System_mnt_02");

        m_Action        = GetQueryString<string>("action", "");
        // Size and index stay strings here. listJSon parses them with int.Parse for loadJSon, so
        // an empty or non-numeric value throws there.
        m_Size          = GetQueryString<string>("size", "");    //一次載入筆數 10
        m_Index         = GetQueryString<string>("index", "");   //載入資料頁碼預設0
        m_Value         = GetQueryString<string>("value", "");
    }

    //=========================================================================================
    private static bool IsSafeSqlPart(string sValue, string sPattern)
    {
        // The null check comes first because Regex.IsMatch throws on null input. Both patterns are
        // anchored with ^ and $, so the whole value must match, not just part of it.
        return sValue != null && Regex.IsMatch(sValue, sPattern, RegexOptions.IgnoreCase);
    }

    //=========================================================================================
    /// <summary>網頁初始化 Page_Load()</summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        //取得參數值
        GetRequestValue();

        // For each data action, buffered output is cleared, only the method's string is written,
        // and Response.End stops the request. The postback block below and normal rendering then
        // never run for these calls. An empty or unknown action falls through to ordinary page
        // rendering.
        switch(m_Action)
        {
            case "loadJSon": case "countJSon":
                Response.Clear();
                Response.Write(listJSon(m_Action, m_Size, m_Index));
                Response.End();
                break;

            case "qryDetail":
                Response.Clear();
                Response.Write(detailJSon(m_Value));
                Response.End();
                break;

            case "doInsert":
                Response.Clear();
                Response.Write(doInsert());
                Response.End();
                break;

            case "doUpdate":
                Response.Clear();
                Response.Write(doUpdate());
                Response.End();
                break;

            case "doDelete":
                Response.Clear();
                Response.Write(doDelete());
                Response.End();
                break;

        }

        //--------------------------------------------------------------------------------
        if (!IsPostBack)
        {
            // On the first load only, the grid container receives the page URL, a JSON object
            // holding the current column and order, and the filtered column list as HTML
            // attributes.
            System_mnt_02.Attributes["url"]     = GetPageUrl();
            System_mnt_02.Attributes["params"]  = sParams();
            System_mnt_02.Attributes["column"]  = m_KeyGridColumn;

            BuildControl objCtrl = new BuildControl();
            // The INI_USED selector gets its source attribute from BuildControl.ArrayObjectFilter,
            // built from the l10n_Word_SYS resource.
            divINI_USED.Attributes["source"]    = objCtrl.ArrayObjectFilter("l10n_Word_SYS", "SYS", "YesOrNo");
        }
    }

    //=========================================================================================
    /// <summary>取得List的JSon資料 listJSon()</summary>
    /// <param name="sAction">動作</param>
    /// <param name="sSize">一次載入筆數</param>
    /// <param name="sIndex">載入資料頁碼</param>
    private string listJSon(string sAction, string sSize, string sIndex)
    {
        // Stays empty when sAction is neither list case.
        string sJson = "";        

        DB conDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.DSN_SYSTEM));
        DataTable dt;

        switch(sAction)
        {
            case "loadJSon":
                // Counts the rows that come before the requested page. With size 10 and index 2,
                // inStart is 20, and the bounds below keep ROWNUM 21 through 30.
                int inStart = int.Parse(sSize) * int.Parse(sIndex);
                StringBuilder sbSql = new StringBuilder();
                DBParams aParams = new DBParams();

                //若有要載入其他欄位，可以取ROWNUM>={startRows以後的資料
                sbSql.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                sbSql.Append(" 	select  ");
                // Rows are numbered by m_KeyORDER over the filtered inner result, so paging
                // follows the chosen sort. The outer select then re-projects only ROWNUM and the
                // requested columns.
                sbSql.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                sbSql.Append(" 	from(");
                sbSql.Append(strInnerSql(sAction, ref aParams));
                sbSql.Append(" 	) as LoadJSon_Inner");
                sbSql.Append(" ) as LoadJSon_Outer");
                sbSql.Append(" where ROWNUM>=? ");
                sbSql.Append(" and ROWNUM<?");

                // These two values bind to the last two placeholders, after the four filter values
                // that strInnerSql has already added.
                aParams.Add(new DBParam("@ROWNUM", inStart + 1));
                aParams.Add(new DBParam("@ROWNUM", inStart + 1 + int.Parse(sSize)));

                dt = new DataTable();
                if (!conDB.Query(ref dt, sbSql.ToString(), aParams.ToArray()))
                {
                    // When Query reports failure, the reply is the noDataFound token, replaced by
                    // the driver's exception message if one was recorded.
                    sJson = "{l10n_Common.noDataFound}";
                    if (conDB.Exception != null) sJson = conDB.Exception.Message;
                }
                else
                {
                    // The page's rows, including ROWNUM, are returned as JSON.
                    sJson = BaseClass.Convert.ConvDtToJSon(dt);
                }
                break;

            case "countJSon":
                aParams = new DBParams();
                sbSql = new StringBuilder();
                sbSql.Append(" select ");
                sbSql.Append(" count(*)");
                sbSql.Append(" from (");
                sbSql.Append(strInnerSql(sAction, ref aParams));
                sbSql.Append(" ) as CountJSon");

                // The count comes back as a plain string, with "0" passed as the fallback value.
                sJson = conDB.QueryFld<string>(sbSql.ToString(), aParams.ToArray(), "0");
                break;
        }

        return sJson;
    }

    //=========================================================================================
    private string strInnerSql(string sAction, ref DBParams aParams) //內層sql
    {
        // Builds the SELECT ... FROM SYS_INI WHERE text and appends its filter values to the
        // caller's list, which is why aParams is passed by ref.
        StringBuilder sbSql = new StringBuilder();

        switch(sAction)
        {
            case "loadJSon":
                // The doubled braces in the format string become single braces. The function
                // column is therefore "{l10n_Common.edit}|||" followed by the type, for example
                // "{l10n_Common.edit}|||HR".
                sbSql.AppendFormat(@" 
                select 
                INI_SYSTYPE as [INI_SYSTYPE],
                concat('{{l10n_Common.edit}}', '|||',INI_SYSTYPE) as [function], 
                INI_SYSNAME as [INI_SYSNAME]
                ");
                break;

            case "countJSon":
                // The count query needs only one column from the filtered rows.
                sbSql.AppendFormat(@" 
                select 
                INI_SYSTYPE
                ");
                break;
        }

        // In each pair, the first ? gets the raw value, so an empty input makes the condition true
        // and disables that filter. The second ? gets %value% for a substring match; a name filter
        // "Acc" becomes like '%Acc%'.
        sbSql.AppendFormat(@"
        from SYS_INI
        where (?='' or INI_SYSTYPE like ?)
        and (?='' or INI_SYSNAME like ?)
        "); //INI_SYSTYPE：模組類型；INI_SYSNAME：模組名稱

        // The order of these adds must follow the four placeholders above: raw type, type pattern,
        // raw name, type pattern for name.
        aParams.Add(new DBParam("@INI_SYSTYPE", m_INI_SYSTYPE));
        aParams.Add(new DBParam("@INI_SYSTYPE", "%"+m_INI_SYSTYPE+"%"));
        aParams.Add(new DBParam("@INI_SYSNAME", m_INI_SYSNAME));
        aParams.Add(new DBParam("@INI_SYSNAME", "%"+m_INI_SYSNAME+"%"));

        return sbSql.ToString();
    }

    //=========================================================================================
    /// <summary>傳遞參數值</summary>
    private string sParams()
    {
        StringBuilder sbParams = new StringBuilder();

        sbParams.Append("{");
        // Column and order are URL-encoded before being placed between the JSON quotes.
        sbParams.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sbParams.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sbParams.Append("}");

        return sbParams.ToString();
    }

    //=========================================================================================
    /// <summary>取得detail的JSon資料 detailJSon(sValue)</summary>
    private string detailJSon(string sValue)
    {
        string sJson = "";        

        DB conDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.DSN_SYSTEM));
        DataTable dt;
        StringBuilder sbSql = new StringBuilder(); 
        DBParams aParams = new DBParams();

        // INI_SYSTYPE is returned twice, once as KEY, so the record's key is available apart from
        // the editable field. doUpdate and doDelete locate the row by hidKEY.
        sbSql.AppendFormat(@" 
        select  
        INI_SYSTYPE as [KEY],
        INI_SYSTYPE, INI_SYSNAME, INI_TIMEOUT, INI_USED, INI_LINK,
        INI_UPDDATE, INI_UPDUSER 
        from SYS_INI 
        where INI_SYSTYPE=?
        ");

        // The key is bound as a parameter, and the match is exact rather than LIKE.
        aParams.Add(new DBParam("@INI_SYSTYPE", sValue));

        dt = new DataTable();
        if (!conDB.Query(ref dt, sbSql.ToString(), aParams.ToArray()))
        {
            sJson = "{l10n_Common.noDataFound}";
            if (conDB.Exception != null) sJson = conDB.Exception.Message;
        }
        else
        {
            sJson = BaseClass.Convert.ConvDtToJSon(dt);
        }

        return sJson;
    }

    //=========================================================================================
    //doInsert 執行新增動作
    private string doInsert()
    {
        // Checks for an existing row with the same type first, and inserts only when none is
        // found.
        DBParams aParams;

        DB conDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.DSN_SYSTEM));
        string sqlStr;
        
        //-----以下檢查是否重複-----
        sqlStr = @"
        select 
        INI_SYSTYPE 
        from SYS_INI 
        where INI_SYSTYPE=?
        ";

        aParams = new DBParams();
        aParams.Add(new DBParam("@INI_SYSTYPE", GetQueryString<string>("txtINI_SYSTYPE", "")));

        // A true result from this Query overload is taken to mean the type already exists, so a
        // DUPLICATE message is returned and nothing is inserted.
        if (conDB.Query(sqlStr, aParams.ToArray()))
        {
            //回傳 DUPLICATE錯誤訊息
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.DUPLICATE_MSG, "&lt;@l10n_System_mnt_02.INI_SYSTYPE@&gt; @l10n_Common.duplicate@");
        }
        else
        {
            try
            {
                sqlStr = @"
            insert into SYS_INI (  
            INI_SYSTYPE, INI_SYSNAME, INI_TIMEOUT, INI_USED, INI_LINK,
            INI_UPDDATE, INI_UPDUSER 
            ) values ( 
            ? , ? , ? , ? , ? ,
            ? , ?  
            ) 
            ";            

                // The seven values bind in column order. INI_USED is read from divINI_USED, and
                // the update date and user come from the server rather than the request.
                aParams = new DBParams();
                aParams.Add(new DBParam("@INI_SYSTYPE", GetQueryString<string>("txtINI_SYSTYPE", "")));
                aParams.Add(new DBParam("@INI_SYSNAME", GetQueryString<string>("txtINI_SYSNAME", "")));
                aParams.Add(new DBParam("@INI_TIMEOUT", GetQueryString<string>("txtINI_TIMEOUT", "")));
                aParams.Add(new DBParam("@INI_USED", GetQueryString<string>("divINI_USED", "")));
                aParams.Add(new DBParam("@INI_LINK", GetQueryString<string>("txtINI_LINK", "")));
                aParams.Add(new DBParam("@INI_UPDDATE", GetSysDateTime()));
                aParams.Add(new DBParam("@INI_UPDUSER", UserInfo.GetCurrent().login_UserId));

                // A recorded driver exception is rethrown so that the catch below logs it and
                // returns an error message.
                if (!conDB.ExecuteSQL(sqlStr, aParams.ToArray()))
                {
                    if (conDB.Exception != null) throw new Exception(conDB.Exception.Message);
                }
                
                //回傳 msg:已新增 JSon 格式          
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.INFO_MSG, GetQueryString<string>("txtINI_SYSTYPE", ""), "@l10n_Common.insertSuccess@");
            }
            catch (Exception ex)
            {
                WriteErrorLog(ex);                
                //回傳 ERROR 錯誤訊息
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.ERROR_MSG, "@l10n_Common.insertFailed@<br/>" + ex.Message);
            }
        }
    }

    //=========================================================================================
    //doUpdate 執行更新動作
    private string doUpdate()
    {
        DBParams aParams;

        DB conDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.DSN_SYSTEM));
        string sqlStr;
        
        //如果更新的ID與目前不同
        if (GetQueryString<string>("txtINI_SYSTYPE", "").ToLower() != GetQueryString<string>("hidKEY", "").ToLower())
        {
            //-----以下檢查是否重複-----
            sqlStr = @"
            select 
            INI_SYSTYPE 
            from SYS_INI 
            where INI_SYSTYPE=?
            ";

            aParams = new DBParams();
            aParams.Add(new DBParam("@INI_SYSTYPE", GetQueryString<string>("txtINI_SYSTYPE", "")));

            if (conDB.Query(sqlStr, aParams.ToArray()))
            {
                //回傳 DUPLICATE錯誤訊息
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.DUPLICATE_MSG, "&lt;@l10n_System_mnt_02.INI_SYSTYPE@&gt; @l10n_Common.duplicate@");
            }
        }

        //-----以下執行更新-----
        try
        {
            sqlStr = @"
            update SYS_INI set  
            INI_SYSTYPE=? , INI_SYSNAME=? , INI_TIMEOUT=? , INI_USED=? , INI_LINK=? , 
            INI_UPDDATE=? , INI_UPDUSER=? 
            where  INI_SYSTYPE=? 
            ";  

            // Seven new values come first, then hidKEY for the WHERE clause. The row found by its
            // old key can therefore receive a new INI_SYSTYPE.
            aParams = new DBParams();
            aParams.Add(new DBParam("@INI_SYSTYPE", GetQueryString<string>("txtINI_SYSTYPE", "")));
            aParams.Add(new DBParam("@INI_SYSNAME", GetQueryString<string>("txtINI_SYSNAME", "")));
            aParams.Add(new DBParam("@INI_TIMEOUT", GetQueryString<string>("txtINI_TIMEOUT", "")));
            aParams.Add(new DBParam("@INI_USED", GetQueryString<string>("divINI_USED", "")));
            aParams.Add(new DBParam("@INI_LINK", GetQueryString<string>("txtINI_LINK", "")));
            aParams.Add(new DBParam("@INI_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@INI_UPDUSER", UserInfo.GetCurrent().login_UserId));

            aParams.Add(new DBParam("@INI_SYSTYPE", GetQueryString<string>("hidKEY", "")));

            // A recorded driver exception is rethrown into the catch below, which logs it.
            if (!conDB.ExecuteSQL(sqlStr, aParams.ToArray()))
            {
                if (conDB.Exception != null) throw new Exception(conDB.Exception.Message);
            }
            
            //回傳 msg:已更新 JSon 格式          
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.INFO_MSG, GetQueryString<string>("txtINI_SYSTYPE", ""), "@l10n_Common.updateSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);                
            //回傳 ERROR 錯誤訊息
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.ERROR_MSG, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }
    }

    //=========================================================================================
    //doDelete 執行刪除動作
    private string doDelete()
    {
        DBParams aParams;

        // Deletes by hidKEY, the key the record was loaded with, not by the editable
        // txtINI_SYSTYPE.
        DB conDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.DSN_SYSTEM));
        string sqlStr;

        try
        {
            sqlStr = @"
            delete from SYS_INI
            where INI_SYSTYPE=? 
            ";

            aParams = new DBParams();
            // The match is exact, so at most the rows with exactly this type are removed.
            aParams.Add(new DBParam("@INI_SYSTYPE", GetQueryString<string>("hidKEY", "")));
            if (!conDB.ExecuteSQL(sqlStr, aParams.ToArray()))
            {
                if (conDB.Exception != null) throw new Exception(conDB.Exception.Message);
            }
            
            //回傳 msg:已刪除 JSon 格式          
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.INFO_MSG, "@l10n_Common.deleteSuccess@");
        }
        catch (Exception ex)
        {
            // The error is logged, and its message is appended to the localized failure text in
            // the reply.
            WriteErrorLog(ex);              
            //回傳 ERROR 錯誤訊息
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.ERROR_MSG, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }
    }

}
