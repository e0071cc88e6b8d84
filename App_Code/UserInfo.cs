/*
 * Reads the signed-in user from session and checks group membership against SYS_GRPUSER in the
 * System database.
 */
using System.Web;
using BaseClass.Data;

/// <summary>
/// 登入使用者 (登入時放入 Session["UserInfo"])
/// </summary>
public class UserInfo
{
    public string login_UserId;
    public string login_SysType;

    public static UserInfo GetCurrent()
    {
        // The as cast gives null when no UserInfo is stored.
        return HttpContext.Current.Session["UserInfo"] as UserInfo;
    }

    /// <summary>目前使用者是否屬於其系統別的這個群組</summary>
    public static bool InAuthorityGroup(string sGrpId)
    {
        UserInfo oUser = GetCurrent();
        DB db = DB.CreateDB(ProjSettings.GetOdbcConnSettings());
        DBParams aParams = new DBParams();
        // Assumes a signed-in user. With none, oUser is null and this line throws.
        aParams.Add(new DBParam("@GU_SYSTYPE", oUser.login_SysType));
        aParams.Add(new DBParam("@GU_GRPID", sGrpId));
        aParams.Add(new DBParam("@GU_USERID", oUser.login_UserId));
        // false also covers a database error.
        return db.Query("select GU_USERID from SYS_GRPUSER where GU_SYSTYPE=? and GU_GRPID=? and GU_USERID=?", aParams.ToArray());
    }
}
