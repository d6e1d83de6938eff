using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Clink.Services.Localization;

namespace Clink.Services;

/// <summary>
/// One finished Sydalor upload. <see cref="Link"/> is the link people copy and
/// paste.
/// </summary>
internal sealed record SydalorUpload(string Id, string Link, string Url, string PageUrl, string ThumbUrl, long Size);

/// <summary>
/// A non‑2xx answer from Sydalor's HTTP API, kept apart from a transport failure
/// so the caller can tell <i>the token was rejected</i> from
/// <i>the upload failed</i>.
/// </summary>
internal sealed class SydalorHttpException : InvalidOperationException
{
    public int StatusCode { get; }

    /// <summary>
    /// The human part of Sydalor's answer when it printed one, else <c>null</c>.
    /// </summary>
    public string? ErrorText { get; }

    public SydalorHttpException(int statusCode, string message, string? errorText = null) : base(message)
    {
        StatusCode = statusCode;
        ErrorText = errorText;
    }

    /// <summary>
    /// The user's word on the server's answer, resolved in the target
    /// language rather than read from the fixed English one.
    /// </summary>
    public SydalorHttpException(int statusCode, Note note, string? errorText = null)
        : this(statusCode, note.English, errorText)
    {
        UserText.Attach(this, note);
    }
}

/// <summary>
/// The Sydalor HTTP API.
/// </summary>
internal static class SydalorClient
{
    /// <summary>The default upload address.</summary>
    public const string UploadEndpoint = "https://v.sydalor.pics/api/upload";

    /// <summary>How many bytes of an answer are read: an answer that keeps
    /// writing must not grow Clink's memory without bound.</summary>
    internal const int MaxBodyBytes = 64 * 1024;

    /// <summary>
    /// Whether this build's handler follows redirects. It must not: a redirect
    /// would resend the token to another address.
    /// </summary>
    internal static bool FollowsRedirects => s_handler.AllowAutoRedirect;

    /// <summary>
    /// The transport the client posts through — <c>null</c> in production, where
    /// <see cref="Http"/> is the built‑in one.
    /// </summary>
    internal static HttpClient? HttpOverride { get; set; }

    internal static HttpClient Http => HttpOverride ?? s_http;

    private static readonly SocketsHttpHandler s_handler = new() { AllowAutoRedirect = false };

    private static readonly HttpClient s_http = new(s_handler)
    {
        Timeout = TimeSpan.FromMinutes(30),
    };

    /// <summary>
    /// How long the answer body is allowed to take once the headers are in.
    /// </summary>
    internal static TimeSpan BodyTimeout { get; set; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Words in an answer that name the file type as the problem.
    /// </summary>
    private static readonly Regex s_typeWords = new(
        @"\b(file type|mime|unsupported|extension|image format)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>The answers that mean the token itself was refused.</summary>
    private static readonly Regex s_authWords = new(
        @"\b(token|auth\w*)\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The upload MIME for a media file. The extension decides the type, not
    /// the content.
    /// </summary>
    internal static string ContentTypeFor(string path) =>
        Path.GetExtension(path ?? "").ToLowerInvariant() switch
        {
            ".mp4" => "video/mp4",
            ".mov" => "video/quicktime",
            ".mkv" => "video/x-matroska",
            ".webm" => "video/webm",
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "application/octet-stream",
        };

    /// <summary>
    /// Whether a file is an image or a video, by its upload MIME.
    /// </summary>
    internal static MediaKind KindOf(string path)
    {
        var contentType = ContentTypeFor(path);
        return contentType.StartsWith("image/", StringComparison.Ordinal) ? MediaKind.Image : MediaKind.Video;
    }

    /// <summary>Whether a resolved address names Sydalor's host.</summary>
    internal static bool IsSydalorHost(string host) =>
        !string.IsNullOrEmpty(host)
        && (host.Equals("sydalor.pics", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".sydalor.pics", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Whether an address is a complete HTTPS URL with no credentials on
    /// Sydalor's host.
    /// </summary>
    internal static bool IsSydalorHttps(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme != Uri.UriSchemeHttps || !IsSydalorHost(parsed.Host) || !string.IsNullOrEmpty(parsed.UserInfo))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>
    /// Whether an address is a complete HTTPS URL with no credentials.
    /// </summary>
    internal static bool IsHttpsUrl(string? url, out Uri? uri)
    {
        uri = null;
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var parsed))
            return false;
        if (parsed.Scheme != Uri.UriSchemeHttps || string.IsNullOrEmpty(parsed.Host) || !string.IsNullOrEmpty(parsed.UserInfo))
            return false;
        uri = parsed;
        return true;
    }

    /// <summary>The accepted image-endpoint override, or <c>null</c> when it is
    /// missing or fails the HTTPS/sydalor.pics/no-credentials bar.</summary>
    internal static Uri? OverrideUri(string? imageOverride) =>
        IsSydalorHttps(imageOverride, out var uri) ? uri : null;

    /// <summary>
    /// The upload address: the accepted image override for an image, else
    /// <see cref="UploadEndpoint"/>. A refused override is logged.
    /// </summary>
    internal static string EndpointFor(MediaKind kind, string? imageOverride)
    {
        if (kind != MediaKind.Image || string.IsNullOrWhiteSpace(imageOverride))
            return UploadEndpoint;
        var uri = OverrideUri(imageOverride);
        if (uri is not null)
            return uri.AbsoluteUri;
        Log.Warn("sydalor: SydalorImageUploadUrl ignored: it must be an https:// address on sydalor.pics");
        return UploadEndpoint;
    }

    /// <summary>
    /// The read of a <paramref name="content"/>'s stream, up to
    /// <see cref="MaxBodyBytes"/>, bounded as a whole by <see cref="BodyTimeout"/>.
    /// </summary>
    internal static async Task<string> ReadBodyAsync(HttpContent content, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(BodyTimeout);
        try
        {
            var rs = await content.ReadAsStreamAsync(cts.Token).WaitAsync(cts.Token).ConfigureAwait(false);
            await using var stream = rs;
            var buffer = new byte[MaxBodyBytes];
            var total = 0;
            while (total < buffer.Length)
            {
                var n = await stream.ReadAsync(buffer.AsMemory(total), cts.Token)
                    .AsTask().WaitAsync(cts.Token).ConfigureAwait(false);
                if (n <= 0) break;
                total += n;
            }
            return Encoding.UTF8.GetString(buffer, 0, total);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw SydalorErrors.Shown(
                (string m) => new TimeoutException(m),
                Note.Of(
                    "Sydalor did not finish its answer within {seconds} s",
                    ("seconds", BodyTimeout.TotalSeconds.ToString("0", L.FormatCulture))));
        }
    }

    /// <summary>
    /// Whether the answer says the file type itself is what is wrong.
    /// </summary>
    internal static bool IsTypeRefusal(int code, string? errorText) =>
        code == 415
        || (code == 400 && !string.IsNullOrEmpty(errorText) && s_typeWords.IsMatch(errorText));

    /// <summary>
    /// Whether a non‑2xx answer was Sydalor refusing the token itself.
    /// </summary>
    internal static bool IsTokenRejection(int code, string? errorText) =>
        code == 401 || (code == 403 && (string.IsNullOrWhiteSpace(errorText) || s_authWords.IsMatch(errorText)));

    /// <summary>Raised when an upload is refused as too large.</summary>
    internal static event Action? UploadTooLarge;

    private static void RaiseTooLarge()
    {
        try
        {
            UploadTooLarge?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Warn("sydalor: 413 handler failed: " + ex.GetType().Name);
        }
    }

    internal static string ErrorMessage(int code, string? body, string noun = "Clip") =>
        ErrorNote(code, body, noun).English;

        /// <summary>
        /// What went wrong, with the server's own answer as the user hears it,
        /// and an HTTP status to fall back on when it printed nothing.
        /// </summary>
        /// <param name="noun">What the upload is: "Clip" for a video, anything
        /// else for an image, whose messages name a screenshot.</param>
        internal static Note ErrorNote(int code, string? body, string noun = "Clip")
        {
            var error = TryError(body);
            var answer = ("error", error is not null ? Note.Verbatim(error) : Note.Of("HTTP {code}", ("code", code)));
            if (noun != "Clip" && IsTypeRefusal(code, error))
                return Note.Of("Sydalor did not accept the image ({error})", answer);
            return code switch
            {
                401 or 403 when IsTokenRejection(code, error) =>
                    Note.Of("Sydalor rejected the token ({error})", answer),
                413 => noun == "Clip"
                    ? Note.Of("Clip is larger than your Sydalor upload limit ({error})", answer)
                    : Note.Of("Screenshot is larger than your Sydalor upload limit ({error})", answer),

                429 => Note.Of("Too many uploads, wait a bit ({error})", answer),

                >= 500 => Note.Of("Sydalor is having trouble ({error}), try again later", answer),

                _ => Note.Of("Sydalor refused the upload ({error})", answer),
            };
        }

    /// <summary>
    /// The first readable answer in an error body, as the user hears it.
    /// </summary>
    /// <remarks>
    /// The answer is read from <c>error</c> or <c>message</c>, either at the top
    /// level or inside an <c>error</c> object.
    /// </remarks>
    internal static string? TryError(string? body)
    {
        if (string.IsNullOrWhiteSpace(body)) return null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            static string? Text(JsonElement root, string name)
                => root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString() : null;
            var root = doc.RootElement;
            if (root.TryGetProperty("error", out var inner) && inner.ValueKind == JsonValueKind.Object)
                root = inner;
            foreach (var field in new[] { "error", "message" })
            {
                if (Text(root, field) is { } text && text.Trim().Length > 0)
                    return Cap(text.Trim());
            }
        }
        catch (JsonException)
        {
        }
        return null;
    }

        /// <summary>
        /// A readable upper bound on a server's message.
        /// </summary>
        private static string Cap(string s) => s.Length <= 120 ? s : s[..119] + "…";

    /// <summary>
    /// Uploads a clip or a screenshot to the signed-in account. Every failure is an exception
    /// whose Message is English for the log and whose user text is in the user's language:
    /// a refusal is a <see cref="SydalorHttpException"/>, a file that can't be read an
    /// IOException, a stalled answer a TimeoutException.
    /// </summary>
    internal static async Task<SydalorUpload> UploadAsync(string token, string path, string? title,
        IProgress<double>? progress, CancellationToken ct, string? imageOverride = null)
    {
        var kind = KindOf(path);
        string noun = kind == MediaKind.Image ? "Screenshot" : "Clip";
        if (string.IsNullOrWhiteSpace(token))
            throw SydalorErrors.Shown((string m) => new InvalidOperationException(m),
                Note.Of("No Sydalor token set. Create one under ShareX & API on sydalor.pics and paste it in Clink."));

        ProgressStream file;
        try { file = new ProgressStream(File.OpenRead(path), progress); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw ReadFailure(kind, e);
        }
        using var request = new HttpRequestMessage(HttpMethod.Post, EndpointFor(kind, imageOverride));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
        request.Headers.TryAddWithoutValidation("User-Agent", "Clink/" + SydalorConnect.AppVersion());
        var form = new MultipartFormDataContent();
        var part = new StreamContent(file);
        part.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(ContentTypeFor(path));
        form.Add(part, "file", Path.GetFileName(path));
        if (!string.IsNullOrWhiteSpace(title)) form.Add(new StringContent(title), "title");
        form.Add(new StringContent("clink"), "client");
        request.Content = form;

        int code;
        string body;
        try
        {
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            code = (int)response.StatusCode;
            body = await ReadBodyAsync(response.Content, ct).ConfigureAwait(false);
        }
        catch (Exception) when (file.ReadError is { } readError && !ct.IsCancellationRequested)
        {
            throw ReadFailure(kind, readError);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (TaskCanceledException)
        {
            throw SydalorErrors.Shown((string m) => new TimeoutException(m),
                Note.Of("Upload timed out after {minutes} min - the connection is too slow or stalled",
                    ("minutes", (int)Http.Timeout.TotalMinutes)));
        }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            throw SydalorErrors.Shown((string m) => new HttpRequestException(m, e),
                Note.Of("Can't reach Sydalor - check your connection"));
        }

        if (code is >= 300 and < 400)
            throw new SydalorHttpException(code, Note.Of("Sydalor sent an unexpected redirect (HTTP {code})", ("code", code)));
        if (code is < 200 or >= 300)
        {
            if (code == 413) RaiseTooLarge();
            throw new SydalorHttpException(code, ErrorNote(code, body, noun), TryError(body));
        }
        SydalorUpload? upload = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                string Field(string name) =>
                    root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() ?? "" : "";
                long size = root.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0;
                if (IsHttpsUrl(Field("link"), out _))
                    upload = new SydalorUpload(Field("id"), Field("link"), HttpsOrEmpty(Field("url")),
                        HttpsOrEmpty(Field("pageUrl")), HttpsOrEmpty(Field("thumbUrl")), size);
            }
        }
        catch (JsonException)
        {
        }
        return upload ?? throw SydalorErrors.Shown((string m) => new InvalidOperationException(m),
            Note.Of("Sydalor sent an unexpected answer (HTTP {code}, no link)", ("code", code)));
    }

    private static IOException ReadFailure(MediaKind kind, Exception e) =>
        SydalorErrors.Shown((string m) => new IOException(m, e), kind == MediaKind.Image
            ? Note.Of("Could not read the screenshot: {error}", ("error", e.Message))
            : Note.Of("Could not read the clip: {error}", ("error", e.Message)));

    /// <summary>The address when it is a complete HTTPS URL with no credentials, else empty.</summary>
    internal static string HttpsOrEmpty(string? value) =>
        IsHttpsUrl(value, out _) ? value! : "";

    /// <summary>
    /// A read-only stream that reports how much of its inner stream has been read.
    /// </summary>
    private sealed class ProgressStream : Stream
    {
        private readonly Stream _inner;
        private readonly IProgress<double>? _progress;
        private long _read;

        public ProgressStream(Stream inner, IProgress<double>? progress)
        {
            _inner = inner;
            _progress = progress;
        }

        /// <summary>The read failure of the inner stream, if any.</summary>
        public IOException? ReadError { get; private set; }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush()
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int n;
            try
            {
                n = _inner.Read(buffer, offset, count);
            }
            catch (IOException ex)
            {
                ReadError = ex;
                throw;
            }
            Report(n);
            return n;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct) =>
            ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
        {
            int n;
            try
            {
                n = await _inner.ReadAsync(buffer, ct).ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                ReadError = ex;
                throw;
            }
            Report(n);
            return n;
        }

        private void Report(int n)
        {
            _read += n;
            if (_inner.Length > 0)
                _progress?.Report(Math.Min(1d, (double)_read / _inner.Length));
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _inner.Dispose();
            base.Dispose(disposing);
        }
    }
}
