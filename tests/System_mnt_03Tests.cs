/*
 * Checks page 03, which keeps the program tree: the parent choices flattened into one list of
 * indented nodes, list filters on parent and id, the handling of column and order parameters,
 * detail, insert, update that changes the id, and delete. Node builds the expected text of one
 * choice so the tree tests can compare whole runs of the source string. Ids helps the list tests
 * by adding a fixed page of 10 rows to the given filters and returning only PGM_ID. Tests that
 * write rows use ids with their own prefix.
 */
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 03: the program tree (SYS_PGM).</summary>
public class System_mnt_03Tests
{
    private readonly Site m_Site = new();

    /// <summary>
    /// An empty parent makes the program a root; Success is asserted, so later steps always run on
    /// a stored row.
    /// </summary>
    private void Insert(string id, string parent, string order) =>
        Assert.Equal("Success", Kind(m_Site.Json("03", "doInsert", ("txtPGM_ID", id), ("divPGM_PARENT", parent), ("txtPGM_NAME", "Name " + id),
            ("txtPGM_URL", "Modules/x.aspx"), ("divPGM_INMENU", "n"), ("divPGM_ENABLED", "y"), ("divPGM_TESTING", "0"), ("txtPGM_ORDER", order))));

    private string[] Ids(params (string, string)[] fields) =>
        Column(m_Site.Json("03", "loadJSon", fields.Concat(new[] { ("size", "10"), ("index", "0") }).ToArray()), "PGM_ID");

    /// <summary>
    /// Doubled braces in the interpolated string give literal braces; for example Node("─02",
    /// "01-03") yields '─02{l10n_System_mnt_03.level}─01-03({l10n_Menu.01-03})':'01-03'.
    /// </summary>
    private static string Node(string level, string id) => $"'{level}{{l10n_System_mnt_03.level}}─{id}({{l10n_Menu.{id}}})':'{id}'";

    [Fact]
    public void OpenPageCarriesTheTreeAndTheChoices()
    {
        string tree = m_Site.Attr("03", "qryPGM_PARENT", "source");
        // Level 01 has no leading dash, level 02 one and level 03 two, and each node comes right
        // after its parent, so the list is walked depth-first.
        Assert.StartsWith("[{" + Node("01", "01") + "},{" + Node("─02", "01-03") + "},{" + Node("──03", "01-03-01") + "},", tree);
        Assert.Contains("{" + Node("──03", "01-03-13") + "},{" + Node("01", "02") + "},{" + Node("─02", "02-03") + "}", tree);
        // Both the query and the edit dropdown carry the same tree; only the edit one adds an
        // empty first choice.
        Assert.Equal(tree, m_Site.Attr("03", "divPGM_PARENT", "source"));
        Assert.Equal("true", m_Site.Attr("03", "divPGM_PARENT", "firstempty"));
        // The first open mode maps to an empty code, the others to 1 and 2.
        Assert.Equal("[{'{l10n_System_mnt_03.OPEN1}':''},{'{l10n_System_mnt_03.OPEN2}':'1'},{'{l10n_System_mnt_03.OPEN3}':'2'}]", m_Site.Attr("03", "divPGM_OPEN", "source"));
        Assert.Equal("[{'{l10n_System_mnt_03.TESTING1}':'0'},{'{l10n_System_mnt_03.TESTING2}':'1'}]", m_Site.Attr("03", "divPGM_TESTING", "source"));
        Assert.Equal("[{'{l10n_Word_SYS.YesOrNo_y}':'y'},{'{l10n_Word_SYS.YesOrNo_n}':'n'}]", m_Site.Attr("03", "divPGM_ENABLED", "source"));
        Assert.Equal(m_Site.Attr("03", "divPGM_ENABLED", "source"), m_Site.Attr("03", "divPGM_INMENU", "source"));
    }

    [Fact]
    public void TreeMarksEachLevelBelowItsParentInOrder()
    {
        Insert("T03", "", "90");
        Insert("T03-2", "T03", "2");
        Insert("T03-1", "T03", "1");
        Insert("T03-1-1", "T03-1", "1");
        // T03-1 comes before T03-2 although it was inserted later, because its order is 1 against
        // 2, and T03-1-1 sits between them: siblings go by order, each followed by its own
        // subtree.
        Assert.EndsWith("{" + Node("01", "T03") + "},{" + Node("─02", "T03-1") + "},{" + Node("──03", "T03-1-1") + "},{" + Node("─02", "T03-2") + "}]",
            m_Site.Attr("03", "qryPGM_PARENT", "source"));
    }

    [Fact]
    public void ListMatchesTheParentExactlyAndTheIdAsAPrefix()
    {
        Insert("L03", "", "91");
        Insert("L03-1", "L03", "1");
        Insert("L03-1-1", "L03-1", "1");
        // The parent filter is exact: L03 finds its child L03-1 but not the grandchild L03-1-1.
        Assert.Equal(new[] { "L03-1" }, Ids(("qryPGM_PARENT", "L03")));
        Assert.Equal(new[] { "L03", "L03-1", "L03-1-1" }, Ids(("qryPGM_ID", "L03"), ("order", "order by [PGM_ID]")));
        // The id filter is a prefix match: 03-1 occurs inside L03-1 yet finds nothing, while L03-1
        // finds L03-1 and L03-1-1, giving 2.
        Assert.Equal("0", m_Site.Send("03", "countJSon", ("qryPGM_ID", "03-1")));
        Assert.Equal("2", m_Site.Send("03", "countJSon", ("qryPGM_ID", "L03-1")));
        Assert.Equal("1", m_Site.Send("03", "countJSon", ("qryPGM_PARENT", "L03-1")));
    }

    [Fact]
    public void ColumnOrOrderNamingAnythingButTheGridColumnsFallsBack()
    {
        Insert("W03", "", "92");
        Insert("W03-B", "W03", "1");
        Insert("W03-A", "W03", "2");
        // PGM_UPDUSER is not a grid column, so both the column list and the order sent here are
        // set aside.
        var rows = m_Site.Json("03", "loadJSon", ("qryPGM_PARENT", "W03"), ("size", "10"), ("index", "0"), ("column", "[PGM_ID],[PGM_UPDUSER]"), ("order", "order by [PGM_UPDUSER]"));
        // W03-B comes first because its order value is 1 against 2 for W03-A, not by id.
        Assert.Equal(new[] { "W03-B", "W03-A" }, Column(rows, "PGM_ID"));
        // Each row holds the fixed grid fields in this order, whatever column list was asked for.
        Assert.Equal(new[] { "ROWNUM", "PGM_PARENT", "PGM_ID", "PGM_NAME_L", "PGM_URL_L", "PGM_ORDER_R", "function" }, rows[0].EnumerateObject().Select(p => p.Name));
        // An order naming a grid column is honoured, giving A before B, together with a lower-case
        // and spaced column list.
        Assert.Equal(new[] { "W03-A", "W03-B" }, Ids(("qryPGM_PARENT", "W03"), ("column", "pgm_id , [PGM_ORDER_R]"), ("order", "order by [PGM_ID] asc")));
    }

    [Fact]
    public void DetailAnswersTheProgram()
    {
        // Reads a pre-existing program, so this test writes nothing.
        var row = m_Site.Json("03", "qryDetail", ("value", "01-03-04"))[0];
        Assert.Equal("01-03", row.GetProperty("PGM_PARENT").GetString());
        Assert.Equal("Modules/System_mnt/System_mnt_04.aspx", row.GetProperty("PGM_URL").GetString());
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("03", "qryDetail", ("value", "none")));
    }

    [Fact]
    public void InsertWarnsOnAnExistingId()
    {
        Insert("I03", "01", "93");
        // The duplicate insert warns, and the next line shows the stored parent is still 01, not
        // 02.
        Assert.Equal("Warning", Kind(m_Site.Json("03", "doInsert", ("txtPGM_ID", "I03"), ("divPGM_PARENT", "02"))));
        Assert.Equal("01", m_Site.Json("03", "qryDetail", ("value", "I03"))[0].GetProperty("PGM_PARENT").GetString());
    }

    [Fact]
    public void UpdateRenamesTheIdAndWarnsWhenTheNewIdExists()
    {
        Insert("U03", "01", "94");
        // 01-03 is a pre-existing program id, so the update is refused with a warning.
        Assert.Equal("Warning", Kind(m_Site.Json("03", "doUpdate", ("hidKEY", "U03"), ("txtPGM_ID", "01-03"))));
        Assert.Equal("Success", Kind(m_Site.Json("03", "doUpdate", ("hidKEY", "U03"), ("txtPGM_ID", "U03N"), ("divPGM_PARENT", "02"), ("txtPGM_NAME", "Renamed"), ("txtPGM_ORDER", "5"))));
        Assert.Equal("Renamed", m_Site.Json("03", "qryDetail", ("value", "U03N"))[0].GetProperty("PGM_NAME").GetString());
        // After the update the program answers only under U03N.
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("03", "qryDetail", ("value", "U03")));
    }

    [Fact]
    public void DeleteRemovesTheProgram()
    {
        Insert("X03", "01", "95");
        Assert.Equal("Success", Kind(m_Site.Json("03", "doDelete", ("hidKEY", "X03"))));
        Assert.Equal("0", m_Site.Send("03", "countJSon", ("qryPGM_ID", "X03")));
    }
}
