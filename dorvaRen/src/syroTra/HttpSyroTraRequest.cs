/*
 * Plain data carriers for one HTTP exchange; a response links back to the request it answers.
 */
namespace syroTra
{
	using System.Collections.Generic;

	public class HttpSyroTraRequest
	{
		public string _url;
		public string _requestData;
		public bool _isHttps;
		public object _context;
	}

	public class HttpSyroTraResponse
	{
		public int _httpStatus;
		public string _contentType;
		public string _responseData;
		public List<KeyValuePair<string, string>> _headerDataList;
		public HttpSyroTraRequest _httpServerRequest;

		public HttpSyroTraResponse()
		{
			// Starts empty so callers can add headers without a null check.
			_headerDataList = new List<KeyValuePair<string, string>>();
		}
	}
}
