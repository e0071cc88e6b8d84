/*
 * Drives page 02's server actions through the shared Site helper and checks what they answer for
 * module settings rows: page attributes, filtered and paged listing, counting, detail, insert,
 * update that can change the type, and delete. Tests that write rows give them their own type
 * prefix (L02, D02, I02, U02, X02), so one test's rows stay out of another's filters. Action
 * messages are judged by Kind, grid rows by Column, and counts or the no-data answer as raw text
 * from Send.
 */
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 02: module settings (SYS_INI).</summary>
public class System_mnt_02Tests
{
    private readonly Site m_Site = new();

    /// <summary>
    /// Asserts Success itself, so a test never goes on with a row that was not stored; timeout is
    /// fixed at 30 and the used flag at n, which the detail test reads back.
    /// </summary>
    private void Insert(string type, string name) =>
        Assert.Equal("Success", Kind(m_Site.Json("02", "doInsert", ("txtINI_SYSTYPE", type), ("txtINI_SYSNAME", name), ("txtINI_TIMEOUT", "30"), ("divINI_USED", "n"))));

    /// <summary>
    /// Takes the first row of qryDetail, so it suits only types that exist: a missing type answers
    /// the no-data text instead of a row array.
    /// </summary>
    private string Detail(string type, string column) => m_Site.Json("02", "qryDetail", ("value", type))[0].GetProperty(column).GetString();

    [Fact]
    public void OpenPageCarriesGridSettingsAndTheYesOrNoWords()
    {
        Assert.Equal(PageUrl("02"), m_Site.Attr("02", "System_mnt_02", "url"));
        Assert.Equal("{l10n_System_mnt_02.INI_SYSTYPE},{l10n_System_mnt_02.INI_SYSNAME},{l10n_System_mnt_02.function}", m_Site.Attr("02", "System_mnt_02", "column"));
        // The source lists pairs of localized word and stored code, y first and then n.
        Assert.Equal("[{'{l10n_Word_SYS.YesOrNo_y}':'y'},{'{l10n_Word_SYS.YesOrNo_n}':'n'}]", m_Site.Attr("02", "divINI_USED", "source"));
    }

    [Fact]
    public void ListAndCountAreFilteredPagedAndOrdered()
    {
        foreach (string n in new[] { "A", "B", "C" }) Insert("L02" + n, "List02 module");
        // Index is zero-based: the three rows ordered by type descending give C and B on page 0
        // with size 2.
        var page = m_Site.Json("02", "loadJSon", ("qryINI_SYSNAME", "List02"), ("order", "order by [INI_SYSTYPE] desc"), ("size", "2"), ("index", "0"));
        Assert.Equal(new[] { "L02C", "L02B" }, Column(page, "INI_SYSTYPE"));
        // With no order sent, page 1 of size 2 holds only L02C, which fits ascending type order: A
        // and B fill page 0.
        Assert.Equal(new[] { "L02C" }, Column(m_Site.Json("02", "loadJSon", ("qryINI_SYSNAME", "List02"), ("size", "2"), ("index", "1")), "INI_SYSTYPE"));
        Assert.Equal("3", m_Site.Send("02", "countJSon", ("qryINI_SYSNAME", "List02")));
        // The type filter 02B still finds L02B, so it matches inside the type and not only at its
        // start; the name filter narrows the same count from 3 to 1.
        Assert.Equal("1", m_Site.Send("02", "countJSon", ("qryINI_SYSNAME", "List02"), ("qryINI_SYSTYPE", "02B")));
    }

    [Fact]
    public void DetailAnswersTheRowOfTheType()
    {
        Insert("D02", "Detail02");
        Assert.Equal("Detail02", Detail("D02", "INI_SYSNAME"));
        Assert.Equal("n", Detail("D02", "INI_USED"));
        // An unknown type answers the localization key text, not an empty array, so Send is used
        // here instead of Json.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("02", "qryDetail", ("value", "none")));
    }

    [Fact]
    public void InsertWarnsOnAnExistingType()
    {
        Insert("I02", "Insert02");
        // The duplicate insert warns and leaves the first row's name unchanged, as the next line
        // checks.
        Assert.Equal("Warning", Kind(m_Site.Json("02", "doInsert", ("txtINI_SYSTYPE", "I02"), ("txtINI_SYSNAME", "other"))));
        Assert.Equal("Insert02", Detail("I02", "INI_SYSNAME"));
    }

    [Fact]
    public void UpdateRenamesTheTypeAndWarnsWhenTheNewTypeExists()
    {
        Insert("U02", "Update02");
        // HIS is a type that already exists, so changing U02 to it is refused with a warning.
        Assert.Equal("Warning", Kind(m_Site.Json("02", "doUpdate", ("hidKEY", "U02"), ("txtINI_SYSTYPE", "HIS"), ("txtINI_SYSNAME", "x"))));
        Assert.Equal("Success", Kind(m_Site.Json("02", "doUpdate", ("hidKEY", "U02"), ("txtINI_SYSTYPE", "U02N"), ("txtINI_SYSNAME", "Renamed02"), ("txtINI_TIMEOUT", "60"))));
        Assert.Equal("Renamed02", Detail("U02N", "INI_SYSNAME"));
        Assert.Equal("60", Detail("U02N", "INI_TIMEOUT"));
        // After the successful update the row lives only under U02N; the old key is no longer
        // found.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("02", "qryDetail", ("value", "U02")));
    }

    [Fact]
    public void DeleteRemovesTheType()
    {
        Insert("X02", "Delete02");
        Assert.Equal("Success", Kind(m_Site.Json("02", "doDelete", ("hidKEY", "X02"))));
        Assert.Equal("0", m_Site.Send("02", "countJSon", ("qryINI_SYSTYPE", "X02")));
    }
}
