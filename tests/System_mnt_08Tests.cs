/*
 * Checks page 08, which edits groups of words in two tables picked by the prefix parameter: sys
 * for SYS_WORD and bsc for BSC_WORD, with a request sent without prefix acting on SYS_WORD in
 * these tests. A group's key is type followed by its code, and its entries travel in hidGridValue
 * as records split by semicolons, each a run of pipe-separated code, name, value, order and
 * display. qryDetail answers the group JSON and the entries JSON joined by |||. The tests also
 * cover the export column for root members, the HTML export of one group and the JSON file export
 * of a whole table.
 */
using System.Text;
using System.Text.Json;
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 08: the word tables SYS_WORD (prefix sys) and BSC_WORD (prefix bsc).</summary>
public class System_mnt_08Tests
{
    private readonly Site m_Site = new();

    /// <summary>
    /// An insert leaves key empty; an update passes type followed by the current code. Order
    /// defaults to 5.
    /// </summary>
    private JsonElement Save(string prefix, string action, string code, string entries, string order = "5", string key = "") =>
        m_Site.Json("08", action, ("prefix", prefix), ("hidKEY", key), ("txtWD_CODE", code), ("txtWD_NAME", "Name " + code), ("txtWD_ORDER", order), ("hidGridValue", entries));

    /// <summary>
    /// Takes the part after ||| in the detail answer and returns its entry codes.
    /// </summary>
    private string[] Entries(string prefix, string code) =>
        Column(JsonDocument.Parse(m_Site.Send("08", "qryDetail", ("prefix", prefix), ("value", "type" + code)).Split("|||")[1]).RootElement, "WD_CODE");

    [Fact]
    public void OpenPageTakesTheProgramIdTableAndGridIdFromThePrefix()
    {
        // The page title carries the program id, so it shows which table the prefix picked.
        string Title(string query) => System.Text.RegularExpressions.Regex.Match(m_Site.Get(PageUrl("08") + query), "<title>(.*)</title>").Groups[1].Value;
        Assert.Equal("01-03-08", Title(""));
        Assert.Equal("02-03-01", Title("?prefix=bsc"));
        // Column widths differ by table: code 20 here against 30 for bsc, value 200 against 100.
        Assert.Equal("{\"WD_CODE\":\"20\",\"WD_NAME\":\"100\",\"WD_VALUE\":\"200\"}", m_Site.Attr("08", "System_mnt_08_SYS", "columnLength", "?prefix=sys"));
        Assert.Equal("{\"WD_CODE\":\"30\",\"WD_NAME\":\"100\",\"WD_VALUE\":\"100\"}", m_Site.Attr("08", "System_mnt_08_BSC", "columnLength", "?prefix=bsc"));
        Assert.Equal(PageUrl("08") + "?prefix=bsc", m_Site.Attr("08", "System_mnt_08_BSC", "url", "?prefix=bsc"));
        Assert.Equal("{l10n_System_mnt_08.WD_CODE},{l10n_System_mnt_08.WD_NAME},{l10n_System_mnt_08.WD_VALUE},{l10n_System_mnt_08.WD_ORDER},{l10n_System_mnt_08.WD_DISPLAY}",
            m_Site.Attr("08", "System_mnt_08_SYS", "dynamicColumn"));
    }

    [Fact]
    public void ExportColumnIsOfferedToRootMembersOnly()
    {
        // The default Site belongs to a root member, so it gets the export column after function.
        Assert.EndsWith(",{l10n_System_mnt_08.function},{l10n_System_mnt_08.WD_EXPORT}", m_Site.Attr("08", "System_mnt_08_SYS", "column"));
        // WD_EXPORT holds the word Export, then |||, then the group code.
        Assert.Equal("Export|||YesOrNo", m_Site.Json("08", "loadJSon", ("qryWD_CODE", "YesOrNo"), ("size", "10"), ("index", "0"))[0].GetProperty("WD_EXPORT").GetString());
        // Creates a user w08 with no role, so a Site for w08 is not a root member.
        m_Site.Send("05", "doInsert", ("txtUB_USERID", "w08"), ("txtUB_NAME", "W08"), ("divUB_SYSTYPE", "HIS"));
        Site other = new("w08");
        Assert.EndsWith(",{l10n_System_mnt_08.function}", other.Attr("08", "System_mnt_08_SYS", "column"));
        Assert.False(other.Json("08", "loadJSon", ("qryWD_CODE", "YesOrNo"), ("size", "10"), ("index", "0"))[0].TryGetProperty("WD_EXPORT", out _));
    }

    [Fact]
    public void ListAndCountGiveTheGroupsOfTheirOwnTableWithEntryCounts()
    {
        // The two records become the group's two entries, which WD_COUNT reports as 2.
        Save("bsc", "doInsert", "L08", "a|A|1|1|y;b|B|2|2|y");
        var rows = m_Site.Json("08", "loadJSon", ("prefix", "bsc"), ("qryWD_NAME", "Name L08"), ("size", "10"), ("index", "0"));
        Assert.Equal(new[] { "L08" }, Column(rows, "WD_CODE"));
        Assert.Equal(new[] { "2" }, Column(rows, "WD_COUNT"));
        // The function cell holds the localized edit key, then ||| and the group key.
        Assert.Equal(new[] { "{l10n_Common.edit}|||typeL08" }, Column(rows, "function"));
        Assert.Equal("1", m_Site.Send("08", "countJSon", ("prefix", "bsc"), ("qryWD_CODE", "L08")));
        // The same code under sys counts 0: each prefix sees only its own table.
        Assert.Equal("0", m_Site.Send("08", "countJSon", ("prefix", "sys"), ("qryWD_CODE", "L08")));
        // GroupType is found without a prefix, in the sys table.
        Assert.Equal("1", m_Site.Send("08", "countJSon", ("qryWD_CODE", "GroupType")));
    }

    [Fact]
    public void DetailGivesTheGroupThenItsEntriesInOrder()
    {
        Save("sys", "doInsert", "D08", "z|Zed|zv|1|y;a|Ay|av|2|n");
        string[] parts = m_Site.Send("08", "qryDetail", ("value", "typeD08")).Split("|||");
        Assert.Equal("Name D08", JsonDocument.Parse(parts[0]).RootElement[0].GetProperty("WD_NAME").GetString());
        // The entries come as z then a, following their order values 1 and 2 and not the codes.
        Assert.Equal(new[] { "z", "a" }, Column(JsonDocument.Parse(parts[1]).RootElement, "WD_CODE"));
        Assert.Equal(new[] { "zv", "av" }, Column(JsonDocument.Parse(parts[1]).RootElement, "WD_VALUE"));
    }

    [Fact]
    public void InsertRefusesTheCodeTypeAndAnExistingCode()
    {
        // The record bad|x|1 has three fields instead of five and is left out, while a and b are
        // saved.
        Assert.Equal("Success", Kind(Save("bsc", "doInsert", "I08", "a|A|1|1|y;bad|x|1;b|B|2|2|y")));
        Assert.Equal(new[] { "a", "b" }, Entries("bsc", "I08"));
        Assert.Equal("Warning", Kind(Save("bsc", "doInsert", "I08", "c|C|3|3|y")));
        // The code Type is refused with a warning, and the count below shows nothing stored under
        // it.
        Assert.Equal("Warning", Kind(Save("bsc", "doInsert", "Type", "c|C|3|3|y")));
        Assert.Equal(new[] { "a", "b" }, Entries("bsc", "I08"));
        Assert.Equal("0", m_Site.Send("08", "countJSon", ("prefix", "bsc"), ("qryWD_CODE", "Type")));
    }

    [Fact]
    public void UpdateRenamesTheGroupAndReplacesItsEntries()
    {
        Save("bsc", "doInsert", "U08", "a|A|1|1|y;b|B|2|2|y");
        Save("bsc", "doInsert", "U08taken", "t|T|1|1|y");
        // Renaming onto the existing group U08taken warns, and U08taken keeps its one entry t.
        Assert.Equal("Warning", Kind(Save("bsc", "doUpdate", "U08taken", "c|C|3|1|y", key: "typeU08")));
        // The rename moves the group to U08new and replaces its entries with c.
        Assert.Equal("Success", Kind(Save("bsc", "doUpdate", "U08new", "c|C|3|1|y", key: "typeU08")));
        Assert.Equal(new[] { "c" }, Entries("bsc", "U08new"));
        Assert.Empty(Entries("bsc", "U08"));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("08", "qryDetail", ("prefix", "bsc"), ("value", "typeU08")).Split("|||")[0]);
        Assert.Equal(new[] { "t" }, Entries("bsc", "U08taken"));
        // An update whose key matches the current code keeps the code and replaces the entries.
        Assert.Equal("Success", Kind(Save("bsc", "doUpdate", "U08new", "d|D|4|1|y", key: "typeU08new")));
        Assert.Equal(new[] { "d" }, Entries("bsc", "U08new"));
    }

    [Fact]
    public void DeleteRemovesTheGroupAndItsEntries()
    {
        Save("sys", "doInsert", "X08", "a|A|1|1|y");
        Assert.Equal("Success", Kind(m_Site.Json("08", "doDelete", ("hidKEY", "typeX08"))));
        Assert.Equal("0", m_Site.Send("08", "countJSon", ("qryWD_CODE", "X08")));
        Assert.Empty(Entries("sys", "X08"));
    }

    [Fact]
    public void AGroupCodeHoldingTypeKeepsToItsOwnEntries()
    {
        Save("bsc", "doInsert", "T08", "a|A|1|1|y");
        Save("bsc", "doInsert", "T08type", "b|B|1|1|y");
        // The key typeT08type holds the word type twice; the update still acts on the group
        // T08type alone.
        Assert.Equal("Success", Kind(Save("bsc", "doUpdate", "T08typeNew", "c|C|1|1|y", key: "typeT08type")));
        Assert.Equal("Success", Kind(Save("bsc", "doUpdate", "T08type", "d|D|1|1|y", key: "typeT08typeNew")));
        // After renaming back, no entry is left under T08typeNew.
        Assert.Equal("0", Sql("select count(*) from BSC_WORD where WD_TYPE='T08typeNew'"));
        Assert.Equal(new[] { "d" }, Entries("bsc", "T08type"));
        Assert.Equal("Success", Kind(m_Site.Json("08", "doDelete", ("prefix", "bsc"), ("hidKEY", "typeT08type"))));
        Assert.Equal("0", Sql("select count(*) from BSC_WORD where WD_TYPE='T08type'"));
        // The delete of T08type left the entry of group T08 untouched.
        Assert.Equal(new[] { "a" }, Entries("bsc", "T08"));
    }

    [Fact]
    public void ExportObjectStringGivesOneGroupAsHtmlEncodedLines()
    {
        Save("bsc", "doInsert", "E08", "a|Tom & Jerry|1|1|y;b|\"B\"|2|2|y");
        // The value joins the group code and a comment label with @@@.
        string lines = m_Site.Send("08", "exportObjectString", ("prefix", "bsc"), ("value", "E08@@@Cats & dogs"));
        Assert.StartsWith("{", lines);
        // Each line sits in a nowrap div indented by four &nbsp;: the label first as a comment,
        // then entries keyed code_entry code, values HTML-encoded, commas between entries but none
        // after the last, and the closing brace.
        Assert.EndsWith("<div style='white-space:nowrap;'>&nbsp;&nbsp;&nbsp;&nbsp;/* Cats &amp; dogs */</div>"
            + "<div style='white-space:nowrap;'>&nbsp;&nbsp;&nbsp;&nbsp;\"E08_a\":\"Tom &amp; Jerry\",</div>"
            + "<div style='white-space:nowrap;'>&nbsp;&nbsp;&nbsp;&nbsp;\"E08_b\":\"&quot;B&quot;\"</div>}", lines);
    }

    [Fact]
    public void ExportFileIsTheWholeTableAsJsonWithoutACommaAfterTheLastEntry()
    {
        // Orders 900 and 901 put these two groups after the others in the file, as the end of the
        // text below shows.
        Save("bsc", "doInsert", "F08", "a|Eh|1|1|y;b|Bee|2|2|y", "900");
        Save("bsc", "doInsert", "F08empty", "", "901");
        // Post is used instead of Send so the response headers can be read.
        HttpResponseMessage response = m_Site.Post("08", "exportFile", ("prefix", "bsc"));
        Assert.Equal("l10n_Word_BSC.json", response.Content.Headers.ContentDisposition.FileName);
        byte[] body = response.Content.ReadAsByteArrayAsync().Result;
        // The body starts with the UTF-8 byte order mark, sliced off before decoding.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, body[..3]);
        string text = Encoding.UTF8.GetString(body[3..]);
        // Each group is a comment line with its name, then its entries, with a blank line between
        // groups.
        Assert.StartsWith("{\n/* Gender */\n\"Gender_M\":\"Male\",\n\"Gender_F\":\"Female\",\n\n", text);
        // Only the very last entry of the file has no comma; the empty group F08empty adds just
        // its comment line.
        Assert.EndsWith("/* Name F08 */\n\"F08_a\":\"Eh\",\n\"F08_b\":\"Bee\"\n\n/* Name F08empty */\n}", text);
        // Parsing with comments skipped shows the text is valid JSON apart from its comments.
        var words = JsonDocument.Parse(text, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).RootElement;
        Assert.Equal("Bee", words.GetProperty("F08_b").GetString());
        // YesOrNo is a sys group, so it does not appear in the bsc export.
        Assert.DoesNotContain("YesOrNo", text);
    }
}
