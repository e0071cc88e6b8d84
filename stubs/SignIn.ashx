<%@ WebHandler Language="C#" Class="SignIn" %>
// Stand-in for the hospital system's sign-in, which belongs to the larger program:
// ?userid=..&systype=.. puts that user into the session as UserInfo and answers the user id.
using System.Web;
using System.Web.SessionState;

public class SignIn : IHttpHandler, IRequiresSessionState
{
    public void ProcessRequest(HttpContext context)
    {
        UserInfo oUser = new UserInfo();
        oUser.login_UserId = context.Request.QueryString["userid"];
        oUser.login_SysType = context.Request.QueryString["systype"];
        context.Session["UserInfo"] = oUser;
        context.Response.Write(oUser.login_UserId);
    }

    public bool IsReusable
    {
        get { return false; }
    }
}
