/*
 * Serves the group administration screen. On a plain request it fills the list grid, the search
 * combos, the edit dialog and the menu-tree dialog through control attributes. On an Ajax request
 * it answers with JSON or a message object chosen by the "action" query value, then ends the
 * response. GetRequestValue runs first and loads every query value into the page fields that the
 * list, dialog and SQL builders read afterwards. listJSon and dialogJSon wrap the SELECT from
 * strInnerSql in a ROW_NUMBER page or a count(*). The insert, update, delete, member and menu
 * edits write SYS_GRP and its link tables SYS_PGMGRP and SYS_GRPUSER, keyed by system type joined
 * with group ID.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Profile;
using System.Web.SessionState;
using BaseClass;
using BaseClass.Data;


// <FLOW>
// <INPUT BIZTYPE="Client_FormEvent"/>
// 
// <PROCESS DESC="入力チェック"/>
// <OUTPUT BIZTYPE="Response_JSonData"/>
// 
// <OUTPUT BIZTYPE="Response_JSonData">
// <BIZCONT BIZSUBTYPE="Sys_SelectFailed"/>
// <BIZCONT BIZSUBTYPE="Sys_OperateSuccess"/>
// <BIZCONT BIZSUBTYPE="Sys_OperateFailed"/>
// </OUTPUT>
// </FLOW>


////////////////////////////////////////////////////////////////////////////////
/// <summary>
/// 管理情報グループ管理
/// 画面機能：ID:01-03-04
/// </summary>
////////////////////////////////////////////////////////////////////////////////
[ProgramAttribute("01-03-04")]
public class Modules_System_mnt_System_mnt_04 : ProjBasePage, System.Web.SessionState.IRequiresSessionState
{
	
	#region Page内変数定義

    /// <summary>検索条件：系統区分</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl qryGRP_SYSTYPE;
    /// <summary>検索条件：グループ区分</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl qryGRP_TYPE;
    /// <summary>ダイアログ：系統区分</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl divGRP_SYSTYPE;
    /// <summary>ダイアログ：グループ区分</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl divGRP_TYPE;
    /// <summary>ダイアログ：GRP_BC</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl divGRP_BC;
    /// <summary>ダイアログ：GRP_SC</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl divGRP_SC;
    /// <summary>メニュー情報設置ダイアログ</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl dialogSetAuthority;
    /// <summary>一覧Grid</summary>
    protected System.Web.UI.HtmlControls.HtmlGenericControl System_mnt_04;
	
	/// <summary>処理区分名</summary>
	private string m_Action;
	/// <summary>ページ当り行数</summary>
	private string m_Size;
	/// <summary>ページ目（０はじまり）</summary>
	private string m_Index;
    /// <summary>系統区分</summary>
    private string m_GRP_SYSTYPE;
    /// <summary>グループID</summary>
    private string m_GRP_ID;
    /// <summary>グループ区分</summary>
    private string m_GRP_TYPE;
	/// <summary>画面入力値</summary>
	private string m_Value;
    /// <summary>Grid順序</summary>
    private string m_KeyORDER;
    /// <summary>Gridフィールド</summary>
    private string m_KeyCOLUMN;
    /// <summary>Grid列見出し</summary>
    private string m_KeyGridColumn;
    /// <summary>プロファイル情報</summary>
    protected System.Web.Profile.DefaultProfile Profile
    {
        get
        {
            // Explicit cast of the request context's profile to the default profile type; a
            // context holding another profile class makes the cast throw.
            return (System.Web.Profile.DefaultProfile)this.Context.Profile;
        }
    }

    /// <summary>アプリケーションインスタンス情報</summary>
    protected ASP.global_asax ApplicationInstance
    {
        get
        {
            // Explicit cast of the running application instance to the site's global application
            // class, so a different instance type throws.
            return (ASP.global_asax)this.Context.ApplicationInstance;
        }
    }
    #endregion Page内変数定義

    #region 初期処理

    /// <summary>
    /// リクエスト情報をPage内変数に格納
    /// </summary>
    private void GetRequestValue()
    {
        //--- 検索条件退避情報
        m_GRP_SYSTYPE = base.GetQueryString<string>("qryGRP_SYSTYPE", UserInfo.GetCurrent().login_SysType);
        // Group ID and group type default to an empty string, which the "?=''" tests in
        // strInnerSql read as no filter; the ID text is matched against both group ID and group
        // name.
        m_GRP_ID = base.GetQueryString<string>("qryGRP_ID", "");
        m_GRP_TYPE = base.GetQueryString<string>("qryGRP_TYPE", "");
        // Sort clause and column list arrive as raw SQL fragments that listJSon pastes into its
        // query text, so both are checked against the patterns below before use.
        m_KeyORDER =  base.GetQueryString<string>("order", " order by [GRP_TYPE_ORDER],[GRP_ORDER_R] ", true);
        m_KeyCOLUMN = base.GetQueryString<string>("column", "[GRP_ID],[GRP_NAME],[GRP_TYPE],[GRP_COUNT],[GRP_AUTHORITY],[function]", true);
        //--- 並び順・表示列の書式チェック（不正な値は既定値に戻す）
        if (m_KeyORDER == null || !Regex.IsMatch(m_KeyORDER, @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase))
        {
            // Reached when the order text is null or is not "order by" followed by comma-separated
            // word columns, each optionally bracketed and optionally asc or desc; for example "
            // order by [GRP_NAME] desc, GRP_ID " passes, while text with parentheses, quotes or
            // semicolons is replaced by this default.
            m_KeyORDER = " order by [GRP_TYPE_ORDER],[GRP_ORDER_R] ";
        }
        // The column list may hold only word characters, optional brackets, commas and spaces, for
        // example "[GRP_ID],[GRP_NAME]"; anything else falls back to the default list below. A
        // name that passes but is not produced by strInnerSql makes the database reject the list
        // query.
        if (m_KeyCOLUMN == null || !Regex.IsMatch(m_KeyCOLUMN, @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$"))
        {
            m_KeyCOLUMN = "[GRP_ID],[GRP_NAME],[GRP_TYPE],[GRP_COUNT],[GRP_AUTHORITY],[function]";
        }
        // The grid header text is derived from the checked column list and the l10n_System_mnt_04
        // resource name, so it must be computed after the fallbacks above.
        m_KeyGridColumn = this.FilterL10nColumn(m_KeyCOLUMN, "l10n_System_mnt_04");
        // The action picks the Page_Load branch; size and index are paging values kept as strings
        // and parsed later with int.Parse, and value carries a composite group key or a search
        // word depending on the action.
        m_Action = base.GetQueryString<string>("action", "");
        m_Size = base.GetQueryString<string>("size", "");
        m_Index = base.GetQueryString<string>("index", "");
        m_Value = base.GetQueryString<string>("value", "");
    }

	#endregion 初期処理

	#region 画面イベント処理

	/// <summary>
	/// 画面初期表示処理
	/// </summary>
	protected void Page_Load(object sender, System.EventArgs e)
	{
		//--- リクエスト内容の取得
		GetRequestValue();

		//------------------------------------------------------------
		//  Ajax同期呼出
		//------------------------------------------------------------

        switch (m_Action)
        {
            //--- データ取得処理（Grid一覧画面・空きのみ）
            //--- データ取得処理（Grid一覧画面・全て）
            case "loadJSon":
            // Both list actions share one writer; listJSon tells the page of rows from the total
            // count by the action name. Response.End ends the request here, so the initial-display
            // block further down runs only when no listed action matched.
            case "countJSon":
                Response.Clear();
                Response.Write(listJSon(m_Action, m_Size, m_Index));
                Response.End();
                break;
            //--- データ取得処理（検索ダイアログ）
            //--- 件数取得処理（検索ダイアログ）
            //--- データ取得処理（編集ダイアログ）
            //--- 件数取得処理（編集ダイアログ）
            case "queryCount":
            // The four dialog actions serve two user lists: the query actions list current members
            // of the group whose key is in value, and the edit actions search all users by ID or
            // name.
            case "queryLoad":
            case "editCount":
            case "editLoad":
                Response.Clear();
                Response.Write(dialogJSon(m_Action, m_Size, m_Index));
                Response.End();
                break;
			//--- 編集データ取得処理
			case "qryDetail":
				// Returns one SYS_GRP row for the edit dialog; value is the system type joined
				// with the group ID.
				Response.Clear();
				Response.Write(detailJSon(m_Value));
				Response.End();
				break;
			//--- 新規登録処理
			case "doInsert":
				Response.Clear();
				Response.Write(doInsert());
				Response.End();
				break;
			//--- 更新処理
			case "doUpdate":
				Response.Clear();
				Response.Write(doUpdate());
				Response.End();
				break;
			//--- 削除処理
			case "doDelete":
				Response.Clear();
				Response.Write(doDelete());
				Response.End();
				break;
            //--- メニュー情報取得
            case "qryAuthority":
                Response.Clear();
                Response.Write(authorityJSon(m_Value));
                Response.End();
                break;
            //--- メニュー情報設置
            case "doSetAuthority":
                Response.Clear();
                Response.Write(doSetAuthority());
                Response.End();
                break;
            //--- メンバー情報取得
            case "qryEditMember":
                Response.Clear();
                Response.Write(editMemberJSon(m_Value));
                Response.End();
                break;
            //--- メンバー情報編集
            case "doEditMember":
                Response.Clear();
                Response.Write(doEditMember());
                Response.End();
                break;
			//-- 処理の無いパターン
			default:
				// A missing or unknown action falls through to normal page rendering.
				break;
		}
   

		//------------------------------------------------------------
		//  非同期呼出
		//------------------------------------------------------------
		if(!IsPostBack){
			
			//--- 一覧Grid
            System_mnt_04.Attributes["url"] = GetPageUrl();
			// The grid gets its data URL, the sParams object and the checked column list as
			// attributes; the parameter names in sParams match the column and order query keys
			// read by GetRequestValue.
			System_mnt_04.Attributes["params"] = sParams();
			System_mnt_04.Attributes["column"] = m_KeyGridColumn;
		    //--- コンボスタイル
    		BuildControl aControl= new BuildControl();
    		// The system-type combo is filled, set to the logged-in user's own system type and
    		// disabled.
    		qryGRP_SYSTYPE.Attributes["source"] = aControl.ArrayObjectFilter(aControl.GetSysType());
            qryGRP_SYSTYPE.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            qryGRP_SYSTYPE.Disabled = true;
            qryGRP_TYPE.Attributes["source"] = aControl.ArrayObjectFilter("l10n_Word_SYS", "SYS", "GroupType");
            // firstempty is set only on the search group-type combo; an empty group type means no
            // type filter in strInnerSql.
            qryGRP_TYPE.Attributes["firstempty"] = "true";
    		//--- ダイアログスタイル
            divGRP_SYSTYPE.Attributes["source"] = aControl.ArrayObjectFilter(aControl.GetSysType());
            divGRP_SYSTYPE.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            divGRP_SYSTYPE.Disabled = true;
            // GRP_BC and GRP_SC share one word list; doInsert and doUpdate store them only for the
            // "group" type.
            divGRP_BC.Attributes["source"] = aControl.ArrayObjectFilter("l10n_Word_SYS", "SYS", "Competence");
            divGRP_SC.Attributes["source"] = aControl.ArrayObjectFilter("l10n_Word_SYS", "SYS", "Competence");
            divGRP_TYPE.Attributes["source"] = aControl.ArrayObjectFilter("l10n_Word_SYS", "SYS", "GroupType");

            //メニュー情報取ってくる
            string sJSonData = "";
            try
            {
                // Builds the whole menu tree as JSON. If loading fails, the error is logged and
                // the tree is empty.
                sJSonData = RenderNode(GetMenuTable("root"));
            }
            catch (Exception ExtException)
            {
                WriteErrorLog(ExtException);
                sJSonData = "[]";
            }

            // On failure the dialog still receives an empty tree, so the page renders without the
            // menu list.
            dialogSetAuthority.Attributes["source"] = aControl.ArrayObjectFilter(sJSonData);
		} 
	}
	
	#endregion

    #region ボタンイベント

    /// <summary>
    /// AutoCompleteリスト一覧表示
    /// </summary>
    #region 一覧画面用リスト取得処理
    private string listJSon(string sAction, string sSize, string sIndex)
    {
        //--- 戻り値
        string sReturnValue = "";
        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        // Builds either one page of the group list or its total count from the same inner query,
        // so both agree on the filters. Returns JSON rows, the count as text, a not-found
        // placeholder or the database error message; an unknown action returns an empty string.
        DataTable dt = null;
        switch (sAction)
        {
            case "loadJSon":
                //--- 一行/ページ
                int iPageSize = int.Parse(sSize);
                // Paging example: size 20 and index 2 give offset 40, and the bounds below select
                // ROWNUM 41 to 60. Non-numeric size or index makes int.Parse throw, and nothing
                // here catches it.
                int iOffSet = iPageSize * int.Parse(sIndex);
                //--- 前へ次へ
                StringBuilder strSqlList = new StringBuilder();
                //--- パラメータ設定
                DBParams aListParams = new DBParams();
                // m_KeyCOLUMN and m_KeyORDER are pasted into the SQL text rather than bound as
                // parameters, which is why GetRequestValue limits their format.
                strSqlList.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                strSqlList.Append(" 	select  ");
                strSqlList.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                strSqlList.Append(" 	from(");
                //--- SQL構文の取得
                strSqlList.Append(strInnerSql(sAction, ref aListParams));
                strSqlList.Append(" 	) as LoadJSon_Inner");
                strSqlList.Append(" ) as LoadJSon_Outer");
                // The bounds are bound last because their placeholders come after those of
                // strInnerSql; ODBC "?" markers bind by position, so the parameter list must
                // follow the order of the text.
                strSqlList.Append(" where ROWNUM>=? ");
                strSqlList.Append(" and ROWNUM<?");
                // The lower bound is inclusive and the upper exclusive, so at most size rows come
                // back.
                aListParams.Add(new DBParam("@ROWNUM", iOffSet + 1));
                aListParams.Add(new DBParam("@ROWNUM", iOffSet + 1 + int.Parse(sSize)));
                //--- リスト編集
                dt = new DataTable();
                //--- 実行
                if (!db.Query(ref dt, strSqlList.ToString(), aListParams.ToArray()))
                {
                    // A false query result yields the not-found placeholder unless the database
                    // reported an exception, whose message is returned instead.
                    sReturnValue = "{l10n_Common.noDataFound}";
                    if (db.Exception != null)
                    {
                        sReturnValue = db.Exception.Message;
                    }
                    break;
                }
                // The page of rows, including the ROWNUM column, is turned into the JSON text sent
                // back to the grid.
                sReturnValue = BaseClass.Convert.ConvDtToJSon(dt);
                break;
            //--- 全体件数
            case "countJSon":
                // The count wraps the slimmer countJSon select, which carries the same where
                // clause and parameters as the list.
                DBParams aCountParams = new DBParams();
                //--- 全体件数
                StringBuilder strSqlCount = new StringBuilder();
                strSqlCount.Append(" select ");
                strSqlCount.Append(" count(*)");
                strSqlCount.Append(" from (");
                //--- SQL構文の取得
                strSqlCount.Append(strInnerSql(sAction, ref aCountParams));
                strSqlCount.Append(" ) as CountJSon");
                //--- 返却処理
                sReturnValue = db.QueryFld<string>(strSqlCount.ToString(), aCountParams.ToArray(), "0");
                break;
        }
        //--- 戻り値
        return sReturnValue;
    }
    /// <summary>
    /// Same paging and count pattern as listJSon for the member dialogs, but with a fixed NAME and
    /// ID column list ordered by NAME, so no request-supplied SQL enters its text.
    /// </summary>
    private string dialogJSon(string sAction, string sSize, string sIndex)
    {
        //--- 戻り値
        string sReturnValue = "";
        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        DataTable dt = null;
        switch (sAction)
        {
            // queryLoad and editLoad differ only in the inner select that strInnerSql supplies.
            case "queryLoad":
            case "editLoad":
                //--- 一行/ページ
                int iPageSize = int.Parse(sSize);
                int iOffSet = iPageSize * int.Parse(sIndex);
                //--- 前へ次へ
                StringBuilder strSqlList = new StringBuilder();
                //--- パラメータ設定
                DBParams aListParams = new DBParams();
                // The query and edit selects both alias their columns as NAME and ID, so this
                // outer select fits either.
                strSqlList.Append(" select ROWNUM,[NAME],[ID] from (");
                strSqlList.Append(" 	select  ");
                strSqlList.Append(" 	ROW_NUMBER() over (order by [NAME]) as ROWNUM,*  ");
                strSqlList.Append(" 	from(");
                //--- SQL構文の取得
                strSqlList.Append(strInnerSql(sAction, ref aListParams));
                strSqlList.Append(" 	) as LoadJSon_Inner");
                strSqlList.Append(" ) as LoadJSon_Outer");
                strSqlList.Append(" where ROWNUM>=? ");
                strSqlList.Append(" and ROWNUM<?");
                // Same bounds as listJSon: size 10 and index 0 give ROWNUM 1 to 10.
                aListParams.Add(new DBParam("@ROWNUM", iOffSet + 1));
                aListParams.Add(new DBParam("@ROWNUM", iOffSet + 1 + int.Parse(sSize)));
                //--- リスト編集
                dt = new DataTable();
                //--- 実行
                if (!db.Query(ref dt, strSqlList.ToString(), aListParams.ToArray()))
                {
                    sReturnValue = "{l10n_Common.noDataFound}";
                    if (db.Exception != null)
                    {
                        sReturnValue = db.Exception.Message;
                    }
                    break;
                }
                sReturnValue = BaseClass.Convert.ConvDtToJSon(dt);
                break;
            //--- 検索総件数
            case "queryCount":
            // queryCount and editCount share the count wrapper; strInnerSql chooses the table by
            // action.
            case "editCount":
                DBParams aCountParams = new DBParams();
                //--- 全体件数
                StringBuilder strSqlCount = new StringBuilder();
                strSqlCount.Append(" select ");
                strSqlCount.Append(" count(*)");
                strSqlCount.Append(" from (");
                //--- SQL構文の取得
                strSqlCount.Append(strInnerSql(sAction, ref aCountParams));
                strSqlCount.Append(" ) as CountJSon");
                //--- 返却処理
                sReturnValue = db.QueryFld<string>(strSqlCount.ToString(), aCountParams.ToArray(), "0");
                break;
        }
        //--- 戻り値
        return sReturnValue;
    }
    /// <summary>
    /// Returns the inner SELECT for an action and appends its parameters to aParams in placeholder
    /// order, so the caller must add its own paging parameters afterwards. The three blocks test
    /// disjoint action names, so at most one runs; an unmatched action returns an empty string.
    /// </summary>
    private string strInnerSql(string sAction, ref DBParams aParams)
    {
        StringBuilder strSql = new StringBuilder();
        //--- 画面リスト・検索結果
        if (sAction == "loadJSon" || sAction == "countJSon")
        {
            // The load variant returns the display columns and the count variant only the ID; both
            // share the from and where text below.
            switch (sAction)
            {
                case "loadJSon":
                    strSql.Append(" \r\n");
                    strSql.Append("                    select \r\n");
                    strSql.Append("                    GRP_NAME as [GRP_NAME],\r\n");
                    strSql.Append("                    GRP_ID as [GRP_ID],\r\n");
					// The function column is the edit label and the group key joined by "|||"; the
					// key has the same system-type-plus-ID form that detailJSon looks up.
					strSql.Append("                    concat('{l10n_Common.edit}', '|||',GRP_SYSTYPE+GRP_ID) as [function], \r\n");
                    // Group type becomes a localisation placeholder; for example type "team" gives
                    // "{l10n_Word_SYS.GroupType_team}".
                    strSql.Append("                    concat('{l10n_Word_SYS.GroupType_',GRP_TYPE,'}') as [GRP_TYPE], \r\n");
                    // Linked program count and an "@"-separated key joined by "|||": a group with
                    // 3 linked programs, system type S and ID G1 gives "3|||S@G1".
                    strSql.Append("                    concat((select COUNT(PG_PGMID) from SYS_PGMGRP where PG_SYSTYPE=GRP_SYSTYPE and PG_GRPID=GRP_ID), '|||',GRP_SYSTYPE+'@'+GRP_ID) as [GRP_AUTHORITY],\r\n");
                    // Same shape for the member count, with the group type added to the key, for
                    // example "5|||S@G1@team".
                    strSql.Append("                    concat((select COUNT(GU_USERID) from SYS_GRPUSER where GU_SYSTYPE=GRP_SYSTYPE and GU_GRPID=GRP_ID), '|||',GRP_SYSTYPE+'@'+GRP_ID+'@'+GRP_TYPE) as [GRP_COUNT],\r\n");
                    strSql.Append("                    GRP_ORDER as [GRP_ORDER_R],\r\n");
                    // Sort key used by the default order: role gives 1, group 2 and team 3; any
                    // other type gives null.
                    strSql.Append("                    case GRP_TYPE \r\n");
                    strSql.Append("                        when 'role' then 1\r\n");
                    strSql.Append("                        when 'group' then 2\r\n");
                    strSql.Append("                        when 'team' then 3\r\n");
                    strSql.Append("                    end as [GRP_TYPE_ORDER]\r\n");
                    strSql.Append("                    ");
                    break;
                case "countJSon":
                    strSql.Append(" \r\n");
                    strSql.Append("                    select \r\n");
                    strSql.Append("                    GRP_ID\r\n");
                    strSql.Append("                    ");
                    break;
            }
			strSql.Append("\r\n");
            strSql.Append("            from SYS_GRP\r\n");
            // Each filter is written as "(?='' or test)", so an empty value switches it off; that
            // is why each value is bound twice.
            strSql.Append("            where (?='' or GRP_SYSTYPE = ?) \r\n");
            strSql.Append("            and (?='' or GRP_TYPE = ?)\r\n");
            strSql.Append("            and (?='' or GRP_ID like ? or GRP_NAME like ?)\r\n");
            strSql.Append("            ");
            //--- パラメータ設定
            aParams.Add(new DBParam("@GRP_SYSTYPE", m_GRP_SYSTYPE));
            aParams.Add(new DBParam("@GRP_SYSTYPE", m_GRP_SYSTYPE));
            aParams.Add(new DBParam("@GRP_TYPE", m_GRP_TYPE));
            aParams.Add(new DBParam("@GRP_TYPE", m_GRP_TYPE));
            aParams.Add(new DBParam("@GRP_ID", m_GRP_ID));
            aParams.Add(new DBParam("@GRP_ID", "%" + m_GRP_ID + "%"));
            aParams.Add(new DBParam("@GRP_NAME", "%" + m_GRP_ID + "%"));
        }
        //--- 画面リスト・検索結果
        if (sAction == "queryLoad" || sAction == "queryCount")
        {
            // Current members of one group: SYS_GRPUSER rows for the key in value, with names
            // taken from SYS_USERBASE through a left join, so a member with no user row still
            // appears with a null name.
            switch (sAction)
            {
                case "queryLoad":
                    strSql.Append(" \r\n");
                    strSql.Append("                    select \r\n");
                    strSql.Append("                    UB_NAME as [NAME],\r\n");
                    strSql.Append("                    GU_USERID as [ID]\r\n");
                    strSql.Append("                    ");
                    break;
                case "queryCount":
                    strSql.Append(" \r\n");
                    strSql.Append("                    select \r\n");
                    strSql.Append("                    GU_USERID\r\n");
                    strSql.Append("                    ");
                    break;
            }
            strSql.Append("\r\n");
            strSql.Append("            from SYS_GRPUSER\r\n");
            strSql.Append("            left join SYS_USERBASE on UB_USERID=GU_USERID\r\n");
            // Matches on the concatenated key; for example system type S with group G1 matches
            // value "SG1".
            strSql.Append("            where GU_SYSTYPE+GU_GRPID=?\r\n");
            strSql.Append("            ");
            //--- パラメータ設定
            aParams.Add(new DBParam("@KEY", m_Value));
        }
        //--- 画面リスト・検索結果
        if (sAction == "editLoad" || sAction == "editCount")
        {
            // Candidate users for the member dialog, searched across SYS_USERBASE by ID or name
            // substring of value.
            switch (sAction)
            {
                case "editLoad":
                    strSql.Append(" \r\n");
                    strSql.Append("                    select \r\n");
                    strSql.Append("                    UB_NAME as [NAME],\r\n");
                    strSql.Append("                    UB_USERID as [ID] \r\n");
                    strSql.Append("                    ");
                    break;
                case "editCount":
                    strSql.Append(" \r\n");
                    strSql.Append("                    select \r\n");
                    strSql.Append("                    UB_USERID\r\n");
                    strSql.Append("                    ");
                    break;
            }
            strSql.Append("\r\n");
            strSql.Append("            from SYS_USERBASE\r\n");
            strSql.Append("            where (UB_USERID like ? or UB_NAME like ?)\r\n");
            strSql.Append("            ");
            //--- パラメータ設定
            aParams.Add(new DBParam("@UB_USERID", "%" + m_Value + "%"));
            aParams.Add(new DBParam("@UB_NAME", "%" + m_Value + "%"));
            // An empty search word would match every user through "%%", so " and 1=2" is appended
            // and no rows come back. The two parameters are still added, which keeps the
            // placeholder count and parameter count equal.
            if (m_Value == "")
            {
                return strSql.ToString() + " and 1=2";
            }
        }
        return strSql.ToString();
    }
    #endregion

    /// <summary>
    /// Builds the JSON object stored in the grid's params attribute, with column and order
    /// URL-encoded so their brackets, commas and spaces survive as plain text.
    /// </summary>
    private string sParams()
    {
        StringBuilder sParams = new StringBuilder();
        sParams.Append("{");
        sParams.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sParams.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");
        sParams.Append("}");
        return sParams.ToString();
    }

    /// <summary>
    /// Reads one group by composite key for the edit dialog; the KEY column has the same
    /// system-type-plus-ID form as the hidKEY value that doUpdate and doDelete use to find the row.
    /// </summary>
    private string detailJSon(string sValue)
	{
        //--- 戻り値
        string sReturnValue = "";
        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        DataTable dtDetail = null;
        //--- SQL構文
        StringBuilder strSqlDetail = new StringBuilder();
        DBParams aDetailParams = new DBParams();
        strSqlDetail.Append(" \r\n");
        strSqlDetail.Append("        select \r\n");
        strSqlDetail.Append("        GRP_SYSTYPE+GRP_ID as [KEY],\r\n");
        strSqlDetail.Append("        GRP_SYSTYPE, GRP_ID, GRP_NAME, GRP_TYPE, GRP_BC,\r\n");
        strSqlDetail.Append("        GRP_SC, GRP_ORDER, GRP_UPDDATE, GRP_UPDUSER \r\n");
        strSqlDetail.Append("        from SYS_GRP  \r\n");
        strSqlDetail.Append("        where  GRP_SYSTYPE + GRP_ID=? \r\n");
        strSqlDetail.Append("        ");
        aDetailParams.Add(new DBParam("@KEY", sValue));
        dtDetail = new DataTable();
        //--- SQL構文の実行
        if (!db.Query(ref dtDetail, strSqlDetail.ToString(), aDetailParams.ToArray()))
        {
            // A failed query gives the not-found placeholder, or the database error text when one
            // was reported.
            sReturnValue = "{l10n_Common.noDataFound}";
            if (db.Exception != null)
            {
                sReturnValue = db.Exception.Message;
            }
		}else{
        sReturnValue = BaseClass.Convert.ConvDtToJSon(dtDetail);
        }
        return sReturnValue;
	}

	/// <summary>
	/// Adds a group from the dialog fields. Returns a warning when the key already exists, an info
	/// message carrying the key on success, or an error message with the exception text; the
	/// duplicate check runs outside the try block.
	/// </summary>
	private string doInsert()
	{
		//--- DB接続情報設定
		DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
		//------------------------------------------------------------
		//  ①：重複確認
		//------------------------------------------------------------
		string sSqlCount = @"
        select 
        GRP_ID 
        from SYS_GRP 
        where GRP_SYSTYPE+GRP_ID=?
        ";
		DBParams aCountParams = new DBParams();
			// The key to test is the dialog system type joined with the typed group ID, the same
			// form as GRP_SYSTYPE+GRP_ID in the table.
			aCountParams.Add(new DBParam("@KEY", GetQueryString<string>("divGRP_SYSTYPE", "")+GetQueryString<string>("txtGRP_ID", "")));
        // A true result from this query overload is treated as an existing group and stops the
        // insert with a warning.
        if (db.Query(sSqlCount, aCountParams.ToArray()))
		{
			//--- 警告
           return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgWarn, "&lt;@l10n_System_mnt_04.GRP_SYSTYPE@+@l10n_System_mnt_04.GRP_ID@&gt; @l10n_Common.duplicate@");
		}
		//------------------------------------------------------------
		//  ②：新規データ登録情報
		//------------------------------------------------------------
		try{
		//--- SQL構文
		string sSqlInsert = @"
            insert into SYS_GRP (  
            GRP_SYSTYPE, GRP_ID, GRP_NAME, GRP_TYPE, GRP_BC,
            GRP_SC, GRP_ORDER, GRP_UPDDATE, GRP_UPDUSER 
            ) values ( 
            ? , ? , ? , ? , ? ,
            ? , ? , ? , ?  
            ) 
            ";
		DBParams aInsertParams = new DBParams();
		aInsertParams.Add(new DBParam("@GRP_SYSTYPE", GetQueryString<string>("divGRP_SYSTYPE", "")));
		aInsertParams.Add(new DBParam("@GRP_ID", GetQueryString<string>("txtGRP_ID", "")));
		aInsertParams.Add(new DBParam("@GRP_NAME", GetQueryString<string>("txtGRP_NAME", "")));
		aInsertParams.Add(new DBParam("@GRP_TYPE", GetQueryString<string>("divGRP_TYPE", "")));
        // GRP_BC and GRP_SC are kept only when the type is "group" in any letter case; for any
        // other type an empty string is stored whatever the dialog sent.
        aInsertParams.Add(new DBParam("@GRP_BC", GetQueryString<string>("divGRP_TYPE", "").ToLower()  =="group"?GetQueryString<string>("divGRP_BC", ""):""));
        aInsertParams.Add(new DBParam("@GRP_SC", GetQueryString<string>("divGRP_TYPE", "").ToLower() == "group" ? GetQueryString<string>("divGRP_SC", "") : ""));
		aInsertParams.Add(new DBParam("@GRP_ORDER", GetQueryString<string>("txtGRP_ORDER", "")));
		// The update date and user come from the server clock helper and the logged-in user, not
		// from the request.
		aInsertParams.Add(new DBParam("@GRP_UPDDATE", GetSysDateTime()));
        aInsertParams.Add(new DBParam("@GRP_UPDUSER", UserInfo.GetCurrent().login_UserId));
		//--- 登録実行
        if (!db.ExecuteSQL(sSqlInsert, aInsertParams.ToArray()))
        {
			// A false result with no exception is not treated as failure, so the success message
			// is still returned.
			if(db.Exception != null){
				throw new Exception(db.Exception.Message);
			}
		}
        return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgInfo, GetQueryString<string>("divGRP_SYSTYPE", "") + GetQueryString<string>("txtGRP_ID", ""), "@l10n_Common.insertSuccess@");
       }catch(Exception ExtException){
		   //--- 【SYS】990290 登録処理で異常が発生しました。<br/>{0}
		   WriteErrorLog(ExtException);
           // Any exception, including one rethrown from a database error, is logged and its
           // message appended to the failure text.
           return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgError, "@l10n_Common.insertFailed@<br/>" + ExtException.Message);
		 }
	}

	/// <summary>
	/// Saves the edit dialog for the group whose original key is hidKEY. Because the key itself can
	/// change, the group row and the group ID in its program and member links are updated in one
	/// transaction. A clash with another group's key returns a warning before the transaction
	/// opens.
	/// </summary>
	private string doUpdate()
	{
		//--- DB接続情報設定
		DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
		//------------------------------------------------------------
        //  ①：重複確認
		//------------------------------------------------------------
        if ( GetQueryString<string>("divGRP_SYSTYPE", "").ToLower()+GetQueryString<string>("txtGRP_ID", "").ToLower() != GetQueryString<string>("hidKEY", "").ToLower())
        {
			// Runs only when the new key differs from hidKEY ignoring case, so keeping the key, or
			// changing only its letter case, skips the check; otherwise an existing row with the
			// new key blocks the update.
			string sSqlCount = @"
            select 
            GRP_ID 
            from SYS_GRP 
            where GRP_SYSTYPE+GRP_ID=?
            ";
			DBParams aCountParams = new DBParams();
				aCountParams.Add(new DBParam("@KEY", GetQueryString<string>("divGRP_SYSTYPE", "")+GetQueryString<string>("txtGRP_ID", "")));
			if (db.Query(sSqlCount, aCountParams.ToArray()))
			{
				//--- 警告
				return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgWarn, "&lt;@l10n_System_mnt_04.GRP_SYSTYPE@+@l10n_System_mnt_04.GRP_ID@&gt; @l10n_Common.duplicate@");
			}
		}
		//------------------------------------------------------------
		//  ②：データを更新情報
		//------------------------------------------------------------
		try{
             //トランザクション開始
            db.BeginTrans();

            #region マスタ更新処理開始
            //--- SQL構文
            string sSqlUpdate = @"
            update SYS_GRP set  
            GRP_SYSTYPE=? , GRP_ID=? , GRP_NAME=? , GRP_TYPE=? , GRP_BC=? , 
            GRP_SC=? , GRP_ORDER=? , GRP_UPDDATE=? , GRP_UPDUSER=? 
            where  GRP_SYSTYPE + GRP_ID=? 
            ";
            //--- パラメータ設定
            DBParams aUpdateParams = new DBParams();
            // Parameters follow the nine set placeholders, then the old key for the where clause;
            // BC and SC are cleared unless the type is "group", as in doInsert.
            aUpdateParams.Add(new DBParam("@GRP_SYSTYPE", GetQueryString<string>("divGRP_SYSTYPE", "")));
            aUpdateParams.Add(new DBParam("@GRP_ID", GetQueryString<string>("txtGRP_ID", "")));
            aUpdateParams.Add(new DBParam("@GRP_NAME", GetQueryString<string>("txtGRP_NAME", "")));
            aUpdateParams.Add(new DBParam("@GRP_TYPE", GetQueryString<string>("divGRP_TYPE", "")));
            aUpdateParams.Add(new DBParam("@GRP_BC", GetQueryString<string>("divGRP_TYPE", "").ToLower() == "group" ? GetQueryString<string>("divGRP_BC", "") : ""));
            aUpdateParams.Add(new DBParam("@GRP_SC", GetQueryString<string>("divGRP_TYPE", "").ToLower() == "group" ? GetQueryString<string>("divGRP_SC", "") : ""));
            aUpdateParams.Add(new DBParam("@GRP_ORDER", GetQueryString<string>("txtGRP_ORDER", "")));
            aUpdateParams.Add(new DBParam("@GRP_UPDDATE", GetSysDateTime()));
            aUpdateParams.Add(new DBParam("@GRP_UPDUSER", UserInfo.GetCurrent().login_UserId));
            aUpdateParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
            //--- 更新実行
            if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
            {
                // A false result with no exception lets the transaction carry on to the link
                // tables.
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }
            #endregion　マスタ更新処理終了

            #region 権限マスタ（SYS_PGMGRP）更新
            //--- SQL構文
			sSqlUpdate = @"
            update SYS_PGMGRP set  
            PG_GRPID=?
            where  PG_SYSTYPE + PG_GRPID=? 
            ";
			// Program links move to the new group ID and are still found by the old key; only
			// PG_GRPID is set in these rows.
			aUpdateParams = new DBParams();
			aUpdateParams.Add(new DBParam("@PG_GRPID", GetQueryString<string>("txtGRP_ID", "")));
			aUpdateParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
			//--- 更新実行
			if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
			{
				if(db.Exception != null){
					throw new Exception(db.Exception.Message);
				}
			}
            #endregion　権限マスタ更新処理終了

            #region 従業者グループマスタ（SYS_GRPUSER）更新
            //--- SQL構文
			sSqlUpdate = @"
            update SYS_GRPUSER set  
            GU_GRPID=?
            where  GU_SYSTYPE + GU_GRPID=? 
            ";
			// Member links move the same way and must match the same old key, so hidKEY is bound
			// again.
			aUpdateParams = new DBParams();
			aUpdateParams.Add(new DBParam("@GU_GRPID", GetQueryString<string>("txtGRP_ID", "")));
			aUpdateParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
			//--- 更新実行
			if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
			{
				if(db.Exception != null){
					throw new Exception(db.Exception.Message);
				}
			}
            #endregion　従業者グループマスタ更新処理終了

            //コミット
            db.CommitTrans();

			// The success message carries the new key.
			return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgInfo, GetQueryString<string>("divGRP_SYSTYPE", "") + GetQueryString<string>("txtGRP_ID", ""),"@l10n_Common.updateSuccess@");
		
		}catch(Exception ExtException){
            // A failure in any of the three statements rolls all of them back, so the group row
            // and its links keep their old IDs together.
            db.RollbackTrans();
			//--- 【SYS】990290 更新処理で異常が発生しました。<br/>{0}
			WriteErrorLog(ExtException);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgError, "@l10n_Common.updateFailed@<br/>" + ExtException.Message);
		}
	}

	/// <summary>
	/// Removes the group with key hidKEY together with its program and member links by sending
	/// three statements in one command text; each "?" gets its own copy of the key.
	/// </summary>
	private string doDelete()
	{
		//--- DB接続情報設定
		DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));

		try{

        //--- SQL構文
			string sSqlDelete = @"
            delete from SYS_GRP
            where GRP_SYSTYPE + GRP_ID=?; 
            delete from SYS_PGMGRP
            where PG_SYSTYPE + PG_GRPID=?;
            delete from SYS_GRPUSER
            where GU_SYSTYPE + GU_GRPID=?;
            ";
			DBParams aDeleteParams = new DBParams();
			aDeleteParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
			aDeleteParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
			aDeleteParams.Add(new DBParam("@KEY", GetQueryString<string>("hidKEY", "")));
			//--- 更新実行
			if (!db.ExecuteSQL(sSqlDelete, aDeleteParams.ToArray()))
			{
				// As elsewhere, a false result counts as failure only when the database reported
				// an exception.
				if(db.Exception != null){
					throw new Exception(db.Exception.Message);
				}
			}
			return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgInfo, "@l10n_Common.deleteSuccess@");
		}catch(Exception ExtException){
			//--- 990280 delete failure
			WriteErrorLog(ExtException);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgError, "@l10n_Common.deleteFailed@<br/>" + ExtException.Message);
		}
	}

    /// <summary>
    /// メニューテーブル情報取得
    /// </summary>
    private DataTable GetMenuTable(string sRoot)
    {
        // Loads one level of the program menu: top-level entries or the children of the given
        // program ID. Only entries flagged in-menu and enabled are read, sorted by PGM_ORDER.
        // Returns null when the query result is false without an exception, and throws when an
        // exception was reported.
        var dataTable = new DataTable();
        var aParams = new DBParams();
        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        StringBuilder sbSql = new StringBuilder();
        sbSql.Append(" select ");
        sbSql.Append(" PGM_ID, PGM_NAME, PGM_URL, PGM_SITEMAPURL, PGM_OPEN, PGM_ORDER ");
        sbSql.Append(" from SYS_PGM A");
        // The comparison ignores case, so "Root" also selects the top level.
        if (sRoot.ToLower() == "root")
        {
            // Top level means no parent, an empty parent, or an entry that names itself as its
            // parent.
            sbSql.Append(" where (PGM_PARENT='' or PGM_PARENT is null or PGM_PARENT is NULL or PGM_ID=PGM_PARENT)");
        }
        else
        {
            // Children exclude self-parented rows, so a top-level entry pointing to itself is not
            // listed again as its own child and RenderNode does not recurse into it forever.
            sbSql.Append(" where PGM_PARENT=? and PGM_ID<>PGM_PARENT");
            aParams.Add(new DBParam("@PGM_PARENT", sRoot));
        }
        sbSql.Append(" and PGM_INMENU='y'");
        sbSql.Append(" and PGM_ENABLED='y'");
        // Entries still marked as testing appear only when client debug mode is on; otherwise
        // PGM_TESTING must be "0".
        sbSql.Append(ProjSettings.ClientDebugMode ? "" : " and PGM_TESTING='0'");
        sbSql.Append(" order by PGM_ORDER");

        // With no parameters, null is passed instead of an empty array.
        if (!db.Query(ref dataTable, sbSql.ToString(), aParams.Count > 0 ? aParams.ToArray() : null))
        {
            if (db.Exception != null)
            {
                throw new Exception(db.Exception.Message);
            }
            //--- 権限情報データ無し
            return null;
        }
        return dataTable;
    }

    /// <summary>
    /// 文字列生成
    /// </summary>
    private string RenderNode(System.Data.DataTable dt)
    {
        // Turns one menu level into a JSON array of objects with ID, NAME, URL, SITEMAPURL, OPEN
        // and CHILDREN, the last filled by calling GetMenuTable and RenderNode again for that
        // entry. A null table gives "[]", and an empty table joins to "[]" as well, so a leaf ends
        // the recursion either way.
        var stringBuilder = new StringBuilder();
        if (dt != null)
        {
            stringBuilder.Append("[");
            // Recursion: each item queries its own children, one database call per node. The JSON
            // is hand-built with single quotes, and the values are escaped for them.
            stringBuilder.Append(string.Join(",",dt.Select("", "PGM_ORDER").Select(dr =>
            {
                var res = new StringBuilder();
                res.Append("{");
                res.Append("'ID':'" + BuildControl.Escape(dr["PGM_ID"].ToString()) + "',");
                res.Append("'NAME':'" + BuildControl.Escape(dr["PGM_NAME"].ToString()) + "',");
                res.Append("'URL':'" + BuildControl.Escape(ProjSettings.ResoveURL(dr["PGM_URL"].ToString())) + "',");
                res.Append("'SITEMAPURL':'" + BuildControl.Escape(ProjSettings.ResoveURL(dr["PGM_SITEMAPURL"].ToString())) + "',");
                res.Append("'OPEN':'" + BuildControl.Escape(dr["PGM_OPEN"].ToString()) + "',");
                DataTable childrenDt = GetMenuTable(dr["PGM_ID"].ToString());
                res.Append("'CHILDREN':" + RenderNode(childrenDt));
                res.Append("}");
                return res.ToString();
            })));
            stringBuilder.Append("]");
        }
        else
        {
            stringBuilder.Append("[]");
        }
        return stringBuilder.ToString();
    }

    /// <summary>
    /// セットメニュー情報
    /// </summary>
    private string doSetAuthority()
    {
        // Replaces the program list of one group: deletes all its SYS_PGMGRP rows, then inserts
        // one row per ID in PG_PGMID, in one transaction, so a failure leaves the old list in
        // place.
        string sSysType = GetQueryString<string>("PG_SYSTYPE", "");
        string sGrpId = GetQueryString<string>("PG_GRPID", "");
        // PG_PGMID holds program IDs separated by "|"; for example "P1|P2|" inserts P1 and P2, and
        // an empty value leaves the group with no programs.
        string sPgmIds = GetQueryString<string>("PG_PGMID", "");

        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        try
        {
            //トランザクション開始
            db.BeginTrans();

            //削除処理
            string sSqlUpdate = @"
            delete from SYS_PGMGRP
            where PG_SYSTYPE=? 
            and PG_GRPID=?
            ";
            DBParams aUpdateParams = new DBParams();
            aUpdateParams.Add(new DBParam("@PG_SYSTYPE", sSysType));
            aUpdateParams.Add(new DBParam("@PG_GRPID", sGrpId));
            if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }

            //SQL
            sSqlUpdate = @"
            insert into SYS_PGMGRP (
            PG_SYSTYPE, PG_PGMID, PG_GRPID, PG_UPDDATE, PG_UPDUSER
            ) values (
            ?,?,?,?,?
            ) 
            ";

            //更新処理
            foreach (string sPgmId in sPgmIds.Split('|'))
            {
                // Skips the empty pieces that a leading, trailing or doubled "|" produces.
                if (sPgmId != "")
                {
                    // A fresh parameter list for each row keeps every insert at exactly five
                    // values.
                    aUpdateParams = new DBParams();
                    aUpdateParams.Add(new DBParam("@PG_SYSTYPE", sSysType));
                    aUpdateParams.Add(new DBParam("@PG_PGMID", sPgmId));
                    aUpdateParams.Add(new DBParam("@PG_GRPID", sGrpId));
                    aUpdateParams.Add(new DBParam("@PG_UPDDATE", GetSysDateTime()));
                    aUpdateParams.Add(new DBParam("@PG_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    //--- 更新実行
                    if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
                    {
                        if (db.Exception != null)
                        {
                            throw new Exception(db.Exception.Message);
                        }
                    }
                }
            }

            //コミット
            db.CommitTrans();

            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgInfo, "@l10n_Common.saveSuccess@");

        }
        catch (Exception ExtException)
        {
            // Rolling back restores the deleted rows when any insert fails.
            db.RollbackTrans();
            WriteErrorLog(ExtException);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgError, "@l10n_Common.saveFailed@<br/>" + ExtException.Message);
        }
    }

    /// <summary>
	/// メニュー情報取得
 	/// </summary>
	private string authorityJSon(string sValue)
	{
        //--- 戻り値
        string sReturnValue = "";
        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        // Returns the program IDs linked to the group key in value, for the menu dialog; an empty
        // string when the query result is false.
        DataTable dtDetail = null;
        //--- SQL構文
        StringBuilder strSqlDetail = new StringBuilder();
        DBParams aDetailParams = new DBParams();
        strSqlDetail.Append(" \r\n");
        strSqlDetail.Append("        select \r\n");
        strSqlDetail.Append("        PG_PGMID\r\n");
        strSqlDetail.Append("        from SYS_PGMGRP\r\n");
        strSqlDetail.Append("        where PG_SYSTYPE+PG_GRPID=?\r\n");
        strSqlDetail.Append("        ");
        aDetailParams.Add(new DBParam("@KEY", sValue));
        dtDetail = new DataTable();
        //--- SQL構文の実行
        if (db.Query(ref dtDetail, strSqlDetail.ToString(), aDetailParams.ToArray()))
        {
            sReturnValue = BaseClass.Convert.ConvDtToJSon(dtDetail, false);
        }
        return sReturnValue;
	}

    /// <summary>
    /// メンバー情報取得
    /// </summary>
    private string editMemberJSon(string sValue)
    {
        //--- 戻り値
        string sReturnValue = "";
        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        // Same member list as the queryLoad select, but unpaged: every member of the group key in
        // value with its name, or an empty string when the query result is false.
        DataTable dtDetail = null;
        //--- SQL構文
        StringBuilder strSqlDetail = new StringBuilder();
        DBParams aDetailParams = new DBParams();
        strSqlDetail.Append(" \r\n");
        strSqlDetail.Append("        select \r\n");
        strSqlDetail.Append("        UB_NAME as [NAME],\r\n");
        strSqlDetail.Append("        GU_USERID as [ID]\r\n");
        strSqlDetail.Append("        from SYS_GRPUSER\r\n");
        strSqlDetail.Append("        left join SYS_USERBASE on UB_USERID=GU_USERID\r\n");
        strSqlDetail.Append("        where GU_SYSTYPE+GU_GRPID=?\r\n");
        strSqlDetail.Append("        ");
        aDetailParams.Add(new DBParam("@KEY", sValue));
        dtDetail = new DataTable();
        //--- SQL構文の実行
        if (db.Query(ref dtDetail, strSqlDetail.ToString(), aDetailParams.ToArray()))
        {
            sReturnValue = BaseClass.Convert.ConvDtToJSon(dtDetail, false);
        }
        return sReturnValue;
    }

    /// <summary>
    /// ダイアログメンバー情報更新
    /// </summary>
    private string doEditMember()
    {
        // Replaces the member list of one group the same way doSetAuthority replaces its programs:
        // deletes all SYS_GRPUSER rows for the system type and group, then inserts each
        // "|"-separated user ID from GU_USERID, inside one transaction.
        string sSysType = GetQueryString<string>("GU_SYSTYPE", "");
        string sGrpId = GetQueryString<string>("GU_GRPID", "");
        string sUserIds = GetQueryString<string>("GU_USERID", "");

        //--- DB接続情報設定
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.MainDsn));
        try
        {
            //トランザクション開始
            db.BeginTrans();
            //削除処理
            string sSqlUpdate = @"
            delete from SYS_GRPUSER
            where GU_SYSTYPE=? 
            and GU_GRPID=?
            ";
            // The delete matches system type and group ID as separate columns rather than as one
            // concatenated key.
            DBParams aUpdateParams = new DBParams();
            aUpdateParams.Add(new DBParam("@GU_SYSTYPE", sSysType));
            aUpdateParams.Add(new DBParam("@GU_GRPID", sGrpId));
            if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
            {
                if (db.Exception != null)
                {
                    throw new Exception(db.Exception.Message);
                }
            }

            //SQL
            sSqlUpdate = @"
            insert into SYS_GRPUSER (
            GU_SYSTYPE, GU_GRPID, GU_USERID, GU_UPDDATE, GU_UPDUSER
            ) values (
            ?,?,?,?,?
            ) 
            ";

            //更新処理
            foreach (string sUserId in sUserIds.Split('|'))
            {
                // Empty pieces from the split are skipped; for "u1|u2" two rows are inserted.
                if (sUserId != "")
                {
                    aUpdateParams = new DBParams();
                    aUpdateParams.Add(new DBParam("@GU_SYSTYPE", sSysType));
                    aUpdateParams.Add(new DBParam("@GU_GRPID", sGrpId));
                    aUpdateParams.Add(new DBParam("@GU_USERID", sUserId));
                    aUpdateParams.Add(new DBParam("@GU_UPDDATE", GetSysDateTime()));
                    aUpdateParams.Add(new DBParam("@GU_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    //--- 更新実行
                    if (!db.ExecuteSQL(sSqlUpdate, aUpdateParams.ToArray()))
                    {
                        if (db.Exception != null)
                        {
                            throw new Exception(db.Exception.Message);
                        }
                    }
                }
            }

            //コミット
            db.CommitTrans();

            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgInfo, "@l10n_Common.saveSuccess@");

        }
        catch (Exception ExtException)
        {
            // Rolling back also undoes the delete, so the old members stay when an insert fails.
            db.RollbackTrans();
            WriteErrorLog(ExtException);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.MsgError, "@l10n_Common.saveFailed@<br/>" + ExtException.Message);
        }
    }
    #endregion ボタンイベント

}
