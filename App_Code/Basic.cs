/*
 * Each call runs one statement on the caller's DB, so it takes part in whatever transaction the
 * caller opened. Parameters are picked by index from the caller's list. Any action other than del,
 * upd or ins does nothing.
 */
using System;
using BaseClass.Data;

/// <summary>
/// 基本資料共用
/// </summary>
public class Basic
{
    /// <summary>
    /// 醫師檔 (BSC_DOCTOR) 與角色為 doctor 的使用者同步，在呼叫端的 DB 與交易中執行；
    /// 第一個參數為 key (DR_HOSPITALID+DR_ID)。ins: KEY, DR_HOSPITALID, DR_ID, DR_NAME, DR_RANK, DR_USERID, DR_UPDUSER；
    /// upd: 同 ins 再加 KEY (沒有資料時新增)；del: KEY
    /// </summary>
    public void synDoctor(string sAction, ref DB db, DBParams aParams)
    {
        string sUpdDate = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss");
        DBParams aSqlParams = new DBParams();
        switch (sAction)
        {
            case "del":
                aSqlParams.Add(aParams[0]);
                Execute(db, "delete from BSC_DOCTOR where DR_HOSPITALID+DR_ID=?", aSqlParams);
                return;
            case "upd":
                // Items 3 to 5 are DR_NAME, DR_RANK and DR_USERID. They are followed by the new
                // date, DR_UPDUSER (item 6) and KEY (item 0) for the where clause.
                aSqlParams.AddRange(aParams.GetRange(3, 3));
                aSqlParams.Add(new DBParam("@DR_UPDDATE", sUpdDate));
                aSqlParams.Add(aParams[6]);
                aSqlParams.Add(aParams[0]);
                if (Execute(db, "update BSC_DOCTOR set DR_NAME=?, DR_RANK=?, DR_USERID=?, DR_UPDDATE=?, DR_UPDUSER=? where DR_HOSPITALID+DR_ID=?", aSqlParams)) return;
                // No row matched, so the same caller list is passed on to the insert branch.
                synDoctor("ins", ref db, aParams);
                return;
            case "ins":
                aSqlParams.AddRange(aParams.GetRange(1, 5));
                aSqlParams.Add(new DBParam("@DR_UPDDATE", sUpdDate));
                aSqlParams.Add(aParams[6]);
                Execute(db, "insert into BSC_DOCTOR (DR_HOSPITALID, DR_ID, DR_NAME, DR_RANK, DR_USERID, DR_UPDDATE, DR_UPDUSER) values (?,?,?,?,?,?,?)", aSqlParams);
                return;
        }
    }

    private static bool Execute(DB db, string sSql, DBParams aParams)
    {
        bool bChanged = db.ExecuteSQL(sSql, aParams.ToArray());
        // Rethrowing lets the caller's catch see the failure. Only the message is kept, not the
        // original exception type or stack.
        if (db.Exception != null) throw new Exception(db.Exception.Message);
        return bChanged;
    }
}
