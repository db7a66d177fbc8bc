using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace SelteRio
{
	/// <summary>
	/// The parameters of a request: its query string, then a form body
	/// (application/x-www-form-urlencoded), whose values win over the query's. Names match
	/// case-insensitively, and a name given twice keeps its first value.
	/// </summary>
	public class HttpKeyValues : Dictionary<string, string>
	{
		public HttpKeyValues(HttpListenerContext context) : base(StringComparer.OrdinalIgnoreCase)
		{
			var request = context.Request;

			add(HttpUtility.ParseQueryString(request.Url.Query, Encoding.UTF8));

			if (request.HasEntityBody && request.ContentType?.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) == true)
			{
				// The body and its percent escapes are read as UTF-8, as browsers and HttpClient send
				// them.
				using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
				{
					add(HttpUtility.ParseQueryString(reader.ReadToEnd(), Encoding.UTF8));
				}
			}
		}

		private void add(NameValueCollection collection)
		{
			foreach (string key in collection)
			{
				var values = collection.GetValues(key);
				if (key != null && values?.Length > 0)
					this[key] = values[0];
			}
		}
	}
}
