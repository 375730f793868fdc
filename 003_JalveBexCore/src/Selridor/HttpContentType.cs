/*
 * Holds HTTP media type strings used as content type values.
 */
using System;

namespace JalveBex.Core.Selridor
{
	public class HttpContentType
	{
		public static readonly string CONTENT_TYPE_JSON = "application/json";
		public static readonly string CONTENT_TYPE_BINARY = "application/octet-stream";
		/// <summary>
		/// A vendor media type whose +json suffix marks a JSON body.
		/// </summary>
		public static readonly string CONTENT_TYPE_VDN_JALVEBEX_V1_JSON = "application/vnd.jalvebex.v1+json";
		public static String CONTENT_TYPE_JSON_UTF8 = "application/json; charset=utf-8";
	}
}
