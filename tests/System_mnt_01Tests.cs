/*
 * xUnit tests for page 01. Each test adds rows under its own name prefix through doInsert, then
 * checks the list, count, detail, insert, update and delete actions by their replies. Tests run
 * one at a time against one shared site and database, so the distinct prefixes keep their rows
 * apart.
 */
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 01: the SYS_CONN connection table.</summary>
public class System_mnt_01Tests
{
    /// <summary>
    /// xUnit makes a new class instance per test, so each test gets a fresh Site and signs in again
    /// as admin.
    /// </summary>
    private readonly Site m_Site = new();

    /// <summary>
    /// Every insert must answer Success. The database field is always "db".
    /// </summary>
    private void Insert(string name, string server) =>
        Assert.Equal("Success", Kind(m_Site.Json("01", "doInsert", ("txtCONN_DSNNAME", name), ("txtCONN_SERVER", server), ("txtCONN_DATABASE", "db"))));

    /// <summary>
    /// Asks for the first page of up to 10 rows and keeps only CONN_DSNNAME.
    /// </summary>
    private string[] List(params (string, string)[] fields) =>
        Column(m_Site.Json("01", "loadJSon", fields.Concat(new[] { ("size", "10"), ("index", "0") }).ToArray()), "CONN_DSNNAME");

    [Fact]
    public void OpenPageCarriesGridSettings()
    {
        // The grid's url is the page itself. params carries the default order encoded with
        // lowercase hex, as HttpUtility.UrlEncode writes it.
        Assert.Equal(PageUrl("01"), m_Site.Attr("01", "System_mnt_01", "url"));
        Assert.Contains("order+by+%5bCONN_DSNNAME%5d", m_Site.Attr("01", "System_mnt_01", "params"));
        Assert.Equal("{l10n_System_mnt_01.CONN_DSNNAME},{l10n_System_mnt_01.CONN_SERVER_L},{l10n_System_mnt_01.CONN_DATABASE_L},{l10n_System_mnt_01.CONN_DSN_L},{l10n_System_mnt_01.function}",
            m_Site.Attr("01", "System_mnt_01", "column"));
    }

    [Fact]
    public void ListAndCountAreFilteredPagedAndOrdered()
    {
        foreach (string n in new[] { "L1", "L2", "L3" }) Insert("List01" + n, "srvList01");
        Assert.Equal(new[] { "List01L1", "List01L2", "List01L3" }, List(("qryCONN_SERVER", "srvList01")));
        // A name filter of List01 matches all three rows, and an order posted by the client
        // reverses them.
        Assert.Equal(new[] { "List01L3", "List01L2", "List01L1" }, List(("qryCONN_DSNNAME", "List01"), ("order", " order by [CONN_DSNNAME] desc")));
        Assert.Equal("3", m_Site.Send("01", "countJSon", ("qryCONN_SERVER", "srvList01")));
        Assert.Equal("0", m_Site.Send("01", "countJSon", ("qryCONN_DSNNAME", "List01"), ("qryCONN_SERVER", "none")));
        var row = m_Site.Json("01", "loadJSon", ("qryCONN_DSNNAME", "List01L1"), ("size", "10"), ("index", "0"))[0];
        // function holds the edit key and the row's name, joined by |||.
        Assert.Equal("{l10n_Common.edit}|||List01L1", row.GetProperty("function").GetString());
        Assert.Equal("srvList01", row.GetProperty("CONN_SERVER_L").GetString());
    }

    [Fact]
    public void PagingTakesSizeRowsFromSizeTimesIndex()
    {
        foreach (string n in new[] { "A", "B", "C", "D", "E" }) Insert("Page01" + n, "srvPage01");
        var page = m_Site.Json("01", "loadJSon", ("qryCONN_SERVER", "srvPage01"), ("size", "2"), ("index", "1"));
        // With size 2 and index 1, the page starts at row 2*1 = 2, so the third and fourth rows
        // come back with ROWNUM 3 and 4.
        Assert.Equal(new[] { "Page01C", "Page01D" }, Column(page, "CONN_DSNNAME"));
        Assert.Equal(new[] { "3", "4" }, Column(page, "ROWNUM"));
        Assert.Equal(new[] { "Page01E" }, Column(m_Site.Json("01", "loadJSon", ("qryCONN_SERVER", "srvPage01"), ("size", "2"), ("index", "2")), "CONN_DSNNAME"));
        // Index 3 starts at row 6, past the five rows. The reply is then the noDataFound key as
        // plain text, not JSON.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("01", "loadJSon", ("qryCONN_SERVER", "srvPage01"), ("size", "2"), ("index", "3")));
    }

    [Fact]
    public void OrderOrColumnOutsideThePatternFallsBackToTheDefault()
    {
        foreach (string n in new[] { "B", "A" }) Insert("Fall01" + n, "srvFall01");
        var rows = m_Site.Json("01", "loadJSon", ("qryCONN_SERVER", "srvFall01"), ("size", "10"), ("index", "0"),
            ("order", " order by [CONN_DSNNAME] desc; delete from SYS_CONN"), ("column", "[CONN_DSNNAME],(select 1)"));
        // A before B shows that the posted order, which carries a second statement, was replaced
        // by the default ascending order.
        Assert.Equal(new[] { "Fall01A", "Fall01B" }, Column(rows, "CONN_DSNNAME"));
        // The column list holding a subquery gives way to all default columns.
        Assert.Equal(new[] { "ROWNUM", "CONN_DSNNAME", "CONN_SERVER_L", "CONN_DATABASE_L", "CONN_DSN_L", "function" }, rows[0].EnumerateObject().Select(p => p.Name));
        // A plain column list is honoured: the row has ROWNUM plus that one column.
        var narrow = m_Site.Json("01", "loadJSon", ("qryCONN_SERVER", "srvFall01"), ("size", "10"), ("index", "0"), ("column", "[CONN_DSNNAME]"));
        Assert.Equal(new[] { "ROWNUM", "CONN_DSNNAME" }, narrow[0].EnumerateObject().Select(p => p.Name));
        // An order from the page's own query string is checked the same way when params is
        // rendered.
        Assert.Contains("order+by+%5bCONN_DSNNAME%5d", m_Site.Attr("01", "System_mnt_01", "params", "?order=" + Uri.EscapeDataString("order by 1;")));
    }

    [Fact]
    public void DetailAnswersTheRowOfTheName()
    {
        Insert("Detail01", "srvDetail01");
        var row = m_Site.Json("01", "qryDetail", ("value", "Detail01"))[0];
        Assert.Equal("Detail01", row.GetProperty("KEY").GetString());
        Assert.Equal("srvDetail01", row.GetProperty("CONN_SERVER").GetString());
        // CONN_UPDUSER records the signed-in user, which is admin by default in Site.
        Assert.Equal("admin", row.GetProperty("CONN_UPDUSER").GetString());
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("01", "qryDetail", ("value", "none")));
    }

    [Fact]
    public void InsertWarnsOnAnExistingName()
    {
        var msg = m_Site.Json("01", "doInsert", ("txtCONN_DSNNAME", "Insert01"), ("txtCONN_SERVER", "s"));
        Assert.Equal("Success", Kind(msg));
        Assert.Equal("Insert01", msg.GetProperty("key").GetString());
        // A second insert with the same name warns and leaves the first row's server unchanged.
        Assert.Equal("Warning", Kind(m_Site.Json("01", "doInsert", ("txtCONN_DSNNAME", "Insert01"), ("txtCONN_SERVER", "other"))));
        Assert.Equal("s", m_Site.Json("01", "qryDetail", ("value", "Insert01"))[0].GetProperty("CONN_SERVER").GetString());
    }

    [Fact]
    public void UpdateRenamesAndWarnsWhenTheNewNameExists()
    {
        Insert("Update01", "s1");
        Insert("Update01Other", "s2");
        // Renaming onto another existing name warns, while keeping the same name or moving to a
        // free one succeeds.
        Assert.Equal("Warning", Kind(m_Site.Json("01", "doUpdate", ("hidKEY", "Update01"), ("txtCONN_DSNNAME", "Update01Other"), ("txtCONN_SERVER", "s3"))));
        Assert.Equal("Success", Kind(m_Site.Json("01", "doUpdate", ("hidKEY", "Update01"), ("txtCONN_DSNNAME", "Update01"), ("txtCONN_SERVER", "s4"))));
        Assert.Equal("Success", Kind(m_Site.Json("01", "doUpdate", ("hidKEY", "Update01"), ("txtCONN_DSNNAME", "Update01New"), ("txtCONN_SERVER", "s5"))));
        // After the rename, the old name no longer has a detail row, and the row that blocked the
        // first rename is untouched.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("01", "qryDetail", ("value", "Update01")));
        Assert.Equal("s5", m_Site.Json("01", "qryDetail", ("value", "Update01New"))[0].GetProperty("CONN_SERVER").GetString());
        Assert.Equal("s2", m_Site.Json("01", "qryDetail", ("value", "Update01Other"))[0].GetProperty("CONN_SERVER").GetString());
    }

    [Fact]
    public void DeleteRemovesTheRow()
    {
        Insert("Delete01", "s");
        Assert.Equal("Success", Kind(m_Site.Json("01", "doDelete", ("hidKEY", "Delete01"))));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("01", "qryDetail", ("value", "Delete01")));
    }
}
