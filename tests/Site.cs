using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace SystemMnt.Tests;

/// <summary>Drives the running site over HTTP with a session cookie, signed in through the sign-in stand-in.</summary>
public class Site
{
    public static readonly string BaseUrl = (Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080").TrimEnd('/');
    private readonly HttpClient m_Client;

    public Site(string userId = "admin", string sysType = "HIS")
    {
        m_Client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };
        Assert.Equal(userId, Get($"/stubs/SignIn.ashx?userid={userId}&systype={sysType}"));
    }

    public static string PageUrl(string page) => $"/Modules/System_mnt/System_mnt_{page}.aspx";

    public string Get(string path) => m_Client.GetStringAsync(path).Result;

    /// <summary>Opens the page and reads the attribute of the element with that id, as the client script would.</summary>
    public string Attr(string page, string id, string attribute, string query = "")
    {
        string html = Get(PageUrl(page) + query);
        Match tag = Regex.Match(html, $"<[^>]*\\bid=\"{id}\"[^>]*>");
        Assert.True(tag.Success, $"no element {id}");
        Match value = Regex.Match(tag.Value, $"\\s{attribute}=\"([^\"]*)\"");
        return value.Success ? WebUtility.HtmlDecode(value.Groups[1].Value) : null;
    }

    /// <summary>Posts an action with its fields to the page and answers the response text.</summary>
    public string Send(string page, string action, params (string Key, string Value)[] fields)
        => Post(page, action, fields).Content.ReadAsStringAsync().Result;

    public HttpResponseMessage Post(string page, string action, params (string Key, string Value)[] fields)
    {
        var form = fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)).Prepend(new("action", action));
        HttpResponseMessage response = m_Client.PostAsync(PageUrl(page), new FormUrlEncodedContent(form)).Result;
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return response;
    }

    public HttpResponseMessage Upload(string page, string fileName, byte[] content)
    {
        var form = new MultipartFormDataContent { { new StringContent("preview"), "action" }, { new ByteArrayContent(content), "fileSingleUpload", fileName } };
        return m_Client.PostAsync(PageUrl(page), form).Result;
    }

    public JsonElement Json(string page, string action, params (string Key, string Value)[] fields)
        => JsonDocument.Parse(Send(page, action, fields)).RootElement;

    /// <summary>The values of one column of a JSON row list.</summary>
    public static string[] Column(JsonElement rows, string name) => rows.EnumerateArray().Select(r => r.GetProperty(name).GetString()).ToArray();

    public static string Kind(JsonElement msg) => msg.GetProperty("kind").GetString();
}
