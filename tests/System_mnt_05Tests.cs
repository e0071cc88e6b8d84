/*
 * Checks page 05, the users of system type HIS: page choices, list, detail, insert together with a
 * BSC_DOCTOR row for doctors, update that can rename a user, delete, and the photo path from
 * upload through preview to storage. User builds the full set of form fields for a post; Doctor
 * and direct Sql reads look at tables the page itself does not show. Passwords are checked only
 * through page 13, because detail blanks them and the stored value differs from the plain text.
 * Each test uses user ids with its own prefix.
 */
using System.Text.Json;
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 05: users, their profile, groups, doctor row and photo.</summary>
public class System_mnt_05Tests
{
    private readonly Site m_Site = new();

    /// <summary>
    /// Fields named in more replace the defaults of the same name and the rest are appended; for
    /// example more = (hidKEY, u05), (txtUB_NAME, Renamed) drops the default name and adds both
    /// fields. The default password is pw- followed by the id.
    /// </summary>
    private static (string, string)[] User(string id, string role = "nurse", string doctorId = "", params (string, string)[] more) =>
        new[] { ("txtUB_USERID", id), ("txtUB_PWD", "pw-" + id), ("txtUB_NAME", "Name " + id), ("txtUB_STARTDATE", "2026/01/02"), ("divUB_SYSTYPE", "HIS"),
            ("divUB_ROLE", role), ("divUB_GROUP", "ward1"), ("hidUB_TEAM", "teamA"), ("txtUPF_DOCTORID", doctorId), ("divUPF_TITLE", "chief") }
        .Where(f => more.All(m => m.Item1 != f.Item1)).Concat(more).ToArray();

    /// <summary>
    /// Returns the raw message so the caller decides which Kind to expect.
    /// </summary>
    private JsonElement Insert(string id, string role = "nurse", string doctorId = "") => m_Site.Json("05", "doInsert", User(id, role, doctorId));

    private JsonElement Detail(string id) => m_Site.Json("05", "qryDetail", ("value", id + "@HIS"))[0];

    /// <summary>Page 13 takes a password as the old one only when it is the stored one.</summary>
    private static bool HasPassword(string id, string password) =>
        Kind(new Site(id).Json("13", "doUpdate", ("txtUB_PWD", password), ("txtOLD_PWD", password))) == "Success";

    /// <summary>
    /// Answers name, rank and user id joined by pipes for the HIS hospital; the tests below show
    /// Sql giving an empty string when no row matches.
    /// </summary>
    private static string Doctor(string doctorId) => Sql($"select DR_NAME||'|'||DR_RANK||'|'||DR_USERID from BSC_DOCTOR where DR_HOSPITALID='HIS' and DR_ID='{doctorId}'");

    [Fact]
    public void OpenPageOffersTitlesSystemTypeAndTheGroupsOfTheUsersSystemType()
    {
        Assert.Equal("[{'{l10n_Word_SYS.UserTitle_chief}':'chief'},{'{l10n_Word_SYS.UserTitle_attending}':'attending'},{'{l10n_Word_SYS.UserTitle_resident}':'resident'}]", m_Site.Attr("05", "divUPF_TITLE", "source"));
        Assert.Equal("HIS", m_Site.Attr("05", "divUB_SYSTYPE", "value"));
        Assert.Equal("disabled", m_Site.Attr("05", "divUB_SYSTYPE", "disabled"));
        // Roles come first from existing groups: root, doctor, then nurse.
        Assert.StartsWith("[{'Root':'root'},{'Doctor':'doctor'},{'Nurse':'nurse'}", m_Site.Attr("05", "divUB_ROLE", "source"));
        Assert.StartsWith("[{'Ward 1':'ward1'}", m_Site.Attr("05", "divUB_GROUP", "source"));
        Assert.StartsWith("[{'Team A':'teamA'}", m_Site.Attr("05", "divTEAM", "source"));
        // The no-photo image path is handed to the page as an attribute.
        Assert.Equal("/Data/Images/nophoto.jpg", m_Site.Attr("05", "System_mnt_05", "nophoto"));
    }

    [Fact]
    public void ListAndCountCarryTheNamesOfRolesGroupsAndTeams()
    {
        Insert("l05a");
        Insert("l05b");
        var rows = m_Site.Json("05", "loadJSon", ("qryUB_USERID", "l05"), ("size", "10"), ("index", "0"));
        Assert.Equal(new[] { "l05a", "l05b" }, Column(rows, "UB_USERID"));
        Assert.Equal(new[] { "Nurse", "Ward 1", "Team A", "chief" }, new[] { "UB_ROLE", "UB_GROUP", "UB_TEAM", "UPF_TITLE" }.Select(c => rows[0].GetProperty(c).GetString()));
        Assert.Equal("1", m_Site.Send("05", "countJSon", ("qryUB_USERID", "l05"), ("qryUB_NAME", "Name l05b")));
    }

    [Fact]
    public void DetailGivesTheGroupIdsButNoPassword()
    {
        Insert("d05");
        var row = Detail("d05");
        // Detail sends the password field back empty.
        Assert.Equal("", row.GetProperty("UB_PWD").GetString());
        // The start date comes back without its slashes.
        Assert.Equal("20260102", row.GetProperty("UB_STARTDATE").GetString());
        Assert.Equal(new[] { "nurse", "ward1", "teamA" }, new[] { "UB_ROLE", "UB_GROUP", "UB_TEAM" }.Select(c => row.GetProperty(c).GetString()));
        // The stored password is not the plain text that was sent.
        Assert.NotEqual("pw-d05", Sql("select UB_PWD from SYS_USERBASE where UB_USERID='d05'"));
    }

    [Fact]
    public void InsertWarnsOnDuplicatesAndGivesADoctorHisDoctorRow()
    {
        // A doctor insert also adds a doctor row holding the user's name, the title chief as rank,
        // and the user id.
        Assert.Equal("Success", Kind(Insert("i05doc", "doctor", "D105")));
        Assert.Equal("Name i05doc|chief|i05doc", Doctor("D105"));
        Assert.Equal("chief", Detail("i05doc").GetProperty("UPF_TITLE").GetString());
        Assert.Equal("Warning", Kind(Insert("i05doc")));
        // Another user with the same doctor id warns, and the next line shows that no user was
        // created.
        Assert.Equal("Warning", Kind(Insert("i05other", "doctor", "D105")));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("05", "qryDetail", ("value", "i05other@HIS")));
        Assert.Equal("Success", Kind(Insert("i05nurse")));
        // A nurse gets no doctor row.
        Assert.Equal("", Sql("select DR_ID from BSC_DOCTOR where DR_USERID='i05nurse'"));
    }

    [Fact]
    public void UpdateRenamesTheUserAndKeepsTheDoctorRowInStep()
    {
        Insert("u05", "doctor", "D205");
        Insert("u05other", "nurse");
        // Renaming u05 to the existing user u05other warns.
        Assert.Equal("Warning", Kind(m_Site.Json("05", "doUpdate", User("u05other", "doctor", "D205", ("hidKEY", "u05")))));
        // Giving u05other the doctor id D205, which u05 holds, warns as well.
        Assert.Equal("Warning", Kind(m_Site.Json("05", "doUpdate", User("u05x", "doctor", "D205", ("hidKEY", "u05other")))));
        // An empty group clears the user's group, as the detail below shows.
        var msg = m_Site.Json("05", "doUpdate", User("u05new", "doctor", "D205", ("hidKEY", "u05"), ("txtUB_NAME", "Renamed"), ("divUPF_TITLE", "resident"), ("divUB_GROUP", "")));
        Assert.Equal("Success", Kind(msg));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("05", "qryDetail", ("value", "u05@HIS")));
        var row = Detail("u05new");
        Assert.Equal(new[] { "Renamed", "D205", "doctor", "" }, new[] { "UB_NAME", "UPF_DOCTORID", "UB_ROLE", "UB_GROUP" }.Select(c => row.GetProperty(c).GetString()));
        Assert.True(HasPassword("u05new", "pw-u05new"));
        // The doctor row follows the new name, title and user id.
        Assert.Equal("Renamed|resident|u05new", Doctor("D205"));
        // An empty password on update keeps the stored one, which the next line proves.
        Assert.Equal("Success", Kind(m_Site.Json("05", "doUpdate", User("u05other", "nurse", "", ("hidKEY", "u05other"), ("txtUB_PWD", "")))));
        Assert.True(HasPassword("u05other", "pw-u05other"));
    }

    [Fact]
    public void DeleteRemovesTheUserWithHisProfileGroupsAndDoctorRow()
    {
        Insert("x05", "doctor", "D305");
        // Delete gets the role and doctor id from the form along with the key.
        Assert.Equal("Success", Kind(m_Site.Json("05", "doDelete", ("hidKEY", "x05"), ("divUB_ROLE", "doctor"), ("txtUPF_DOCTORID", "D305"))));
        Assert.Equal("{l10n_Common.noDataFound}", m_Site.Send("05", "qryDetail", ("value", "x05@HIS")));
        // Profile rows, group memberships and the doctor row are all gone, giving 0|0|0.
        Assert.Equal("0|0|0", Sql("select (select count(*) from SYS_USERPROFILE where UPF_USERID='x05')||'|'||(select count(*) from SYS_GRPUSER where GU_USERID='x05')||'|'||(select count(*) from BSC_DOCTOR where DR_ID='D305')"));
    }

    [Fact]
    public void DeleteRefusesADoctorWithMedicalRecordsAndKeepsEverything()
    {
        // D900 is a doctor id with medical records, so the delete below fails.
        Insert("g05", "doctor", "D900");
        var msg = m_Site.Json("05", "doDelete", ("hidKEY", "g05"), ("divUB_ROLE", "doctor"), ("txtUPF_DOCTORID", "D900"));
        Assert.Equal("Error", Kind(msg));
        // The message carries the localization key of the reason between @ signs.
        Assert.Contains("@l10n_Basic_mnt_04.hasPreoperativeData@", msg.GetProperty("msg").GetString());
        Assert.Equal("doctor", Detail("g05").GetProperty("UB_ROLE").GetString());
        // Nothing was removed: the user is still a doctor and the doctor row is unchanged.
        Assert.Equal("Name g05|chief|g05", Doctor("D900"));
    }

    [Fact]
    public void PreviewedPhotoIsSavedShownAndCleared()
    {
        Insert("p05");
        // A full Windows path and an upper-case extension are both accepted; 1200 by 600 keeps its
        // 2:1 shape at 1000 by 500.
        Assert.Equal("success", m_Site.Upload("05", "C:\\photos\\me.BMP", Bmp(1200, 600)));
        Assert.Equal((1000, 500), JpegSize(m_Site.Bytes("05", "previewsrc")));
        // The previewed photo is stored with the user on update.
        Assert.Equal("Success", Kind(m_Site.Json("05", "doUpdate", User("p05", more: ("hidKEY", "p05")))));
        Assert.Equal((1000, 500), JpegSize(m_Site.Bytes("05", "photosrc", ("userid", "p05"))));
        // The extension decides: a .txt name is refused although the bytes are a BMP.
        Assert.Equal("wrong type", m_Site.Upload("05", "me.txt", Bmp(10, 10)));
        m_Site.Send("05", "ClearPhoto");
        Assert.Equal("Success", Kind(m_Site.Json("05", "doUpdate", User("p05", more: ("hidKEY", "p05")))));
        // After ClearPhoto and an update, the stored photo reads back as one zero byte.
        Assert.Equal(new byte[1], m_Site.Bytes("05", "photosrc", ("userid", "p05")));
        // A user with no row answers one space byte instead.
        Assert.Equal(" "u8.ToArray(), m_Site.Bytes("05", "photosrc", ("userid", "nobody")));
    }

    [Fact]
    public void PhotoIsShrunkToAThousandPixelsButNeverEnlarged()
    {
        Assert.Equal("success", m_Site.Upload("05", "tall.bmp", Bmp(300, 2400)));
        // The longer side is cut to 1000 and the other scaled alike: 300 × 1000 / 2400 = 125.
        Assert.Equal((125, 1000), JpegSize(m_Site.Bytes("05", "previewsrc")));
        Assert.Equal("success", m_Site.Upload("05", "small.bmp", Bmp(40, 30)));
        // 40 by 30 already fits under 1000, so it keeps its size.
        Assert.Equal((40, 30), JpegSize(m_Site.Bytes("05", "previewsrc")));
    }
}
