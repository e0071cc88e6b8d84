/*
 * Serves a page where the signed-in user sees their own account details and can change their
 * password and profile photo. Page_Load branches on the "action" query value: each ajax action
 * writes one response and ends the request, while an ordinary first load fills the option lists
 * and disables the fields the user may not edit. Photo changes are staged in Session["preview"]:
 * "preview" stores compressed image bytes, "ClearPhoto" stores the marker "remove", and doUpdate
 * writes whatever is staged to SYS_USERPROFILE in the same transaction as any password change. A
 * fresh load and qryDetail both reset the staged value to null, so an earlier unsaved preview is
 * never written.
 */
using System;
using System.Drawing;
using System.IO;
using BaseClass.Data;
using System.Text;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

/// <summary>
/// Implementing IRequiresSessionState gives the page read/write Session access, which every photo
/// action relies on.
/// </summary>
[Program("01-03-13")]
public class Modules_System_mnt_System_mnt_13 : ProjBasePage, System.Web.SessionState.IRequiresSessionState
{
    private string m_Action;
    private string m_USERID;
    /// <summary>
    /// Composite key "userid@systype"; detailJSon matches it against GU_USERID+'@'+GU_SYSTYPE and
    /// splits it back to the user id for SYS_USERBASE.
    /// </summary>
    private string m_Value;

    protected HtmlInputText txtUB_NAME;
    protected HtmlInputText txtUB_USERID;
    protected HtmlInputText txtUPF_DOCTORID;
    protected HtmlGenericControl divUPF_TITLE;
    protected HtmlInputText txtUB_STARTDATE;
    protected HtmlInputText txtUB_ENDDATE;
    protected HtmlGenericControl divUB_SYSTYPE;
    protected HtmlGenericControl divUB_ROLE;
    protected HtmlGenericControl divUB_GROUP;
    protected HtmlGenericControl divTEAM;
    protected HtmlGenericControl System_mnt_13;

    #region Request Value
    /// <summary>
    /// Must run before the action switch in Page_Load, which reads all three fields.
    /// </summary>
    private void GetRequestValue()
    {
        // Taken from the login, not the query string, so every action here works only on the
        // current user's own record.
        m_USERID = UserInfo.GetCurrent().login_UserId;
        m_Action = GetQueryString<string>("action", "");
        m_Value = UserInfo.GetCurrent().login_UserId + "@" + UserInfo.GetCurrent().login_SysType;
    }
    #endregion

    #region Ajax do not override
    protected void Page_Load(object sender, EventArgs e)
    {
        GetRequestValue();

        // Any other action value, including the empty default, falls through to normal page
        // rendering below.
        switch (m_Action)
        {
            case "qryDetail":
                Response.Clear();
                Response.Write(detailJSon(m_Value));
                // Ending the response stops the page from appending its markup after the JSON.
                Response.End();
                return;

            case "doUpdate":
                Response.Clear();
                Response.Write(doUpdate());
                Response.End();
                return;

            case "preview":
                HttpPostedFile f=Request.Files["fileSingleUpload"];
                // Keeping only the last backslash segment reduces a full client path such as
                // "C:\pics\me.JPG" to "me.JPG".
                string[] aPath = f.FileName.Split('\\');
                string PhotoName = aPath[aPath.Length - 1];
                int dotIndex = PhotoName.LastIndexOf('.');
                // Lowercasing makes the check case-insensitive, so "me.JPG" gives ".jpg"; a name
                // without a dot gives "" and lands in the "wrong type" branch.
                string extname = dotIndex >= 0 ? PhotoName.Substring(dotIndex).ToLower() : "";
                switch (extname)
                {
                    case ".png":
                    case ".jpg":
                    case ".jpeg":
                    case ".gif":
                    case ".bmp":

                        MemoryStream imgMemoryStream;
                        System.Drawing.Image image = System.Drawing.Image.FromStream(f.InputStream, false, false);
                        int intWidth = 0;//宽
                        int intHeight = 0;//高
                        // The helper fills intWidth and intHeight by ref, and compressImage then
                        // uses those values; its result stream holds the bytes that get staged.
                        FileManager.GetImgWidthHeight(ref image, 1000, ref intWidth, ref intHeight);
                        imgMemoryStream = FileManager.compressImage(ref image, intWidth, intHeight, 50);
                        image.Dispose();
                        // Only Session holds the image at this point; nothing reaches the database
                        // until doUpdate runs.
                        Session["preview"] = imgMemoryStream.ToArray();
                        imgMemoryStream.Close();
                        imgMemoryStream.Dispose();
                        Response.Clear();
                        Response.Write("success");
                        Response.End();
                        return;
                    default:
                        Response.Clear();
                        Response.Write("wrong type");
                        Response.End();
                        return;
                }
            // Streams the staged bytes back as an attachment named preview.jpg; the cast requires
            // that the "preview" action has staged a byte array.
            case "previewsrc":

                Response.Clear();
                Response.ClearHeaders();
                Response.Buffer = true;
                Response.ContentType = "application/octet-stream";
                Response.AddHeader("Content-Disposition", "attachment; filename=" + Server.UrlEncode("preview.jpg"));
                Response.AddHeader("Content-Length", ((byte[])Session["preview"]).Length.ToString());
                Response.BinaryWrite((byte[])Session["preview"]);
                Response.End();
                return;

            // Reads the saved photo of the current user straight from SYS_USERPROFILE, ignoring
            // anything staged in Session.
            case "photosrc":

                Response.Clear();
                Response.ClearHeaders();
                Response.Buffer = true;
                Response.ContentType = "application/octet-stream";
                Response.AddHeader("Content-Disposition", "attachment; filename=" + Server.UrlEncode("preview.jpg"));

                //从库里获得值
                DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.System));
                string sql = "";
                sql += " select ";
                sql += " UPF_PHOTO";
                sql += " from SYS_USERPROFILE ";
                sql += " where UPF_USERID=? ";
                DBParams dbp = new DBParams();
                dbp.Add(new DBParam("@UPF_USERID", m_USERID));
                byte[] data = db.QueryFld<byte[]>(sql, dbp.ToArray(), System.Text.Encoding.UTF8.GetBytes(" "));

                // Content-Length comes from the returned array, so the header matches the bytes
                // written.
                Response.AddHeader("Content-Length", data.Length.ToString());
                Response.BinaryWrite(data);
                Response.End();
                return;

            case "ClearPhoto":
                Response.Clear();
                // A marker string rather than null, because doUpdate reads null as "no change" and
                // "remove" as "overwrite the saved photo".
                Session["preview"] = "remove";
                Response.End();
                return;

        }

        if (!IsPostBack)
        {
            // Clears any preview left from an earlier visit so it cannot be saved by this form.
            Session["preview"] = null;

            // The page URL and the default image path are exposed as attributes on the container
            // element.
            System_mnt_13.Attributes["url"] = GetPageUrl();
            System_mnt_13.Attributes["nophoto"] = ProjSettings.ResoveURL("Data/Images/nophoto.jpg");
            BuildControl bc = new BuildControl();
            divUPF_TITLE.Attributes["source"] = bc.ArrayObjectFilter("l10n_Word_SYS", "SYS", "UserTitle");
            divUPF_TITLE.Attributes["firstempty"] = "true";

            divUB_SYSTYPE.Attributes["source"] = bc.ArrayObjectFilter(bc.GetSysType());
            // The system type is fixed to the login's own and locked.
            divUB_SYSTYPE.Attributes["value"] = UserInfo.GetCurrent().login_SysType;
            divUB_SYSTYPE.Disabled = true;

            // Role, group and team lists all come from dtHospital for the login's system type,
            // differing only in the group type passed.
            divUB_ROLE.Attributes["source"] = bc.ArrayObjectFilter(dtHospital(UserInfo.GetCurrent().login_SysType,"role"));
            divUB_ROLE.Attributes["firstempty"] = "true";
            
            divUB_GROUP.Attributes["source"] = bc.ArrayObjectFilter(dtHospital(UserInfo.GetCurrent().login_SysType, "group"));
            divUB_GROUP.Attributes["firstempty"] = "true";
            
            divTEAM.Attributes["source"] = bc.ArrayObjectFilter(dtHospital(UserInfo.GetCurrent().login_SysType, "team"));
            divTEAM.Attributes["firstempty"] = "true";

            // Identity, date, role and group fields are read-only here; the team list is left
            // enabled.
            txtUB_NAME.Disabled = true;
            txtUB_USERID.Disabled = true;
            txtUPF_DOCTORID.Disabled = true;
            divUPF_TITLE.Disabled = true;
            txtUB_STARTDATE.Disabled = true;
            txtUB_ENDDATE.Disabled = true;
            divUB_ROLE.Disabled = true;
            divUB_GROUP.Disabled = true;
        }
    }
    /// <summary>
    /// Typed accessor that casts the context's profile to DefaultProfile.
    /// </summary>
    protected System.Web.Profile.DefaultProfile Profile
    {
        get { return (System.Web.Profile.DefaultProfile)this.Context.Profile; }
    }

    /// <summary>
    /// Typed accessor that casts the context's application instance to the site's global class.
    /// </summary>
    protected ASP.global_asax ApplicationInstance
    {
        get
        {
            return (ASP.global_asax)this.Context.ApplicationInstance;
        }
    }
    #endregion

    #region private functions 填充
    /// <summary>
    /// Builds the JSON for one user from a "userid@systype" key: the user's memberships are read
    /// first, then merged into the base record as comma lists.
    /// </summary>
    private string detailJSon(string sValue)
    {

        // Loading the detail discards any staged photo, so the form starts with no pending photo
        // change.
        Session["preview"] = null;
        string DetailJSon = "";
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.System));
        DataTable dtGroupList;

        StringBuilder sbSql = new StringBuilder();
        DBParams dp = new DBParams();

        #region 取得使用者所属角色/组织
        // Reads every group the user belongs to in this system type; the join to SYS_GRP supplies
        // GRP_TYPE, used below to split roles, groups and teams.
        sbSql.Append(@" 
        select 
        GRP_ID,GRP_TYPE
        from SYS_GRPUSER
        left join SYS_GRP on GRP_SYSTYPE+GRP_ID=GU_SYSTYPE+GU_GRPID
        where GU_USERID+'@'+GU_SYSTYPE=? 
        ");
        dp.Add(new DBParam("@KEY", sValue));
        dtGroupList = new DataTable();
        db.GetDataTable(ref dtGroupList, sbSql.ToString(), dp.ToArray());
        #endregion

        #region 基本资料
        sbSql = new StringBuilder();
        dp = new DBParams();
        // The password column is returned as '' so the stored value is never sent to the browser.
        sbSql.Append(@" 
        select 
        UB_USERID as [KEY],
        UB_USERID, '' as UB_PWD, UB_NAME, UB_STARTDATE, UB_ENDDATE, 
        UPF_DOCTORID, UPF_TITLE
        from SYS_USERBASE
        left join SYS_USERPROFILE on UB_USERID=UPF_USERID  
        where UB_USERID=? 
        ");
        dp.Add(new DBParam("@KEY", sValue.Split('@')[0]));
        DataTable dtDetail = new DataTable();
        // On failure the result is a placeholder message, replaced by the database exception's
        // message when one exists.
        if (!db.Query(ref dtDetail, sbSql.ToString(), dp.ToArray()))
        {
            DetailJSon = "{l10n_Common.noDataFound}";
            if (db.Exception != null)
            {
                DetailJSon = db.Exception.Message;
            }
        }
        else
        {
            // Each row gets comma-joined GRP_IDs per type; for example role rows "A" and "B" give
            // "A,B", and a type with no rows gives "".
            dtDetail.Columns.Add("UB_ROLE");
            dtDetail.Columns.Add("UB_GROUP");
            dtDetail.Columns.Add("UB_TEAM");
            foreach (DataRow dr in dtDetail.Rows)
            {
                dr["UB_ROLE"] = string.Join(",", Array.ConvertAll<DataRow, string>(dtGroupList.Select("GRP_TYPE='role'"), drGroup => drGroup["GRP_ID"].ToString()));
                dr["UB_GROUP"] = string.Join(",", Array.ConvertAll<DataRow, string>(dtGroupList.Select("GRP_TYPE='group'"), drGroup => drGroup["GRP_ID"].ToString()));
                dr["UB_TEAM"] = string.Join(",", Array.ConvertAll<DataRow, string>(dtGroupList.Select("GRP_TYPE='team'"), drGroup => drGroup["GRP_ID"].ToString()));
            }
            DetailJSon = BaseClass.Convert.ConvDtToJSon(dtDetail);
        }
        #endregion

        return DetailJSon;
    }
    #endregion

    #region private functions 更新
    /// <summary>
    /// Saves the password change and the staged photo in one transaction, so either both are
    /// written or neither is.
    /// </summary>
    private string doUpdate()
    {
        DBParams dbp;
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.System));
        string sql;
        string sUserId = UserInfo.GetCurrent().login_UserId;

        // The old password is checked only when a new one is sent: the stored UB_PWD must equal
        // the AES encoding of the old input under the same key.
        if (GetQueryString<string>("txtUB_PWD", "") != "")
        {
            sql = @"
            select 
            UB_PWD 
            from SYS_USERBASE 
            where UB_USERID=?
            ";
            dbp = new DBParams();
            dbp.Add(new DBParam("@KEY", sUserId));
            if (GetQueryString<string>("txtOLD_PWD", "") == ""
                || db.QueryFld<string>(sql, dbp.ToArray(), "") != Encryption.AESEncode(GetQueryString<string>("txtOLD_PWD", ""), GetEncryptKey()))
            {
                // Returns before any transaction starts, so nothing is written on a wrong or empty
                // old password.
                return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.Error, "&lt;@l10n_System_mnt_13.oldPwd@&gt; @l10n_System_mnt_13.wrong@");
            }
        }

        try
        {
            db.BeginTrans();
            if (GetQueryString<string>("txtUB_PWD", "") != "")
            {
                sql = @"
                update SYS_USERBASE set 
                UB_PWD=?, UB_UPDDATE=?, UB_UPDUSER=? 
                where UB_USERID=? ; 
                ";

                dbp = new DBParams();
                dbp.Add(new DBParam("@UB_PWD", Encryption.AESEncode(GetQueryString<string>("txtUB_PWD", ""), GetEncryptKey())));
                dbp.Add(new DBParam("@UB_UPDDATE", GetSysDateTime()));
                dbp.Add(new DBParam("@UB_UPDUSER", UserInfo.GetCurrent().login_UserId));
                dbp.Add(new DBParam("@UB_USERID", sUserId));
                // Throws only when the update fails and the database recorded an exception; a
                // false result without an exception does not abort the save.
                if (!db.ExecuteSQL(sql, dbp.ToArray()) && db.Exception != null) { throw new Exception(db.Exception.Message); }
            }
            // Null means the photo was not touched in this session, so the profile row is left as
            // is.
            if (Session["preview"] != null)
            {
                sql = @"
                update SYS_USERPROFILE set 
                UPF_PHOTO=?,UPF_UPDDATE=?,UPF_UPDUSER=?
                where UPF_USERID=?
                ";
                dbp = new DBParams();
                // 删除图片时直接上传一个1的空字段
                if (Session["preview"].ToString() == "remove")
                {
                    // Removal stores a one-byte zero array rather than NULL.
                    dbp.Add(new DBParam("@UPF_PHOTO", new byte[1]));
                }
                else
                {
                    dbp.Add(new DBParam("@UPF_PHOTO", (byte[])Session["preview"]));
                }
                dbp.Add(new DBParam("@UPF_UPDDATE", GetSysDateTime()));
                dbp.Add(new DBParam("@UPF_UPDUSER", UserInfo.GetCurrent().login_UserId));
                dbp.Add(new DBParam("@UPF_USERID", sUserId));
                if (!db.ExecuteSQL(sql, dbp.ToArray()) && db.Exception != null) { throw new Exception(db.Exception.Message); }
                // Clearing the stage after the write keeps a second save from writing the same
                // photo again.
                Session["preview"] = null;
            }
            db.CommitTrans();
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.OK, sUserId, "@l10n_Common.updateSuccess@");
        }
        catch (Exception ex)
        {
            // Rolling back also undoes a password update made earlier in this transaction if the
            // photo update fails.
            db.RollbackTrans();
            WriteErrorLog(ex);
            return ProjSettings.GenMsgObj(ProjSettings.MsgKinds.DBError, "@l10n_Common.updateFailed@<br/>" + ex.Message);
        }
    }
    #endregion

    #region 取得群组选项
    /// <summary>
    /// Returns the SYS_GRP entries of one type for one system type as value/text/order columns,
    /// sorted by GRP_ORDER, for use as option sources.
    /// </summary>
    private DataTable dtHospital(string sSysType, string sType)
    {
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings(ProjSettings.DsnKinds.System));
        StringBuilder sbSql = new StringBuilder();
        DBParams dbp = new DBParams();
        sbSql.Append(@" 
        select 
        GRP_ID as [value], 
        GRP_NAME as [text],
        GRP_ORDER as [order]
        from SYS_GRP  
        where  GRP_SYSTYPE=?
        and GRP_TYPE=? 
        order by GRP_ORDER
        ");
        dbp.Add(new DBParam("@GRP_SYSTYPE", sSysType));
        dbp.Add(new DBParam("@GRP_TYPE", sType));
        DataTable dt = new DataTable();
        db.GetDataTable(ref dt, sbSql.ToString(), dbp.ToArray());
        return dt;
    }
    #endregion
}
