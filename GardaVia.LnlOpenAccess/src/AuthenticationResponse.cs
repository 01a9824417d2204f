/*
 * Carries the session token and optional token and password expiry times returned by
 * authentication.
 */
using System;
namespace GardaVia.LnlOpenAccess
{
	public class AuthenticationResponse : OpenAccessBaseObject
	{
		public string session_token { get; set; }
		public DateTime? token_expiration_time { get; set; }
		public DateTime? password_expiration_time { get; set; }
	}
}
