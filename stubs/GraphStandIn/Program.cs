/*
 * Stand-in for Microsoft Graph v1.0 and the Microsoft identity platform's token endpoint, which
 * these machines cannot reach. It answers, in Graph's JSON, the requests that Microsoft.Graph 3.7.0
 * sends for OfficeEmailClient's operations, for the tests, the README's example and anyone trying
 * the library here. Mailboxes live in memory, seeded at start from seed.json beside this file;
 * stubs/graph-standin.sh makes its certificate and starts it.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

var app = WebApplication.CreateBuilder(args).Build();
var store = new Store(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
var validator = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };

// Graph refuses a request without a token that the token endpoint issued.
app.Use(async (context, next) =>
{
    var authorization = context.Request.Headers.Authorization.ToString();
    if (context.Request.Path.StartsWithSegments("/v1.0") &&
        !(authorization.StartsWith("Bearer ") && store.Tokens.ContainsKey(authorization[7..])))
        await Store.Error(401, "InvalidAuthenticationToken", "Access token is empty or not valid.").ExecuteAsync(context);
    else
        await next(context);
});

// Client credentials: a registered app of the tenant gets a bearer token.
app.MapPost("/{tenant}/oauth2/v2.0/token", async (string tenant, HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    if (form["grant_type"] != "client_credentials")
        return Results.Json(new { error = "unsupported_grant_type", error_description = "Only client_credentials is served." }, statusCode: 400);
    if (!store.Apps.Any(a => (string)a["tenantId"] == tenant && (string)a["clientId"] == form["client_id"] && (string)a["clientSecret"] == form["client_secret"]))
        return Results.Json(new { error = "invalid_client", error_description = "The client id or secret is not valid for this tenant." }, statusCode: 401);
    // The token is a random id, not a signed JWT like the identity platform's tokens. It never
    // expires here, although expires_in is reported. The scope form field is not checked, though
    // the real endpoint requires it for client credentials.
    var token = Store.NewId();
    store.Tokens[token] = true;
    return Results.Json(new { token_type = "Bearer", expires_in = 3600, ext_expires_in = 3600, access_token = token });
});

app.MapGet("/v1.0/users", (HttpRequest request) =>
{
    lock (store)
        return Store.List(store.Users, request);
});

app.MapGet("/v1.0/subscriptions", (HttpRequest request) =>
{
    lock (store)
        return Store.List(store.Subscriptions, request);
});

// Graph checks the resource, a folder's messages, which under an app-only token must name the
// user, and notificationUrl, by POSTing a validationToken to it and wanting it back within 10 s.
app.MapPost("/v1.0/subscriptions", async (HttpRequest request) =>
{
    var subscription = await Store.Read(request);
    var path = (string)subscription["resource"] ?? "";
    var resource = Regex.Match(path, @"^users/([^/]+)/mailFolders\('([^']+)'\)/messages$");
    if (!resource.Success)
        return Store.Error(400, "ExtensionError", path.StartsWith("me/")
            ? "Operation: Create; Exception: [Status Code: BadRequest; Reason: /me request is only valid with delegated authentication flow.]"
            : "Operation: Create; Exception: [Status Code: BadRequest; Reason: The resource is not a user's mail folder messages.]");
    var missing = store.Run(resource.Groups[1].Value, mailbox => mailbox.Folder(resource.Groups[2].Value) == null ? Store.NotFound("folder") : null);
    if (missing != null)
        return missing;
    var token = Store.NewId();
    var url = (string)subscription["notificationUrl"];
    try
    {
        var response = await validator.PostAsync($"{url}{(url.Contains('?') ? '&' : '?')}validationToken={token}", null);
        if (!response.IsSuccessStatusCode || await response.Content.ReadAsStringAsync() != token)
            throw new InvalidOperationException();
    }
    catch (Exception)
    {
        return Store.Error(400, "InvalidRequest", "Subscription validation request failed. Notification endpoint must respond with 200 OK to validation request.");
    }
    // The subscription is stored as sent, with no check of changeType or expirationDateTime, and
    // no change notification is ever posted. Graph requires both fields and notifies on changes.
    subscription["id"] = Store.NewId();
    lock (store)
        store.Subscriptions.Add(subscription);
    return Results.Json(subscription, statusCode: 201);
});

var mailboxes = app.MapGroup("/v1.0/users/{user}");

mailboxes.MapGet("/contacts", (string user, HttpRequest request) => store.Run(user, mailbox => Store.List(mailbox.Contacts, request)));

mailboxes.MapGet("/messages", (string user, HttpRequest request) => store.Run(user, mailbox => Store.List(mailbox.Messages, request)));

mailboxes.MapGet("/mailFolders/{folder}/messages", (string user, string folder, HttpRequest request) => store.Run(user, mailbox =>
    mailbox.Folder(folder) is { } found ? Store.List(mailbox.InFolder(found), request) : Store.NotFound("folder")));

mailboxes.MapPost("/messages", async (string user, HttpRequest request) =>
{
    var fields = await Store.Read(request);
    return store.Run(user, mailbox => Results.Json(Store.Render(mailbox.AddDraft(fields), request.Query), statusCode: 201));
});

mailboxes.MapGet("/messages/{id}", (string user, string id, HttpRequest request) => store.Run(user, mailbox =>
    mailbox.Message(id) is { } message ? Results.Json(Store.Render(message, request.Query)) : Store.NotFound("message")));

mailboxes.MapPatch("/messages/{id}", async (string user, string id, HttpRequest request) =>
{
    var fields = await Store.Read(request);
    return store.Run(user, mailbox =>
        mailbox.Message(id) is { } message ? Results.Json(Store.Render(Mailbox.Update(message, fields), request.Query)) : Store.NotFound("message"));
});

// Actions: send, createReply, createReplyAll, createForward; the SDK may prefix them with
// "microsoft.graph.".
mailboxes.MapPost("/messages/{id}/{action}", async (string user, string id, string action, HttpRequest request) =>
{
    var body = await Store.Read(request);
    action = action.Replace("microsoft.graph.", "");
    return store.Run(user, mailbox =>
    {
        if (mailbox.Message(id) is not { } message)
            return Store.NotFound("message");
        if (action == "send")
            return mailbox.Send(message, store) ? Results.Accepted() : Store.Error(400, "ErrorInvalidOperation", "Only a draft can be sent.");
        if (action is "createReply" or "createReplyAll" or "createForward")
            return Results.Json(Store.Render(mailbox.AddResponse(message, action, body), request.Query), statusCode: 201);
        return Store.Error(400, "BadRequest", $"Unknown action '{action}'.");
    });
});

mailboxes.MapGet("/messages/{id}/attachments/{attachmentId}", (string user, string id, string attachmentId) => store.Run(user, mailbox =>
    (mailbox.Message(id)?["attachments"] as JsonArray)?.FirstOrDefault(a => (string)a["id"] == attachmentId) is JsonObject attachment
        ? Results.Json(attachment) : Store.NotFound("attachment")));

mailboxes.MapPost("/messages/{id}/attachments/{action}", async (string user, string id, string action, HttpRequest request) =>
{
    var item = (await Store.Read(request))["attachmentItem"];
    return store.Run(user, mailbox =>
    {
        if (action.Replace("microsoft.graph.", "") != "createUploadSession" || item == null)
            return Store.Error(400, "BadRequest", "An attachmentItem for createUploadSession is expected.");
        if (mailbox.Message(id) is not { } message)
            return Store.NotFound("message");
        var token = Store.NewId();
        var location = $"{request.Scheme}://{request.Host}/v1.0/users/{user}/messages/{id}/attachments/";
        store.Uploads[token] = new Upload { Message = message, Name = (string)item["name"], Location = location, Data = new byte[(int)item["size"]] };
        return Results.Json(new
        {
            uploadUrl = $"{request.Scheme}://{request.Host}/upload/{token}",
            expirationDateTime = DateTimeOffset.UtcNow.AddHours(1),
            nextExpectedRanges = new[] { "0-" }
        }, statusCode: 201);
    });
});

// The upload URL carries its own credential, as Graph's does: the slices come without a token.
app.MapPut("/upload/{token}", async (string token, HttpRequest request) =>
{
    var range = Regex.Match(request.Headers.ContentRange.ToString(), @"^bytes (\d+)-(\d+)/(\d+)$");
    using var slice = new MemoryStream();
    await request.Body.CopyToAsync(slice);
    lock (store)
    {
        if (!store.Uploads.TryGetValue(token, out var upload))
            return Store.NotFound("upload session");
        if (!range.Success || int.Parse(range.Groups[1].Value) != upload.Next || upload.Next + slice.Length > upload.Data.Length)
            return Store.Error(416, "InvalidRange", $"The next expected range starts at {upload.Next}.");
        slice.ToArray().CopyTo(upload.Data, upload.Next);
        upload.Next += (int)slice.Length;
        if (upload.Next < upload.Data.Length)
            return Results.Json(new { expirationDateTime = DateTimeOffset.UtcNow.AddHours(1), nextExpectedRanges = new[] { $"{upload.Next}-" } });
        store.Uploads.Remove(token);
        var attachment = Mailbox.AddAttachment(upload.Message, new JsonObject
        {
            ["@odata.type"] = "#microsoft.graph.fileAttachment",
            ["name"] = upload.Name,
            ["contentType"] = "application/octet-stream",
            ["contentBytes"] = Convert.ToBase64String(upload.Data)
        });
        return Results.Created(upload.Location + attachment["id"], null);
    }
});

mailboxes.MapGet("/mailFolders", (string user, HttpRequest request) => store.Run(user, mailbox =>
{
    var hidden = request.Query["includeHiddenFolders"] == "true";
    // All top-level folders come back in one response here, and paging and $select options are
    // ignored; Graph pages this list and honours them.
    var folders = mailbox.Folders.Where(f => (string)f["parentFolderId"] == mailbox.RootId && (hidden || (bool?)f["isHidden"] != true));
    return Results.Json(new JsonObject { ["value"] = new JsonArray(folders.Select(f => (JsonNode)mailbox.RenderFolder(f)).ToArray()) });
}));

mailboxes.MapPost("/mailFolders", async (string user, HttpRequest request) =>
{
    var fields = await Store.Read(request);
    return store.Run(user, mailbox =>
    {
        var name = (string)fields["displayName"];
        if (mailbox.Folders.Any(f => (string)f["parentFolderId"] == mailbox.RootId && string.Equals((string)f["displayName"], name, StringComparison.OrdinalIgnoreCase)))
            return Store.Error(409, "ErrorFolderExists", "A folder with the specified name already exists.");
        return Results.Json(mailbox.RenderFolder(mailbox.AddFolder(name, (bool?)fields["isHidden"] ?? false)), statusCode: 201);
    });
});

mailboxes.MapPatch("/mailFolders/{folder}", async (string user, string folder, HttpRequest request) =>
{
    var fields = await Store.Read(request);
    return store.Run(user, mailbox =>
    {
        if (mailbox.Folder(folder) is not { } found)
            return Store.NotFound("folder");
        // A body without displayName sets the name to null here, whereas Graph's PATCH leaves an
        // omitted property unchanged.
        found["displayName"] = fields["displayName"]?.DeepClone();
        return Results.Json(mailbox.RenderFolder(found));
    });
});

mailboxes.MapDelete("/mailFolders/{folder}", (string user, string folder) => store.Run(user, mailbox =>
{
    if (mailbox.Folder(folder) is not { } found)
        return Store.NotFound("folder");
    // The folder and its direct messages are removed outright; Graph moves a deleted folder to
    // Deleted Items.
    mailbox.Messages.RemoveAll(m => (string)m["parentFolderId"] == (string)found["id"]);
    mailbox.Folders.Remove(found);
    return Results.NoContent();
}));

mailboxes.MapGet("/outlook/masterCategories", (string user, HttpRequest request) => store.Run(user, mailbox => Store.List(mailbox.Categories, request)));

mailboxes.MapPost("/outlook/masterCategories", async (string user, HttpRequest request) =>
{
    var category = await Store.Read(request);
    return store.Run(user, mailbox =>
    {
        if (mailbox.Categories.Any(c => string.Equals((string)c["displayName"], (string)category["displayName"], StringComparison.OrdinalIgnoreCase)))
            return Store.Error(409, "ErrorDuplicate", "A category with this displayName already exists.");
        category["id"] = Store.NewId();
        mailbox.Categories.Add(category);
        return Results.Json(category, statusCode: 201);
    });
});

app.Run();
