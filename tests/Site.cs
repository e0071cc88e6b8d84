/*
 * Test helpers that call the site over HTTP and read its SQLite database directly. Each Site signs
 * in once in its constructor and reuses that cookie for every later request. Posts send form
 * fields with the action first. Static helpers read page attributes, JPEG headers and JSON rows,
 * or build test BMPs.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SystemMnt.Tests;

/// <summary>Drives the running site over HTTP with a session cookie, signed in through the sign-in stand-in.</summary>
public class Site
{
    /// <summary>
    /// SITE_URL overrides the address. A trailing slash is dropped so that paths starting with /
    /// join cleanly.
    /// </summary>
    public static readonly string BaseUrl = (Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080").TrimEnd('/');
    private readonly HttpClient m_Client;

    public Site(string userId = "admin", string sysType = "HIS")
    {
        m_Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };
        // The sign-in must answer with the user id, or construction fails the test.
        Assert.Equal(userId, Get($"/stubs/SignIn.ashx?userid={userId}&systype={sysType}"));
    }

    public static string PageUrl(string page) => $"/Modules/System_mnt/System_mnt_{page}.aspx";

    public string Get(string path) => m_Client.GetStringAsync(path).Result;

    /// <summary>Opens the page and reads the attribute of the element with that id, as the client script would.</summary>
    public string Attr(string page, string id, string attribute, string query = "")
    {
        string html = Get(PageUrl(page) + query);
        // Matches the first tag whose id attribute is exactly this id in double quotes; id and
        // attribute go into the patterns as regex text.
        Match tag = Regex.Match(html, $"<[^>]*\\bid=\"{id}\"[^>]*>");
        Assert.True(tag.Success, $"no element {id}");
        Match value = Regex.Match(tag.Value, $"\\s{attribute}=\"([^\"]*)\"");
        // Returns null when the tag lacks the attribute. Entities such as &amp; are decoded back
        // to &.
        return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
    }

    /// <summary>Posts an action with its fields to the page and answers the response text.</summary>
    public string Send(string page, string action, params (string Key, string Value)[] fields)
        => Post(page, action, fields).Content.ReadAsStringAsync().Result;

    public HttpResponseMessage Post(string page, string action, params (string Key, string Value)[] fields)
    {
        // The action field always comes first, ahead of the caller's fields.
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).Prepend(new("action", action));
        HttpResponseMessage response = m_Client.PostAsync(PageUrl(page), new FormUrlEncodedContent(form)).Result;
        // A reply other than 200 fails the test before its body is read.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response;
    }

    public string Upload(string page, string fileName, byte[] content)
    {
        // Sends multipart data: action preview, and the bytes in the fileSingleUpload field under
        // fileName.
        var form = new MultipartFormDataContent { { new StringContent("preview"), "action" }, { new ByteArrayContent(content), "fileSingleUpload", fileName } };
        // Unlike Post, this does not check the status code.
        return m_Client.PostAsync(PageUrl(page), form).Result.Content.ReadAsStringAsync().Result;
    }

    public byte[] Bytes(string page, string action, params (string Key, string Value)[] fields)
        => Post(page, action, fields).Content.ReadAsByteArrayAsync().Result;

    /// <summary>Reads the site's database for what no page shows (sqlite3; SITE_DB points at it).</summary>
    public static string Sql(string query)
    {
        // Without SITE_DB, goes four levels up from the test output folder to App_Data/System.db.
        string db = Environment.GetEnvironmentVariable("SITE_DB") ?? Path.Combine(AppContext.BaseDirectory, "../../../../App_Data/System.db");
        using Process p = Process.Start(new ProcessStartInfo("sqlite3", [db, query]) { RedirectStandardOutput = true });
        // Output is sqlite3's default list form, trimmed: one line per row, with columns separated
        // by |.
        string output = p.StandardOutput.ReadToEnd().Trim();
        p.WaitForExit();
        return output;
    }

    /// <summary>A 24-bit BMP of that size.</summary>
    public static byte[] Bmp(int width, int height)
    {
        // Each row is padded to 4 bytes: width 5 gives 15 bytes, rounded up to 16. The 54 is the
        // 14-byte file header plus the 40-byte info header.
        int stride = (width * 3 + 3) / 4 * 4, size = 54 + stride * height;
        byte[] b = new byte[size];
        void Int(int at, int v) => BitConverter.GetBytes(v).CopyTo(b, at);
        b[0] = (byte)'B'; b[1] = (byte)'M'; Int(2, size); Int(10, 54); Int(14, 40); Int(18, width); Int(22, height);
        // Pixel bytes stay zero, so the image is black.
        b[26] = 1; b[28] = 24; Int(34, stride * height);
        return b;
    }

    /// <summary>Width and height from a JPEG's frame header.</summary>
    public static (int Width, int Height) JpegSize(byte[] jpeg)
    {
        Assert.True(jpeg.Length > 2 && jpeg[0] == 0xFF && jpeg[1] == 0xD8, "not a JPEG");
        // Each step skips the marker and its segment. The two bytes after the marker give the
        // segment length, which counts those two bytes too.
        for (int i = 2; i + 8 < jpeg.Length; i += 2 + (jpeg[i + 2] << 8 | jpeg[i + 3]))
            if (jpeg[i + 1] is >= 0xC0 and <= 0xC2) return (jpeg[i + 7] << 8 | jpeg[i + 8], jpeg[i + 5] << 8 | jpeg[i + 6]);
        throw new InvalidDataException("no frame header");
    }

    public JsonElement Json(string page, string action, params (string Key, string Value)[] fields)
        => JsonDocument.Parse(Send(page, action, fields)).RootElement;

    /// <summary>The values of one column of a JSON row list.</summary>
    public static string[] Column(JsonElement rows, string name) => rows.EnumerateArray().Select(r => r.GetProperty(name).GetString()).ToArray();

    public static string Kind(JsonElement msg) => msg.GetProperty("kind").GetString();
}
