/*
 * Runs a maintenance screen for a word table chosen by prefix (for example SYS_WORD), where rows
 * with WD_TYPE 'type' are groups and rows whose WD_TYPE equals a group's WD_CODE are that group's
 * entries. Page_Load first calls GetRequestValue, which fills and checks the m_ fields that every
 * handler reads, so it must run before any handler. It then dispatches on the action query value
 * to a handler that writes a JSON or message string and ends the response. Inserts and updates
 * write the group row and all its entries in one transaction. exportFile streams every group and
 * entry as a downloadable JSON file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.Profile;
using System.Web.Routing;
using ASP;
using BaseClass;
using BaseClass.Web;
using BaseClass.Data;

public partial class Modules_System_mnt_System_mnt_08 : ProjBasePage {
    /// <summary>
    /// Container element that gets an ID and data attributes on first load, so client script can
    /// find the page URL, the query parameters and the grid layout.
    /// </summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl System_mnt_08;
    protected DefaultProfile Profile { get { return (DefaultProfile)this.Context.Profile; } }
    protected ASP.global_asax ApplicationInstance { get { return (ASP.global_asax)(this.Context.ApplicationInstance); } }

    //request
    private string m_Action = "";
    /// <summary>
    /// Page size and zero-based page index, kept as strings and parsed with int.Parse in listJSon.
    /// </summary>
    private string m_Size = "";
    private string m_Index = "";
    /// <summary>
    /// Search filters for the group list; an empty value turns that filter off in strInnerSql.
    /// </summary>
    private string m_WD_CODE = "";
    private string m_WD_NAME = "";
    private string m_Value = "";
    /// <summary>
    /// Table prefix, which becomes part of the table name %prefix%_WORD. It is checked so that it
    /// holds only word characters.
    /// </summary>
    private string m_KeyPREFIX = "";
    /// <summary>
    /// Order clause, column list and grid column lists. The first two are pasted straight into SQL
    /// text, so GetRequestValue only accepts them when they match its patterns.
    /// </summary>
    private string m_KeyORDER = "";
    private string m_KeyCOLUMN = "";
    private string m_KeyGridColumn = "";
    private string m_KeyDynamicGridColumn = "";

    /// <summary>
    /// Reads every request value. Each value that is put into SQL text is matched against a pattern
    /// and falls back to a default when it does not match. For example, prefix "bsc" becomes "BSC",
    /// while "a-b" fails ^\w+$ and becomes "SYS".
    /// </summary>
    private void GetRequestValue() {
        m_WD_CODE = base.GetQueryString("qryWD_CODE", "");
        m_WD_NAME = base.GetQueryString("qryWD_NAME", "");
        m_KeyPREFIX = base.GetQueryString("prefix", "sys").ToUpper();
        if (!Regex.IsMatch(m_KeyPREFIX, @"^\w+$")) {
            m_KeyPREFIX = "SYS";
        }
        // The pattern accepts only "order by" followed by comma-separated column names, each
        // optionally bracketed and followed by asc or desc, such as " order by [WD_CODE] desc,
        // WD_NAME". Anything else, including parentheses or semicolons, falls back to the default
        // order.
        m_KeyORDER = base.GetQueryString("order", " order by [WD_ORDER_R],[WD_CODE] ", true);
        if (m_KeyORDER == null || !Regex.IsMatch(m_KeyORDER, @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase)) {
            m_KeyORDER = " order by [WD_ORDER_R],[WD_CODE] ";
        }
        m_KeyCOLUMN = base.GetQueryString("column", "[WD_CODE],[WD_NAME],[WD_COUNT],[WD_ORDER_R],[function]", true);
        // Only comma-separated column names, bracketed or bare, are accepted.
        if (m_KeyCOLUMN == null || !Regex.IsMatch(m_KeyCOLUMN, @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$")) {
            m_KeyCOLUMN = "[WD_CODE],[WD_NAME],[WD_COUNT],[WD_ORDER_R],[function]";
        }
        // Members of the root group also get the export column. The Contains check stops it from
        // being appended a second time when a column list that already holds it comes back from
        // the client through the params attribute.
        if (UserInfo.InAuthorityGroup("root") && !m_KeyCOLUMN.Contains(",[WD_EXPORT]")) {
            m_KeyCOLUMN += ",[WD_EXPORT]";
        }
        m_KeyGridColumn = base.FilterL10nColumn(m_KeyCOLUMN, "l10n_System_mnt_08");
        // The dynamic list is the fixed set of entry columns, the same ones gridJSon selects for
        // the detail grid.
        m_KeyDynamicGridColumn = base.FilterL10nColumn("[WD_CODE],[WD_NAME],[WD_VALUE],[WD_ORDER],[WD_DISPLAY]", "l10n_System_mnt_08");
        m_Action = base.GetQueryString("action", "");
        m_Size = base.GetQueryString("size", "");
        m_Index = base.GetQueryString("index", "");
        m_Value = base.GetQueryString("value", "");
    }
    /// <summary>
    /// Sets the program id from the raw prefix, before GetRequestValue runs. Prefixes other than
    /// sys and bsc leave Ap_ProgramId unchanged.
    /// </summary>
    protected void Page_Init(object sender, EventArgs e) {
        switch (base.GetQueryString("prefix", "sys").ToLower()) {
            case "sys":
                base.Ap_ProgramId = "01-03-08";
                break;
            case "bsc":
                base.Ap_ProgramId = "02-03-01";
                break;
            default:
                break;
        }
    }
    protected void Page_Load(object sender, EventArgs e) {
        this.GetRequestValue();
        // Each action case clears the response, writes its result and calls Response.End, so the
        // first-load setup below does not run for these requests. exportFile ends the response
        // itself.
        switch (m_Action) {
            case "loadJSon":
            case "countJSon":
                Response.Clear();
                Response.Write(this.listJSon(m_Action, m_Size, m_Index));
                Response.End();
                break;
            case "qryDetail":
                Response.Clear();
                // The group header JSON and the entry list JSON are joined with "|||" so the
                // client can split them.
                Response.Write(this.detailJSon(m_Value) + "|||" + this.gridJSon(m_Value));
                Response.End();
                break;
            case "doInsert":
                Response.Clear();
                Response.Write(this.doInsert());
                Response.End();
                break;
            case "doUpdate":
                Response.Clear();
                Response.Write(this.doUpdate());
                Response.End();
                break;
            case "doDelete":
                Response.Clear();
                Response.Write(this.doDelete());
                Response.End();
                break;
            case "exportObjectString":
                Response.Clear();
                Response.Write(this.exportObjectString(m_Value));
                Response.End();
                break;
            case "exportFile":
                this.exportFile();
                break;
            default:
                break;
        }
        if (!IsPostBack) {
            // The prefix is added to the ID so that containers for different prefixes get
            // different IDs.
            System_mnt_08.ID = System_mnt_08.ClientID + "_" + m_KeyPREFIX;
            System_mnt_08.Attributes["url"] = this.GetPageUrl();
            System_mnt_08.Attributes["params"] = this.sParams();
            System_mnt_08.Attributes["column"] = m_KeyGridColumn;
            System_mnt_08.Attributes["dynamicColumn"] = m_KeyDynamicGridColumn;
            DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));
            DataTable dt = new DataTable();
            if (db.GetTableInfo(ref dt, m_KeyPREFIX + "_WORD")) {
                // Builds a small JSON object of column sizes from the table schema, for example
                // {"WD_CODE":"20","WD_NAME":"50","WD_VALUE":"100"}, keyed in the order of the
                // schema rows. The attribute is skipped when GetTableInfo fails.
                System_mnt_08.Attributes["columnLength"] = "{" + string.Join(",", Array.ConvertAll(dt.Select("ColumnName in ('WD_CODE','WD_NAME','WD_VALUE')"), delegate(DataRow dr)
                { return "\"" + dr["ColumnName"].ToString() + "\":\"" + dr["ColumnSize"].ToString() + "\""; })) + "}";
            }
        }
    }

    /// <summary>
    /// loadJSon returns one page of group rows as JSON. countJSon returns the number of matching
    /// groups as a string, or "0" when the query yields no value.
    /// </summary>
    private string listJSon(string sAction, string sSize, string sIndex) {
        string msg = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        #region sql
        switch (sAction) {
            case "loadJSon":
                #region
                // Worked example: size 10 and index 2 give nRowIndex 20, so the bounds below are
                // ROWNUM >= 21 and ROWNUM < 31, which is rows 21 to 30. ROW_NUMBER starts at 1.
                int nRowIndex = int.Parse(sSize) * int.Parse(sIndex);
                StringBuilder sbSql1 = new StringBuilder();
                DBParams p1 = new DBParams();
                // The outer select keeps only ROWNUM and the requested columns. Every name in
                // m_KeyCOLUMN must be an alias produced by strInnerSql, or the query fails.
                sbSql1.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                sbSql1.Append(" 	select  ");
                sbSql1.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                sbSql1.Append(" 	from(");
                sbSql1.Append(this.strInnerSql(sAction, ref p1));
                sbSql1.Append(" 	) as LoadJSon_Inner");
                sbSql1.Append(" ) as LoadJSon_Outer");
                // Parameters are positional. strInnerSql adds its four filter values first because
                // its placeholders come earlier in the text than these two bounds.
                sbSql1.Append(" where ROWNUM>=? ");
                sbSql1.Append(" and ROWNUM<?");
                p1.Add(new DBParam("@ROWNUM", nRowIndex + 1));
                p1.Add(new DBParam("@ROWNUM", nRowIndex + 1 + int.Parse(sSize)));
                DataTable dt = new DataTable();
                if (db.Query(ref dt, sbSql1.ToString(), p1.ToArray())) {
                    msg = BaseClass.Convert.ConvDtToJSon(dt);
                } else {
                    msg = "{l10n_Common.noDataFound}";
                    if (db.Exception != null) {
                        msg = db.Exception.Message;
                    }
                }
                break;
                #endregion
            case "countJSon":
                StringBuilder sbSql2 = new StringBuilder();
                DBParams p2 = new DBParams();
                sbSql2.Append(" select ");
                sbSql2.Append(" count(*)");
                sbSql2.Append(" from (");
                sbSql2.Append(this.strInnerSql(sAction, ref p2));
                sbSql2.Append(" ) as CountJSon");
                msg = db.QueryFld<string>(sbSql2.ToString(), p2.ToArray(), "0");
                break;
            default:
                break;
        }
        #endregion

        return msg;
    }

    /// <summary>
    /// Builds the inner query for either action. Both share the same FROM and WHERE, which keep
    /// only group rows (WD_TYPE 'type'), and four filter parameters are added in placeholder order.
    /// With an empty filter, ?='' is true and the LIKE is skipped. A filter of "AB" matches codes
    /// containing AB through '%AB%'.
    /// </summary>
    private string strInnerSql(string sAction, ref DBParams aParams) {
        StringBuilder sbSql = new StringBuilder();
        switch (sAction) {
            case "loadJSon":
                // The function column carries the edit label and the row key WD_TYPE+WD_CODE, for
                // example "typeCOLOR", which is the key that qryDetail and hidKEY use. WD_COUNT
                // counts the entries whose WD_TYPE equals this group's code.
                sbSql.Append(@" 
                select 
                WD_CODE as [WD_CODE],
                concat('{l10n_Common.edit}', '|||',WD_TYPE+WD_CODE) as [function], 
                WD_NAME as [WD_NAME], 
                (select count(WD_CODE) from %prefix%_WORD B where B.WD_TYPE=A.WD_CODE) as [WD_COUNT], 
                WD_ORDER as [WD_ORDER_R],
                concat('Export', '|||',WD_CODE) as [WD_EXPORT]
                ");
                break;
            // Counting needs only one column.
            case "countJSon":
                sbSql.Append(@" 
                select 
                WD_CODE
                ");
                break;
            default:
                break;
        }
        sbSql.Append(@"
        from %prefix%_WORD A
        where WD_TYPE = 'type'
        and (?='' or WD_CODE like ?)
        and (?='' or WD_NAME like ?)
        ");
        aParams.Add(new DBParam("@WD_CODE", m_WD_CODE));
        aParams.Add(new DBParam("@WD_CODE", "%" + m_WD_CODE + "%"));
        aParams.Add(new DBParam("@WD_NAME", m_WD_NAME));
        aParams.Add(new DBParam("@WD_NAME", "%" + m_WD_NAME + "%"));
        // The prefix is put into the text only after GetRequestValue has restricted it to word
        // characters.
        return sbSql.ToString().Replace("%prefix%", m_KeyPREFIX);
    }

    /// <summary>
    /// Returns a JSON object with the URL-encoded column list and order clause, stored in the
    /// params attribute so the client can send them back.
    /// </summary>
    private string sParams() {
        StringBuilder sb = new StringBuilder();
        sb.Append("{");
        sb.Append("\"column\": \"" + base.UrlEncode(m_KeyCOLUMN) + "\",");
        sb.Append("\"order\": \"" + base.UrlEncode(m_KeyORDER) + "\"");
        sb.Append("}");
        return sb.ToString();
    }

    /// <summary>
    /// Loads the group row whose concatenated key equals sValue, for example "typeCOLOR". The KEY
    /// column returns that same string to the client.
    /// </summary>
    private string detailJSon(string sValue) {
        string msg = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        DataTable dt;
        StringBuilder sbSql = new StringBuilder();
        DBParams p = new DBParams();
        sbSql.Append(@" 
        select 
        WD_TYPE+WD_CODE as [KEY],
        WD_TYPE,WD_CODE,WD_NAME,WD_VALUE,WD_ORDER,WD_DISPLAY
        from %prefix%_WORD
        where WD_TYPE+WD_CODE=?
        ");
        p.Add(new DBParam("@KEY", sValue));
        dt = new DataTable();
        if (db.Query(ref dt, sbSql.ToString().Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
            msg = BaseClass.Convert.ConvDtToJSon(dt);
        } else {
            msg = "{l10n_Common.noDataFound}";
            if (db.Exception != null) {
                msg = db.Exception.Message;
            }
        }
        return msg;
    }
    /// <summary>
    /// Lists a group's entries in WD_ORDER. The group code is the key with a leading "type"
    /// removed, so "typeCOLOR" becomes "COLOR"; the match is case-sensitive. If the query fails
    /// without an exception, the empty table is still converted to JSON.
    /// </summary>
    private string gridJSon(string sValue) {
        string msg = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        DataTable dt;
        StringBuilder sbSql = new StringBuilder();
        DBParams p = new DBParams();
        sbSql.Append(@" 
        select 
        WD_CODE,WD_NAME,WD_VALUE,WD_ORDER,WD_DISPLAY
        from %prefix%_WORD 
        where WD_TYPE=?
        order by WD_ORDER
        ");
        p.Add(new DBParam("@WD_TYPE", Regex.Replace(sValue, "^type", string.Empty)));
        dt = new DataTable();
        if (!db.Query(ref dt, sbSql.ToString().Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
            if (db.Exception != null) {
                msg = db.Exception.Message;
            }
        }

        msg = msg == "" ? BaseClass.Convert.ConvDtToJSon(dt) : msg;//未發生例外

        return msg;
    }
    private string doInsert() {
        // The code "type" is refused in any letter case, because that value in WD_TYPE marks group
        // rows.
        if (base.GetQueryString("txtWD_CODE", "").ToLower() == "type") {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_08.WD_CODE@&gt; @l10n_Common.canNotBe@ 'type'");
        }
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        #region insert validation
        {
            string sSql = @"
        select 
        WD_CODE
        from %prefix%_WORD 
        where WD_TYPE=?
        and WD_CODE=?
        ";
            DBParams p = new DBParams();
            p.Add(new DBParam("@WD_TYPE", "type"));
            p.Add(new DBParam("@WD_CODE", base.GetQueryString("txtWD_CODE", "")));
            // A true result from this Query overload is treated as an existing group with the same
            // code.
            if (db.Query(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_08.WD_CODE@&gt; @l10n_Common.duplicate@");
            }
        }
        #endregion

        string msg = "";
        try {
            // The group insert, the clearing of old entries and every entry insert share one
            // transaction. An exception rolls all of them back. A false result with no exception
            // set is not treated as a failure.
            db.BeginTrans();
            //type
            {
                string sSql = @"
            insert into %prefix%_WORD ( 
            WD_TYPE, WD_CODE, WD_NAME, WD_ORDER, WD_DISPLAY, 
            WD_UPDDATE, WD_UPDUSER 
            ) values (
            ?,?,?,?,?,
            ?,?
            );
            delete from %prefix%_WORD where WD_TYPE=? ;
            ";
                DBParams p = new DBParams();
                p.Add(new DBParam("@WD_TYPE", "type"));
                p.Add(new DBParam("@WD_CODE", base.GetQueryString("txtWD_CODE", "")));
                p.Add(new DBParam("@WD_NAME", base.GetQueryString("txtWD_NAME", "")));
                p.Add(new DBParam("@WD_ORDER", base.GetQueryString("txtWD_ORDER", "")));
                // Group rows store an empty WD_DISPLAY and no WD_VALUE.
                p.Add(new DBParam("@WD_DISPLAY", ""));
                p.Add(new DBParam("@WD_UPDDATE", base.GetSysDateTime()));
                p.Add(new DBParam("@WD_UPDUSER", UserInfo.GetCurrent().login_UserId));
                // Binds the DELETE in the same batch, which removes entries already filed under
                // the new code so that only the submitted grid rows remain.
                p.Add(new DBParam("@WD_TYPE", base.GetQueryString("txtWD_CODE", "")));
                if (!db.ExecuteSQL(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                    if (db.Exception != null) {
                        throw new Exception(db.Exception.Message);
                    }
                }
            }
            //detail
            string[] sGridValues = base.GetQueryString("hidGridValue", "").Split(';');
            foreach (string sGridValue in sGridValues) {
                // WD_CODE|WD_NAME|WD_VALUE|WD_ORDER|WD_DISPLAY
                // [0]    |[1]    |[2]     |[3]    |[4]
                if (sGridValue.Split('|').Length == 5) {
                    string sSql = @"
                    insert into %prefix%_WORD ( 
                    WD_TYPE, WD_CODE, WD_NAME, WD_VALUE,WD_ORDER,  
                    WD_DISPLAY, WD_UPDDATE, WD_UPDUSER 
                    ) values (
                    ?,?,?,?,?,
                    ?,?,?
                    )
                    ";
                    DBParams p = new DBParams();
                    p.Add(new DBParam("@WD_TYPE", base.GetQueryString("txtWD_CODE", "")));
                    p.Add(new DBParam("@WD_CODE", sGridValue.Split('|')[0].Trim()));
                    p.Add(new DBParam("@WD_NAME", sGridValue.Split('|')[1].Trim()));
                    p.Add(new DBParam("@WD_VALUE", sGridValue.Split('|')[2].Trim()));
                    p.Add(new DBParam("@WD_ORDER", sGridValue.Split('|')[3].Trim()));
                    p.Add(new DBParam("@WD_DISPLAY", sGridValue.Split('|')[4].Trim()));
                    p.Add(new DBParam("@WD_UPDDATE", base.GetSysDateTime()));
                    p.Add(new DBParam("@WD_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    if (!db.ExecuteSQL(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                        if (db.Exception != null) {
                            throw new Exception(db.Exception.Message);
                        }
                    }
                }
            }
            db.CommitTrans();
            // The success message carries the new key "type"+code so the client can reload the
            // saved group.
            msg = ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "type" + base.GetQueryString("txtWD_CODE", ""), "@l10n_Common.insertSuccess@");
        } catch (Exception ex) {
            db.RollbackTrans();
            base.WriteErrorLog(ex);
            msg = ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.insertFailed@<br/>" + ex.Message);
        }
        return msg;
    }
    /// <summary>
    /// Updates a group and may rename its code. The grid entries are replaced as a whole: old
    /// entries are deleted and the submitted rows are inserted under the new code.
    /// </summary>
    private string doUpdate() {
        if (base.GetQueryString("txtWD_CODE", "").ToLower() == "type") {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_08.WD_CODE@&gt; @l10n_Common.canNotBe@ 'type'");
        }
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        #region update validation
        {
            string sSql = @"
            select 
            WD_CODE
            from %prefix%_WORD 
            where WD_TYPE=?
            and WD_CODE =?
            ";
            DBParams p = new DBParams();
            p.Add(new DBParam("@WD_TYPE", "type"));
            p.Add(new DBParam("@WD_CODE", base.GetQueryString("txtWD_CODE", "")));
            // The duplicate check runs only when the code changes. For example, hidKEY "typeCOLOR"
            // with txtWD_CODE "color" gives "typecolor" on both sides, so the group is not
            // reported as a duplicate of itself.
            if (("type" + base.GetQueryString("txtWD_CODE", "")).ToLower() != base.GetQueryString("hidKEY", "").ToLower()) {
                if (db.Query(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                    return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_08.WD_CODE@&gt; @l10n_Common.duplicate@");
                }
            }
        }
        #endregion

        string msg = "";
        try {
            db.BeginTrans();
            //type
            {
                // Parameter order follows the placeholders: the five SET values, then the old key
                // for the WHERE clause, then the old code and the new code for the DELETE.
                string sSql = @"
            update %prefix%_WORD set  
            WD_CODE=?, WD_NAME=?, WD_ORDER=?, WD_UPDDATE=?, WD_UPDUSER=? 
            where WD_TYPE+WD_CODE=?
            delete from %prefix%_WORD where WD_TYPE=? or WD_TYPE=?; 
            ";
                DBParams p = new DBParams();
                p.Add(new DBParam("@WD_CODE", base.GetQueryString("txtWD_CODE", "")));
                p.Add(new DBParam("@WD_NAME", base.GetQueryString("txtWD_NAME", "")));
                p.Add(new DBParam("@WD_ORDER", base.GetQueryString("txtWD_ORDER", "")));
                p.Add(new DBParam("@WD_UPDDATE", base.GetSysDateTime()));
                p.Add(new DBParam("@WD_UPDUSER", UserInfo.GetCurrent().login_UserId));
                p.Add(new DBParam("@KEY", base.GetQueryString("hidKEY", "")));
                // The old group code is taken from hidKEY with the leading "type" removed. Entries under that
                // old code are deleted, then inserted again under txtWD_CODE.
                p.Add(new DBParam("@WD_TYPE", Regex.Replace(base.GetQueryString("hidKEY", ""), "^type", string.Empty)));
                // Entries already under the new code are deleted too, so after commit the group
                // holds only the submitted grid rows.
                p.Add(new DBParam("@WD_TYPE", base.GetQueryString("txtWD_CODE", "")));
                if (!db.ExecuteSQL(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                    if (db.Exception != null) {
                        throw new Exception(db.Exception.Message);
                    }
                }
            }
            //detail
            string[] sGridValues = base.GetQueryString("hidGridValue", "").Split(';');
            foreach (string sGridValue in sGridValues) {
                // WD_CODE|WD_NAME|WD_VALUE|WD_ORDER|WD_DISPLAY
                // [0]    |[1]    |[2]     |[3]    |[4]
                if (sGridValue.Split('|').Length == 5) {
                    string sSql = @"
                    insert into %prefix%_WORD ( 
                    WD_TYPE, WD_CODE, WD_NAME, WD_VALUE,WD_ORDER,  
                    WD_DISPLAY, WD_UPDDATE, WD_UPDUSER 
                    ) values (
                    ?,?,?,?,?,
                    ?,?,?
                    )
                    ";
                    DBParams p = new DBParams();
                    p.Add(new DBParam("@WD_TYPE", base.GetQueryString("txtWD_CODE", "")));
                    p.Add(new DBParam("@WD_CODE", sGridValue.Split('|')[0].Trim()));
                    p.Add(new DBParam("@WD_NAME", sGridValue.Split('|')[1].Trim()));
                    p.Add(new DBParam("@WD_VALUE", sGridValue.Split('|')[2].Trim()));
                    p.Add(new DBParam("@WD_ORDER", sGridValue.Split('|')[3].Trim()));
                    p.Add(new DBParam("@WD_DISPLAY", sGridValue.Split('|')[4].Trim()));
                    p.Add(new DBParam("@WD_UPDDATE", base.GetSysDateTime()));
                    p.Add(new DBParam("@WD_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    if (!db.ExecuteSQL(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                        if (db.Exception != null) {
                            throw new Exception(db.Exception.Message);
                        }
                    }
                }
            }
            db.CommitTrans();
            // Returns the new key, which differs from hidKEY when the code was renamed.
            msg = ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "type" + base.GetQueryString("txtWD_CODE", ""), "@l10n_Common.updateSuccess@");
        } catch (Exception ex) {
            db.RollbackTrans();
            base.WriteErrorLog(ex);
            msg = ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }
        return msg;
    }
    /// <summary>
    /// Deletes a group and its entries in one statement. For example, hidKEY "typeCOLOR" removes
    /// the row whose WD_TYPE+WD_CODE is "typeCOLOR" and every row whose WD_TYPE is "COLOR".
    /// </summary>
    private string doDelete() {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));
        try {
            string sSql = @"
            delete from %prefix%_WORD
            where WD_TYPE+WD_CODE=?
            or WD_TYPE=?;
            ";
            DBParams p = new DBParams();
            p.Add(new DBParam("@KEY", base.GetQueryString("hidKEY", "")));
            p.Add(new DBParam("@WD_TYPE", Regex.Replace(base.GetQueryString("hidKEY", ""), "^type", string.Empty)));
            if (!db.ExecuteSQL(sSql.Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
                if (db.Exception != null) {
                    throw new Exception(db.Exception.Message);
                }
            }
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Success, "@l10n_Common.deleteSuccess@");
        } catch (Exception ex) {
            base.WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.deleteFailed@<br/>" + ex.Message);
        }
    }

    private string exportObjectString(string sValue) {
        string WD_TYPE = sValue.Split(new string[] { "@@@" }, StringSplitOptions.None)[0];
        string msg = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        DataTable dt;
        StringBuilder sbSql = new StringBuilder();
        DBParams p = new DBParams();
        sbSql.Append(@" 
        select 
        WD_CODE,WD_NAME,WD_VALUE,WD_ORDER,WD_DISPLAY
        from %prefix%_WORD 
        where WD_TYPE=?
        order by WD_ORDER
        ");
        p.Add(new DBParam("@WD_TYPE", WD_TYPE));
        dt = new DataTable();
        // If the query fails with no exception set, an empty string is returned.
        if (!db.Query(ref dt, sbSql.ToString().Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
            if (db.Exception != null) {
                msg = db.Exception.Message;
            }
        } else {
            StringBuilder sbMsg = new StringBuilder();
            List<string> aryMsg = new List<string>();

            sbMsg.AppendLine("{");
            sbMsg.Append("<div style='white-space:nowrap;'>&nbsp;&nbsp;&nbsp;&nbsp;/* " + HttpUtility.HtmlEncode(sValue.Split(new string[] { "@@@" }, StringSplitOptions.None)[1]) + " */</div>");
            foreach (DataRow dr in dt.Rows) {
                aryMsg.Add("&nbsp;&nbsp;&nbsp;&nbsp;\"" + HttpUtility.HtmlEncode(WD_TYPE + "_" + dr["WD_CODE"].ToString()) + "\":\"" + HttpUtility.HtmlEncode(dr["WD_NAME"].ToString()) + "\"");
            }
            // The commas are placed between the divs, so the last entry has no trailing comma.
            sbMsg.Append("<div style='white-space:nowrap;'>" + string.Join(",</div><div style='white-space:nowrap;'>", aryMsg.ToArray()) + "</div>");
            sbMsg.Append("}");
            // The line break that AppendLine added after "{" is turned into <br/> for display.
            msg = sbMsg.ToString().Replace("\r\n", "<br/>");
        }
        return msg;
    }
    private void exportFile() {
        string msg = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.BaseData));

        DataTable dt;
        StringBuilder sbSql = new StringBuilder();
        DBParams p = new DBParams();
        sbSql.Append(@" 
        select 
        WD_CODE,WD_NAME,WD_VALUE,WD_ORDER,WD_DISPLAY,WD_TYPE
        from %prefix%_WORD 
        order by WD_ORDER,WD_CODE
        ");
        dt = new DataTable();
        // The query has no placeholders, so the parameter list stays empty.
        if (!db.Query(ref dt, sbSql.ToString().Replace("%prefix%", m_KeyPREFIX), p.ToArray())) {
            if (db.Exception != null) {
                msg = db.Exception.Message;
            }
        } else {
            StringBuilder sbMsg = new StringBuilder();
            List<string> aryMsg = new List<string>();

            sbMsg.AppendLine("{");
            foreach (DataRow drType in dt.Select("WD_TYPE='type'")) {
                aryMsg.Add("/* " + drType["WD_NAME"].ToString() + " */@@@");
                // Single quotes in the code are doubled so that the code stays a valid
                // DataTable.Select filter string.
                foreach (DataRow drDetail in dt.Select("WD_TYPE='" + drType["WD_CODE"].ToString().Replace("'", "''") + "'")) {
                    aryMsg.Add("\"" + drType["WD_CODE"].ToString() + "_" + drDetail["WD_CODE"].ToString() + "\":\"" + drDetail["WD_NAME"].ToString() + "\",@@@");
                }
                // An empty marker adds a blank line after each group.
                aryMsg.Add ("@@@");
            }
            // Drops the final blank-line marker and the comma after the last entry, which is in
            // an earlier group when the last groups have no entries. With no groups at all, the
            // list stays empty.
            if (aryMsg.Count >= 2) {
                int nLastEntry = aryMsg.FindLastIndex(sItem => sItem.EndsWith(",@@@"));
                if (nLastEntry >= 0) aryMsg[nLastEntry] = aryMsg[nLastEntry].Replace(",@@@","@@@");
                aryMsg.RemoveAt(aryMsg.Count - 1);
            }
            sbMsg.Append(string.Join("", aryMsg.ToArray()).Replace("@@@", Environment.NewLine));
            sbMsg.Append("}");
            msg = sbMsg.ToString();
        }
        //播出json檔
        Response.Clear();
        // For prefix SYS the download is named l10n_Word_SYS.json. If the query fails, the body is
        // the error message or an empty string, still sent as the attachment.
        Response.AddHeader("content-disposition", "attachment;filename=l10n_Word_" + m_KeyPREFIX + ".json");
        // The UTF-8 byte order mark is written ahead of the body.
        byte[] b = System.Text.Encoding.UTF8.GetPreamble();
        Response.BinaryWrite(b);
        Response.BinaryWrite(System.Text.Encoding.UTF8.GetBytes(msg));
        Response.End();
    }
}
