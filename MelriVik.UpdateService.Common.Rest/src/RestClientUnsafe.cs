/*
 * Wraps the group endpoints of an HTTP API. Each public method builds a URL from _baseUrl plus a
 * fixed path holding the escaped schedule, group or client id, sends it through the shared
 * _httpClient, and turns the integer status into a return value or an exception. Every method
 * follows the same order: build the request, send with ResponseHeadersRead, merge response and
 * content headers into one dictionary, branch on the status, then dispose the response in a
 * finally block. Expected JSON bodies go through ReadObjectResponseAsync, while unexpected
 * statuses carry the raw text from ReadAsStringAsync. The HttpClient is only borrowed:
 * disposeClient_ stays false in every method, so none of them disposes it.
 */
namespace MelriVik.UpdateService.Common.Rest
{
	public partial class RestClientUnsafe
	{
		/// <summary>
		/// Fetches the groups of one schedule with GET api/v1/Groups/schedule/{scheduleId}. A 200
		/// returns the deserialized collection, while a 200 with no object, a 400, a 404 and any
		/// other status all throw, so a returned value is never null.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task<global::System.Collections.Generic.ICollection<global::MelriVik.UpdateService.Common.Rest.GroupDto>> GetScheduleGroupsAsync(global::System.Guid scheduleId, global::System.Threading.CancellationToken cancellationToken = default)
		{
			// The client is borrowed from the instance and disposeClient_ is never set to true, so
			// the outer finally leaves the shared HttpClient open for later calls.
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				// Disposing the request when the using block ends also releases any content
				// attached to it.
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					request_.Method = new global::System.Net.Http.HttpMethod("GET");
					// Only the GET methods declare that they accept JSON; the DELETE, PUT and POST
					// methods below add no Accept header.
					request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					// _baseUrl is prepended only when it is non-empty, and the path follows it
					// with no separator inserted, so any slash between them must already end
					// _baseUrl. With an empty _baseUrl the result is a relative URI, which
					// HttpClient resolves against its BaseAddress.
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					urlBuilder_.Append("api/v1/Groups/schedule/");
					// The id is formatted with the invariant culture and then percent-encoded, so
					// it forms a single path segment.
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(scheduleId, global::System.Globalization.CultureInfo.InvariantCulture)));
					
					var url_ = urlBuilder_.ToString();
					// RelativeOrAbsolute accepts both the absolute form built from _baseUrl and
					// the bare relative path.
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					// ResponseHeadersRead makes SendAsync return as soon as the headers arrive,
					// with the body stream still open. The response therefore has to stay alive
					// until the body has been read below, which is why disposal waits for the
					// finally block. ConfigureAwait(false) keeps continuations off any captured
					// synchronization context.
					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						// Response headers are copied first and content headers second. The
						// dictionary indexer overwrites, so when a key appears in both, the
						// content header value wins. This merged map is attached to every
						// exception thrown below.
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						// The status is compared as a plain int, so codes outside the
						// HttpStatusCode enum still reach the final else.
						var status_ = (int)response_.StatusCode;
						if (status_ == 200)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::System.Collections.Generic.ICollection<global::MelriVik.UpdateService.Common.Rest.GroupDto>>(response_, headers_, cancellationToken).ConfigureAwait(false);
							// A 200 whose body yields no object is raised as an ApiException
							// carrying the raw text instead of being returned as null.
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							return objectResponse_.Object;
						}
						else
						if (status_ == 400)
						{
							// A 400 body is read as ValidationProblemDetails and thrown as
							// ApiException<ValidationProblemDetails>, so callers can catch that
							// type and inspect the validation errors. If the body yields no
							// object, the plain ApiException above is thrown instead, and a catch
							// for only the typed exception will not see it.
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						if (status_ == 404)
						{
							// A 404 follows the same pattern with ProblemDetails: a typed
							// exception when the body parses to an object, and the plain
							// ApiException when it does not.
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						{
							// Any other status lands here, including other 2xx codes. The body is
							// read as text only when content exists, and the number goes into the
							// message, so a 500 gives "The HTTP status code of the response was
							// not expected (500)."
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						// disposeResponse_ is always true, so the response and its open body
						// stream are released whether the method returned or threw.
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
		
		/// <summary>
		/// Loads one group with GET api/v1/Groups/{groupId}. It uses the same status mapping as
		/// GetScheduleGroupsAsync: 200 returns a non-null GroupDto, 400 and 404 throw typed
		/// ApiExceptions, and anything else throws ApiException with the raw body.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task<global::MelriVik.UpdateService.Common.Rest.GroupDto> GetGroupAsync(global::System.Guid groupId, global::System.Threading.CancellationToken cancellationToken = default)
		{
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					request_.Method = new global::System.Net.Http.HttpMethod("GET");
					request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					// The group id follows Groups/ directly. The same prefix with a schedule/
					// segment is the collection route above, and with a trailing
					// /deploymentCircles or /clients it is one of the sub-resource routes below.
					urlBuilder_.Append("api/v1/Groups/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(groupId, global::System.Globalization.CultureInfo.InvariantCulture)));
					
					var url_ = urlBuilder_.ToString();
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						var status_ = (int)response_.StatusCode;
						if (status_ == 200)
						{
							// The body is deserialized as a single GroupDto, not as a collection.
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.GroupDto>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							return objectResponse_.Object;
						}
						else
						if (status_ == 400)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						if (status_ == 404)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						{
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
		
		/// <summary>
		/// Replaces a group with PUT api/v1/Groups/{groupId}, sending the body as JSON. Only 204
		/// counts as success. A server that answers 200 reaches the final else and raises the
		/// unexpected-status ApiException.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task UpdateGroupAsync(global::System.Guid groupId, global::MelriVik.UpdateService.Common.Rest.GroupDto body, global::System.Threading.CancellationToken cancellationToken = default)
		{
			// The null check runs before any request is built, so a null body throws
			// ArgumentNullException without any network traffic.
			if (body == null)
				throw new global::System.ArgumentNullException("body");
			
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					// The body is serialized with Newtonsoft.Json using the instance's
					// JsonSerializerSettings, so the naming and null-handling rules in those
					// settings shape the payload the server receives.
					var json_ = global::Newtonsoft.Json.JsonConvert.SerializeObject(body, JsonSerializerSettings);
					var content_ = new global::System.Net.Http.StringContent(json_);
					// StringContent starts with a text/plain media type, which is replaced here so
					// the server sees application/json.
					content_.Headers.ContentType = global::System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
					request_.Content = content_;
					request_.Method = new global::System.Net.Http.HttpMethod("PUT");
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					urlBuilder_.Append("api/v1/Groups/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(groupId, global::System.Globalization.CultureInfo.InvariantCulture)));
					
					var url_ = urlBuilder_.ToString();
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						var status_ = (int)response_.StatusCode;
						// 204 means success with no body, so the method returns without reading
						// the content. The finally block still disposes the response.
						if (status_ == 204)
						{
							return;
						}
						else
						if (status_ == 400)
						{
							// Even though a successful PUT has no body, error responses are still
							// parsed: a 400 gives validation details and a 404 gives problem
							// details.
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						if (status_ == 404)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						{
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
		
		/// <summary>
		/// Deletes a group with DELETE api/v1/Groups/{groupId}. A force query parameter is added
		/// only when force has a value. Success is 200, and 400 and 404 map to typed ApiExceptions
		/// as in the other methods.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task RemoveGroupAsync(global::System.Guid groupId, bool? force = null, global::System.Threading.CancellationToken cancellationToken = default)
		{
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					request_.Method = new global::System.Net.Http.HttpMethod("DELETE");
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					urlBuilder_.Append("api/v1/Groups/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(groupId, global::System.Globalization.CultureInfo.InvariantCulture)));
					// A '?' is appended unconditionally, and each present parameter adds
					// "name=value&". The Length-- below then trims one character. With force null
					// it removes the '?' itself, leaving .../Groups/{groupId}. With force set, it
					// drops the trailing '&' after "force=value".
					urlBuilder_.Append('?');
					// A null force omits the parameter completely, so the server receives no force
					// value at all.
					if (force != null)
					{
						// Both the name and the value are percent-encoded, and the value is
						// formatted with the invariant culture like the path ids.
						urlBuilder_.Append(global::System.Uri.EscapeDataString("force")).Append('=').Append(global::System.Uri.EscapeDataString(ConvertToString(force, global::System.Globalization.CultureInfo.InvariantCulture))).Append('&');
					}
					// This trim must stay after the last parameter append. A new parameter belongs
					// before this line and must end with its own '&', or the trim would cut a real
					// character.
					urlBuilder_.Length--;
					
					var url_ = urlBuilder_.ToString();
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						var status_ = (int)response_.StatusCode;
						// Success here is 200, unlike UpdateGroupAsync, which expects 204; a 204
						// from this endpoint would throw the unexpected-status exception.
						if (status_ == 200)
						{
							return;
						}
						else
						if (status_ == 400)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						if (status_ == 404)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						{
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
		
		/// <summary>
		/// Fetches GET api/v1/Groups/{groupId}/deploymentCircles and returns the body as a
		/// collection of strings. A 200 with no object, a 400, a 404 and other statuses throw as in
		/// the other GET methods.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task<global::System.Collections.Generic.ICollection<string>> GetGroupDeploymentPlansAsync(global::System.Guid groupId, global::System.Threading.CancellationToken cancellationToken = default)
		{
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					request_.Method = new global::System.Net.Http.HttpMethod("GET");
					request_.Headers.Accept.Add(global::System.Net.Http.Headers.MediaTypeWithQualityHeaderValue.Parse("application/json"));
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					urlBuilder_.Append("api/v1/Groups/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(groupId, global::System.Globalization.CultureInfo.InvariantCulture)));
					// The fixed suffix comes after the escaped id, so the id stays a single
					// segment between Groups/ and /deploymentCircles.
					urlBuilder_.Append("/deploymentCircles");
					
					var url_ = urlBuilder_.ToString();
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						var status_ = (int)response_.StatusCode;
						if (status_ == 200)
						{
							// Each element is deserialized as a plain string; no further parsing
							// of the entries is done here.
							var objectResponse_ = await ReadObjectResponseAsync<global::System.Collections.Generic.ICollection<string>>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							return objectResponse_.Object;
						}
						else
						if (status_ == 400)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						if (status_ == 404)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						{
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
		
		/// <summary>
		/// Adds clients to a group with POST api/v1/Groups/{groupId}/clients, sending the client
		/// ids as a JSON array. Only 200 counts as success. Unlike the other methods there are no
		/// 400 or 404 branches, so those statuses also throw the plain ApiException with the raw
		/// text, and callers get no typed problem details.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task AddClientsToGroupAsync(global::System.Guid groupId, global::System.Collections.Generic.IEnumerable<global::System.Guid> body, global::System.Threading.CancellationToken cancellationToken = default)
		{
			// A null sequence is rejected before any request is made.
			if (body == null)
				throw new global::System.ArgumentNullException("body");
			
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					// The sequence is enumerated once, here, during serialization, so a lazily
					// built sequence runs at this point. An empty sequence is still sent, as an
					// empty JSON array.
					var json_ = global::Newtonsoft.Json.JsonConvert.SerializeObject(body, JsonSerializerSettings);
					var content_ = new global::System.Net.Http.StringContent(json_);
					content_.Headers.ContentType = global::System.Net.Http.Headers.MediaTypeHeaderValue.Parse("application/json");
					request_.Content = content_;
					request_.Method = new global::System.Net.Http.HttpMethod("POST");
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					urlBuilder_.Append("api/v1/Groups/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(groupId, global::System.Globalization.CultureInfo.InvariantCulture)));
					urlBuilder_.Append("/clients");
					
					var url_ = urlBuilder_.ToString();
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						var status_ = (int)response_.StatusCode;
						// Only 200 is success; every other status, including 201 or 204, falls to
						// the else branch.
						if (status_ == 200)
						{
							return;
						}
						else
						{
							// The raw body text is kept on the exception, which is the only place
							// a caller can find any error detail the server sent for this call.
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
		
		/// <summary>
		/// Removes one client from a group with DELETE api/v1/Groups/{groupId}/clients/{clientId}.
		/// The parameters are declared clientId first, but the URL puts groupId first. Both are
		/// Guids, so callers must keep to the declared order because a swap still compiles.
		/// </summary>
		public virtual async global::System.Threading.Tasks.Task RemoveClientFromGroupAsync(global::System.Guid clientId, global::System.Guid groupId, global::System.Threading.CancellationToken cancellationToken = default)
		{
			var client_ = _httpClient;
			var disposeClient_ = false;
			try
			{
				using (var request_ = new global::System.Net.Http.HttpRequestMessage())
				{
					request_.Method = new global::System.Net.Http.HttpMethod("DELETE");
					
					var urlBuilder_ = new global::System.Text.StringBuilder();
					if (!string.IsNullOrEmpty(_baseUrl)) urlBuilder_.Append(_baseUrl);
					urlBuilder_.Append("api/v1/Groups/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(groupId, global::System.Globalization.CultureInfo.InvariantCulture)));
					// The two ids are escaped separately with a literal "/clients/" between them,
					// so each stays its own path segment.
					urlBuilder_.Append("/clients/");
					urlBuilder_.Append(global::System.Uri.EscapeDataString(ConvertToString(clientId, global::System.Globalization.CultureInfo.InvariantCulture)));
					
					var url_ = urlBuilder_.ToString();
					request_.RequestUri = new global::System.Uri(url_, global::System.UriKind.RelativeOrAbsolute);

					var response_ = await client_.SendAsync(request_, global::System.Net.Http.HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
					var disposeResponse_ = true;
					try
					{
						var headers_ = new global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.IEnumerable<string>>();
						foreach (var item_ in response_.Headers)
							headers_[item_.Key] = item_.Value;
						if (response_.Content != null && response_.Content.Headers != null)
						{
							foreach (var item_ in response_.Content.Headers)
								headers_[item_.Key] = item_.Value;
						}

						var status_ = (int)response_.StatusCode;
						// Success is 200, and 400 and 404 produce typed ApiExceptions as in
						// RemoveGroupAsync.
						if (status_ == 200)
						{
							return;
						}
						else
						if (status_ == 400)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ValidationProblemDetails>("Bad Request", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						if (status_ == 404)
						{
							var objectResponse_ = await ReadObjectResponseAsync<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>(response_, headers_, cancellationToken).ConfigureAwait(false);
							if (objectResponse_.Object == null)
							{
								throw new global::MelriVik.UpdateService.Common.Rest.ApiException("Response was null which was not expected.", status_, objectResponse_.Text, headers_, null);
							}
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException<global::MelriVik.UpdateService.Common.Rest.ProblemDetails>("Not Found", status_, objectResponse_.Text, headers_, objectResponse_.Object, null);
						}
						else
						{
							// As elsewhere, a response with no content leaves the exception's text
							// null, while an empty body gives whatever ReadAsStringAsync returns
							// for it.
							var responseText_ = (response_.Content == null) ? null : await ReadAsStringAsync(response_.Content, cancellationToken).ConfigureAwait(false);
							throw new global::MelriVik.UpdateService.Common.Rest.ApiException("The HTTP status code of the response was not expected (" + status_ + ").", status_, responseText_, headers_, null);
						}
					}
					finally
					{
						if (disposeResponse_)
							response_.Dispose();
					}
				}
			}
			finally
			{
				if (disposeClient_)
					client_.Dispose();
			}
		}
	}
}
