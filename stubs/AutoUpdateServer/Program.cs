// Stand-in server for the two services the client calls, which can't be had here: the identity
// service (OAuth2 client credentials, POST connect/token) and the AutoUpdate web service
// (active notifications and their dismissal). Tokens and dismissals are kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
var config = app.Configuration;

var notifications = JsonSerializer.Deserialize<List<Notification>>(
    File.ReadAllText(Path.Combine(AppContext.BaseDirectory, config["NotificationsFile"]!)))!;
var tokens = new ConcurrentDictionary<string, DateTime>();
var dismissals = new List<Dismissal>();

bool Authorized(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tokens.TryGetValue(header.Substring(7), out var expiry) && expiry > DateTime.UtcNow;
}

bool DismissedRecently(int notificationId, string licenseUniqueId)
{
    var since = DateTime.UtcNow.AddDays(-config.GetValue<int>("DismissalPeriodDays"));
    return dismissals.Any(d => d.NotificationId == notificationId && d.LicenseUniqueId == licenseUniqueId && d.DismissedDateTime > since);
}

app.MapPost("/connect/token", async (HttpRequest request) =>
{
    // Client credentials are read only from the form body; OAuth2 token endpoints also take them
    // in an HTTP Basic Authorization header, which this stub ignores, so such a request gets
    // invalid_client here.
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials")
        return Results.BadRequest(new Dictionary<string, string> { ["error"] = "unsupported_grant_type" });

    // IdentityModel's TokenClient sends the client id and secret in the form body.
    if (form["client_id"] != config["ClientId"] || form["client_secret"] != config["ClientSecret"])
        return Results.BadRequest(new Dictionary<string, string> { ["error"] = "invalid_client" });

    var lifetime = config.GetValue<int>("TokenLifetimeSeconds");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = DateTime.UtcNow.AddSeconds(lifetime);
    return Results.Json(new Dictionary<string, object> { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = lifetime });
});

app.MapGet("/api/notifications/{applicationCode}/{applicationVersionNumber}/{licenseUniqueId}/{username}",
    (HttpRequest request, string applicationCode, string applicationVersionNumber, string licenseUniqueId, string username) =>
{
    if (!Authorized(request))
        return Results.Unauthorized();

    var now = DateTime.UtcNow;
    lock (dismissals)
    {
        var active = notifications.Where(n => n.ApplicationCode == applicationCode
                && (string.IsNullOrEmpty(n.ApplicationVersionNumber) || n.ApplicationVersionNumber == applicationVersionNumber)
                && n.StartDateTime <= now && (n.EndDateTime == null || n.EndDateTime > now)
                && !DismissedRecently(n.NotificationId, licenseUniqueId))
            .Select(n => new { n.NotificationId, n.Title, n.Message })
            .ToList();
        return Results.Ok(new { Notifications = active });
    }
});

app.MapPost("/api/notifications/dismiss/{notificationId:int}/{licenseUniqueId}/{username}",
    (HttpRequest request, int notificationId, string licenseUniqueId, string username) =>
{
    if (!Authorized(request))
        return Results.Unauthorized();

    lock (dismissals)
    {
        if (notifications.All(n => n.NotificationId != notificationId) || DismissedRecently(notificationId, licenseUniqueId))
            return Results.NotFound();

        var dismissal = new Dismissal(notificationId, licenseUniqueId, username, DateTime.UtcNow);
        dismissals.Add(dismissal);
        return Results.Ok(new { dismissal.NotificationId, dismissal.DismissedDateTime });
    }
});

app.Run();

record Notification(int NotificationId, string ApplicationCode, string? ApplicationVersionNumber, string Title, string Message, DateTime StartDateTime, DateTime? EndDateTime);

record Dismissal(int NotificationId, string LicenseUniqueId, string Username, DateTime DismissedDateTime);
