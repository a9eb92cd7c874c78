using System.Text.Json.Serialization;

namespace Melreren.Creator.Api.Dtos;

/// <summary>The signed-in account, from /me and inside the auth responses.</summary>
public sealed class UserDto
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("username")] public string Username { get; set; } = "";
}

/// <summary>Register and login answers; the recovery code comes only on register.</summary>
public sealed class AuthTokensDto
{
    [JsonPropertyName("accessToken")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; } = "";
    [JsonPropertyName("recoveryCode")] public string? RecoveryCode { get; set; }
    [JsonPropertyName("user")] public UserDto? User { get; set; }
}

/// <summary>The refresh answer.</summary>
public sealed class TokenPairDto
{
    [JsonPropertyName("accessToken")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refreshToken")] public string RefreshToken { get; set; } = "";
}
