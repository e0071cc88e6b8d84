/*
 * Adds what project pages share: a cached program id, localization keys for grid headers,
 * server-time text, the encryption key setting, and appending to App_Data/ErrorLog.txt.
 */
using System;
using System.Configuration;
using System.IO;

/// <summary>
/// 專案網頁基底
/// </summary>
public class ProjBasePage : BaseClass.Web.BasePage
{
    private string m_ProgramId;

    /// <summary>程式代號，預設取自頁面的 [Program]</summary>
    public string Ap_ProgramId
    {
        get
        {
            // null means not read yet. A page without the attribute caches "", so reflection runs
            // at most once unless the setter assigns null.
            if (m_ProgramId == null)
            {
                ProgramAttribute oProgram = (ProgramAttribute)Attribute.GetCustomAttribute(GetType(), typeof(ProgramAttribute));
                m_ProgramId = oProgram == null ? "" : oProgram.ProgramId;
            }
            return m_ProgramId;
        }
        set { m_ProgramId = value; }
    }

    /// <summary>
    /// grid 欄位名稱轉成多國語系 key："[A],[B]" 成為 "{l10nFile.A},{l10nFile.B}"
    /// </summary>
    public string FilterL10nColumn(string sColumns, string sL10nFile)
    {
        string[] aColumns = sColumns.Split(',');
        for (int i = 0; i < aColumns.Length; i++)
        {
            // Trim runs before Trim('[',']'), so " [A]" becomes "A" and then "{F.A}".
            aColumns[i] = "{" + sL10nFile + "." + aColumns[i].Trim().Trim('[', ']') + "}";
        }
        return string.Join(",", aColumns);
    }

    /// <summary>伺服器時間 (*_UPDDATE 使用)</summary>
    public string GetSysDateTime()
    {
        return DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
    }

    /// <summary>AES 金鑰 (web.config appSettings EncryptKey)</summary>
    public string GetEncryptKey()
    {
        return ConfigurationManager.AppSettings["EncryptKey"];
    }

    /// <summary>
    /// 錯誤記錄：時間、程式代號、使用者、錯誤
    /// </summary>
    public void WriteErrorLog(Exception ex)
    {
        // null when the session holds no user; the entry then has an empty user id.
        UserInfo oUser = UserInfo.GetCurrent();
        // ex is formatted with ToString, so its stack trace follows and one entry can span several
        // lines.
        File.AppendAllText(Server.MapPath("~/App_Data/ErrorLog.txt"), string.Format("{0}\t{1}\t{2}\t{3}{4}",
            GetSysDateTime(), Ap_ProgramId, oUser == null ? "" : oUser.login_UserId, ex, Environment.NewLine));
    }
}
