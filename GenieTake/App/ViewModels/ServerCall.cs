using System;
using System.Net.Http;
using System.Text.Json;

namespace GenieTake.App.ViewModels;

/// <summary>A server call that failed for a reason the user can be shown.</summary>
public sealed class OAuthException(string error, string? description = null) : Exception($"{error}: {description}")
{
    /// <summary>
    /// Holds the code alone; Message reads "error: description", ending in ": " when description is
    /// null.
    /// </summary>
    public string Error { get; } = error;
}

/// <summary>
/// HttpClient timeouts arrive as TaskCanceledException, which derives from
/// OperationCanceledException, so they match too.
/// </summary>
public static class ServerCall
{
    /// <summary>The reasons a request to the server fails that are worth showing the user.</summary>
    public static bool Failed(Exception e) =>
        e is HttpRequestException or OAuthException or OperationCanceledException or JsonException;
}
