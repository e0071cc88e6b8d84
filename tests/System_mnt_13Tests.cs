/*
 * Tests page 13, the profile page of whoever is signed in. Each test makes its own user through
 * page 05 and then acts as that user, checking locked fields, the detail query, the password
 * change rules and the photo upload, preview, save and clear.
 */
using static SystemMnt.Tests.Site;

namespace SystemMnt.Tests;

/// <summary>Page 13: the signed-in user's own profile.</summary>
public class System_mnt_13Tests
{
    /// <summary>A new user made on page 05, signed in on his own.</summary>
    private static Site NewUser(string id)
    {
        // The password "old-" plus the id is what the password test later gives as the correct old
        // password.
        new Site().Send("05", "doInsert", ("txtUB_USERID", id), ("txtUB_PWD", "old-" + id), ("txtUB_NAME", "Name " + id), ("divUB_SYSTYPE", "HIS"), ("divUB_ROLE", "nurse"));
        return new Site(id);
    }

    [Fact]
    public void OpenPageLocksTheProfileFields()
    {
        Site site = NewUser("o13");
        foreach (string id in new[] { "txtUB_NAME", "txtUB_USERID", "txtUPF_DOCTORID", "divUPF_TITLE", "txtUB_STARTDATE", "txtUB_ENDDATE", "divUB_SYSTYPE", "divUB_ROLE", "divUB_GROUP" })
            Assert.Equal("disabled", site.Attr("13", id, "disabled"));
        // Of the checked fields, only the team field stays editable.
        Assert.Null(site.Attr("13", "divTEAM", "disabled"));
        Assert.StartsWith("[{'Root':'root'},{'Doctor':'doctor'},{'Nurse':'nurse'}", site.Attr("13", "divUB_ROLE", "source"));
        Assert.Equal("HIS", site.Attr("13", "divUB_SYSTYPE", "value"));
        Assert.Equal("/Data/Images/nophoto.jpg", site.Attr("13", "System_mnt_13", "nophoto"));
    }

    [Fact]
    public void DetailIsTheSignedInUserWithoutPassword()
    {
        // The query is sent "admin@HIS", yet the row returned is d13, so the detail follows the
        // signed-in user.
        var row = NewUser("d13").Json("13", "qryDetail", ("value", "admin@HIS"))[0];
        Assert.Equal("d13", row.GetProperty("UB_USERID").GetString());
        Assert.Equal("nurse", row.GetProperty("UB_ROLE").GetString());
        Assert.Equal("", row.GetProperty("UB_PWD").GetString());
    }

    [Fact]
    public void NewPasswordNeedsTheRightOldOne()
    {
        Site site = NewUser("p13");
        Assert.Equal("Error", Kind(site.Json("13", "doUpdate", ("txtUB_PWD", "new"), ("txtOLD_PWD", "wrong"))));
        // Leaving out the old password fails just like giving a wrong one.
        Assert.Equal("Error", Kind(site.Json("13", "doUpdate", ("txtUB_PWD", "new"))));
        Assert.Equal("Success", Kind(site.Json("13", "doUpdate", ("txtUB_PWD", "new"), ("txtOLD_PWD", "old-p13"))));
        // Once the change succeeds, "new" is the stored password, so the former one no longer
        // matches.
        Assert.Equal("Error", Kind(site.Json("13", "doUpdate", ("txtUB_PWD", "new"), ("txtOLD_PWD", "old-p13"))));
        Assert.Equal("Success", Kind(site.Json("13", "doUpdate", ("txtUB_PWD", "new"), ("txtOLD_PWD", "new"))));
    }

    [Fact]
    public void PreviewedPhotoIsSavedShownAndCleared()
    {
        Site site = NewUser("f13");
        // A file name with no extension is rejected.
        Assert.Equal("wrong type", site.Upload("13", "photo", Bmp(10, 10)));
        Assert.Equal("success", site.Upload("13", "photo.png", Bmp(2000, 100)));
        // The 2000 by 100 bitmap comes back as a 1000 by 50 JPEG, halved on both sides.
        Assert.Equal((1000, 50), JpegSize(site.Bytes("13", "previewsrc")));
        Assert.Equal("Success", Kind(site.Json("13", "doUpdate")));
        // Asking for "admin" still returns the photo just saved.
        Assert.Equal((1000, 50), JpegSize(site.Bytes("13", "photosrc", ("userid", "admin"))));
        site.Send("13", "ClearPhoto");
        Assert.Equal("Success", Kind(site.Json("13", "doUpdate")));
        // After clearing and saving, the photo comes back as a one-byte array.
        Assert.Equal(new byte[1], site.Bytes("13", "photosrc", ("userid", "f13")));
    }
}
