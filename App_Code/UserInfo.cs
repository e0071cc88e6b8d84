using System.Web;

/// <summary>
/// 登入使用者 (登入時放入 Session["UserInfo"])
/// </summary>
public class UserInfo
{
    public string login_UserId;
    public string login_SysType;

    public static UserInfo GetCurrent()
    {
        return HttpContext.Current.Session["UserInfo"] as UserInfo;
    }
}
