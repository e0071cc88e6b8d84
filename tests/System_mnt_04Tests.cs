/*
 * Checks page 04, the groups of the signed-in user's system type HIS: page attributes, the program
 * menu offered when rights are set, listing with rights and member counts, member and user
 * searches, detail, insert, update that renames a group along with its rights and members, delete,
 * and the replacing of rights and member lists. A group key is the system type joined directly to
 * the group id, so "HIS" + id is passed as hidKEY or value. Rights and members are sent as
 * pipe-separated ids and read back through Rights and Members. Tests that write use ids with their
 * own prefix.
 */
using System.Text.Json;
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 04: groups of the user's system type, their program rights and members.</summary>
public class System_mnt_04Tests
{
    private readonly Site m_Site = new();

    /// <summary>
    /// Returns the raw message, so callers can check both Kind and the returned key; BC A and SC S
    /// are always sent, yet only a group of type group keeps them.
    /// </summary>
    private JsonElement Insert(string id, string type = "role", string name = null) =>
        m_Site.Json("04", "doInsert", ("divGRP_SYSTYPE", "HIS"), ("txtGRP_ID", id), ("txtGRP_NAME", name ?? "Name " + id), ("divGRP_TYPE", type),
            ("divGRP_BC", "A"), ("divGRP_SC", "S"), ("txtGRP_ORDER", "9"));

    /// <summary>
    /// Sends the whole list of program ids at once; Success is asserted.
    /// </summary>
    private void SetRights(string id, string programs) =>
        Assert.Equal("Success", Kind(m_Site.Json("04", "doSetAuthority", ("PG_SYSTYPE", "HIS"), ("PG_GRPID", id), ("PG_PGMID", programs))));

    /// <summary>
    /// Sends the whole list of user ids at once; Success is asserted.
    /// </summary>
    private void SetMembers(string id, string users) =>
        Assert.Equal("Success", Kind(m_Site.Json("04", "doEditMember", ("GU_SYSTYPE", "HIS"), ("GU_GRPID", id), ("GU_USERID", users))));

    /// <summary>
    /// qryAuthority answers an empty string when the group has no rights, which JsonDocument.Parse
    /// would reject, so that case maps to an empty array; the is var pattern binds the answer once
    /// for both the test and the parse.
    /// </summary>
    private string[] Rights(string id) => m_Site.Send("04", "qryAuthority", ("value", "HIS" + id)) is var s && s == "" ? [] : Column(JsonDocument.Parse(s).RootElement, "PG_PGMID");

    /// <summary>
    /// Same pattern as Rights, reading the member ids from the ID column.
    /// </summary>
    private string[] Members(string id) => m_Site.Send("04", "qryEditMember", ("value", "HIS" + id)) is var s && s == "" ? [] : Column(JsonDocument.Parse(s).RootElement, "ID");

    /// <summary>
    /// Takes the first detail row, so it suits only groups that exist.
    /// </summary>
    private string Detail(string id, string column) => m_Site.Json("04", "qryDetail", ("value", "HIS" + id))[0].GetProperty(column).GetString();

    [Fact]
    public void OpenPageFixesTheSystemTypeAndOffersTheWordsAndTheMenu()
    {
        foreach (string id in new[] { "qryGRP_SYSTYPE", "divGRP_SYSTYPE" })
        {
            // Both the query and the edit field offer just the one HIS entry, preselected and
            // disabled, so no other system type can be picked on this page.
            Assert.Equal("[{'Hospital information system':'HIS'}]", m_Site.Attr("04", id, "source"));
            Assert.Equal("HIS", m_Site.Attr("04", id, "value"));
            Assert.Equal("disabled", m_Site.Attr("04", id, "disabled"));
        }
        Assert.Equal("[{'{l10n_Word_SYS.GroupType_role}':'role'},{'{l10n_Word_SYS.GroupType_group}':'group'},{'{l10n_Word_SYS.GroupType_team}':'team'}]", m_Site.Attr("04", "divGRP_TYPE", "source"));
        Assert.Equal("[{'{l10n_Word_SYS.Competence_A}':'A'},{'{l10n_Word_SYS.Competence_S}':'S'}]", m_Site.Attr("04", "divGRP_BC", "source"));
        string menu = m_Site.Attr("04", "dialogSetAuthority", "source");
        // The menu source nests programs as objects whose CHILDREN arrays hold their child
        // programs, each carrying its id, name, URL, site map URL and open mode.
        Assert.StartsWith("[{'ID':'01','NAME':'System','URL':'','SITEMAPURL':'','OPEN':'','CHILDREN':[{'ID':'01-03','NAME':'System maintenance',", menu);
        Assert.Contains("{'ID':'01-03-01','NAME':'Connection table','URL':'/Modules/System_mnt/System_mnt_01.aspx','SITEMAPURL':'','OPEN':'','CHILDREN':[]}", menu);
        // Root 02 gets its own subtree, whose children list starts with 02-03-01.
        Assert.Contains("'CHILDREN':[{'ID':'02-03-01',", menu);
    }

    [Fact]
    public void MenuLeavesOutTestingDisabledAndHiddenPrograms()
    {
        // Inserts through page 03 under parent 02-03 without asserting, varying only the menu,
        // enabled and testing flags.
        string Program(string id, string inMenu, string enabled, string testing) => m_Site.Send("03", "doInsert", ("txtPGM_ID", id), ("divPGM_PARENT", "02-03"),
            ("divPGM_INMENU", inMenu), ("divPGM_ENABLED", enabled), ("divPGM_TESTING", testing), ("txtPGM_ORDER", "9"));
        // This is the one program with all three flags set for the menu; each program after it has
        // one flag set against.
        Program("M04-shown", "y", "y", "0");
        Program("M04-testing", "y", "y", "1");
        Program("M04-disabled", "y", "n", "0");
        Program("M04-hidden", "n", "y", "0");
        string menu = m_Site.Attr("04", "dialogSetAuthority", "source");
        Assert.Contains("'ID':'M04-shown'", menu);
        // A program flagged as testing is left out, and so is the pre-existing program 01-03-13.
        Assert.DoesNotContain("M04-testing", menu);
        Assert.DoesNotContain("'ID':'01-03-13'", menu);
        Assert.DoesNotContain("M04-disabled", menu);
        Assert.DoesNotContain("M04-hidden", menu);
    }

    [Fact]
    public void MenuTakesAProgramThatIsItsOwnParentAsARootWithoutChildren()
    {
        // A program that names itself as parent is not put under any node.
        m_Site.Send("03", "doInsert", ("txtPGM_ID", "M04-self"), ("divPGM_PARENT", "M04-self"), ("txtPGM_NAME", "Self"),
            ("divPGM_INMENU", "y"), ("divPGM_ENABLED", "y"), ("divPGM_TESTING", "0"), ("txtPGM_ORDER", "9"));
        // It comes last, as a root with an empty CHILDREN array and an empty URL, since none was
        // sent.
        Assert.EndsWith(",{'ID':'M04-self','NAME':'Self','URL':'','SITEMAPURL':'','OPEN':'','CHILDREN':[]}]", m_Site.Attr("04", "dialogSetAuthority", "source"));
    }

    [Fact]
    public void ListAndCountCarryRightsAndMemberCounts()
    {
        Insert("L04a", "team", "List04 first");
        Insert("L04b", "team", "List04 second");
        // The trailing pipe leaves an empty item, yet the list row counts 2 rights, so no empty
        // right is stored.
        SetRights("L04a", "01|01-03|");
        SetMembers("L04a", "admin");
        var rows = m_Site.Json("04", "loadJSon", ("qryGRP_TYPE", "team"), ("qryGRP_ID", "List04"), ("size", "10"), ("index", "0"), ("order", "order by [GRP_ID]"));
        Assert.Equal(new[] { "L04a", "L04b" }, Column(rows, "GRP_ID"));
        // GRP_AUTHORITY is the rights count, then |||, then system type @ group id, for example
        // 2|||HIS@L04a.
        Assert.Equal(new[] { "2|||HIS@L04a", "0|||HIS@L04b" }, Column(rows, "GRP_AUTHORITY"));
        // GRP_COUNT has the same shape with the member count and the group type added, for example
        // 1|||HIS@L04a@team.
        Assert.Equal(new[] { "1|||HIS@L04a@team", "0|||HIS@L04b@team" }, Column(rows, "GRP_COUNT"));
        // The list shows the localization key of the type word, not the raw code team.
        Assert.Equal("{l10n_Word_SYS.GroupType_team}", rows[0].GetProperty("GRP_TYPE").GetString());
        Assert.Equal("1", m_Site.Send("04", "countJSon", ("qryGRP_ID", "L04b")));
        Assert.Equal("0", m_Site.Send("04", "countJSon", ("qryGRP_ID", "L04b"), ("qryGRP_TYPE", "role")));
        // The system type filter also applies: L04b under OTHER counts 0.
        Assert.Equal("0", m_Site.Send("04", "countJSon", ("qryGRP_ID", "L04b"), ("qryGRP_SYSTYPE", "OTHER")));
    }

    [Fact]
    public void GroupMembersAreListedAndCounted()
    {
        // Lists the members of the pre-existing group root by its key HISroot.
        var rows = m_Site.Json("04", "queryLoad", ("value", "HISroot"), ("size", "10"), ("index", "0"));
        Assert.Equal(new[] { "admin" }, Column(rows, "ID"));
        Assert.Equal(new[] { "Administrator" }, Column(rows, "NAME"));
        Assert.Equal("1", m_Site.Send("04", "queryCount", ("value", "HISroot")));
        Assert.Equal("0", m_Site.Send("04", "queryCount", ("value", "HISnone")));
    }

    [Fact]
    public void UserSearchMatchesIdOrNameAndFindsNoneForAnEmptyValue()
    {
        // The user search matches part of the id: dmi lies inside admin.
        Assert.Equal(new[] { "admin" }, Column(m_Site.Json("04", "editLoad", ("value", "dmi"), ("size", "10"), ("index", "0")), "ID"));
        // It also matches part of the name: istrat lies inside Administrator.
        Assert.Equal(new[] { "admin" }, Column(m_Site.Json("04", "editLoad", ("value", "istrat"), ("size", "10"), ("index", "0")), "ID"));
        Assert.Equal("1", m_Site.Send("04", "editCount", ("value", "istrat")));
        // An empty value finds no user at all instead of matching every user.
        Assert.Equal("0", m_Site.Send("04", "editCount", ("value", "")));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("04", "editLoad", ("value", ""), ("size", "10"), ("index", "0")));
    }

    [Fact]
    public void DetailAnswersTheGroup()
    {
        Assert.Equal("HISward1", Detail("ward1", "KEY"));
        Assert.Equal("group", Detail("ward1", "GRP_TYPE"));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("04", "qryDetail", ("value", "HISnone")));
    }

    [Fact]
    public void InsertWarnsOnADuplicateAndKeepsCompetenceForGroupsOnly()
    {
        var msg = Insert("I04role");
        Assert.Equal("Success", Kind(msg));
        // On success the message carries the new key, HIS joined to the id.
        Assert.Equal("HISI04role", msg.GetProperty("key").GetString());
        // A second insert of the same id warns even with another type, and the stored row keeps
        // type role.
        Assert.Equal("Warning", Kind(Insert("I04role", "group")));
        // Both competence fields of the role come back empty, so the concatenation is empty.
        Assert.Equal("", Detail("I04role", "GRP_BC") + Detail("I04role", "GRP_SC"));
        Insert("I04group", "group");
        // A group of type group keeps A and S, giving AS.
        Assert.Equal("AS", Detail("I04group", "GRP_BC") + Detail("I04group", "GRP_SC"));
    }

    [Fact]
    public void UpdateRenamesTheGroupWithItsRightsAndMembers()
    {
        Insert("U04");
        // No trailing pipe here, and the two rights come back under the new id.
        SetRights("U04", "01|01-03");
        SetMembers("U04", "admin");
        var msg = m_Site.Json("04", "doUpdate", ("hidKEY", "HISU04"), ("divGRP_SYSTYPE", "HIS"), ("txtGRP_ID", "U04new"), ("txtGRP_NAME", "Renamed"), ("divGRP_TYPE", "role"));
        Assert.Equal("Success", Kind(msg));
        Assert.Equal("Renamed", Detail("U04new", "GRP_NAME"));
        Assert.Equal(new[] { "01", "01-03" }, Rights("U04new"));
        Assert.Equal(new[] { "admin" }, Members("U04new"));
        // After the rename the old key holds no rights; they moved with the group.
        Assert.Empty(Rights("U04"));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("04", "qryDetail", ("value", "HISU04")));
    }

    [Fact]
    public void UpdateWarnsWhenTheNewIdExistsButNotForItsOwnId()
    {
        Insert("D04");
        // nurse is an existing group id, so the update warns and the name is left as it was.
        Assert.Equal("Warning", Kind(m_Site.Json("04", "doUpdate", ("hidKEY", "HISD04"), ("divGRP_SYSTYPE", "HIS"), ("txtGRP_ID", "nurse"), ("divGRP_TYPE", "role"))));
        Assert.Equal("Name D04", Detail("D04", "GRP_NAME"));
        // The system type and id differ from the key HISD04 only in case, and the update succeeds:
        // they are not treated as another existing group.
        Assert.Equal("Success", Kind(m_Site.Json("04", "doUpdate", ("hidKEY", "HISD04"), ("divGRP_SYSTYPE", "his"), ("txtGRP_ID", "d04"), ("txtGRP_NAME", "Same"), ("divGRP_TYPE", "role"))));
    }

    [Fact]
    public void UpdateRollsBackWholeOnAnError()
    {
        Insert("R04");
        SetRights("R04", "01");
        // Rights are stored for R04taken while no group row has that id, so the rename runs into
        // them and the update answers Error.
        SetRights("R04taken", "01");
        var msg = m_Site.Json("04", "doUpdate", ("hidKEY", "HISR04"), ("divGRP_SYSTYPE", "HIS"), ("txtGRP_ID", "R04taken"), ("txtGRP_NAME", "Changed"), ("divGRP_TYPE", "role"));
        Assert.Equal("Error", Kind(msg));
        // After the error nothing of the update remains: the old name, the old rights and no
        // R04taken group row.
        Assert.Equal("Name R04", Detail("R04", "GRP_NAME"));
        Assert.Equal(new[] { "01" }, Rights("R04"));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("04", "qryDetail", ("value", "HISR04taken")));
    }

    [Fact]
    public void DeleteRemovesTheGroupItsRightsAndMembers()
    {
        Insert("X04");
        SetRights("X04", "01");
        SetMembers("X04", "admin");
        Assert.Equal("Success", Kind(m_Site.Json("04", "doDelete", ("hidKEY", "HISX04"))));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("04", "qryDetail", ("value", "HISX04")));
        // Delete also clears the group's rights and members.
        Assert.Empty(Rights("X04"));
        Assert.Empty(Members("X04"));
    }

    [Fact]
    public void SettingRightsReplacesTheOldList()
    {
        Insert("A04");
        SetRights("A04", "01|01-03|01-03-01");
        // The second list replaces the first; no rights from it are kept.
        SetRights("A04", "02|02-03");
        Assert.Equal(new[] { "02", "02-03" }, Rights("A04"));
    }

    [Fact]
    public void SettingMembersReplacesTheOldList()
    {
        Insert("E04");
        SetMembers("E04", "admin|e04user");
        // Order sorts the ids, so the check does not rest on the order the query answers in.
        Assert.Equal(new[] { "admin", "e04user" }, Members("E04").Order());
        SetMembers("E04", "e04user");
        // Setting a shorter list drops admin from the members.
        Assert.Equal(new[] { "e04user" }, Members("E04"));
    }
}
