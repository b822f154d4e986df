using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ELM.Model.PixelDesigner
{
	/// <summary>
	/// The client for ELM's Pixel Designer integration. Pulls the rigging from a Pixel
	/// Designer share link as JSON, handing ELM the pixel positions to fill
	/// the bars out against.
	/// </summary>
	public sealed class PixelDesignerClient
	{
		/// <summary>
		/// Where the Pixel Designer API lives. Fixed, and there is no UI for changing
		/// it — see <see cref="CreateDefault"/> for the one way to point us at a dev
		/// instance.
		/// </summary>
		public const string DefaultBaseUrl = "https://pixeldesigner.dormerel.com";

		/// <summary>
		/// Set this to point ELM at a dev instance — <c>http://localhost:49362</c>, for
		/// instance. It is read by <see cref="CreateDefault"/>.
		/// </summary>
		public const string BaseUrlEnvVar = "ELM_PIXELDESIGNER_BASE_URL";

		/// <summary>
		/// The header that tells Pixel Designer which schema version we read.
		/// </summary>
		public const string SchemaHeader = "X-Pixel-Designer-Schema";

		/// <summary>
		/// How long we wait on Pixel Designer before giving up.
		/// </summary>
		public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);

		/// <summary>
		/// A response body bigger than this is refused, before it is read into
		/// memory. It still stops a hostile or broken server feeding us gigabytes
		/// of JSON to parse.
		/// </summary>
		private const long MaxResponseBytes = 32L << 20;

		private readonly HttpMessageHandler m_handler;
		private readonly Uri m_baseUrl;

		/// <summary>
		/// Builds a client for one Pixel Designer API location.
		/// </summary>
		/// <param name="baseUrl">Pixel Designer's API location.</param>
		/// <param name="handler">
		/// Replaces the HTTP layer entirely; null builds the real one with auto-redirect
		/// off.
		/// </param>
		/// <exception cref="ArgumentException">
		/// The address is not allowed — see <see cref="IsAllowedBaseUrl"/>.
		/// </exception>
		public PixelDesignerClient(Uri baseUrl,HttpMessageHandler handler = null)
		{
			// The address is checked here as well as in CreateDefault, so a caller building the
			// client directly gets the same rules.
			if (!IsAllowedBaseUrl(baseUrl))
				throw new ArgumentException(
					"Pixel Designer's base URL must be ELM's fixed host, over HTTPS " +
					"(or an http loopback address, for a local dev server) — " +
					"and must not carry credentials, a query, or a fragment.",
					nameof(baseUrl));

			this.m_baseUrl = baseUrl;
			// With auto-redirect off, a 3xx reaches the status switch as ServerError instead of
			// being followed to a host IsAllowedBaseUrl never checked.
			this.m_handler = handler ?? new SocketsHttpHandler { AllowAutoRedirect = false };
		}

		/// <summary>
		/// Builds the client <em>import</em> talks to.
		///
		/// <see cref="DefaultBaseUrl"/> is what everyone gets, unless
		/// <see cref="BaseUrlEnvVar"/> names an allowed address — see
		/// <see cref="IsAllowedBaseUrl"/>. A malformed value is ignored and the default
		/// is used, rather than failing the import over a typo in an environment variable.
		/// </summary>
		public static PixelDesignerClient CreateDefault()
		{
			var baseUrlOverride = Environment.GetEnvironmentVariable(BaseUrlEnvVar);

			// An override that is empty, not absolute, or not allowed falls through to the default
			// silently, so the constructor's ArgumentException is never reached from here.
			if (!string.IsNullOrWhiteSpace(baseUrlOverride) &&
				Uri.TryCreate(baseUrlOverride.Trim(), UriKind.Absolute,out var url) &&
				IsAllowedBaseUrl(url))
				return new PixelDesignerClient(url);

			return new PixelDesignerClient(new Uri(DefaultBaseUrl));
		}

		/// <summary>
		/// An absolute address over HTTPS, or over HTTP to a loopback host for a local
		/// dev server, carrying no credentials, query or fragment.
		/// </summary>
		public static bool IsAllowedBaseUrl(Uri url)
		{

			if (url == null) return false;

			if (!url.IsAbsoluteUri) return false;
			var https = url.Scheme == Uri.UriSchemeHttps;

			// Plain HTTP is allowed only for loopback hosts, so a dev server can run without a
			// certificate while any remote address still needs HTTPS.
			if (!https && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) return false;

			// Credentials, a query or a fragment in the base address are all refused. A query or
			// fragment would also be lost when DesignUrl resolves its rooted path against this
			// address.
			if (!string.IsNullOrEmpty(url.UserInfo)) return false;
			if (url.Query.Length != 0) return false;
			if (url.Fragment.Length != 0) return false;

			return true;
		}

		/// <summary>
		/// The endpoint one link resolves to. The design reference rides in the path;
		/// the token goes in the request's Authorization header.
		/// </summary>
		public Uri DesignUrl(ElmImportLink link)
		{
			// The leading slash makes the path absolute, so any path on the base address is
			// replaced, not extended. EscapeDataString keeps a '/' or '?' in DesignRef inside a
			// single path segment.
			return new Uri(m_baseUrl, "/api/share-link/design/" + Uri.EscapeDataString(link.DesignRef));
		}

		/// <summary>
		/// Reads one design.
		///
		/// Caps the response, bounds the wait by <see cref="Timeout"/>, and turns
		/// every refusing status and network failure into a
		/// <see cref="PixelDesignerFetchResult"/>, so the UI can always tell the
		/// operator something.
		/// </summary>
		public async Task<PixelDesignerFetchResult> FetchAsync(
			ElmImportLink link,
			CancellationToken cancellation = default)
		{
			if (link == null)
				throw new ArgumentNullException(nameof(link));

			// disposeHandler is false because the handler belongs to this client and is reused on
			// every fetch. Disposing it here would break the next call.
			using var http = new HttpClient(m_handler,false)
			{
				Timeout = Timeout,
			};

			using var request = new HttpRequestMessage(HttpMethod.Get,DesignUrl(link));

			// With no token, the request goes out with no Authorization header at all.
			if(link.Token != null)
				request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",link.Token);
			request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
			// The value sent is the schema version this client reads.
			request.Headers.Add(SchemaHeader,"2");

			HttpResponseMessage response;
			try
			{
				// ResponseHeadersRead returns once the headers are in, so the status and
				// Content-Length can be checked before any of the body is buffered. HttpClient's
				// Timeout ends with the headers, so the body read below is bounded separately.
				response = await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false);
			}
			catch (TaskCanceledException) when(!cancellation.IsCancellationRequested)
			{
				// HttpClient's own timeout, not the operator's cancellation.
				return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.Unreachable);
			}
			catch (HttpRequestException)
			{
				return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.Unreachable);
			}

			using (response)
			{
				// Only 200 carries a body. Every other status, including 3xx and other 2xx codes,
				// ends the fetch without reading any content.
				switch (response.StatusCode)
				{
					case HttpStatusCode.OK:
						break;
					case HttpStatusCode.Unauthorized:
					case HttpStatusCode.Forbidden:
					// 401, 403 and 410 all mean the link can no longer be used, so the operator
					// sees one reason for all three.
					case HttpStatusCode.Gone: // revoked
						return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.Refused);
					case HttpStatusCode.NotFound:
						return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.DesignNotFound);
					case HttpStatusCode.TooManyRequests:
						return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.TooManyRequests);
					case HttpStatusCode.UnprocessableEntity:
						return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.NotExportable);
					default:
						return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.ServerError);
				}

				var declared = response.Content.Headers.ContentLength;
				// ContentLength is null when the header is absent, and a null comparison is false,
				// so a chunked body falls through to the streaming cap instead of being refused
				// here.
				if (declared > MaxResponseBytes)
					return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.TooLarge);

				try
				{
					// The stream read can also fail on the network or time out, and those are
					// caught below as Unreachable.
					using var bodyTimeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
					bodyTimeout.CancelAfter(Timeout);
					using var stream = await response.Content.ReadAsStreamAsync(bodyTimeout.Token).ConfigureAwait(false);
					var json = await ReadCappedAsync(stream, MaxResponseBytes,bodyTimeout.Token).ConfigureAwait(false);

					// A null from ReadCappedAsync always means the cap was passed, never an empty
					// body. An empty body decodes to an empty string and counts as success.
					return json == null
						? PixelDesignerFetchResult.Fail(PixelDesignerFetchError.TooLarge)
						: PixelDesignerFetchResult.Ok(json);
				}
				catch (Exception exception) when(
					exception is IOException
					|| exception is HttpRequestException
					|| (exception is OperationCanceledException && !cancellation.IsCancellationRequested))
				{
					// A timeout here is our own, not the operator's — see above.
					return PixelDesignerFetchResult.Fail(PixelDesignerFetchError.Unreachable);
				}
			}
		}

		/// <summary>
		/// Reads a stream to the end, refusing once the ceiling is passed.
		///
		/// Returns null on a breach, to mean "too big" — which
		/// <see cref="FetchAsync"/> turns into <see cref="PixelDesignerFetchError.TooLarge"/>.
		///
		/// The <c>Content-Length</c> check does most of the work, but a chunked response
		/// carries none, so the ceiling is enforced while the bytes arrive rather than
		/// inferred before.
		/// </summary>
		private static async Task<string> ReadCappedAsync(Stream stream,long maxBytes,CancellationToken cancellation)
		{
			using var buffer = new MemoryStream();
			// Each read is at most 80 KiB, so the buffer overshoots nothing, because every chunk
			// is checked before it is written.
			var chunk = new byte[81920];

			while (true)
			{
				var read = await stream.ReadAsync(chunk,0,chunk.Length,cancellation).ConfigureAwait(false);
				if (read <= 0)
					break;

				// The check comes before the write, so the buffer never holds more than maxBytes.
				// With the 32 MiB cap, a body of exactly 33,554,432 bytes is accepted and one byte
				// more returns null.
				if (buffer.Length + read > maxBytes)
					return null;

				buffer.Write(chunk,0,read);
			}

			// GetBuffer avoids copying the backing array, but it can be longer than the data, so
			// only the first buffer.Length bytes are decoded. The cast to int holds because the
			// cap keeps the length far below int.MaxValue.
			return System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(),0,(int)buffer.Length);
		}
	}

	/// <summary>
	/// What came back from one fetch: either a JSON body to try and read, or why not.
	/// </summary>
	public sealed class PixelDesignerFetchResult
	{
		private PixelDesignerFetchResult(string json,PixelDesignerFetchError error)
		{
			Json = json;
			Error = error;
		}

		/// <summary>
		/// The body Pixel Designer answered with. For the reader to judge — this type never
		/// looks inside it.
		/// </summary>
		public string Json
		{
			get;
		}

		/// <summary>
		/// Why the fetch failed, when it did.
		/// </summary>
		public PixelDesignerFetchError Error
		{
			get;
		}

		/// <summary>
		/// True when there is a body to read.
		/// </summary>
		public bool IsSuccess => Error == PixelDesignerFetchError.None;

		/// <summary>
		/// Wraps a response that arrived.
		/// </summary>
		internal static PixelDesignerFetchResult Ok(string json)
		{
			return new PixelDesignerFetchResult(json,PixelDesignerFetchError.None);
		}

		/// <summary>
		/// A fetch that did not get as far as a body.
		/// </summary>
		internal static PixelDesignerFetchResult Fail(PixelDesignerFetchError error)
		{
			// Json is always null on failure, and Error is always None on success.
			return new PixelDesignerFetchResult(null,error);
		}
	}

	/// <summary>
	/// The shape of a Pixel Designer design we read. Value properties are nullable,
	/// so a missing field reads as null.
	/// </summary>
	public sealed class PixelDesignerDesign
	{
		[System.Text.Json.Serialization.JsonPropertyName("format")]
		public string Format { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("schemaVersion")]
		public int? SchemaVersion { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("design")]
		public PixelDesignerDesignInfo Design { get; set; }

		/// <summary>
		/// Which unit the endpoint declares for the wire.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("units")]
		public string Units { get; set; }

		/// <summary>
		/// Which axis the design treats as up.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("upAxis")]
		public string UpAxis { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("controllers")]
		public List<PixelDesignerController> Controllers { get; set; }

		/// <summary>
		/// The strings themselves.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("strings")]
		public List<PixelDesignerString> Strings { get; set; }
	}
	public sealed class PixelDesignerControllerOutput
	{
		[System.Text.Json.Serialization.JsonPropertyName("output")]
		public int? Output { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("pixelIc")]
		public string PixelIc { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("pixelCount")]
		public int? PixelCount { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("startUniverse")]
		public int? StartUniverse { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("universeCount")]
		public int? UniverseCount { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("channelOrder")]
		public string ChannelOrder { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("bitDepth")]
		public int? BitDepth { get; set; }
	}
	public sealed class PixelDesignerGeometry
	{
		/// <summary>
		/// The kind of geometry.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("type")]
		public string Type { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("pixelCount")]
		public int? PixelCount { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("pitchMm")]
		public double? PitchMm { get; set; }

		/// <summary>
		/// One [x,y,z] per pixel, in the design's frame.
		/// </summary>
		[System.Text.Json.Serialization.JsonPropertyName("points")]
		public List<double[]> Points { get; set; }
	}
	/// <summary>
	/// The design's share reference and name, as the design header carries them.
	/// </summary>
	public sealed class PixelDesignerDesignInfo
	{
		[System.Text.Json.Serialization.JsonPropertyName("ref")]
		public string Ref { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("name")]
		public string Name { get; set; }
	}
	/// <summary>
	/// One controller the design declares; strings name it by id.
	/// </summary>
	public sealed class PixelDesignerController
	{
		[System.Text.Json.Serialization.JsonPropertyName("id")]
		public string Id { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("name")]
		public string Name { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("model")]
		public string Model { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("sku")]
		public string Sku { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("ip")]
		public string Ip { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("inputProtocol")]
		public string InputProtocol { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("ports")]
		public int? Ports { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("universesPerPort")]
		public int? UniversesPerPort { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("outputs")]
		public List<PixelDesignerControllerOutput> Outputs { get; set; }
	}
	/// <summary>
	/// One string of pixels with its patch and its geometry.
	/// </summary>
	public sealed class PixelDesignerString
	{
		[System.Text.Json.Serialization.JsonPropertyName("id")]
		public string Id { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("name")]
		public string Name { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("group")]
		public string Group { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("controller")]
		public string Controller { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("output")]
		public int? Output { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("product")]
		public string Product { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("channelOrder")]
		public string ChannelOrder { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("bitDepth")]
		public int? BitDepth { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("protocol")]
		public string Protocol { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("universe")]
		public int? Universe { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("address")]
		public int? Address { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("pixelsPerUniverse")]
		public int? PixelsPerUniverse { get; set; }

		[System.Text.Json.Serialization.JsonPropertyName("geometry")]
		public PixelDesignerGeometry Geometry { get; set; }
	}
}
