using System;
using System.Collections.Generic;
using System.IO;

namespace MelriVik.UpdateService.Common.Rest
{
	/// <summary>
	/// A response whose status code the call does not accept.
	/// </summary>
	public partial class ApiException : Exception
	{
		public int StatusCode { get; private set; }

		public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, Exception innerException)
			: base(message + "\n\nStatus: " + statusCode + "\nResponse: \n" + ((response == null) ? "(null)" : response.Substring(0, response.Length >= 512 ? 512 : response.Length)), innerException)
		{
			StatusCode = statusCode;
		}
	}

	/// <summary>
	/// A response whose status code the call does not accept, with its typed body.
	/// </summary>
	public partial class ApiException<TResult> : ApiException
	{
		public TResult Result { get; private set; }

		public ApiException(string message, int statusCode, string response, IReadOnlyDictionary<string, IEnumerable<string>> headers, TResult result, Exception innerException)
			: base(message, statusCode, response, headers, innerException)
		{
			Result = result;
		}
	}

	public partial class FileParameter
	{
		public FileParameter(Stream data, string fileName = null, string contentType = null)
		{
			Data = data;
			FileName = fileName;
			ContentType = contentType;
		}

		public Stream Data { get; private set; }

		public string FileName { get; private set; }

		public string ContentType { get; private set; }
	}
}
