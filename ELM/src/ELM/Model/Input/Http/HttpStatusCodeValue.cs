/*
 * Integer HTTP status codes for the HTTP input, each matching the standard meaning of its name,
 * such as 423 Locked.
 */
namespace ELM.Model.Input.Http
{
	internal static class HttpStatusCodeValue
	{
		public const int BadRequest = 400;
		public const int Unauthorized = 401;
		public const int MethodNotAllowed = 405;
		public const int NotFound = 404;
		public const int NoContent = 204;
		public const int Locked = 423;
		public const int InsufficientStorage = 507;
	}
}
