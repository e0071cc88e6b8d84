/*
 * Serves a maintenance page for the SYS_PGM program table. It either renders the page with grid
 * and dropdown settings or, when an action query value is present, writes a single JSON or message
 * string and ends the response. GetRequestValue runs first on every request and fills the fields
 * that the list, count and grid code read. Before they are placed into SQL text, the
 * caller-supplied column list and order clause are checked against a fixed set of grid aliases.
 * listJSon wraps the filter query from strInnerSql for paging or counting, while detailJSon,
 * doInsert, doUpdate and doDelete each act on one row keyed by program id. The parent dropdowns
 * are filled by a depth-first walk that starts at the root programs and continues through
 * GetRecursiveChild.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.HtmlControls;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.Odbc;
using BaseClass.Data;
using System.Web.SessionState;
using System.Web.Profile;

[Program("01-03-03")]
public partial class Modules_System_mnt_System_mnt_03 : ProjBasePage, IRequiresSessionState
{
    //---
    private string m_Action;
    /// <summary>
    /// Paging values are kept as raw strings and are parsed only when a page of rows is loaded.
    /// </summary>
    private string m_Size;
    private string m_Index;
    /// <summary>
    /// Search filters; an empty string switches the matching filter off in strInnerSql.
    /// </summary>
    private string m_PGM_ID;
    private string m_PGM_PARENT;
    /// <summary>
    /// Program id sent with the qryDetail action.
    /// </summary>
    private string m_Value;
    /// <summary>
    /// Checked order clause and column list. Both are concatenated into SQL text, so they only ever
    /// hold values accepted by IsOrderClause and IsColumnList, or the defaults.
    /// </summary>
    private string m_KeyORDER;
    private string m_KeyCOLUMN;
    /// <summary>
    /// Column list after FilterL10nColumn, written to the grid's column attribute when the page
    /// renders.
    /// </summary>
    private string m_KeyGridColumn;

    //查詢結果可用的欄位
    private static readonly string[] m_GridColumns = { "PGM_PARENT", "PGM_ID", "PGM_NAME_L", "PGM_URL_L", "PGM_ORDER_R", "function" };

    //---
    private void GetRequestValue()
    {
        // Defaults used when the request omits order or column, or sends a value that fails the
        // checks below.
        const string sDefaultOrder = " order by [PGM_ORDER_R] ";
        const string sDefaultColumn = "[PGM_PARENT],[PGM_ID],[PGM_NAME_L],[PGM_URL_L],[PGM_ORDER_R],[function]";
        m_PGM_ID = GetQueryString<string>("qryPGM_ID", "");
        m_PGM_PARENT = GetQueryString<string>("qryPGM_PARENT", "");
        m_KeyORDER = GetQueryString<string>("order", sDefaultOrder, true);//預設排序
        // An order value made of anything other than grid aliases with an optional asc or desc is
        // replaced, not rejected, so the list still loads.
        if (!IsOrderClause(m_KeyORDER)) m_KeyORDER = sDefaultOrder;
        m_KeyCOLUMN = GetQueryString<string>("column", sDefaultColumn, true);//預設顯示欄位
        if (!IsColumnList(m_KeyCOLUMN)) m_KeyCOLUMN = sDefaultColumn;
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_System_mnt_03");
        // action selects the branch in Page_Load; an empty or unknown value renders the page.
        m_Action = GetQueryString<string>("action", "");
        m_Size = GetQueryString<string>("size", "");
        m_Index = GetQueryString<string>("index", "");
        m_Value = GetQueryString<string>("value", "");
    }

    //---
    private static bool IsGridColumn(string sName)
    {
        // Null becomes empty and one pair of surrounding brackets is removed, so '[PGM_ID]' and '
        // pgm_id ' both match; '[]' is too short to be stripped and fails.
        string s = (sName ?? "").Trim();
        if (s.Length > 2 && s.StartsWith("[") && s.EndsWith("]")) s = s.Substring(1, s.Length - 2);
        foreach (string c in m_GridColumns)
        {
            // Case-insensitive ordinal match against the aliases produced by the loadJSon select
            // in strInnerSql.
            if (string.Equals(c, s, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    //---
    private static bool IsColumnList(string sColumns)
    {
        // An empty list is rejected so the caller falls back to the default.
        if (string.IsNullOrEmpty(sColumns)) return false;
        // Every comma-separated part must be an alias: 'PGM_ID, PGM_NAME_L' passes after trimming,
        // while 'PGM_ID,' fails on its empty last part.
        foreach (string part in sColumns.Split(','))
        {
            if (!IsGridColumn(part)) return false;
        }
        return true;
    }

    //---
    private static bool IsOrderClause(string sOrder)
    {
        if (string.IsNullOrEmpty(sOrder)) return false;
        // The text must begin with 'order by' in any case, with leading spaces allowed; Singleline
        // lets the remainder span line breaks.
        Match m = Regex.Match(sOrder, @"^\s*order\s+by\s+(.+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (!m.Success) return false;
        foreach (string item in m.Groups[1].Value.Split(','))
        {
            // A null separator splits on whitespace, so ' [PGM_ORDER_R] desc' yields two tokens,
            // the alias and the direction.
            string[] tokens = item.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Each item is an alias alone or an alias followed by asc or desc; an empty item, such
            // as one left by a trailing comma, has no tokens and fails.
            if (tokens.Length < 1 || tokens.Length > 2 || !IsGridColumn(tokens[0])) return false;
            if (tokens.Length == 2
                && !string.Equals(tokens[1], "asc", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(tokens[1], "desc", StringComparison.OrdinalIgnoreCase)) return false;
        }
        return true;
    }

    //---
    protected void Page_Load(object sender, EventArgs e)
    {
        //---
        GetRequestValue();
        // Data actions write their result and end the response, so none of the page markup follows
        // the JSON or message text.
        if (m_Action == "loadJSon" || m_Action == "countJSon")
        {
            Response.Clear();
            Response.Write(listJSon(m_Action, m_Size, m_Index));
            Response.End();
        }
        else if (m_Action == "qryDetail")
        {
            Response.Clear();
            Response.Write(detailJSon(m_Value));
            Response.End();
        }
        else if (m_Action == "doInsert")
        {
            Response.Clear();
            Response.Write(doInsert());
            Response.End();
        }
        else if (m_Action == "doUpdate")
        {
            Response.Clear();
            Response.Write(doUpdate());
            Response.End();
        }
        else if (m_Action == "doDelete")
        {
            Response.Clear();
            Response.Write(doDelete());
            Response.End();
        }

        // Grid and dropdown attributes are set only on the first load; every action branch above
        // has already ended the response.
        if (!IsPostBack)
        {
            //Grid的網址及參數
            this.System_mnt_03.Attributes["url"] = GetPageUrl();
            // The checked column list and order clause are handed to the grid as a small JSON
            // object built by sParams.
            this.System_mnt_03.Attributes["params"] = sParams();
            this.System_mnt_03.Attributes["column"] = m_KeyGridColumn;

            //---
            BuildControl oBuild = new BuildControl();

            //qry
            DataTable tb_PGM_PARENT = GetPGM_PARENT();
            // The parent tree is built once and used for both the search dropdown and the edit
            // dropdown.
            this.qryPGM_PARENT.Attributes["source"] = oBuild.ArrayObjectFilter(tb_PGM_PARENT);
            this.qryPGM_PARENT.Attributes["firstempty"] = "true";

            //div
            this.divPGM_PARENT.Attributes["source"] = oBuild.ArrayObjectFilter(tb_PGM_PARENT);
            this.divPGM_PARENT.Attributes["firstempty"] = "true";

            // OPEN choices map to the stored values '', '1' and '2', and TESTING choices to '0'
            // and '1'; the labels are localization keys.
            this.divPGM_OPEN.Attributes["source"] = oBuild.ArrayObjectFilter(@"[
            {'{l10n_System_mnt_03.OPEN1}':''},
            {'{l10n_System_mnt_03.OPEN2}':'1'},
            {'{l10n_System_mnt_03.OPEN3}':'2'}
            ]");
            // ENABLED and INMENU share the same yes/no list.
            this.divPGM_ENABLED.Attributes["source"] = oBuild.ArrayObjectFilter("l10n_Word_SYS", "SYS", "YesOrNo");
            this.divPGM_TESTING.Attributes["source"] = oBuild.ArrayObjectFilter(@"[
            {'{l10n_System_mnt_03.TESTING1}':'0'},
            {'{l10n_System_mnt_03.TESTING2}':'1'}
            ]");
            this.divPGM_INMENU.Attributes["source"] = oBuild.ArrayObjectFilter("l10n_Word_SYS", "SYS", "YesOrNo");
        }
    }

    //---
    private String listJSon(String sAction, String sSize, String sIndex)
    {
        //RETURN VALUE
        String rtn = "";

        //---
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        //查詢
        if (sAction == "loadJSon")
        {
            //---查詢
            DataTable dt = new DataTable();

            //起始筆數
            int intStart = int.Parse(sSize) * int.Parse(sIndex);

            //組建SQL
            StringBuilder sb = new StringBuilder();
            // Paging example: with size 20 and index 2, intStart is 40 and the bounds are
            // ROWNUM>=41 and ROWNUM<61, which returns rows 41 to 60. size and index must be
            // integer text, or int.Parse throws.
            DBParams oParams = new DBParams();
            // The outer select uses the checked column list, which names aliases from the inner
            // query, so only columns the inner select defines can appear.
            sb.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
            sb.Append(" 	select  ");
            // The checked order clause sits inside OVER, so the numbering, and therefore which
            // rows fall on a page, follows the requested sort.
            sb.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
            sb.Append(" 	from(");
            // strInnerSql appends its four filter parameters to oParams first, which keeps them
            // ahead of the two ROWNUM bounds in positional order.
            sb.Append(strInnerSql(sAction, ref oParams));
            sb.Append(" 	) as LoadJSon_Inner");
            sb.Append(" ) as LoadJSon_Outer");
            sb.Append(" where ROWNUM>=? ");
            sb.Append(" and ROWNUM<?");
            // Both bounds share the name @ROWNUM; they bind by position, lower bound first.
            oParams.Add(new DBParam("@ROWNUM", intStart + 1));
            oParams.Add(new DBParam("@ROWNUM", (intStart + 1 + int.Parse(sSize))));

            // When the query fails, the result is the database exception text if there is one,
            // otherwise the no-data localization key.
            if (!db.Query(ref dt, sb.ToString(), oParams.ToArray()))
            {
                rtn = "{l10n_Common.noDataFound}";
                if (db.Exception != null) rtn = db.Exception.Message;
            }
            else
            {
                //---
                rtn = BaseClass.Convert.ConvDtToJSon(dt);
            }
        }

        //筆數
        else if (sAction == "countJSon")
        {
            //組建SQL
            DBParams oParams = new DBParams();
            StringBuilder sb = new StringBuilder();
            sb.Append(" select ");
            sb.Append(" count(*)");
            sb.Append(" from (");
            sb.Append(strInnerSql(sAction, ref oParams));
            sb.Append(" ) as CountJSon");
            // Returns the row count as a string, with "0" given as the default value.
            rtn = db.QueryFld<string>(sb.ToString(), oParams.ToArray(), "0");
        }

        return rtn;
    }

    //---
    private String strInnerSql(String sAction, ref DBParams aParams)
    {
        StringBuilder sb = new StringBuilder();

        //---查詢
        if (sAction == "loadJSon")
        {
            // These aliases are the names m_GridColumns allows. The function column joins the edit
            // label key, '|||' and the id into one string.
            sb.Append(@" 
                select 
                PGM_PARENT as [PGM_PARENT],
                PGM_ID as [PGM_ID],
                concat('{l10n_Common.edit}', '|||',PGM_ID) as [function], 
                PGM_NAME as [PGM_NAME_L], 
                PGM_URL as [PGM_URL_L], 
                PGM_ORDER as [PGM_ORDER_R] 
                ");
        }

        //---筆數
        else if (sAction == "countJSon")
        {
            // The count needs only one column, since the outer query just counts rows.
            sb.Append(@" 
                select 
                PGM_ID
                ");
        }

        // Each filter uses its value twice: (?='') turns the filter off for an empty value and
        // otherwise lets the comparison apply. The placeholders are positional, so the four Adds
        // below must stay in this order.
        sb.Append(@"
        from SYS_PGM
        where (?='' or PGM_PARENT = ?)
        and (?='' or PGM_ID like ?)
        ");
        aParams.Add(new DBParam("@PGM_PARENT", m_PGM_PARENT));
        aParams.Add(new DBParam("@PGM_PARENT", m_PGM_PARENT));
        aParams.Add(new DBParam("@PGM_ID", m_PGM_ID));
        // The id filter is a prefix match, so 'SYS' becomes 'SYS%'.
        aParams.Add(new DBParam("@PGM_ID", m_PGM_ID + "%"));
        return sb.ToString();
    }

    //---
    private String sParams()
    {
        // Builds {"column": ..., "order": ...} with each value URL-encoded, so spaces and brackets
        // are encoded inside the JSON strings.
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        sb.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sb.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sb.Append("}");
        return sb.ToString();
    }

    //---
    private String detailJSon(String sValue)
    {
        //RETURN VALUE
        String rtn = "";

        //---
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        //---
        DataTable dt = new DataTable();

        //
        StringBuilder sb = new StringBuilder();
        DBParams oParams = new DBParams();
        // KEY repeats PGM_ID. doUpdate and doDelete locate the stored row by the hidKEY request
        // value, which is kept separate from the editable txtPGM_ID.
        sb.Append(@" 
        select 
        PGM_ID as [KEY],
        PGM_ID, PGM_PARENT, PGM_NAME,
        PGM_URL, PGM_INMENU, PGM_ENABLED, PGM_TESTING, PGM_OPEN,
        PGM_SITEMAPURL, PGM_SITEMAPCLASS, PGM_ORDER,
        PGM_UPDDATE, PGM_UPDUSER
        from SYS_PGM
        where PGM_ID=?
        ");
        oParams.Add(new DBParam("@PGM_ID", sValue));

        // Result handling matches listJSon: exception text, else the no-data key, else the rows as
        // JSON.
        if (!db.Query(ref dt, sb.ToString(), oParams.ToArray()))
        {
            rtn = "{l10n_Common.noDataFound}";
            if (db.Exception != null) rtn = db.Exception.Message;
        }
        else
        {
            //---
            rtn = BaseClass.Convert.ConvDtToJSon(dt);
        }

        return rtn;
    }

    //---
    private String doInsert()
    {
        //
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DBParams oParams;

        //重複性檢查
        String sql = @"
        select 
        PGM_ID 
        from SYS_PGM 
        where PGM_ID=?
        ";
        oParams = new DBParams();
        oParams.Add(new DBParam("@PGM_ID", GetQueryString<String>("txtPGM_ID", "")));
        // A true result from this lookup is treated as an existing id, and a warning is returned
        // before any insert runs.
        if (db.Query(sql, oParams.ToArray()) == true)
        {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.警示訊息, "&lt;@l10n_System_mnt_03.PGM_ID@&gt; @l10n_Common.duplicate@");
        }

        //---insert data
        try
        {
            String insert_sql = @"
            insert into SYS_PGM (  
            PGM_ID, PGM_PARENT, PGM_NAME,
            PGM_URL, PGM_INMENU, PGM_ENABLED, PGM_TESTING, PGM_OPEN,
            PGM_SITEMAPURL, PGM_SITEMAPCLASS, PGM_ORDER, PGM_UPDDATE, PGM_UPDUSER  
            ) values ( 
            ? , ? , ? ,
            ? , ? , ? , ? , ? ,
            ? , ? , ? , ? , ?   
            ) 
            ";
            // Values are bound in the insert's column order. Form fields come from request values,
            // while the update date and user come from the server clock and the current login.
            oParams = new DBParams();
            oParams.Add(new DBParam("@PGM_ID", GetQueryString<String>("txtPGM_ID", "")));
            oParams.Add(new DBParam("@PGM_PARENT", GetQueryString<String>("divPGM_PARENT", "")));
            oParams.Add(new DBParam("@PGM_NAME", GetQueryString<String>("txtPGM_NAME", "")));
            oParams.Add(new DBParam("@PGM_URL", GetQueryString<String>("txtPGM_URL", "")));
            oParams.Add(new DBParam("@PGM_INMENU", GetQueryString<String>("divPGM_INMENU", "")));
            oParams.Add(new DBParam("@PGM_ENABLED", GetQueryString<String>("divPGM_ENABLED", "")));
            oParams.Add(new DBParam("@PGM_TESTING", GetQueryString<String>("divPGM_TESTING", "")));
            oParams.Add(new DBParam("@PGM_OPEN", GetQueryString<String>("divPGM_OPEN", "")));
            oParams.Add(new DBParam("@PGM_SITEMAPURL", GetQueryString<String>("txtPGM_SITEMAPURL", "")));
            oParams.Add(new DBParam("@PGM_SITEMAPCLASS", GetQueryString<String>("txtPGM_SITEMAPCLASS", "")));
            oParams.Add(new DBParam("@PGM_ORDER",  GetQueryString<String>("txtPGM_ORDER", "")));
            oParams.Add(new DBParam("@PGM_UPDDATE", GetSysDateTime()));
            oParams.Add(new DBParam("@PGM_UPDUSER", UserInfo.GetCurrent().login_UserId));
            // Only a failure that carries an exception is raised here; the catch logs it and
            // returns an error message with the exception text appended.
            if (!db.ExecuteSQL(insert_sql, oParams.ToArray()))
            {
                if (db.Exception != null) throw new Exception(db.Exception.Message);
            }

            //---成功結束
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.成功訊息, GetQueryString<String>("txtPGM_ID", ""), "@l10n_Common.insertSuccess@");
        }
        catch (Exception ex)
        {
            //---寫入Log
            WriteErrorLog(ex);

            //---
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.錯誤訊息, "@l10n_Common.insertFailed@<br/>" + ex.Message);
        }
    }

    //---
    private String doUpdate()
    {
        //
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DBParams oParams;

        //重複性檢查
        if (GetQueryString<String>("txtPGM_ID", "").ToLower() != GetQueryString<String>("hidKEY", "").ToLower()) //有修改主鍵此段落才需要執行
        {
            // The duplicate lookup runs only when the id changed, compared case-insensitively.
            // Saving a row under its own id, or changing only letter case, skips it.
            String sql = @"
            select 
            PGM_ID 
            from SYS_PGM 
            where PGM_ID=?
            ";
            oParams = new DBParams();
            oParams.Add(new DBParam("@PGM_ID", GetQueryString<String>("txtPGM_ID", "")));
            if (db.Query(sql, oParams.ToArray()) == true)
            {
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.警示訊息, "&lt;@l10n_System_mnt_03.PGM_ID@&gt; @l10n_Common.duplicate@");
            }
        }

        //---update data
        try
        {
            String update_sql = @"
            update SYS_PGM set  
            PGM_ID=? , PGM_PARENT=? , PGM_NAME=? , PGM_URL=? , PGM_INMENU=? , 
            PGM_ENABLED=? , PGM_TESTING=? , PGM_OPEN=? , PGM_SITEMAPURL=? , PGM_SITEMAPCLASS=? , 
            PGM_ORDER=? , PGM_UPDDATE=? , PGM_UPDUSER=? 
            where PGM_ID=?
            ";
            // Thirteen SET values are followed by hidKEY for the WHERE clause, so the row is found
            // by its id as loaded, even when the id itself is being changed.
            oParams = new DBParams();
            oParams.Add(new DBParam("@PGM_ID", GetQueryString<String>("txtPGM_ID", "")));
            oParams.Add(new DBParam("@PGM_PARENT", GetQueryString<String>("divPGM_PARENT", "")));
            oParams.Add(new DBParam("@PGM_NAME", GetQueryString<String>("txtPGM_NAME", "")));
            oParams.Add(new DBParam("@PGM_URL", GetQueryString<String>("txtPGM_URL", "")));
            oParams.Add(new DBParam("@PGM_INMENU", GetQueryString<String>("divPGM_INMENU", "")));
            oParams.Add(new DBParam("@PGM_ENABLED", GetQueryString<String>("divPGM_ENABLED", "")));
            oParams.Add(new DBParam("@PGM_TESTING", GetQueryString<String>("divPGM_TESTING", "")));
            oParams.Add(new DBParam("@PGM_OPEN", GetQueryString<String>("divPGM_OPEN", "")));
            oParams.Add(new DBParam("@PGM_SITEMAPURL", GetQueryString<String>("txtPGM_SITEMAPURL", "")));
            oParams.Add(new DBParam("@PGM_SITEMAPCLASS", GetQueryString<String>("txtPGM_SITEMAPCLASS", "")));
            oParams.Add(new DBParam("@PGM_ORDER",  GetQueryString<String>("txtPGM_ORDER", "")));
            oParams.Add(new DBParam("@PGM_UPDDATE", GetSysDateTime()));
            oParams.Add(new DBParam("@PGM_UPDUSER", UserInfo.GetCurrent().login_UserId));
            oParams.Add(new DBParam("@PGM_ID", GetQueryString<String>("hidKEY", "")));
            // Same failure handling as doInsert: an exception is rethrown, then logged and
            // reported by the catch.
            if (!db.ExecuteSQL(update_sql, oParams.ToArray()))
            {
                if (db.Exception != null) throw new Exception(db.Exception.Message);
            }

            //---成功結束
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.成功訊息, GetQueryString<String>("txtPGM_ID", ""), "@l10n_Common.updateSuccess@");
        }
        catch (Exception ex)
        {
            //---寫入Log
            WriteErrorLog(ex);

            //---
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.錯誤訊息, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }
    }

    //---
    private String doDelete()
    {
        //
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DBParams oParams;

        //---delete data
        try
        {
            String delete_sql = @"
            delete from SYS_PGM
            where PGM_ID=? 
            ";
            oParams = new DBParams();
            // The row is chosen by hidKEY, the id as loaded, not by the id text box.
            oParams.Add(new DBParam("@PGM_ID", GetQueryString<String>("hidKEY", "")));
            if (!db.ExecuteSQL(delete_sql, oParams.ToArray()))
            {
                if (db.Exception != null) throw new Exception(db.Exception.Message);
            }

            //---成功結束
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.成功訊息, "@l10n_Common.deleteSuccess@");
        }
        catch (Exception ex)
        {
            //---寫入Log
            WriteErrorLog(ex);

            //---
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.錯誤訊息, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }
    }


    //---
    private DataTable GetPGM_PARENT()
    {
        // Three columns hold the program id, the indented display text and the sort order.
        DataTable dtPGM_PARENT = new DataTable();
        dtPGM_PARENT.Columns.Add("value");
        dtPGM_PARENT.Columns.Add("text");
        dtPGM_PARENT.Columns.Add("order");

        //---
        DataTable dt = new DataTable();
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        // Roots are rows whose parent is empty or null, or that name themselves as parent.
        String sql = @" 
        select 
        PGM_ID, PGM_PARENT, PGM_NAME, 
        PGM_URL, PGM_ENABLED, PGM_ORDER
        from SYS_PGM
        where (PGM_PARENT='' or PGM_PARENT is null or PGM_PARENT is NULL or PGM_ID=PGM_PARENT)
        order by PGM_ORDER 
        ";
        if (db.Query(ref dt, sql))
        {
            // Each root is added at level 1, and its descendants are appended directly after it.
            // Rows therefore come out in depth-first tree order, sorted by PGM_ORDER within each
            // level.
            foreach (DataRow row in dt.Rows)
            {
                //---
                dtPGM_PARENT.Rows.Add(new Object[] { 
                    row["PGM_ID"].ToString(), 
                    BaseClass.Text.StrTo2Char(1)+ "{l10n_System_mnt_03.level}─" + row["PGM_ID"].ToString() + "({l10n_Menu." + row["PGM_ID"].ToString() + "})", 
                    row["PGM_ORDER"].ToString() 
                });

                //---遞迴
                GetRecursiveChild(row["PGM_ID"].ToString(), dtPGM_PARENT, 2);
            }
        }
        return dtPGM_PARENT;
    }

    //---
    private void GetRecursiveChild(String sNode, DataTable dt, int level)
    {
        String sql;
        String sSpace = "";
        // The indent is level minus one '─' characters: level 2 gives one, and level 3 gives two.
        for (int i = 1; i < level; i++)
        {
            sSpace += "─";
        }

        // Each call creates its own DB object and runs one query, and a call is made for every row
        // added to the tree.
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DBParams oParams;
        DataTable subDt = new DataTable();
        sql = @" 
        select 
        PGM_ID, PGM_PARENT, PGM_NAME, 
        PGM_URL, PGM_ENABLED, PGM_ORDER
        from SYS_PGM
        where PGM_PARENT=?
        and PGM_ID != PGM_PARENT
        order by PGM_ORDER 
        ";
        // Rows that are their own parent are excluded here, since they are already listed as roots
        // and would otherwise recurse into themselves.
        oParams = new DBParams();
        oParams.Add (new DBParam("@PGM_PARENT", sNode));
        if (db.Query(ref subDt, sql, oParams.ToArray()))
        {
            // Each child is added, then recursed at level+1 before its next sibling, which keeps
            // every subtree directly under its parent.
            foreach (DataRow row in subDt.Rows)
            {
                //---
                dt.Rows.Add(new Object[] { 
                    row["PGM_ID"].ToString(), 
                      sSpace + BaseClass.Text.StrTo2Char(level)+ "{l10n_System_mnt_03.level}─" + row["PGM_ID"].ToString() + "({l10n_Menu." + row["PGM_ID"].ToString() + "})", 
                    row["PGM_ORDER"].ToString() 
                });

                //---遞迴
                GetRecursiveChild(row["PGM_ID"].ToString(), dt, level + 1);
            }
        }
    }
}
