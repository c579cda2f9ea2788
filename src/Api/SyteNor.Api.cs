/*
 * Defines the sign-in result record and LearnApiException, which carries an optional HTTP status,
 * a string code, the message and optional JSON details for a failed call.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SyteNor.Core;

namespace SyteNor.Api;

/// <summary>The outcome of a sign-in: whether a code is needed, the devices
/// at the device limit, and the account's email.</summary>
public sealed record SignInResult(bool NeedsCode, IReadOnlyList<DeviceInfo> DeviceLimit, string Email);

/// <summary>An API failure that can be shown plainly and logged safely.</summary>
public sealed class LearnApiException : Exception
{
    /// <summary>
    /// A null status marks the exception as Offline; any status, even a success code, does not.
    /// </summary>
    public LearnApiException(HttpStatusCode? status, string code, string message, JsonElement? data = null) : base(message)
    {
        Status = status;
        Code = code;
        Details = data;
    }

    public HttpStatusCode? Status { get; }
    public string Code { get; }
    public JsonElement? Details { get; }
    public bool Offline => Status is null;  // transport failure, not a server answer
}
