/*
 * Holds a deserialized token reply and works out, from its issue time and lifetime, when the token
 * expires.
 */
using System;
using System.Text.Json.Serialization;
using GardaVia.PacsCmn.GatewayAuthentication.Converters;

namespace GardaVia.PacsCmn.GatewayAuthentication.Apigee;

public class TokenResponse
{
	[JsonPropertyName("access_token")]
	public string AccessToken { get; private set; }

	[JsonPropertyName("token_type")]
	public string TokenType { get; private set; }

	[JsonPropertyName("expires_in")]
	[JsonConverter(typeof(SecondsToTimespanConverter))]
	public TimeSpan ExpiresIn { get; private set; }

	[JsonPropertyName("issued_at")]
	[JsonConverter(typeof(UnixEpochToNullableDateTimeConverter))]
	public DateTime? IssuedAt { get; private set; }

	public TokenResponse(
		string accessToken,
		string tokenType,
		TimeSpan expiresIn,
		DateTime? issuedAt)
	{
		AccessToken = accessToken;
		TokenType = tokenType;
		ExpiresIn = expiresIn;
		IssuedAt = issuedAt;
	}

	/// <summary>
	/// Issue time plus lifetime, so issued at 10:00 with a one-hour ExpiresIn gives 11:00; with no
	/// issue time it falls back to DateTime.MinValue.
	/// </summary>
	public DateTime ExpiresAt => IssuedAt == null ? DateTime.MinValue : IssuedAt.Value.Add(ExpiresIn);

	/// <summary>
	/// Compared with DateTime.UtcNow, so a response without an issue time always reads as expired.
	/// </summary>
	public bool Expired => DateTime.UtcNow > ExpiresAt;
}
