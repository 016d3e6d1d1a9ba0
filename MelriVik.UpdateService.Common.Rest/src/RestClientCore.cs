/*
 * Holds the shared request path of the REST client. GetClientCommandAsync builds an escaped
 * relative path and hands it to SendAsync. SendAsync joins that path to the base URL, sends the
 * request through the injected HttpClient asking for JSON, and turns the status code into either a
 * deserialized result or an ApiException. ReadObjectResponseAsync reads the body as text first and
 * then deserializes it, so the raw text can travel with every exception. All instances share one
 * lazily created JsonSerializerSettings, and the base URL is normalized once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace MelriVik.UpdateService.Common.Rest
{
	/// <summary>
	/// Shared plumbing of the generated clients: the base URL, the shared HttpClient, JSON settings
	/// and the mapping of response status codes to results and exceptions.
	/// </summary>
	public partial class RestClientUnsafe
	{
		/// <summary>
		/// Created on first use and shared by every instance; the true argument makes Lazy
		/// thread-safe, so concurrent first calls still get one instance.
		/// </summary>
		private static readonly Lazy<Newtonsoft.Json.JsonSerializerSettings> _settings = new Lazy<Newtonsoft.Json.JsonSerializerSettings>(() => new Newtonsoft.Json.JsonSerializerSettings(), true);

		protected readonly string _baseUrl;
		protected readonly HttpClient _httpClient;

		public RestClientUnsafe(string baseUrl, HttpClient httpClient)
		{
			// Paths are appended to the base URL as "api/v1/...", so it always ends with '/'.
			_baseUrl = baseUrl;
			if (!string.IsNullOrEmpty(_baseUrl) && !_baseUrl.EndsWith("/"))
				_baseUrl += '/';
			_httpClient = httpClient;
		}

		protected Newtonsoft.Json.JsonSerializerSettings JsonSerializerSettings { get { return _settings.Value; } }

		/// <summary>
		/// Reads a client command by id. Same status mapping as every other call: only 200 returns.
		/// </summary>
		public virtual Task<ClientCommand> GetClientCommandAsync(Guid commandId, CancellationToken cancellationToken = default)
		{
			// Convert.ToString formats the Guid in its default form of hex digits and hyphens, so
			// the escaping leaves it unchanged; a GET sends no content.
			return SendAsync<ClientCommand>(HttpMethod.Get, "api/v1/ClientCommands/" + Uri.EscapeDataString(ConvertToString(commandId, CultureInfo.InvariantCulture)), null, cancellationToken);
		}

		protected static HttpContent JsonContent(object body, Newtonsoft.Json.JsonSerializerSettings settings)
		{
			// No encoding is given, so StringContent uses UTF-8. Setting ContentType replaces the
			// text/plain header it created, dropping the charset parameter.
			var content = new StringContent(Newtonsoft.Json.JsonConvert.SerializeObject(body, settings));
			content.Headers.ContentType = MediaTypeHeaderValue.Parse("application/json");
			return content;
		}

		/// <summary>
		/// Sends one request and maps the answer: 200 gives the deserialized body (a null body is an
		/// error), 400 and 404 throw typed exceptions with the problem details, anything else throws
		/// a plain ApiException with the raw text.
		/// </summary>
		protected async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent content, CancellationToken cancellationToken)
		{
			// RelativeOrAbsolute lets a null base URL pass, with the path alone forming a relative
			// Uri that HttpClient resolves against its BaseAddress.
			using (var request_ = new HttpRequestMessage(method, new Uri((_baseUrl ?? string.Empty) + path, UriKind.RelativeOrAbsolute)))
			{
				// The request owns its content once it is assigned, so disposing the request at
				// the end of this block also disposes the caller's HttpContent.
				request_.Content = content;
				request_.Headers.Accept.Add(MediaTypeWithQualityHeaderValue.Parse("application/json"));

				// ResponseHeadersRead returns once headers arrive, and the body is read later
				// inside this block, so the response must stay undisposed until the mapping below
				// finishes.
				using (var response_ = await _httpClient.SendAsync(request_, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
				{
					// Response headers and content headers go into one map that every result path
					// passes on; a content header with the same name as a response header
					// overwrites it.
					var headers_ = new Dictionary<string, IEnumerable<string>>();
					foreach (var item_ in response_.Headers)
						headers_[item_.Key] = item_.Value;
					if (response_.Content != null && response_.Content.Headers != null)
					{
						foreach (var item_ in response_.Content.Headers)
							headers_[item_.Key] = item_.Value;
					}

					var status_ = (int)response_.StatusCode;
					// Only an exact 200 counts as success; 201 or 204 fall to the last branch and
					// throw.
					if (status_ == 200)
					{
						var objectResponse_ = await ReadObjectResponseAsync<T>(response_, headers_, cancellationToken).ConfigureAwait(false);
						// An empty body or the literal JSON null deserializes to null and is
						// rejected here. For a value-type T this comparison is never true.
						if (objectResponse_.Object == null)
						{
							throw new ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
						}
						return objectResponse_.Object;
					}
					else
					if (status_ == 400)
					{
						// A 400 without a parsable body throws the plain ApiException instead of
						// the typed one, so handlers catching only
						// ApiException<ValidationProblemDetails> do not see that case.
						var objectResponse_ = await ReadObjectResponseAsync<ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
						if (objectResponse_.Object == null)
						{
							throw new ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
						}
						throw new ApiException<ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
					}
					else
					if (status_ == 404)
					{
						var objectResponse_ = await ReadObjectResponseAsync<ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
						if (objectResponse_.Object == null)
						{
							throw new ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
						}
						throw new ApiException<ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
					}
					else
					{
						// Any other status keeps the raw text, or null when the response has no
						// content.
						var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
						throw new ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
					}
				}
			}
		}

		/// <summary>
		/// Pairs the parsed object with the exact text it came from, so error paths can report the
		/// raw body.
		/// </summary>
		protected struct ObjectResponseResult<T>
		{
			public ObjectResponseResult(T responseObject, string responseText)
			{
				this.Object = responseObject;
				this.Text = responseText;
			}

			public T Object { get; }

			public string Text { get; }
		}

		/// <summary>
		/// The token is not passed to ReadAsStringAsync, so it does not cancel the body read.
		/// </summary>
		protected static Task<string> ReadAsStringAsync(HttpContent content, CancellationToken cancellationToken)
		{
			return content.ReadAsStringAsync();
		}

		/// <summary>
		/// Reads the body as text and deserializes it, so the text is kept for error messages.
		/// </summary>
		protected virtual async Task<ObjectResponseResult<T>> ReadObjectResponseAsync<T>(HttpResponseMessage response, IReadOnlyDictionary<string, IEnumerable<string>> headers, CancellationToken cancellationToken)
		{
			if (response == null || response.Content == null)
			{
				// SendAsync treats this default(T) with empty text as a null body.
				return new ObjectResponseResult<T>(default(T), string.Empty);
			}

			var responseText = await ReadAsStringAsync(response.Content, cancellationToken).ConfigureAwait(false);
			try
			{
				var typedBody = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(responseText, JsonSerializerSettings);
				return new ObjectResponseResult<T>(typedBody, responseText);
			}
			catch (Newtonsoft.Json.JsonException exception)
			{
				var message = "Could not deserialize the response body string as " + typeof(T).FullName + ".";
				throw new ApiException(message, (int)response.StatusCode, responseText, headers, exception);
			}
		}

		/// <summary>
		/// For example, null gives "", true gives "true" rather than "True", and other values use
		/// the given culture's formatting.
		/// </summary>
		protected string ConvertToString(object value, CultureInfo cultureInfo)
		{
			if (value == null)
			{
				return "";
			}

			if (value is bool)
			{
				return Convert.ToString((bool)value, cultureInfo).ToLowerInvariant();
			}

			return Convert.ToString(value, cultureInfo);
		}
	}
}
