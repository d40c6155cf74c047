/*
 * Part of the Graph stand-in: the directory, the mailboxes and their folders, messages, categories
 * and contacts, kept in memory as Graph's JSON, and the rules that Graph applies to them. Callers
 * lock the store around each use.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

class Store
{
    /// <summary>
    /// Fields that Graph leaves out of a message unless they are expanded.
    /// </summary>
    private static readonly string[] Hidden = { "attachments", "singleValueExtendedProperties" };

    public readonly List<JsonObject> Apps;
    public readonly List<JsonObject> Users;
    public readonly List<Mailbox> Mailboxes = new();
    public readonly ConcurrentDictionary<string, bool> Tokens = new();
    public readonly Dictionary<string, Upload> Uploads = new();
    public readonly List<JsonObject> Subscriptions = new();

    public Store(string seed)
    {
        var root = JsonNode.Parse(seed);
        Apps = root["apps"].AsArray().Select(a => a.AsObject()).ToList();
        Users = root["users"].AsArray().Select(u => u.AsObject()).ToList();
        foreach (var user in Users)
        {
            var contacts = user["contacts"]?.AsArray().Select(c => (JsonObject)c.DeepClone()).ToList() ?? new();
            user.Remove("contacts");
            // Only a user with a mail address has a mailbox.
            if (user["mail"] != null)
                Mailboxes.Add(new Mailbox(user, contacts));
        }
    }

    public static string NewId() => Guid.NewGuid().ToString("N");

    public static string Now() => DateTimeOffset.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");

    public static IResult Error(int status, string code, string message) =>
        Results.Json(new { error = new { code, message } }, statusCode: status);

    public static IResult NotFound(string what) =>
        Error(404, "ErrorItemNotFound", $"The specified {what} was not found in the store.");

    public static async Task<JsonObject> Read(HttpRequest request)
    {
        var text = await new StreamReader(request.Body).ReadToEndAsync();
        // The SDK names action parameters "Message", "AttachmentItem", so names are matched
        // case-insensitively.
        return string.IsNullOrWhiteSpace(text) ? new JsonObject()
            : JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true }).AsObject();
    }

    public Mailbox Find(string user) =>
        Mailboxes.FirstOrDefault(m => new[] { "id", "mail", "userPrincipalName" }
            .Any(key => string.Equals((string)m.User[key], user, StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Runs one request on a mailbox under the store's lock.
    /// </summary>
    public IResult Run(string user, Func<Mailbox, IResult> action)
    {
        lock (this)
        {
            try
            {
                var mailbox = Find(user);
                return mailbox == null ? Error(404, "ErrorInvalidUser", $"The requested user '{user}' is invalid.") : action(mailbox);
            }
            catch (FormatException ex)
            {
                return Error(400, "BadRequest", ex.Message);
            }
        }
    }

    /// <summary>
    /// One page of items under "value", after $filter, $skip and $top (all by default), each
    /// rendered with $select and $expand, and an @odata.nextLink carrying $skip while more remain.
    /// </summary>
    public static IResult List(IEnumerable<JsonObject> items, HttpRequest request)
    {
        var query = request.Query;
        if (!string.IsNullOrEmpty(query["$filter"]))
        {
            var test = Filter.Parse(query["$filter"]);
            items = items.Where(item => test(item));
        }
        var all = items.ToList();
        var skip = int.TryParse(query["$skip"], out var s) ? s : 0;
        var top = int.TryParse(query["$top"], out var t) ? t : all.Count;
        var page = new JsonObject { ["value"] = new JsonArray(all.Skip(skip).Take(top).Select(i => (JsonNode)Render(i, query)).ToArray()) };
        if (skip + top < all.Count)
            page["@odata.nextLink"] = $"{request.Scheme}://{request.Host}{request.Path}" + QueryString.Create(query
                .Where(q => q.Key != "$skip").Select(q => KeyValuePair.Create(q.Key, q.Value.ToString()))
                .Append(KeyValuePair.Create("$skip", (skip + top).ToString())));
        return Results.Json(page);
    }

    /// <summary>
    /// A copy of the item with only the id and the $select fields (all when there is no $select),
    /// without the hidden collections but the one named by $expand, filtered by its own $filter.
    /// </summary>
    public static JsonObject Render(JsonObject item, IQueryCollection query)
    {
        var select = query["$select"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var output = new JsonObject();
        foreach (var (key, value) in item)
            if (!Hidden.Contains(key) && (select.Length == 0 || key == "id" || select.Contains(key, StringComparer.OrdinalIgnoreCase)))
                output[key] = value?.DeepClone();
        var expand = Regex.Match(query["$expand"].ToString(), @"^(\w+)(?:\(\$filter=(.*)\))?$");
        if (expand.Success)
        {
            var test = expand.Groups[2].Success ? Filter.Parse(expand.Groups[2].Value) : (_ => true);
            var collection = item[expand.Groups[1].Value] as JsonArray ?? new JsonArray();
            output[expand.Groups[1].Value] = new JsonArray(collection.Where(test).Select(n => n.DeepClone()).ToArray());
        }
        return output;
    }
}

/// <summary>
/// A large attachment being uploaded in slices to Location, the message's attachments.
/// </summary>
class Upload
{
    public JsonObject Message;
    public string Name;
    public string Location;
    public byte[] Data;
    public int Next;
}

class Mailbox
{
    private static readonly Dictionary<string, string> WellKnownNames = new()
    {
        ["inbox"] = "Inbox", ["drafts"] = "Drafts", ["sentitems"] = "Sent Items", ["deleteditems"] = "Deleted Items"
    };

    public readonly JsonObject User;
    public readonly string RootId = Store.NewId();
    public readonly Dictionary<string, string> WellKnown = new();
    public readonly List<JsonObject> Folders = new();
    public readonly List<JsonObject> Messages = new();
    public readonly List<JsonObject> Categories = new();
    public readonly List<JsonObject> Contacts;

    public Mailbox(JsonObject user, List<JsonObject> contacts)
    {
        User = user;
        Contacts = contacts;
        foreach (var contact in contacts)
            contact["id"] = Store.NewId();
        foreach (var (name, displayName) in WellKnownNames)
            WellKnown[name] = AddFolder(displayName, false)["id"].ToString();
    }

    /// <summary>
    /// A well-known name (inbox, drafts, sentitems, deleteditems) stands for its folder's id.
    /// </summary>
    public JsonObject Folder(string idOrName)
    {
        var id = WellKnown.GetValueOrDefault(idOrName.ToLowerInvariant(), idOrName);
        return Folders.FirstOrDefault(f => (string)f["id"] == id);
    }

    public JsonObject Message(string id) => Messages.FirstOrDefault(m => (string)m["id"] == id);

    public IEnumerable<JsonObject> InFolder(JsonObject folder) => Messages.Where(m => (string)m["parentFolderId"] == (string)folder["id"]);

    public JsonObject Address() =>
        new JsonObject { ["emailAddress"] = new JsonObject { ["name"] = User["displayName"]?.DeepClone(), ["address"] = User["mail"]?.DeepClone() } };

    public JsonObject AddFolder(string displayName, bool isHidden)
    {
        var folder = new JsonObject { ["id"] = Store.NewId(), ["displayName"] = displayName, ["parentFolderId"] = RootId, ["isHidden"] = isHidden };
        Folders.Add(folder);
        return folder;
    }

    /// <summary>
    /// The folder as Graph lists it, with its counts taken from the messages.
    /// </summary>
    public JsonObject RenderFolder(JsonObject folder)
    {
        var output = (JsonObject)folder.DeepClone();
        output["totalItemCount"] = InFolder(folder).Count();
        output["unreadItemCount"] = InFolder(folder).Count(m => (bool?)m["isRead"] != true);
        return output;
    }

    /// <summary>
    /// A new draft in Drafts made from the given fields.
    /// </summary>
    public JsonObject AddDraft(JsonObject fields)
    {
        var now = Store.Now();
        var message = new JsonObject
        {
            ["id"] = Store.NewId(),
            ["createdDateTime"] = now,
            ["isDraft"] = true,
            ["isRead"] = true,
            ["hasAttachments"] = false,
            ["parentFolderId"] = WellKnown["drafts"],
            ["conversationId"] = Store.NewId()
        };
        Messages.Add(message);
        return Update(message, fields);
    }

    /// <summary>
    /// Sets the given fields on the message; given attachments are added to its own.
    /// </summary>
    public static JsonObject Update(JsonObject message, JsonObject fields)
    {
        foreach (var (key, value) in fields)
        {
            if (key == "attachments")
                foreach (var attachment in value?.AsArray() ?? new JsonArray())
                    AddAttachment(message, (JsonObject)attachment.DeepClone());
            else
                message[key] = value?.DeepClone();
        }
        var body = (string)message["body"]?["content"] ?? "";
        message["bodyPreview"] = body.Length > 255 ? body[..255] : body;
        message["lastModifiedDateTime"] = Store.Now();
        return message;
    }

    public static JsonObject AddAttachment(JsonObject message, JsonObject attachment)
    {
        attachment["id"] = Store.NewId();
        attachment["size"] = Convert.FromBase64String((string)attachment["contentBytes"] ?? "").Length;
        attachment["isInline"] ??= false;
        attachment["lastModifiedDateTime"] = Store.Now();
        if (message["attachments"] is not JsonArray attachments)
            message["attachments"] = attachments = new JsonArray();
        attachments.Add(attachment);
        message["hasAttachments"] = true;
        return attachment;
    }

    /// <summary>
    /// A reply, reply-all or forward draft of the original, addressed as Graph does; the given
    /// message's non-empty fields take precedence.
    /// </summary>
    public JsonObject AddResponse(JsonObject original, string action, JsonObject body)
    {
        var self = (string)User["mail"];
        JsonArray Others(string key) => new JsonArray((original[key] as JsonArray ?? new JsonArray())
            .Where(r => !string.Equals((string)r["emailAddress"]?["address"], self, StringComparison.OrdinalIgnoreCase))
            .Select(r => r.DeepClone()).ToArray());

        var to = action == "createForward" ? body["toRecipients"]?.DeepClone() as JsonArray ?? new JsonArray() : new JsonArray(original["from"]?.DeepClone());
        if (action == "createReplyAll")
            foreach (var recipient in Others("toRecipients"))
                to.Add(recipient.DeepClone());
        var fields = new JsonObject
        {
            ["subject"] = (action == "createForward" ? "FW: " : "RE: ") + (string)original["subject"],
            ["toRecipients"] = to,
            ["ccRecipients"] = action == "createReplyAll" ? Others("ccRecipients") : new JsonArray()
        };
        foreach (var (key, value) in body["message"] as JsonObject ?? new JsonObject())
            if (value != null && value is not JsonArray { Count: 0 } && value.ToString() != "")
                fields[key] = value.DeepClone();
        var draft = AddDraft(fields);
        draft["conversationId"] = original["conversationId"]?.DeepClone();
        return draft;
    }

    /// <summary>
    /// Sends a draft: it moves to Sent Items, and an unread copy lands in the Inbox of each
    /// recipient that has a mailbox here. Returns false for a message that is not a draft.
    /// </summary>
    public bool Send(JsonObject message, Store store)
    {
        if ((bool?)message["isDraft"] != true)
            return false;
        var now = Store.Now();
        message["isDraft"] = false;
        message["sentDateTime"] = now;
        message["receivedDateTime"] = now;
        message["from"] ??= Address();
        message["sender"] = message["from"].DeepClone();
        message["parentFolderId"] = WellKnown["sentitems"];
        var recipients = new[] { "toRecipients", "ccRecipients", "bccRecipients" }
            .SelectMany(key => message[key] as JsonArray ?? new JsonArray())
            .Select(r => store.Find((string)r["emailAddress"]?["address"]))
            .Where(m => m != null).Distinct();
        foreach (var mailbox in recipients)
        {
            var copy = (JsonObject)message.DeepClone();
            copy["id"] = Store.NewId();
            copy["isRead"] = false;
            copy["parentFolderId"] = mailbox.WellKnown["inbox"];
            copy.Remove("bccRecipients");
            foreach (var attachment in copy["attachments"] as JsonArray ?? new JsonArray())
                attachment["id"] = Store.NewId();
            mailbox.Messages.Add(copy);
        }
        return true;
    }
}
