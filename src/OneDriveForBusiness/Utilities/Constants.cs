/*
 * Holds two compile-time string constants: a client id and a redirect address.
 */
namespace OneDriveForBusiness.Utilities
{
	internal static class Constants
	{
		public const string ClientId = "YOUR_CLIENT_ID";
		public const string RedirectUrl = "https://localhost:44315/";
	}
}
