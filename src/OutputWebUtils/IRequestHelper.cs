using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace OutputWebUtils
{
	/// <summary>
	///     A utility interface for handling Http and web requests.
	/// </summary>
	public interface IRequestHelper : IDisposable
	{
		/// <summary>
		///     Sets the authorization header for API requests.
		/// </summary>
		/// <param name="accessToken"></param>
		void AuthenticateRequests(string accessToken);

		/// <summary>
		///     Sends a GET request to API
		/// </summary>
		/// <param name="endpoint">endpoint path</param>
		/// <returns></returns>
		Task<string> SendGetRequestAsync(string endpoint);

		/// <summary>
		///     Gets the current HttpClient that is being used.
		/// </summary>
		/// <returns></returns>
		HttpClient GetHttpClient();

		/// <summary>
		///     Sends a GET request to API and returns the response
		/// </summary>
		/// <param name="endpoint">endpoint path</param>
		/// <returns></returns>
		Task<HttpResponseMessage> SendGetRequestResponseMessageAsync(string endpoint);
	}
}
