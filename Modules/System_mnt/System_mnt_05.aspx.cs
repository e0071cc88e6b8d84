/*
 * Serves a user maintenance screen. Page_Load reads all request values through GetRequestValue and
 * then branches on the action value: JSON for the paged grid and its count, JSON for one user's
 * detail, insert, update and delete of user, profile, group and doctor data, and photo upload and
 * download. Each action branch writes its reply and calls Response.End, which stops the request
 * there, so only a request with no matching action reaches the first-load block that fills the
 * grid and dropdown attributes. Session["preview"] is the shared photo state: null keeps the
 * photo, the string "remove" blanks it, and a byte array is a new image.
 */
using System;
using System.Data;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Drawing;
using BaseClass.Data;

[ProgramAttribute("01-03-05")]
public partial class Modules_System_mnt_System_mnt_05 : ProjBasePage
{
    /// <summary>
    /// Action, page size and page index as raw query text; size and index are parsed only by the
    /// loadJSon branch of listJSon.
    /// </summary>
    private String m_Action;
    private String m_Size;
    private String m_Index;

    /// <summary>
    /// m_USERID selects the photo for photosrc, m_UB_USERID and m_UB_NAME are the search texts that
    /// strInnerSql turns into optional LIKE filters, and m_Value is the userid@systype key for
    /// detailJSon.
    /// </summary>
    private String m_USERID;
    private String m_UB_USERID;
    private String m_UB_NAME;
    private String m_Value;

    /// <summary>
    /// The order clause and column list are spliced into SQL text in listJSon, so GetRequestValue
    /// replaces any value that fails its pattern with the default; m_KeyGridColumn is the form
    /// derived from the column list for the grid's column attribute.
    /// </summary>
    private String m_KeyORDER;
    private String m_KeyCOLUMN;
    private String m_KeyGridColumn;

    /// <summary>
    /// Page_Load calls this first, so every later branch reads the same values.
    /// </summary>
    private void GetRequestValue()
    {
        m_USERID = GetQueryString("userid", "");
        m_UB_USERID = GetQueryString("qryUB_USERID", "");
        m_UB_NAME = GetQueryString("qryUB_NAME", "");

        m_KeyORDER = GetQueryString("order", " order by [UB_USERID] ", true);
        // Accepts only 'order by' followed by one or more comma-separated word names. Each name
        // may be bracketed and may be followed by asc or desc, and case is ignored. For example '
        // order by [UB_NAME] desc, UB_USERID ' passes. Text holding a semicolon, parenthesis or
        // quote fails and falls back to the default order.
        if (!Regex.IsMatch(m_KeyORDER, @"^\s*order\s+by\s+\[?\w+\]?(\s+(asc|desc))?(\s*,\s*\[?\w+\]?(\s+(asc|desc))?)*\s*$", RegexOptions.IgnoreCase))
            m_KeyORDER = " order by [UB_USERID] ";
        m_KeyCOLUMN = GetQueryString("column", "[UB_USERID],[UB_NAME],[UPF_TITLE],[UB_ROLE],[UB_GROUP],[UB_TEAM],[function]", true);
        // The same rule applies to the column list: comma-separated word names, each optionally in
        // brackets, with no other characters. The names must be ones the inner select of
        // strInnerSql produces, because listJSon selects them from that result.
        if (!Regex.IsMatch(m_KeyCOLUMN, @"^\s*\[?\w+\]?(\s*,\s*\[?\w+\]?)*\s*$"))
            m_KeyCOLUMN = "[UB_USERID],[UB_NAME],[UPF_TITLE],[UB_ROLE],[UB_GROUP],[UB_TEAM],[function]";
        // FilterL10nColumn is given the checked column list and the l10n_System_mnt_05 key. Its
        // result is what the grid receives, while listJSon still selects m_KeyCOLUMN.
        m_KeyGridColumn = FilterL10nColumn(m_KeyCOLUMN, "l10n_System_mnt_05");

        m_Action = GetQueryString("action", "");
        m_Size = GetQueryString("size", "");
        m_Index = GetQueryString("index", "");
        m_Value = GetQueryString("value", "");
    }
    /// <summary>
    /// A postback with an unknown or empty action falls through every branch to the IsPostBack
    /// check, which then skips the first-load setup.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        GetRequestValue();

        // Both grid actions share listJSon, which picks the paged row query or the total count
        // from the same action value.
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
        else if (m_Action == "preview")
        {
            // The upload is read by field name, so the form must post the file as
            // fileSingleUpload. If it is absent, oFile is null and the next line throws.
            HttpPostedFile oFile = Request.Files["fileSingleUpload"];

            // Splitting on backslash keeps only the last path segment. For C:\pics\a.PNG the name
            // is a.PNG, and sExt becomes .png after lowercasing. A name with no dot yields an
            // empty extension and the "wrong type" reply.
            String[] PathSplit = oFile.FileName.Split('\\');
            String fName = PathSplit[PathSplit.Length - 1];
            String sExt = fName.LastIndexOf('.') >= 0 ? fName.Substring(fName.LastIndexOf('.')).ToLower() : "";

            switch (sExt)
            {
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".gif":
                case ".bmp":
                    MemoryStream compressedImageMs;
                    // The upload is decoded, sized through GetImgWidthHeight with the value 1000,
                    // and re-encoded by compressImage with the value 50. The decoded image is
                    // disposed before the bytes are kept.
                    var image = System.Drawing.Image.FromStream(oFile.InputStream, false, false);
                    int imgWidth = 0, imgHeight = 0;
                    FileManager.GetImgWidthHeight(ref image, 1000, ref imgWidth, ref imgHeight);
                    compressedImageMs = FileManager.compressImage(ref image, imgWidth, imgHeight, 50);
                    image.Dispose();

                    // Only the compressed bytes are kept, so the stream can be closed at once.
                    // previewsrc serves these bytes, and the next doInsert or doUpdate writes them
                    // to UPF_PHOTO.
                    Session["preview"] = compressedImageMs.ToArray();
                    compressedImageMs.Close();
                    compressedImageMs.Dispose();

                    Response.Clear();
                    Response.Write("success");
                    Response.End();
                    break;
                default:
                    Response.Clear();
                    Response.Write("wrong type");
                    Response.End();
                    break;
            }
        }
        else if (m_Action == "previewsrc")
        {
            // Serves the bytes from the last preview upload as a download named preview.jpg. The
            // casts expect a byte array, so a session holding null or the remove marker makes them
            // fail.
            Response.Clear();
            Response.ClearHeaders();
            Response.Buffer = true;
            Response.ContentType = "application/octet-stream";
            Response.AddHeader("Content-Disposition", "attachment; filename=" + Server.UrlEncode("preview.jpg"));
            Response.AddHeader("Content-Length", ((Byte[])Session["preview"]).Length.ToString());
            Response.BinaryWrite((Byte[])Session["preview"]);
            Response.End();
        }
        else if (m_Action == "photosrc")
        {
            Response.Clear();
            Response.ClearHeaders();
            Response.Buffer = true;
            Response.ContentType = "application/octet-stream";
            Response.AddHeader("Content-Disposition", "attachment; filename=" + Server.UrlEncode("preview.jpg"));

            DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());

            String sSQL = "";
            sSQL += " select ";
            sSQL += " UPF_PHOTO";
            sSQL += " from SYS_USERPROFILE ";
            sSQL += " where UPF_USERID=? ";
            DBParams aParamSearch = new DBParams();
            aParamSearch.Add(new DBParam("@UPF_USERID", m_USERID));
            // The UTF-8 bytes of a single space are passed to QueryFld as its fallback value, so
            // the download can be one byte long.
            Byte[] data = oDB.QueryFld<Byte[]>(sSQL, aParamSearch.ToArray(), Encoding.UTF8.GetBytes(" "));

            Response.AddHeader("Content-Length", data.Length.ToString());
            Response.BinaryWrite(data);
            Response.End();
        }
        else if (m_Action == "ClearPhoto")
        {
            Response.Clear();
            // Sets the marker that makes the next doInsert or doUpdate write a one-byte blank
            // photo instead of keeping the old one. Nothing is written to the response.
            this.Session["preview"] = "remove";
            Response.End();
        }

        if (IsPostBack == false)
        {
            // A first load drops any photo left in the session by an earlier edit, so a later
            // insert or update stores no stale image.
            this.Session["preview"] = null;

            // The grid element receives as attributes its data URL, the encoded column and order
            // pair from sParams, the derived column list and the placeholder image path.
            this.System_mnt_05.Attributes["url"] = GetPageUrl();
            this.System_mnt_05.Attributes["params"] = sParams();
            this.System_mnt_05.Attributes["column"] = m_KeyGridColumn;
            this.System_mnt_05.Attributes["nophoto"] = ProjSettings.ResoveURL("Data/Images/nophoto.jpg");

            var oBuildControl = new BuildControl();

            //下拉選單
            divUPF_TITLE.Attributes["source"] = oBuildControl.ArrayObjectFilter("l10n_Word_SYS", "SYS", "UserTitle");
            divUPF_TITLE.Attributes["firstempty"] = "true";

            // The system type list is fixed to the login's own type and disabled. That type is the
            // same one used for the role, group and team lists below and for the group lookup in
            // listJSon.
            divUB_SYSTYPE.Attributes["source"] = oBuildControl.ArrayObjectFilter(oBuildControl.GetSysType());
            divUB_SYSTYPE.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            divUB_SYSTYPE.Disabled = true;

            // dtHospital returns value, text and order rows from SYS_GRP for the login type, with
            // one call per group type.
            divUB_ROLE.Attributes["source"] = oBuildControl.ArrayObjectFilter(dtHospital(UserInfo.GetCurrent().login_SysType, "role"));
            divUB_ROLE.Attributes["firstempty"] = "true";

            divUB_GROUP.Attributes["source"] = oBuildControl.ArrayObjectFilter(dtHospital(UserInfo.GetCurrent().login_SysType, "group"));
            divUB_GROUP.Attributes["firstempty"] = "true";

            divTEAM.Attributes["source"] = oBuildControl.ArrayObjectFilter(dtHospital(UserInfo.GetCurrent().login_SysType, "team"));
            divTEAM.Attributes["firstempty"] = "true";
        }
    }

    /// <summary>
    /// Builds the grid JSON for loadJSon or the total row count for countJSon. Both wrap the same
    /// strInnerSql select, so the search filters stay identical between a page of rows and the
    /// count. Any other action returns an empty string.
    /// </summary>
    private String listJSon(String sAction, String sSize, String sIndex)
    {
        String sResult = "";
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        switch (sAction)
        {
            case "loadJSon":
                // Rows are numbered from 1 and the page index from 0. With size 20 and index 2 the
                // start is 40, and the query keeps ROWNUM 41 through 60. An empty or non-numeric
                // size or index makes Int32.Parse throw.
                int iStartSN = Int32.Parse(sSize) * Int32.Parse(sIndex);

                System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
                DBParams aParamSearch = new DBParams();
                // ROW_NUMBER is computed over the checked order clause, then the outer select
                // keeps ROWNUM and the checked columns. Every name in m_KeyCOLUMN and m_KeyORDER
                // must therefore exist in the inner select.
                sbSQL.Append(" select ROWNUM," + m_KeyCOLUMN + " from (");
                sbSQL.Append(" 	select  ");
                sbSQL.Append(" 	ROW_NUMBER() over (" + m_KeyORDER + ") as ROWNUM,*  ");
                sbSQL.Append(" 	from(");
                sbSQL.Append(strInnerSql(sAction, ref aParamSearch));
                sbSQL.Append(" 	) as LoadJSon_Inner");
                sbSQL.Append(" ) as LoadJSon_Outer");
                // Placeholders bind by position. The four search values added inside strInnerSql
                // come first in the text, so the two ROWNUM bounds are added after that call,
                // lower bound first.
                sbSQL.Append(" where ROWNUM>=? ");
                sbSQL.Append(" and ROWNUM<?");

                aParamSearch.Add(new DBParam("@ROWNUM", iStartSN + 1));
                aParamSearch.Add(new DBParam("@ROWNUM", iStartSN + 1 + Int32.Parse(sSize)));
                DataTable oTable = new DataTable();
                // A false result becomes the no-data token, or the driver's error message when one
                // exists. The break then skips the group lookup and returns that plain string
                // instead of JSON.
                if (oDB.Query(ref oTable, sbSQL.ToString(), aParamSearch.ToArray()) == false)
                {
                    sResult = "{l10n_Common.noDataFound}";
                    if (oDB.Exception != null)
                    {
                        sResult = oDB.Exception.Message;
                    }
                    break;
                }

                sbSQL = new System.Text.StringBuilder();
                aParamSearch = new DBParams();

                // Loads every group membership for the login's system type once, with names and
                // types. The per-row lookups below then filter in memory instead of querying once
                // per user.
                sbSQL.Append(@" 
                    select 
                    GRP_NAME,GRP_TYPE,GU_USERID
                    from SYS_GRPUSER
                    left join SYS_GRP on GRP_SYSTYPE+GRP_ID=GU_SYSTYPE+GU_GRPID
                    where GU_SYSTYPE=? 
                    ");

                aParamSearch.Add(new DBParam("@GU_SYSTYPE", UserInfo.GetCurrent().login_SysType));
                var dtGroup = new DataTable();
                oDB.GetDataTable(ref dtGroup, sbSQL.ToString(), aParamSearch.ToArray());

                //string字串最大長度
                oTable.Columns["UB_ROLE"].MaxLength = 20;
                oTable.Columns["UB_GROUP"].MaxLength = 20;
                oTable.Columns["UB_TEAM"].MaxLength = 50;
                // These three columns come from empty literals in the inner select, so their
                // schema may not accept the joined names. The limits of 20, 20 and 50 and the
                // cleared ReadOnly flag let the loop write them; a joined text longer than its
                // limit throws.
                oTable.Columns["UB_ROLE"].ReadOnly = false;
                oTable.Columns["UB_GROUP"].ReadOnly = false;
                oTable.Columns["UB_TEAM"].ReadOnly = false;

                foreach (DataRow rRow in oTable.Rows)
                {
                    // Takes the text before any '|||' and doubles single quotes, so the id stays
                    // one quoted literal inside the Select filter; for example a'b becomes a''b.
                    var UB_USERID = rRow["UB_USERID"].ToString().Split(new string[] { "|||" }, StringSplitOptions.None)[0].Replace("'", "''");
                    // Each column gets the comma-joined group names of its type for this user. Two
                    // role rows named A and B give 'A,B'; no rows give an empty string.
                    rRow["UB_ROLE"] = string.Join(",", Array.ConvertAll(dtGroup.Select("GU_USERID='" + UB_USERID + "' and GRP_TYPE='role'"), drGroup => drGroup["GRP_NAME"].ToString()));
                    rRow["UB_GROUP"] = string.Join(",", Array.ConvertAll(dtGroup.Select("GU_USERID='" + UB_USERID + "' and GRP_TYPE='group'"), drGroup => drGroup["GRP_NAME"].ToString()));
                    rRow["UB_TEAM"] = string.Join(",", Array.ConvertAll(dtGroup.Select("GU_USERID='" + UB_USERID + "' and GRP_TYPE='team'"), drGroup => drGroup["GRP_NAME"].ToString()));
                }

                sResult = BaseClass.Convert.ConvDtToJSon(oTable);
                break;
            case "countJSon":
                // Fresh parameters are used because the count query holds only the four search
                // placeholders from strInnerSql.
                aParamSearch = new DBParams();

                sbSQL = new System.Text.StringBuilder();
                sbSQL.Append(" select ");
                sbSQL.Append(" count(*)");
                sbSQL.Append(" from (");
                sbSQL.Append(strInnerSql(sAction, ref aParamSearch));
                sbSQL.Append(" ) as CountJSon");
                // The count is returned as text, with '0' as the fallback value.
                sResult = oDB.QueryFld<String>(sbSQL.ToString(), aParamSearch.ToArray(), "0");
                break;
        }


        return sResult;
    }

    /// <summary>
    /// Returns the select shared by both grid actions and appends its four search parameters to
    /// aParams. Callers must therefore add any later placeholders after calling it.
    /// </summary>
    private String strInnerSql(String sAction, ref DBParams aParams)
    {
        System.Text.StringBuilder strSQL = new System.Text.StringBuilder();

        switch (sAction)
        {
            // The function column packs the edit label and the user id as label|||id. The three
            // group columns are empty placeholders that listJSon fills afterwards.
            case "loadJSon":
                strSQL.Append(@" 
                select 
                UB_USERID as [UB_USERID],
                concat('{l10n_Common.edit}', '|||',UB_USERID) as [function],
                UB_NAME as [UB_NAME],
                UPF_TITLE as [UPF_TITLE],
                '' as [UB_ROLE],
                '' as [UB_GROUP],
                '' as [UB_TEAM]
                ");
                break;
            case "countJSon":
                strSQL.Append(@" 
                select 
                UB_USERID
                ");
                break;
        }

        // Each filter is skipped when its search text is empty; otherwise the text matches
        // anywhere in the field, so 'ad' becomes '%ad%'. Each value is added twice, because each
        // filter has two placeholders: the raw text for the empty test, then the wrapped pattern.
        strSQL.Append(@"
        from SYS_USERBASE
        left join SYS_USERPROFILE on UPF_USERID=UB_USERID
        where (?='' or UB_USERID like ?)
        and (?='' or UB_NAME like ?)
        ");
        aParams.Add(new DBParam("@UB_USERID", m_UB_USERID));
        aParams.Add(new DBParam("@UB_USERID", "%" + m_UB_USERID + "%"));
        aParams.Add(new DBParam("@UB_NAME", m_UB_NAME));
        aParams.Add(new DBParam("@UB_NAME", "%" + m_UB_NAME + "%"));


        return strSQL.ToString();
    }

    /// <summary>
    /// Builds a small JSON object holding the checked column list and order clause for the grid's
    /// params attribute. Both values pass through the page's UrlEncode before being quoted.
    /// </summary>
    private String sParams()
    {
        System.Text.StringBuilder sbRes = new System.Text.StringBuilder();
        sbRes.Append("{");

        sbRes.Append("\"column\": \"" + UrlEncode(m_KeyCOLUMN) + "\",");
        sbRes.Append("\"order\": \"" + UrlEncode(m_KeyORDER) + "\"");

        sbRes.Append("}");
        return sbRes.ToString();
    }

    /// <summary>
    /// Returns one user as JSON for the edit form. sValue has the form userid@systype, as in
    /// u01@H1: the group query matches the whole key, and the user query uses only u01, the part
    /// before the first '@'. The session photo is reset, so a preview from an earlier edit is not
    /// saved with this user.
    /// </summary>
    private string detailJSon(string sValue)
    {
        this.Session["preview"] = null;

        String sResult = "";
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
        DBParams aParams = new DBParams();
        
        // Memberships are matched on user id, '@' and system type joined together, so the key must
        // have exactly that shape.
        strSQL.Append(@" 
        select 
        GRP_ID,GRP_TYPE
        from SYS_GRPUSER
        left join SYS_GRP on GRP_SYSTYPE+GRP_ID=GU_SYSTYPE+GU_GRPID
        where GU_USERID+'@'+GU_SYSTYPE=? 
        ");
        aParams.Add(new DBParam("@KEY", sValue));
        var dtGroup = new DataTable();
        oDB.GetDataTable(ref dtGroup, strSQL.ToString(), aParams.ToArray());

        strSQL = new System.Text.StringBuilder();
        aParams = new DBParams();

        strSQL.Append(@" 
        select 
        UB_USERID as [KEY],
        UB_USERID, UB_PWD, UB_NAME, UB_STARTDATE, UB_ENDDATE, 
        UPF_DOCTORID, UPF_TITLE
        from SYS_USERBASE
        left join SYS_USERPROFILE on UB_USERID=UPF_USERID  
        where UB_USERID=? 
        ");
        aParams.Add(new DBParam("@KEY", sValue.Split('@')[0]));    //UB_USERID@SysType
        DataTable oTable = new DataTable();
        if (oDB.Query(ref oTable, strSQL.ToString(), aParams.ToArray()) == false)
        {
            sResult = "{l10n_Common.noDataFound}";
            if (oDB.Exception != null)
            {
                sResult = oDB.Exception.Message;
            }
        }
        else
        {
            // The group columns here are filled with GRP_ID values, while listJSon shows names.
            // GRP_ID is also the value column that dtHospital gives the dropdowns.
            oTable.Columns.Add("UB_ROLE");
            oTable.Columns.Add("UB_GROUP");
            oTable.Columns.Add("UB_TEAM");
            // The password is blanked in every row before conversion, so the JSON does not carry
            // the stored value. doUpdate then treats an empty password as no change.
            oTable.Columns["UB_PWD"].ReadOnly = false;

            foreach (DataRow rRow in oTable.Rows)
            {
                rRow["UB_PWD"] = "";
                // Every row gets the same lists, because dtGroup already belongs to this one key.
                rRow["UB_ROLE"] = string.Join(",", Array.ConvertAll(dtGroup.Select("GRP_TYPE='role'"), drGroup => drGroup["GRP_ID"].ToString())); 
                rRow["UB_GROUP"] = string.Join(",", Array.ConvertAll(dtGroup.Select("GRP_TYPE='group'"), drGroup => drGroup["GRP_ID"].ToString()));
                rRow["UB_TEAM"] = string.Join(",", Array.ConvertAll(dtGroup.Select("GRP_TYPE='team'"), drGroup => drGroup["GRP_ID"].ToString()));

            }

            sResult = BaseClass.Convert.ConvDtToJSon(oTable);    
        }

        return sResult;
    }

    /// <summary>
    /// Creates a user in one transaction: base row, encrypted password, profile row and optional
    /// photo, then rebuilt group memberships and, for the doctor role, the doctor data passed to
    /// synDoctor. Duplicate user and doctor ids are checked before the transaction and answered
    /// with a warning message.
    /// </summary>
    private string doInsert()
    {
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        String sSQL;
        DBParams aParams;

        sSQL = @"
        select 
        UB_USERID 
        from SYS_USERBASE 
        where UB_USERID=?
        ";
        aParams = new DBParams();
        aParams.Add(new DBParam("@KEY", GetQueryString("txtUB_USERID", "")));
        // A true result here means a row with this user id already exists.
        if (oDB.Query(sSQL, aParams.ToArray()) == true)
        {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_05.UB_USERID@&gt; @l10n_Common.duplicate@");
        }
        // The doctor id is optional, and only a non-empty one is checked for duplicates.
        if (GetQueryString("txtUPF_DOCTORID", "").Length > 0)
        {
            sSQL = @"
            select 
            UPF_DOCTORID 
            from SYS_USERPROFILE 
            where UPF_DOCTORID=?
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@KEY", GetQueryString("txtUPF_DOCTORID", "")));
            if (oDB.Query(sSQL, aParams.ToArray()) == true)
            {
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_05.UPF_DOCTORID@&gt; @l10n_Common.duplicate@");
            }
        }

        // A failing step throws, so the catch rolls back every step already run and returns the
        // error text. An ExecuteSQL that returns false with no Exception set does not throw, and
        // the remaining steps go on.
        try
        {
            oDB.BeginTrans();

            sSQL = @"
            insert into SYS_USERBASE ( 
            UB_USERID, UB_PWD, UB_NAME, UB_STARTDATE, UB_ENDDATE, 
            UB_UPDDATE, UB_UPDUSER 
            ) values (
            ?,?,?,?,?,
            ?,?
            ) ; 
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@UB_USERID", GetQueryString("txtUB_USERID", "")));
            aParams.Add(new DBParam("@UB_PWD", ""));
            aParams.Add(new DBParam("@UB_NAME", GetQueryString("txtUB_NAME", "")));
            // Slashes are removed from the dates, so input in yyyy/MM/dd form is stored as
            // yyyyMMdd.
            aParams.Add(new DBParam("@UB_STARTDATE", GetQueryString("txtUB_STARTDATE", "").Replace("/", "")));
            aParams.Add(new DBParam("@UB_ENDDATE", GetQueryString("txtUB_ENDDATE", "").Replace("/", "")));
            aParams.Add(new DBParam("@UB_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@UB_UPDUSER", UserInfo.GetCurrent().login_UserId));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            sSQL = @"
                update SYS_USERBASE set 
                UB_PWD=?, UB_UPDDATE=?, UB_UPDUSER=? 
                where UB_USERID=? ; 
                ";
            aParams = new DBParams();
            // The password is stored AES-encoded with the key from GetEncryptKey. An empty input
            // is still encoded and written here, whereas doUpdate skips an empty one.
            aParams.Add(new DBParam("@UB_PWD", Encryption.AESEncode(GetQueryString("txtUB_PWD", ""), GetEncryptKey())));
            aParams.Add(new DBParam("@UB_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@UB_UPDUSER", UserInfo.GetCurrent().login_UserId));
            aParams.Add(new DBParam("@UB_USERID", GetQueryString("txtUB_USERID", "")));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            sSQL = @"
            insert into SYS_USERPROFILE (
            UPF_USERID, UPF_DOCTORID, UPF_TITLE, UPF_UPDDATE, UPF_UPDUSER
            ) values (
            ?,?,?,?,? 
            ) ; 
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@UPF_USERID", GetQueryString("txtUB_USERID", "")));
            aParams.Add(new DBParam("@UPF_DOCTORID", GetQueryString("txtUPF_DOCTORID", "")));
            aParams.Add(new DBParam("@UPF_TITLE", GetQueryString("divUPF_TITLE", "")));
            aParams.Add(new DBParam("@UPF_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@UPF_UPDUSER", UserInfo.GetCurrent().login_UserId));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            // Writes the photo only after an upload or a removal request. The remove marker stores
            // a one-byte zero array, and any other value is cast to the uploaded bytes. The
            // session is then cleared so the same photo is not written again.
            if (this.Session["preview"] != null)
            {
                sSQL = @"
                update SYS_USERPROFILE set 
                UPF_PHOTO=?,UPF_UPDDATE=?,UPF_UPDUSER=?
                where UPF_USERID=?
                ";
                aParams = new DBParams();
                if (this.Session["preview"].ToString() == "remove")
                {                  
                    aParams.Add(new DBParam("@UPF_PHOTO", new Byte[1]));
                }
                else
                {                   
                    aParams.Add(new DBParam("@UPF_PHOTO", (Byte[])this.Session["preview"]));
                }
                aParams.Add(new DBParam("@UPF_UPDDATE", GetSysDateTime()));
                aParams.Add(new DBParam("@UPF_UPDUSER", UserInfo.GetCurrent().login_UserId));
                aParams.Add(new DBParam("@UPF_USERID", GetQueryString("txtUB_USERID", "")));
                if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
                {
                    throw new Exception(oDB.Exception.Message);
                }

                this.Session["preview"] = null;
            }
                       
            //先刪除userGroup table，再重新insert
            sSQL = "delete from SYS_GRPUSER where GU_SYSTYPE=? and GU_USERID=?";
            // Deletes this user's memberships for the posted system type first, so the inserts
            // below do not add duplicates.
            aParams = new DBParams();
            aParams.Add(new DBParam("@GU_SYSTYPE", GetQueryString("divUB_SYSTYPE", "")));
            aParams.Add(new DBParam("@GU_USERID", GetQueryString("txtUB_USERID", "")));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            sSQL = @"
            insert into SYS_GRPUSER ( 
            GU_SYSTYPE, GU_GRPID, GU_USERID, GU_UPDDATE, GU_UPDUSER 
            ) values (
            ?,?,?,?,?
            ) 
            ";
            // Role, group and team ids are joined into one comma list, and the team field may
            // itself hold several ids. For role R1, no group and teams T1,T2 the list is
            // 'R1,,T1,T2', which gives rows for R1, T1 and T2. Blank pieces are skipped; the test
            // trims, but the stored id is the piece as posted.
            string Groups = GetQueryString("divUB_ROLE", "")
                + "," + GetQueryString("divUB_GROUP", "")
                + "," + GetQueryString("hidUB_TEAM", "")                
                ;
            for (var ind = 0; ind < Groups.Split(',').Length; ind++)
            {
                if (Groups.Split(',')[ind].Trim() != "")
                {
                    aParams = new DBParams();
                    aParams.Add(new DBParam("@GU_SYSTYPE", GetQueryString("divUB_SYSTYPE", "")));
                    aParams.Add(new DBParam("@GU_GRPID", Groups.Split(',')[ind]));
                    aParams.Add(new DBParam("@GU_USERID", GetQueryString("txtUB_USERID", "")));
                    aParams.Add(new DBParam("@GU_UPDDATE", GetSysDateTime()));
                    aParams.Add(new DBParam("@GU_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
                    {
                        throw new Exception(oDB.Exception.Message);
                    }
                }
            }

            // The whole role field must equal 'doctor', ignoring case, so this runs only when that
            // role alone was chosen.
            if (GetQueryString("divUB_ROLE", "").ToLower() == "doctor")
            {
                Basic oBasic = new Basic();

                aParams = new DBParams();

                // The key is the login system type followed by the doctor id, the same
                // concatenation doDelete checks. synDoctor receives the same DB object while the
                // transaction is open.
                aParams.Add(new DBParam("@KEY", UserInfo.GetCurrent().login_SysType + GetQueryString("txtUPF_DOCTORID", "")));
                aParams.Add(new DBParam("@DR_HOSPITALID", UserInfo.GetCurrent().login_SysType));
                aParams.Add(new DBParam("@DR_ID", GetQueryString("txtUPF_DOCTORID", "")));
                aParams.Add(new DBParam("@DR_NAME", GetQueryString("txtUB_NAME", "")));
                aParams.Add(new DBParam("@DR_RANK", GetQueryString("divUPF_TITLE", "")));
                aParams.Add(new DBParam("@DR_USERID", GetQueryString("txtUB_USERID", "")));
                aParams.Add(new DBParam("@DR_UPDUSER", UserInfo.GetCurrent().login_UserId));


                oBasic.synDoctor("ins", ref oDB, aParams);

            }
                   
            oDB.CommitTrans();
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Info, GetQueryString("txtUB_USERID", ""), "@l10n_Common.insertSuccess@");

        }
        catch (Exception e)
        {
            oDB.RollbackTrans();
            WriteErrorLog(e);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.insertFailed@<br/>" + e.Message);
        }
    }
    /// <summary>
    /// Updates the user whose original id is posted as hidKEY, and allows the id itself to change.
    /// The order of the steps below follows that rename.
    /// </summary>
    private string doUpdate()
    {
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        String sSQL;
        DBParams aParams;

        // The duplicate check runs only when the id changed, compared ignoring case, so saving
        // under the same id does not match the user's own row.
        if (GetQueryString("txtUB_USERID", "").ToLower() != GetQueryString("hidKEY", "").ToLower())
        {
            sSQL = @"
            select 
            UB_USERID 
            from SYS_USERBASE 
            where UB_USERID=?
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@KEY", GetQueryString("txtUB_USERID", "")));
            if (oDB.Query(sSQL, aParams.ToArray()) == true)
            {
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_05.UB_USERID@&gt; @l10n_Common.duplicate@");
            }
        }
        sSQL = @"
            select 
            UPF_DOCTORID 
            from SYS_USERPROFILE 
            where UPF_DOCTORID=?
            and UPF_USERID<>?
            ";
        // The doctor id must not belong to any other user: the user's own profile is excluded by
        // its original id, and && skips the query when the field is empty.
        aParams = new DBParams();
        aParams.Add(new DBParam("@KEY", GetQueryString("txtUPF_DOCTORID", "")));
        aParams.Add(new DBParam("@UPF_USERID", GetQueryString("hidKEY", "")));
        if (GetQueryString("txtUPF_DOCTORID", "").Length > 0 && oDB.Query(sSQL, aParams.ToArray()) == true)
        {
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Warning, "&lt;@l10n_System_mnt_05.UPF_DOCTORID@&gt; @l10n_Common.duplicate@");
        }

        try
        {
            oDB.BeginTrans();

            // Renames the base row from hidKEY to txtUB_USERID, which is why later steps that use
            // the new id must run after this one.
            sSQL = @"
            update SYS_USERBASE set 
            UB_USERID=?, UB_NAME=?, UB_STARTDATE=?, UB_ENDDATE=?, UB_UPDDATE=?, UB_UPDUSER=? 
            where UB_USERID=?
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@UB_USERID", GetQueryString("txtUB_USERID", "")));
            aParams.Add(new DBParam("@UB_NAME", GetQueryString("txtUB_NAME", "")));
            aParams.Add(new DBParam("@UB_STARTDATE", GetQueryString("txtUB_STARTDATE", "").Replace("/", "")));
            aParams.Add(new DBParam("@UB_ENDDATE", GetQueryString("txtUB_ENDDATE", "").Replace("/", "")));
            aParams.Add(new DBParam("@UB_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@UB_UPDUSER", UserInfo.GetCurrent().login_UserId));
            aParams.Add(new DBParam("@UB_USERID", GetQueryString("hidKEY", "")));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            sSQL = @"
                update SYS_USERBASE set 
                UB_PWD=?, UB_UPDDATE=?, UB_UPDUSER=? 
                where UB_USERID=? ; 
                ";
            // The password update is keyed on the new id because the rename above has already run.
            aParams = new DBParams();
            aParams.Add(new DBParam("@UB_PWD", Encryption.AESEncode(GetQueryString("txtUB_PWD", ""), GetEncryptKey())));
            aParams.Add(new DBParam("@UB_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@UB_UPDUSER", UserInfo.GetCurrent().login_UserId));
            aParams.Add(new DBParam("@UB_USERID", GetQueryString("txtUB_USERID", "")));
            // The detail sends no password, so an empty one keeps the stored password.
            if (GetQueryString("txtUB_PWD", "") != "" && oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            // The profile row is found by its original id and renamed in the same statement.
            sSQL = @"
            update SYS_USERPROFILE set
            UPF_USERID=?, UPF_DOCTORID=?, UPF_TITLE=?, UPF_UPDDATE=?, UPF_UPDUSER=?
            where UPF_USERID=?
            ";
            aParams = new DBParams();
            aParams.Add(new DBParam("@UPF_USERID", GetQueryString("txtUB_USERID", "")));
            aParams.Add(new DBParam("@UPF_DOCTORID", GetQueryString("txtUPF_DOCTORID", "")));
            aParams.Add(new DBParam("@UPF_TITLE", GetQueryString("divUPF_TITLE", "")));
            aParams.Add(new DBParam("@UPF_UPDDATE", GetSysDateTime()));
            aParams.Add(new DBParam("@UPF_UPDUSER", UserInfo.GetCurrent().login_UserId));
            aParams.Add(new DBParam("@UPF_USERID", GetQueryString("hidKEY", "")));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }


            // Photo handling matches doInsert, keyed on the new id because the profile row was
            // renamed just above.
            if (this.Session["preview"] != null)
            {
                sSQL = @"
                update SYS_USERPROFILE set 
                UPF_PHOTO=?,UPF_UPDDATE=?,UPF_UPDUSER=?
                where UPF_USERID=?
                ";
                aParams = new DBParams();
                if (this.Session["preview"].ToString() == "remove")
                {
                    aParams.Add(new DBParam("@UPF_PHOTO", new Byte[1]));
                }
                else
                {
                    aParams.Add(new DBParam("@UPF_PHOTO", (Byte[])this.Session["preview"]));
                }
                aParams.Add(new DBParam("@UPF_UPDDATE", GetSysDateTime()));
                aParams.Add(new DBParam("@UPF_UPDUSER", UserInfo.GetCurrent().login_UserId));
                aParams.Add(new DBParam("@UPF_USERID", GetQueryString("txtUB_USERID", "")));
                if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
                {
                    throw new Exception(oDB.Exception.Message);
                }

                this.Session["preview"] = null;
            }
            
            //先刪除userGroup table，再重新insert
            sSQL = "delete from SYS_GRPUSER where GU_SYSTYPE=? and GU_USERID=?";
            // Old memberships are deleted under hidKEY and new ones inserted under txtUB_USERID,
            // so a rename moves the user's groups to the new id.
            aParams = new DBParams();
            aParams.Add(new DBParam("@GU_SYSTYPE", GetQueryString("divUB_SYSTYPE", "")));
            aParams.Add(new DBParam("@GU_USERID", GetQueryString("hidKEY", "")));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }

            sSQL = @"
            insert into SYS_GRPUSER ( 
            GU_SYSTYPE, GU_GRPID, GU_USERID, GU_UPDDATE, GU_UPDUSER 
            ) values (
            ?,?,?,?,?
            ) 
            ";
            string Groups = GetQueryString("divUB_ROLE", "")
                + "," + GetQueryString("divUB_GROUP", "")
                + "," + GetQueryString("hidUB_TEAM", "")
                ;
            for (var ind = 0; ind < Groups.Split(',').Length; ind++)
            {
                if (Groups.Split(',')[ind].Trim() != "")
                {
                    aParams = new DBParams();
                    aParams.Add(new DBParam("@GU_SYSTYPE", GetQueryString("divUB_SYSTYPE", "")));
                    aParams.Add(new DBParam("@GU_GRPID", Groups.Split(',')[ind]));
                    aParams.Add(new DBParam("@GU_USERID", GetQueryString("txtUB_USERID", "")));
                    aParams.Add(new DBParam("@GU_UPDDATE", GetSysDateTime()));
                    aParams.Add(new DBParam("@GU_UPDUSER", UserInfo.GetCurrent().login_UserId));
                    if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
                    {
                        throw new Exception(oDB.Exception.Message);
                    }
                }                
            }

            // Same doctor rule as doInsert, but synDoctor runs in 'upd' mode and the parameter
            // list starts and ends with the same @KEY value.
            if (GetQueryString("divUB_ROLE", "").ToLower() == "doctor")
            {
                Basic oBasic = new Basic();

                aParams = new DBParams();
                aParams.Add(new DBParam("@KEY", UserInfo.GetCurrent().login_SysType + GetQueryString("txtUPF_DOCTORID", "")));
                aParams.Add(new DBParam("@DR_HOSPITALID", UserInfo.GetCurrent().login_SysType));
                aParams.Add(new DBParam("@DR_ID", GetQueryString("txtUPF_DOCTORID", "")));
                aParams.Add(new DBParam("@DR_NAME", GetQueryString("txtUB_NAME", "")));
                aParams.Add(new DBParam("@DR_RANK", GetQueryString("divUPF_TITLE", "")));
                aParams.Add(new DBParam("@DR_USERID", GetQueryString("txtUB_USERID", "")));
                aParams.Add(new DBParam("@DR_UPDUSER", UserInfo.GetCurrent().login_UserId));
                aParams.Add(new DBParam("@KEY", UserInfo.GetCurrent().login_SysType + GetQueryString("txtUPF_DOCTORID", "")));

                oBasic.synDoctor("upd", ref oDB, aParams);

            }

            oDB.CommitTrans();
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Info, GetQueryString("txtUB_USERID", ""), "@l10n_Common.updateSuccess@");

        }
        catch (Exception e)
        {
            oDB.RollbackTrans();
            WriteErrorLog(e);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.updateFailed@<br/>" + e.Message);
        }

    }
    /// <summary>
    /// Removes a user's base, profile and group rows in one transaction. For the doctor role it
    /// then checks Seek_Medical_Advice_Record, and if the doctor has records there it throws, so
    /// the whole delete is rolled back.
    /// </summary>
    private string doDelete()
    {
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());

        try
        {
            oDB.BeginTrans();

            // One statement text holds three deletes, so the same hidKEY value is added three
            // times, once for each placeholder in order.
            string sSQL = @"
            delete from SYS_USERBASE where UB_USERID=?; 
            delete from SYS_USERPROFILE where UPF_USERID=?; 
            delete from SYS_GRPUSER where GU_USERID=? ;
            ";
            DBParams aParams = new DBParams();
            aParams.Add(new DBParam("@KEY", GetQueryString("hidKEY", "")));
            aParams.Add(new DBParam("@KEY", GetQueryString("hidKEY", "")));
            aParams.Add(new DBParam("@KEY", GetQueryString("hidKEY", "")));
            if (oDB.ExecuteSQL(sSQL, aParams.ToArray()) == false && oDB.Exception != null)
            {
                throw new Exception(oDB.Exception.Message);
            }
                         
            if (GetQueryString("divUB_ROLE", "").ToLower() == "doctor")
            {
                // Records are matched on hospital id plus doctor id, the same key that is built
                // for synDoctor.
                sSQL = "select Doctor_ID from Seek_Medical_Advice_Record where concat(Hospital_ID,Doctor_ID)=?";
                aParams = new DBParams();
                aParams.Add(new DBParam("@Doctor_ID", UserInfo.GetCurrent().login_SysType + GetQueryString("txtUPF_DOCTORID", "")));

                // A false result without an exception means no records, so the doctor entry is
                // removed as well. A false result with an exception throws, and a true result
                // throws the has-records message; both undo the user deletes above.
                if (oDB.Query(sSQL, aParams.ToArray()) == false)
                {
                    if (oDB.Exception != null)
                        throw new Exception(oDB.Exception.Message);

                    Basic oBasic = new Basic();

                    aParams = new DBParams();
                    aParams.Add(new DBParam("@KEY", UserInfo.GetCurrent().login_SysType + GetQueryString("txtUPF_DOCTORID", "")));
                    oBasic.synDoctor("del", ref oDB, aParams);
                }
                else
                {
                    throw new Exception("&lt;@l10n_System_mnt_05.UPF_DOCTORID@&gt; @l10n_Basic_mnt_04.hasPreoperativeData@");
                }
            }

            oDB.CommitTrans();
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Info, "@l10n_Common.deleteSuccess@");

        }
        catch (Exception e)
        {
            oDB.RollbackTrans();
            WriteErrorLog(e);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "@l10n_Common.deleteFailed@<br/>" + e.Message);
        }
    }

    /// <summary>
    /// Returns value, text and order rows for one group type within one system type, sorted by
    /// GRP_ORDER, as a source for the role, group and team dropdowns.
    /// </summary>
    private DataTable dtHospital(String sSysType, String sType)
    {
        DB oDB = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DataTable oTable;
        System.Text.StringBuilder sbSQL = new System.Text.StringBuilder();
        DBParams aParamSearch = new DBParams();
        sbSQL.Append(@" 
        select 
        GRP_ID as [value], 
        GRP_NAME as [text],
        GRP_ORDER as [order]
        from SYS_GRP  
        where  GRP_SYSTYPE=?
        and GRP_TYPE=? 
        order by GRP_ORDER
        ");
        aParamSearch.Add(new DBParam("@GRP_SYSTYPE", sSysType));
        aParamSearch.Add(new DBParam("@GRP_TYPE", sType));
        oTable = new DataTable();
        oDB.GetDataTable(ref oTable, sbSQL.ToString(), aParamSearch.ToArray());
        return oTable;
    }
}
