using System;
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace wLibrary {
	/// <summary>
	/// One HTTP request and its outcome for wHttpClient. The response members are reset at the start of
	/// each request, so a context can be sent again. With downloadFileName set, the body of a
	/// successful response goes to that file instead of responseContentBytes.
	/// </summary>
	public class wHttpClientContext {
		/// <summary>Form body ("a=1&amp;b=2"), posted when not null; otherwise the request is a GET.</summary>
		public string requestContent;
		/// <summary>Milliseconds until the response headers must arrive; 0 or less means 100 seconds.</summary>
		public int requestTimeout;
		public string requestUserAgent;

		public string downloadFileName;
		public int progressCallbackInterval = 1000;
		/// <summary>Called with the bytes written so far and the total, when known; false stops the download.</summary>
		public Func<wHttpClientContext, long, long?, bool> progressCallback;

		/// <summary>0 when no response arrived or the body could not be read whole.</summary>
		public HttpStatusCode responseStatusCode;
		public Exception responseException;
		public byte[] responseContentBytes;
		public Dictionary<string, List<string>> responseHeaders = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

		public string responseContentStringUTF8 => this.responseContentBytes == null ? null : Encoding.UTF8.GetString(this.responseContentBytes);

		public string tryGetFirstResponseHeader(string name) {
			return this.responseHeaders.TryGetValue(name, out var values) && values.Count > 0 ? values[0] : null;
		}
	}
}
