/*
 * Reads web.config connection strings and the ClientDebugMode flag, turns site-relative URLs into
 * paths under the application root, and builds kind/key/msg JSON messages. The kind is always one
 * of three names, whatever alias the caller used.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Web;
using System.Web.Script.Serialization;

/// <summary>
/// 專案設定
/// </summary>
public static class ProjSettings
{
    /// <summary>資料來源：前三者為同一個資料庫</summary>
    public enum DsnKinds
    {
        System,
        DSN_SYSTEM = System,
        MainDsn = System,
        BaseData
    }

    /// <summary>訊息種類：成功、警示、錯誤，其餘名稱為別名</summary>
    public enum MsgKinds
    {
        Success,
        Warning,
        Error,
        INFO_MSG = Success,
        成功訊息 = Success,
        MsgInfo = Success,
        Info = Success,
        OK = Success,
        DUPLICATE_MSG = Warning,
        警示訊息 = Warning,
        MsgWarn = Warning,
        ERROR_MSG = Error,
        錯誤訊息 = Error,
        MsgError = Error,
        DBError = Error
    }

    /// <summary>
    /// Indexed by the enum's number, so every MsgKinds alias maps to its base name: DBError is 2
    /// and serializes as "Error".
    /// </summary>
    private static readonly string[] m_MsgKindNames = { "Success", "Warning", "Error" };

    /// <summary>web.config 的連線字串</summary>
    public static ConnectionStringSettings GetOdbcConnSettings(DsnKinds kind = DsnKinds.System)
    {
        // Only BaseData selects the BaseData entry. System and its aliases share the value 0 and
        // read "System".
        return ConfigurationManager.ConnectionStrings[kind == DsnKinds.BaseData ? "BaseData" : "System"];
    }

    /// <summary>前端除錯模式：開啟時選單也列出測試中的程式</summary>
    public static bool ClientDebugMode
    {
        // A missing key reads as false. Any value other than true or false, in any case, makes
        // bool.Parse throw.
        get { return bool.Parse(ConfigurationManager.AppSettings["ClientDebugMode"] ?? "false"); }
    }

    /// <summary>相對於網站的網址轉成絕對網址，空字串不變</summary>
    public static string ResoveURL(string sUrl)
    {
        if (sUrl == "") return "";
        // With the app at /site, "~/a.aspx" gives "/site/a.aspx". At the root, "/" trims to "" and
        // the result is "/a.aspx".
        return HttpRuntime.AppDomainAppVirtualPath.TrimEnd('/') + "/" + sUrl.TrimStart('~', '/');
    }

    public static string GenMsgObj(MsgKinds kind, string sMsg)
    {
        return GenMsgObj(kind, "", sMsg);
    }

    /// <summary>訊息 JSON 物件：kind, key, msg</summary>
    public static string GenMsgObj(MsgKinds kind, string sKey, string sMsg)
    {
        Dictionary<string, string> oMsg = new Dictionary<string, string>();
        oMsg["kind"] = m_MsgKindNames[(int)kind];
        oMsg["key"] = sKey;
        oMsg["msg"] = sMsg;
        return new JavaScriptSerializer().Serialize(oMsg);
    }
}
