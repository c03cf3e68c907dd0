/*
 * Signs in to the video site over HTTP, keeps the session it returns, and uploads a file with its
 * details. SeldedexClient loads a saved session file in its constructor. SignInAsync writes that
 * file, while SignOut and a refused session check delete it. IsSignedInAsync and UploadAsync send
 * the session as a bearer token through Authorized. ProgressContent streams the file and reports
 * bytes sent, and UploadRules checks the details text before an upload.
 */
using System.Net;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RentaVo.Core.Seldedex;

/// <summary>
/// Upload fields, each sent as a query parameter by UploadAsync; IsPrivate becomes 1 or 0.
/// </summary>
public sealed class UploadDetails
{
    public string Title { get; init; } = string.Empty;
    public string? Description { get; init; }
    public string Tags { get; init; } = string.Empty;
    public string CategoryId { get; init; } = string.Empty;
    public bool IsPrivate { get; init; }
}

/// <summary>
/// BytesSent grows with each buffer written; TotalBytes is the file's length.
/// </summary>
public sealed record UploadProgress(long BytesSent, long TotalBytes);

/// <summary>Seldedex refused the session during an upload.</summary>
public sealed class SeldedexSignInRequiredException : Exception
{
    public SeldedexSignInRequiredException() : base("Log in to Seldedex, then upload again.") { }
}

/// <summary>
/// The Seldedex account and uploads over HTTP. The session handed out at sign-in is kept in the
/// session file; the password never is. The site is https://www.seldedex.com unless
/// RENTAVO_SELDEDEX_URL names another.
/// </summary>
public sealed class SeldedexClient
{
    /// <summary>
    /// One HttpClient serves every instance with no timeout of its own. The session check and
    /// sign-in add a 30-second limit through their tokens, while an upload ends only through the
    /// caller's token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    private readonly string _sessionFile;
    private string? _session;

    public SeldedexClient(string sessionFile)
    {
        _sessionFile = sessionFile;
        // A missing, unreadable or malformed session file leaves the client signed out instead of
        // failing construction.
        try
        {
            JObject saved = JObject.Parse(File.ReadAllText(sessionFile));
            _session = (string?)saved["session"];
            Username = (string?)saved["username"];
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>Category id and name pairs, in the order the site lists them.</summary>
    public static IReadOnlyList<KeyValuePair<string, string>> Categories { get; } = new[]
    {
        new KeyValuePair<string, string>("1", "Film & Animation"),
        new KeyValuePair<string, string>("10", "Music"),
        new KeyValuePair<string, string>("24", "Entertainment"),
        new KeyValuePair<string, string>("20", "Gaming"),
        new KeyValuePair<string, string>("22", "People & Blogs"),
        new KeyValuePair<string, string>("23", "Comedy"),
        new KeyValuePair<string, string>("27", "Education"),
        new KeyValuePair<string, string>("28", "Science & Technology")
    };

    public string? Username { get; private set; }

    /// <summary>
    /// The trailing slash makes relative paths extend the base: a base ending in /base becomes
    /// /base/, so api/login resolves to /base/api/login instead of replacing base.
    /// </summary>
    private static Uri Site => new((Environment.GetEnvironmentVariable("RENTAVO_SELDEDEX_URL") is { Length: > 0 } url ? url : "https://www.seldedex.com").TrimEnd('/') + "/");

    /// <summary>False without a session, or when the site no longer knows it (it is then forgotten).</summary>
    public async Task<bool> IsSignedInAsync(CancellationToken token)
    {
        if (_session == null) return false;
        // The caller's token is linked, so either the caller or the 30-second limit can end the
        // check.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(RequestTimeout);
        using HttpResponseMessage response = await Http.SendAsync(Authorized(HttpMethod.Get, "api/session"), timeout.Token).ConfigureAwait(false);
        // A 401 or 403 deletes the session and its file; any other failing status throws, leaving
        // the session in place.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            SignOut();
            return false;
        }
        response.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>False when the site refuses the pair; an exception when it cannot be reached.</summary>
    public async Task<bool> SignInAsync(string username, string password)
    {
        using var timeout = new CancellationTokenSource(RequestTimeout);
        using HttpResponseMessage response = await Http.PostAsync(new Uri(Site, "api/login"), new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["username"] = username,
            ["password"] = password
        }), timeout.Token).ConfigureAwait(false);
        // Only a refusal returns false. Other failing statuses throw from EnsureSuccessStatusCode,
        // and a reply without a session throws before anything is stored.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return false;
        response.EnsureSuccessStatusCode();
        JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync(timeout.Token).ConfigureAwait(false));
        _session = (string?)answer["session"] ?? throw new InvalidDataException("Seldedex gave no session.");
        Username = (string?)answer["username"] ?? username;
        // The file is overwritten on every successful sign-in; the username stored is the reply's
        // when it names one, else the typed one.
        File.WriteAllText(_sessionFile, new JObject { ["username"] = Username, ["session"] = _session }.ToString());
        return true;
    }

    public void SignOut()
    {
        _session = null;
        Username = null;
        if (File.Exists(_sessionFile)) File.Delete(_sessionFile);
    }

    /// <summary>Sends the file as it is, with its details, and returns the new video's id.</summary>
    public async Task<string> UploadAsync(string path, UploadDetails details, IProgress<UploadProgress>? progress, CancellationToken token)
    {
        if (_session == null) throw new SeldedexSignInRequiredException();
        // Values are percent-escaped, so a title "A & B" is sent as title=A%20%26%20B; a null
        // description is sent empty.
        string query = string.Join("&", new Dictionary<string, string>
        {
            ["title"] = details.Title,
            ["description"] = details.Description ?? string.Empty,
            ["tags"] = details.Tags,
            ["category"] = details.CategoryId,
            ["private"] = details.IsPrivate ? "1" : "0"
        }.Select(pair => pair.Key + "=" + Uri.EscapeDataString(pair.Value)));
        // await using keeps the file open until the response has been read, after the content has
        // streamed it.
        await using FileStream file = File.OpenRead(path);
        HttpRequestMessage request = Authorized(HttpMethod.Post, "api/upload?" + query);
        request.Content = new ProgressContent(file, progress);
        using HttpResponseMessage response = await Http.SendAsync(request, token).ConfigureAwait(false);
        // A 401 or 403 becomes SeldedexSignInRequiredException, the same exception as when no
        // session is held.
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new SeldedexSignInRequiredException();
        response.EnsureSuccessStatusCode();
        JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync(token).ConfigureAwait(false));
        return (string?)answer["id"] ?? throw new InvalidDataException("Seldedex did not return the new video's id.");
    }

    private HttpRequestMessage Authorized(HttpMethod method, string path)
    {
        var request = new HttpRequestMessage(method, new Uri(Site, path));
        // Callers check _session for null before calling; the token is sent as "Bearer" followed
        // by the session.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _session);
        return request;
    }

    /// <summary>The file's bytes, counted as they are written to the connection.</summary>
    private sealed class ProgressContent : HttpContent
    {
        private readonly FileStream _file;
        private readonly IProgress<UploadProgress>? _progress;

        public ProgressContent(FileStream file, IProgress<UploadProgress>? progress)
        {
            _file = file;
            _progress = progress;
            Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        }

        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        /// <summary>
        /// Reading starts at the stream's current position, the start of a freshly opened file. For
        /// a 200,000-byte file, progress reports 81,920, 163,840 and 200,000 bytes sent, each
        /// against a total of 200,000.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken token)
        {
            var buffer = new byte[81920];
            long sent = 0;
            int read;
            while ((read = await _file.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                sent += read;
                _progress?.Report(new UploadProgress(sent, _file.Length));
            }
        }

        /// <summary>
        /// Reporting the length lets HttpClient send a Content-Length header instead of chunked
        /// transfer.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = _file.Length;
            return true;
        }
    }
}

public static class UploadRules
{
    public const int TitleLength = 60;
    public const int DescriptionLength = 1000;
    public const int TagsLength = 60;

    /// <summary>Null when the details can be sent, else the sentence to show.</summary>
    public static string? FindDetailsProblem(string? title, string? description, string? tags)
    {
        // Lengths are checked after trimming, and the first problem found is the one returned: a
        // 65-character title whose trimmed length is 58 passes, and a whitespace-only title is
        // rejected.
        if (string.IsNullOrWhiteSpace(title)) return "Enter a title for the video.";
        if (title.Trim().Length > TitleLength) return "The title can be at most " + TitleLength + " characters.";
        // A null description or tag text counts as length 0.
        if ((description?.Trim().Length ?? 0) > DescriptionLength) return "The description can be at most " + DescriptionLength + " characters.";
        if ((tags?.Trim().Length ?? 0) > TagsLength) return "The tags can be at most " + TagsLength + " characters.";
        return null;
    }
}
