/*
 * Sends a GET or form POST through one shared HttpClient and records the outcome on the caller's
 * wHttpClientContext rather than throwing. request resets the response members and waits for the
 * headers under a per-request timeout. It copies the headers, then either streams a successful
 * body to downloadFileName through download or reads the body into responseContentBytes. The
 * multi-domain overload calls request once per domain and relies on that reset to clear its
 * placeholder exception. Any exception, including download's size check and a stop from the
 * progress callback, ends in responseException with status 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace wLibrary {
	/// <summary>
	/// Sends wHttpClientContext requests. A failed request does not throw: it ends with
	/// responseException set and responseStatusCode 0, or the status the server gave.
	/// </summary>
	public static class wHttpClient {
		/// <summary>
		/// Infinite Timeout, so only the per-request token limits the wait for headers and the
		/// client never cuts off a long body read.
		/// </summary>
		private static readonly HttpClient httpClient = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

		public static async Task<wHttpClientContext> request(string url, wHttpClientContext context) {
			// Clearing these lets a context be sent again; the domain loop below depends on
			// responseException becoming null here before each try.
			context.responseStatusCode = 0;
			context.responseException = null;
			context.responseContentBytes = null;
			context.responseHeaders.Clear();

			try {
				// A null requestContent selects GET; the timeout is 100 000 ms when requestTimeout
				// is 0 or less.
				using (var requestMessage = new HttpRequestMessage(context.requestContent == null ? HttpMethod.Get : HttpMethod.Post, url))
				using (var timeout = new CancellationTokenSource(context.requestTimeout > 0 ? context.requestTimeout : 100 * 1000)) {
					if (context.requestContent != null) {
						requestMessage.Content = new StringContent(context.requestContent, Encoding.UTF8, "application/x-www-form-urlencoded");
					}
					if (context.requestUserAgent != null) {
						requestMessage.Headers.TryAddWithoutValidation("User-Agent", context.requestUserAgent);
					}

					// The timeout covers the wait for the headers; a download may then take as long as it needs.
					using (var response = await httpClient.SendAsync(requestMessage, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false)) {
						// Message and content headers share one case-insensitive map; a repeated
						// key keeps the later list.
						foreach (var header in response.Headers.Concat(response.Content.Headers)) {
							context.responseHeaders[header.Key] = header.Value.ToList();
						}

						// Error statuses such as 404 are read into responseContentBytes, so the
						// target file is created only for a success.
						if (context.downloadFileName != null && response.IsSuccessStatusCode) {
							await download(response, context).ConfigureAwait(false);
						} else {
							context.responseContentBytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
						}

						// Set only after the body is read whole, so a failure while reading leaves
						// 0.
						context.responseStatusCode = response.StatusCode;
					}
				}
			} catch (Exception e) {
				// The progress callback stores its OperationCanceledException before throwing, so
				// that one is kept as is; any other cancellation is reported as a
				// TimeoutException.
				context.responseException = e is OperationCanceledException && context.responseException == null ? new TimeoutException($"{url} timed out", e) : e;
				context.responseStatusCode = 0;
			}

			return context;
		}

		/// <summary>
		/// Tries "scheme://domain/path?query" for each domain (host or host:port) in order and keeps the
		/// first that gives a response.
		/// </summary>
		public static async Task<wHttpClientContext> request(string scheme, IEnumerable<string> domainSet, string path, string query, wHttpClientContext context) {
			context.responseStatusCode = 0;
			// Remains the result when domainSet is null or empty.
			context.responseException = new ArgumentException("no domain to try", nameof(domainSet));

			foreach (var domain in domainSet ?? Enumerable.Empty<string>()) {
				await request($"{scheme}://{domain}{path}{(string.IsNullOrEmpty(query) ? "" : "?" + query)}", context).ConfigureAwait(false);

				// Any HTTP response, even a 500, leaves responseException null and stops the loop;
				// only exceptions move on to the next domain.
				if (context.responseException == null) {
					break;
				}
			}

			return context;
		}

		private static async Task download(HttpResponseMessage response, wHttpClientContext context) {
			// Null when the server sends no Content-Length, which skips the size check at the end.
			var totalSize = response.Content.Headers.ContentLength;
			var buffer = new byte[1024 * 1024];
			long downloadedSize = 0;
			var lastCallbackTime = wCommon.getTimerMs();

			using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
			using (var target = new FileStream(context.downloadFileName, FileMode.Create, FileAccess.Write, FileShare.Read)) {
				while (true) {
					var length = await source.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
					if (length > 0) {
						await target.WriteAsync(buffer, 0, length).ConfigureAwait(false);
						downloadedSize += length;
					}

					// Called every interval while data flows, and once more at the end.
					if (context.progressCallback != null && (length == 0 || wCommon.getTimerMs() - lastCallbackTime >= context.progressCallbackInterval)) {
						lastCallbackTime = wCommon.getTimerMs();
						if (!context.progressCallback(context, downloadedSize, totalSize)) {
							// Stored on the context before throwing so that request's catch does
							// not report it as a timeout.
							context.responseException = new OperationCanceledException("download stopped by the progress callback");
							throw context.responseException;
						}
					}

					if (length == 0) {
						break;
					}
				}
			}

			// Runs after both streams are closed; a short body becomes an IOException, which
			// request turns into responseException and status 0.
			if (totalSize.HasValue && downloadedSize != totalSize.Value) {
				throw new IOException($"downloaded {downloadedSize} of {totalSize} bytes");
			}
		}
	}
}
