/*
 * Lets tests act on the running site over HTTP and reach into its SQLite database and mail folder,
 * so they can arrange data, act as a visitor and check the effects. Each Browser keeps its own
 * cookie jar, so a new instance is a fresh visitor, and form posts scrape the anti-forgery token
 * from a page fetched through that same jar. Db opens a connection per call, and Mailbox rereads
 * the folder on each call. The assembly attribute runs tests one at a time, which keeps mail
 * counts taken before and after an action from picking up other tests' mail.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuanoVex.Tests;

/// <summary>A visitor of the running site: one cookie jar, redirects followed as a browser does.</summary>
public class Browser
{
    public static readonly string SiteUrl = Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080";
    public const string AdminEmail = "admin@quanovex.example", AdminPassword = "Admin!QuanoVex1";
    private readonly HttpClient _http;

    public Browser()
    {
        // The handler's cookie container carries session and anti-forgery cookies across this
        // instance's requests. The handler also follows redirects by default, so callers get the
        // final page.
        _http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() })
        {
            BaseAddress = new Uri(SiteUrl),
            Timeout = TimeSpan.FromMinutes(3),
        };
    }

    /// <summary>
    /// Logs in through the real form and fails unless the page reached afterwards shows the email.
    /// </summary>
    public static async Task<Browser> SignedIn(string email = AdminEmail, string password = AdminPassword)
    {
        var browser = new Browser();
        var page = await browser.PostForm("/Account/Login", "/Account/Login", ("email", email), ("password", password));
        Assert.True(page.Contains(email), page);
        return browser;
    }

    /// <summary>
    /// Makes no status check, for tests that inspect status codes, headers or the final request
    /// URI.
    /// </summary>
    public Task<HttpResponseMessage> Get(string path) => _http.GetAsync(path);

    public async Task<string> Page(string path)
    {
        var response = await _http.GetAsync(path);
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {body}");
        return body;
    }

    /// <summary>Opens formPage, takes its anti-forgery token, posts the fields and answers the page shown.</summary>
    public async Task<string> PostForm(string formPage, string action, params (string Name, string Value)[] fields)
    {
        // A null formPage fetches nothing and adds no token.
        var response = await Post(action, await FormContent(formPage, fields));
        return await Body(response, action);
    }

    /// <summary>
    /// Multipart variant: the fields go in as text parts and each file as a part typed image/png,
    /// whatever its bytes.
    /// </summary>
    public async Task<string> PostFormWithFiles(string formPage, string action, (string Name, string Value)[] fields, params (string Name, string FileName, byte[] Bytes)[] files)
    {
        var content = new MultipartFormDataContent();
        foreach (var (name, value) in await Fields(formPage, fields))
            content.Add(new StringContent(value), name);
        foreach (var (name, fileName, bytes) in files)
        {
            var file = new ByteArrayContent(bytes);
            file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
            content.Add(file, name, fileName);
        }
        return await Body(await Post(action, content), action);
    }

    public Task<HttpResponseMessage> Post(string path, HttpContent content) => _http.PostAsync(path, content);

    public Task<HttpResponseMessage> PostJson(string path, object body) =>
        _http.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));

    private async Task<FormUrlEncodedContent> FormContent(string formPage, params (string Name, string Value)[] fields) =>
        new((await Fields(formPage, fields)).Select(f => new KeyValuePair<string, string>(f.Name, f.Value)));

    /// <summary>
    /// Fetching formPage through this client also puts the anti-forgery cookie into the jar that
    /// sends the post, pairing it with the scraped token.
    /// </summary>
    private async Task<List<(string Name, string Value)>> Fields(string formPage, (string Name, string Value)[] fields)
    {
        var list = fields.ToList();
        if (formPage != null)
        {
            // The pattern needs the attributes in this exact order; when it misses, the fields go
            // out without a token and the post still proceeds.
            var token = Regex.Match(await Page(formPage), "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"");
            if (token.Success)
                list.Add(("__RequestVerificationToken", token.Groups[1].Value));
        }
        return list;
    }

    private static async Task<string> Body(HttpResponseMessage response, string path)
    {
        var body = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {body}");
        return body;
    }
}

/// <summary>The site's database, read and written as the tests arrange their data.</summary>
public static class Db
{
    private static readonly string Path = Environment.GetEnvironmentVariable("DB_PATH") ?? "../src/App_Data/quanovex.db";

    /// <summary>
    /// Opens a new connection per call and answers each row as a map from column name to value.
    /// SQLite integers come back as long and NULL as DBNull, hence the 1L comparisons in the tests.
    /// A statement without results, such as an INSERT, answers an empty list.
    /// </summary>
    public static List<Dictionary<string, object>> Rows(string sql, params (string Name, object Value)[] parameters)
    {
        using var connection = new SqliteConnection($"Data Source={Path}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value);
        using var reader = command.ExecuteReader();
        var rows = new List<Dictionary<string, object>>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, reader.GetValue));
        return rows;
    }

    /// <summary>
    /// Answers the first value of the first row, or null when there are no rows.
    /// </summary>
    public static object Scalar(string sql, params (string Name, object Value)[] parameters) =>
        Rows(sql, parameters).FirstOrDefault()?.Values.FirstOrDefault();
}

/// <summary>The messages that the SMTP stand-in kept, decoded.</summary>
public static class Mailbox
{
    private static readonly string Folder = Environment.GetEnvironmentVariable("MAIL_DIR") ?? "../.run/mail/new";

    public record Message(string To, string Body);

    /// <summary>
    /// A missing folder means no mail yet. Files are ordered by write time, so Skip(count) after an
    /// action yields only the newer messages.
    /// </summary>
    public static List<Message> All() => Directory.Exists(Folder)
        ? Directory.GetFiles(Folder).OrderBy(File.GetLastWriteTimeUtc).Select(f => Parse(File.ReadAllText(f))).ToList()
        : new List<Message>();

    public static List<Message> To(string address) => All().Where(m => m.To.Contains(address)).ToList();

    private static Message Parse(string raw)
    {
        // Headers end at the first blank line. A CRLF message holds no "\n\n", so it falls to the
        // second search; with neither, the slice at -1 throws.
        var split = raw.IndexOf("\n\n", StringComparison.Ordinal) is var i and >= 0 ? i : raw.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        var headers = raw[..split];
        var body = raw[split..].Trim();
        if (Regex.IsMatch(headers, "Content-Transfer-Encoding: base64", RegexOptions.IgnoreCase))
            body = Encoding.UTF8.GetString(Convert.FromBase64String(Regex.Replace(body, @"\s", "")));
        else if (Regex.IsMatch(headers, "Content-Transfer-Encoding: quoted-printable", RegexOptions.IgnoreCase))
        {
            var bytes = new List<byte>();
            // Soft line breaks are dropped first so that escapes split over lines rejoin. Escapes
            // become raw bytes and other characters their UTF-8 bytes, and all are decoded
            // together, so =C3=A8 gives è; an = without two hex digits after it stays literal.
            var text = Regex.Replace(body, "=\r?\n", "");
            for (var k = 0; k < text.Length; k++)
            {
                if (text[k] == '=' && k + 2 < text.Length && Uri.IsHexDigit(text[k + 1]) && Uri.IsHexDigit(text[k + 2]))
                {
                    bytes.Add(Convert.ToByte(text.Substring(k + 1, 2), 16));
                    k += 2;
                }
                else
                    bytes.AddRange(Encoding.UTF8.GetBytes(text[k].ToString()));
            }
            body = Encoding.UTF8.GetString(bytes.ToArray());
        }
        // An absent To header gives an empty string, which then matches no address in To.
        var to = Regex.Match(headers, @"^To: (.*)$", RegexOptions.Multiline).Groups[1].Value;
        return new Message(to, body);
    }
}
