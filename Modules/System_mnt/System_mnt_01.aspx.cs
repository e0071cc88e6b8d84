/*
 * Serves a grid and an editor for the SYS_CONN table, whose rows hold a DSN name, server,
 * database, user id, password, DSN and provider. Page_Load first runs GetRequestValue to fill the
 * private fields from the query string. It then dispatches on the "action" value: list and count
 * requests go to listJSon, which wraps strInnerSql; detail requests go to detailJSon; insert,
 * update and delete requests go to the write methods. Each of these writes its own reply and ends
 * the response. Only when no action matches and the request is not a postback does it set the url,
 * params and column attributes on the grid control for later ajax paging.
 */
using BaseClass;
using BaseClass.Data;
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// 程式名稱　: 作業代碼表
/// 程式代號　:system_mnt_01
/// </summary>
[Program("01-03-01")]
public partial class Modules_System_mnt_System_mnt_01 : ProjBasePage
{
    #region  === 屬性區 ===

    // REQUEST 參數
    private string m_Action;
    /// <summary>
    /// Page size and zero-based page index, kept as raw strings; listJSon parses them with
    /// int.Parse only for loadJSon, so a non-numeric value throws there.
    /// </summary>
    private string m_Size;
    private string m_Index;

    // KEY 參數
    private string m_CONN_DSNNAME;
    /// <summary>
    /// Search filters; an empty string turns the matching filter off in strInnerSql.
    /// </summary>
    private string m_CONN_SERVER;
    /// <summary>
    /// Key of the row to show, used only by the qryDetail action.
    /// </summary>
    private string m_Value;

    // SETTING 參數
    private string m_KeyORDER;
    /// <summary>
    /// Order clause and column list are concatenated into SQL text, so they are kept only after the
    /// regex checks in GetRequestValue.
    /// </summary>
    private string m_KeyCOLUMN;
    /// <summary>
    /// Column list sent to the client grid, derived from the validated m_KeyCOLUMN by
    /// FilterL10nColumn.
    /// </summary>
    private string m_KeyGridColumn;

    #endregion

    /// <summary>
    /// 取得 grid 資料需要的request值
    /// </summary>
    private void GetRequestValue()
    {
        // request value (查詢)
        m_CONN_DSNNAME = GetQueryString<string>("qryCONN_DSNNAME", "");
        // Filters must be read before strInnerSql runs, because it binds these fields directly.
        m_CONN_SERVER = GetQueryString<string>("qryCONN_SERVER", "");

        // request (grid 屬性)
        m_KeyORDER = GetQueryString<string>("order", " order by [CONN_DSNNAME] ", true);
        m_KeyCOLUMN = GetQueryString<string>("column", "[CONN_DSNNAME],[CONN_SERVER_L],[CONN_DATABASE_L],[CONN_DSN_L],[function]", true);

        // 欄位與排序只允許欄位名稱
        if (m_KeyCOLUMN == null || !Regex.IsMatch(m_KeyCOLUMN, @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$"))
        {
            // The column list must be comma-separated word-character names, each optionally in
            // brackets. For example "[CONN_SERVER_L] , CONN_DSN_L" passes, while anything with
            // parentheses, semicolons or spaces inside a name fails and is replaced by this
            // default list.
            m_KeyCOLUMN = "[CONN_DSNNAME],[CONN_SERVER_L],[CONN_DATABASE_L],[CONN_DSN_L],[function]";
        }
        // The order value must be "order by" followed by one or more names, each optionally
        // followed by asc or desc. For example "ORDER BY [CONN_SERVER_L] desc, CONN_DSNNAME"
        // passes, case-insensitively, but "order by len(x)" fails.
        if (m_KeyORDER == null || !Regex.IsMatch(m_KeyORDER, @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase))
        {
            // Any rejected or missing order value falls back to sorting by DSN name.
            m_KeyORDER = " order by [CONN_DSNNAME] ";
        }

        // This runs after validation, so the grid is told the same columns the SQL will select.
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_System_mnt_01");

        // request (翻頁需要的參數)
        m_Action = GetQueryString<string>("action", "");
        // Paging values are kept as raw strings and parsed only in listJSon.
        m_Size = GetQueryString<string>("size", "");
        m_Index = GetQueryString<string>("index", "");

        // request (同一頁多種功能共用的參數)
        m_Value = GetQueryString<string>("value", "");
    }

    /// <summary>
    /// 程式開始的地方，判斷此次request的action,並且呼叫相對的json
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    protected void Page_Load(object sender, System.EventArgs e)
    {
        // 取得request值
        GetRequestValue();

        // 判斷action做什麼事情
        switch (m_Action)
        {
            // Both actions go to listJSon, which branches on the action again.
            case "loadJSon":
            case "countJSon":
                // Clearing first leaves only the JSON in the body, and Response.End stops the
                // request, so the grid setup below never runs for an action.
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
            // A plain page request falls through to the grid setup.
            default:
                break;
        }

        // 若為 PostBack, 則直接返回;
        if (this.IsPostBack)
        {
            // Only a first, non-postback load sets the grid attributes.
            return;
        }

        // 設定頁面url，供ajax更新grid(xml)+翻頁使用
        System_mnt_01.Attributes["url"] = GetPageUrl();

        // 設定參數格式json,供ajax更新grid(xml)+翻頁使用
        System_mnt_01.Attributes["params"] = sParams();

        // 設定欄位
        System_mnt_01.Attributes["column"] = m_KeyGridColumn;
    }

    /// <summary>
    /// 查詢＋排序＋翻頁 的json
    /// </summary>
    /// <returns></returns>
    private string listJSon(string sAction, string sSize, string sIndex)
    {
        // First row offset of the requested page.
        int nStart;
        string rtnJSon = "";
        StringBuilder sbSql = new StringBuilder();
        // Filter parameters from strInnerSql are added here first, and the loadJSon branch then
        // appends its row bounds to the same list.
        DBParams nParam = new DBParams();

        // ==== INIT DB ====
        BaseClass.Data.DB myDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        switch (sAction)
        {
            // Example: size=20 and index=2 give nStart=40, so the bounds are ROWNUM>=41 and
            // ROWNUM<61, which selects rows 41 to 60.
            case "loadJSon":

                // ==== 判斷計算方式 ====
                nStart = int.Parse(sSize) * int.Parse(sIndex);

                // ==== 查詢語法LOADJSON ====
                sbSql = new StringBuilder();
                // The outer select reads from the aliased subquery, so every name in m_KeyCOLUMN
                // must be one of the aliases built in strInnerSql, such as CONN_SERVER_L.
                sbSql.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                sbSql.Append(" 	select  ");
                // Rows are numbered in the requested sort order, so sorting happens before the
                // page is cut.
                sbSql.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                sbSql.Append(" 	from(");
                // The inner SQL's four "?" come before the two ROWNUM "?" in the text, matching
                // the order the values were added.
                sbSql.Append(strInnerSql(sAction, ref nParam));
                sbSql.Append(" 	) as LoadJSon_Inner");
                sbSql.Append(" ) as LoadJSon_Outer");
                sbSql.Append(" where ROWNUM>=? ");
                sbSql.Append(" and ROWNUM<?");

                // ==== 查詢參數 ====
                nParam.Add(new DBParam("@ROWNUM", nStart + 1));
                // Placeholders are positional, so the lower bound must be added before the upper
                // bound.
                nParam.Add(new DBParam("@ROWNUM", nStart + 1 + int.Parse(sSize)));

                // ==== 查詢處理 ====
                DataTable nDataTable = new DataTable();
                // When Query fails, the reply is the noDataFound token, or the recorded database
                // exception message if there is one.
                if (myDB.Query(ref nDataTable, sbSql.ToString(), nParam.ToArray()))
                {
                    rtnJSon = BaseClass.Convert.ConvDtToJSon(nDataTable);
                }
                else
                {
                    rtnJSon = "{l10n_Common.noDataFound}";

                    // ==== DB ERROR ====
                    if (myDB.Exception != null)
                    {
                        rtnJSon = myDB.Exception.Message;
                    }
                }
                break;

            // The count wraps the same filtered inner select, so the total agrees with the pages
            // loadJSon returns.
            case "countJSon":

                // ==== 查詢參數 CountJSon ====
                nParam = new DBParams();

                // ==== 查詢語法CountJSon ====
                sbSql = new StringBuilder();
                sbSql.Append(" select ");
                sbSql.Append(" count(*)");
                sbSql.Append(" from (");
                sbSql.Append(strInnerSql(sAction, ref nParam));
                sbSql.Append(" ) as CountJSon");

                // ==== 查詢處理 ====
                rtnJSon = myDB.QueryFld<string>(sbSql.ToString(), nParam.ToArray(), "0");

                break;

            // Returns the inner SQL text itself without running it.
            case "qryJSon":
            default:
                // ==== 查詢參數 qryJSon ====
                nParam = new DBParams();

                // ==== 查詢處理 ====
                rtnJSon = strInnerSql(sAction, ref nParam);

                break;
        }

        return rtnJSon;

    }

    /// <summary>
    /// 查詢核心語法，依據action產生，區別在於查詢欄位
    /// </summary>
    /// <returns></returns>
    private string strInnerSql(string sAction, ref DBParams aParams)
    {
        // Parameters are added to the caller's list by reference, so they land ahead of any the
        // caller appends later.
        StringBuilder sbSql = new StringBuilder();

        // ==== 依 action 產生查詢欄位 ====
        switch (sAction)
        {
            // The _L aliases match the default column list. The function column joins the edit
            // token, "|||" and the name, so a row named ABC yields "{l10n_Common.edit}|||ABC".
            case "loadJSon":
                sbSql.Append(" \r\n");
                sbSql.Append(" select \r\n");
                sbSql.Append(" CONN_DSNNAME as [CONN_DSNNAME],\r\n");
                sbSql.Append(" concat('{l10n_Common.edit}', '|||',CONN_DSNNAME) as [function], \r\n");
                sbSql.Append(" CONN_SERVER as [CONN_SERVER_L], \r\n");
                sbSql.Append(" CONN_DATABASE as [CONN_DATABASE_L], \r\n");
                sbSql.Append(" CONN_DSN as [CONN_DSN_L] \r\n");
                break;
            // Counting needs only one column.
            case "countJSon":
                sbSql.Append(" \r\n");
                sbSql.Append(" select \r\n");
                sbSql.Append(" CONN_DSNNAME\r\n");
                break;
            // With no select list, the returned text starts at "from".
            default:
                break;
        }

        // Each filter uses two placeholders: the raw value compared with '' turns the filter off,
        // and the %-wrapped value does a substring match. An empty name matches all rows; "ABC"
        // becomes like '%ABC%'.
        sbSql.Append("from SYS_CONN \r\n");
        sbSql.Append("where (?='' or CONN_DSNNAME like ?) \r\n");
        sbSql.Append("and (?='' or CONN_SERVER like ?) \r\n");

        // Four values in the exact order of the four "?" above: name raw, name wrapped, server
        // raw, server wrapped.
        aParams.Add(new DBParam("@CONN_DSNNAME", m_CONN_DSNNAME));
        aParams.Add(new DBParam("@CONN_DSNNAME", "%" + m_CONN_DSNNAME + "%"));
        aParams.Add(new DBParam("@CONN_SERVER", m_CONN_SERVER));
        aParams.Add(new DBParam("@CONN_SERVER", "%" + m_CONN_SERVER + "%"));

        return sbSql.ToString();

    }

    /// <summary>
    /// 產生URL(Ajax使用)
    /// </summary>
    /// <returns></returns>
    private string sParams()
    {
        // Builds a small JSON object that hands the validated column and order values to the
        // client, so paging requests can send them back.
        StringBuilder sbParams = new StringBuilder();

        // 組合參數(字串處理記得encode)
        sbParams.Append("{");
        // The values are URL-encoded before being placed inside the JSON quotes.
        sbParams.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sbParams.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sbParams.Append("}");
        return sbParams.ToString();
    }

    /// <summary>
    /// 查詢明細json
    /// </summary>
    /// <returns></returns>
    private string detailJSon(string sValue)
    {
        // ==== INIT ====
        string rtnJSon = "";

        // ==== INIT DB ====
        BaseClass.Data.DB myDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        // ==== 查詢語法DetailJSon ====
        StringBuilder sbSql = new StringBuilder();
        // The name is returned twice, once under the extra KEY column and once as the editable
        // field.
        sbSql.Append(" \r\n");
        sbSql.Append(" select \r\n");
        sbSql.Append(" CONN_DSNNAME as [KEY],\r\n");
        sbSql.Append(" CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, CONN_PWD,\r\n");
        sbSql.Append(" CONN_DSN, CONN_PROVIDER, CONN_FLAG, CONN_UPDDATE, CONN_UPDUSER\r\n");
        sbSql.Append(" from SYS_CONN\r\n");
        sbSql.Append(" where CONN_DSNNAME=?\r\n");
        sbSql.Append(" ");

        // ==== 查詢參數 ====
        DBParams nParam = new DBParams();
        // Exact match on the name, with no wildcards.
        nParam.Add(new DBParam("@CONN_DSNNAME", sValue));

        // ==== 查詢處理 ====
        DataTable nDataTable = new DataTable();
        // Same fallback as listJSon: the noDataFound token, or the database exception message.
        if (myDB.Query(ref nDataTable, sbSql.ToString(), nParam.ToArray()))
        {
            rtnJSon = BaseClass.Convert.ConvDtToJSon(nDataTable);
        }
        else
        {
            rtnJSon = "{l10n_Common.noDataFound}";

            // ==== DB ERROR ====
            if (myDB.Exception != null)
            {
                rtnJSon = myDB.Exception.Message;
            }
        }

        return rtnJSon;
    }

    /// <summary>
    ///  insert
    /// </summary>
    /// <returns></returns>
    private string doInsert()
    {
        // ==== INIT DB ====
        DBParams nParam = new DBParams();
        // Checks for an existing row with the new name, then inserts the row.
        BaseClass.Data.DB myDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        // ==== 檢查是否重複 ==== 
        string sSql = @"
        select 
        CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, 
        CONN_PWD, CONN_DSN 
        from SYS_CONN 
        where CONN_DSNNAME=?
        ";

        // ==== 重複的查詢參數 ====
        nParam = new DBParams();
        // The check runs outside the try block below, so its failures are not logged or turned
        // into a message here.
        nParam.Add(new DBParam("@CONN_DSNNAME", GetQueryString<string>("txtCONN_DSNNAME", "")));

        // A true result from Query is taken to mean the name already exists, and the insert is
        // skipped.
        if (myDB.Query(sSql, nParam.ToArray()))
        {
            // The warning text is assembled from localisation tokens.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_01.CONN_DSNNAME@&gt; @l10n_Common.duplicate@");
        }

        // 進行異動 
        try
        {

            // ==== implement ====
            sSql = @"
            insert into SYS_CONN(
            CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID,
            CONN_PWD, CONN_DSN,CONN_PROVIDER, CONN_UPDDATE, CONN_UPDUSER 
            ) values (
            ?,?,?,?,
            ?,?,?,?,?
            )
            ";

            // ==== 異動參數 ====
            nParam = new DBParams();
            // Nine values in the column order of the insert list.
            nParam.Add(new DBParam("@CONN_DSNNAME", GetQueryString<string>("txtCONN_DSNNAME", "")));
            nParam.Add(new DBParam("@CONN_SERVER", GetQueryString<string>("txtCONN_SERVER", "")));
            nParam.Add(new DBParam("@CONN_DATABASE", GetQueryString<string>("txtCONN_DATABASE", "")));
            nParam.Add(new DBParam("@CONN_UID", GetQueryString<string>("txtCONN_UID", "")));
            nParam.Add(new DBParam("@CONN_PWD", GetQueryString<string>("txtCONN_PWD", "")));
            nParam.Add(new DBParam("@CONN_DSN", GetQueryString<string>("txtCONN_DSN", "")));
            nParam.Add(new DBParam("@CONN_PROVIDER", GetQueryString<string>("txtCONN_PROVIDER", "")));
            // The timestamp and user come from the server side, not from the request.
            nParam.Add(new DBParam("@CONN_UPDDATE", GetSysDateTime()));
            nParam.Add(new DBParam("@CONN_UPDUSER", UserInfo.GetCurrent().login_UserId));

            // ==== execute ====
            if (!myDB.ExecuteSQL(sSql, nParam.ToArray()) && myDB.Exception != null)
            {
                // Raised only when ExecuteSQL returns false and has recorded an exception; the
                // catch below logs it and returns the message.
                throw new Exception(myDB.Exception.Message);
            }
            // The success reply carries the inserted name.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, GetQueryString<string>("txtCONN_DSNNAME", ""), "@l10n_Common.insertSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            // The error reply includes the exception text after the localised failure token.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.insertFailed@<br/>" + ex.Message);
        }

    }

    /// <summary>
    ///  udpate
    /// </summary>
    /// <returns></returns>
    private string doUpdate()
    {
        // ==== INIT DB ====
        DBParams nParam = new DBParams();
        BaseClass.Data.DB myDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        // The duplicate check runs only when the name changes, compared case-insensitively.
        // Renaming "abc" to "ABC" skips the check; renaming "abc" to "xyz" checks for "xyz".
        if (GetQueryString<string>("txtCONN_DSNNAME", "").ToLower() != GetQueryString<string>("hidKEY", "").ToLower())
        {

            // ==== 檢查是否重複 ==== 
            string sSql = @"
            select 
            CONN_DSNNAME, CONN_SERVER, CONN_DATABASE, CONN_UID, 
            CONN_PWD, CONN_DSN 
            from SYS_CONN 
            where CONN_DSNNAME=?
            ";

            // ==== 重複的查詢參數 ====
            nParam = new DBParams();
            nParam.Add(new DBParam("@CONN_DSNNAME", GetQueryString<string>("txtCONN_DSNNAME", "")));

            // A true result means another row already uses the new name.
            if (myDB.Query(sSql, nParam.ToArray()))
            {
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_01.CONN_DSNNAME@&gt; @l10n_Common.duplicate@");
            }
        }

        // 進行異動 
        try
        {

            // ==== implement ====
            string sSql = @"
            update SYS_CONN set
            CONN_DSNNAME=?, CONN_SERVER=?, CONN_DATABASE=?, CONN_UID=?,
            CONN_PWD=?, CONN_DSN=?,CONN_PROVIDER=?, CONN_UPDDATE=?, CONN_UPDUSER=? 
            where CONN_DSNNAME=?
            ";

            // ==== 異動參數 ====
            nParam = new DBParams();
            // Ten values: the first nine fill the set list in order, and the last one fills the
            // where clause.
            nParam.Add(new DBParam("@CONN_DSNNAME", GetQueryString<string>("txtCONN_DSNNAME", "")));
            nParam.Add(new DBParam("@CONN_SERVER", GetQueryString<string>("txtCONN_SERVER", "")));
            nParam.Add(new DBParam("@CONN_DATABASE", GetQueryString<string>("txtCONN_DATABASE", "")));
            nParam.Add(new DBParam("@CONN_UID", GetQueryString<string>("txtCONN_UID", "")));
            nParam.Add(new DBParam("@CONN_PWD", GetQueryString<string>("txtCONN_PWD", "")));
            nParam.Add(new DBParam("@CONN_DSN", GetQueryString<string>("txtCONN_DSN", "")));
            nParam.Add(new DBParam("@CONN_PROVIDER", GetQueryString<string>("txtCONN_PROVIDER", "")));
            nParam.Add(new DBParam("@CONN_UPDDATE", GetSysDateTime()));
            nParam.Add(new DBParam("@CONN_UPDUSER", UserInfo.GetCurrent().login_UserId));
            // The row is located by its old name in hidKEY, so the name itself can be changed in
            // the same statement.
            nParam.Add(new DBParam("@CONN_DSNNAME", GetQueryString<string>("hidKEY", "")));

            // ==== execute ====
            if (!myDB.ExecuteSQL(sSql, nParam.ToArray()) && myDB.Exception != null)
            {
                // The exception is rethrown so the catch below logs it and returns the update
                // failure message.
                throw new Exception(myDB.Exception.Message);
            }
            // The success reply carries the new name.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, GetQueryString<string>("txtCONN_DSNNAME", ""), "@l10n_Common.updateSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }

    }

    /// <summary>
    ///  delete
    /// </summary>
    /// <returns></returns>
    private string doDelete()
    {
        // ==== INIT DB ====
        DBParams nParam = new DBParams();
        BaseClass.Data.DB myDB = BaseClass.Data.DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        // 進行異動 
        try
        {

            // ==== implement ====
            string sSql = @"
            delete from SYS_CONN
            where CONN_DSNNAME=? 
            ";

            // ==== 異動參數 ====
            nParam = new DBParams();
            // The row is deleted by the key in hidKEY, not by the editable name field.
            nParam.Add(new DBParam("@CONN_DSNNAME", GetQueryString<string>("hidKEY", "")));

            // ==== execute ====
            if (!myDB.ExecuteSQL(sSql, nParam.ToArray()) && myDB.Exception != null)
            {
                throw new Exception(myDB.Exception.Message);
            }
            // No name is included in the delete success reply.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "@l10n_Common.deleteSuccess@");
        }
        catch (Exception ex)
        {
            WriteErrorLog(ex);
            // The error reply includes the exception text after the localised failure token.
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }

    }
}
