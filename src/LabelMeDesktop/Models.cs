/*
 * Result records for registration, store-ticket and store-link calls, plus classes that map
 * annotation JSON through System.Text.Json property names. Each record's Success and Failure
 * factories keep its fields consistent, so callers can branch on Succeeded first.
 */
using System.Text.Json.Serialization;

namespace LabelMeDesktop;

public sealed record RegistrationOutcome(bool Succeeded, bool LicenseActive, string Message)
{
    public static RegistrationOutcome Success(bool active, string message) => new(true, active, message);
    /// <summary>
    /// Failure always sets LicenseActive to false.
    /// </summary>
    public static RegistrationOutcome Failure(string message) => new(false, false, message);
}

public sealed record StoreServiceTicketOutcome(bool Succeeded, string Message, string ServiceTicket, string PublisherUserId)
{
    public static StoreServiceTicketOutcome Success(string ticket, string userId) => new(true, "", ticket, userId);
    /// <summary>
    /// Failure leaves the ticket and user id empty and Success leaves Message empty, so Succeeded
    /// decides which fields hold data.
    /// </summary>
    public static StoreServiceTicketOutcome Failure(string message) => new(false, message, "", "");
}

public sealed record StoreLinkOutcome(bool Succeeded, string Message)
{
    public static StoreLinkOutcome Success(string message) => new(true, message);
    public static StoreLinkOutcome Failure(string message) => new(false, message);
}

public sealed class LabelMeDocument
{
    /// <summary>
    /// Initializers supply defaults when a property is absent from the JSON and for newly built
    /// documents, such as version 5.0.0 and empty flags and shapes.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "5.0.0";
    [JsonPropertyName("flags")] public Dictionary<string, object> Flags { get; set; } = [];
    [JsonPropertyName("shapes")] public List<LabelMeShape> Shapes { get; set; } = [];
    [JsonPropertyName("imagePath")] public string? ImagePath { get; set; }
    [JsonPropertyName("imageData")] public string? ImageData { get; set; }
    [JsonPropertyName("imageHeight")] public int ImageHeight { get; set; }
    [JsonPropertyName("imageWidth")] public int ImageWidth { get; set; }
}

public sealed class LabelMeShape
{
    [JsonPropertyName("label")] public string Label { get; set; } = "object";
    [JsonPropertyName("points")] public List<List<double>> Points { get; set; } = [];
    [JsonPropertyName("group_id")] public int? GroupId { get; set; }
    [JsonPropertyName("description")] public string? Description { get; set; }
    [JsonPropertyName("shape_type")] public string ShapeType { get; set; } = "rectangle";
    [JsonPropertyName("flags")] public Dictionary<string, object> Flags { get; set; } = [];
    /// <summary>
    /// Values typed as object, here and in the Flags dictionaries, deserialize as JsonElement
    /// rather than concrete types.
    /// </summary>
    [JsonPropertyName("mask")] public object? Mask { get; set; }
}
