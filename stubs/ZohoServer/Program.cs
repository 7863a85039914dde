// Stand-in for the Zoho CRM and accounts servers, which can't be had here: the getRecords JSON API
// and auth token creation, over the token, users and records of zoho-data.json.
// stubs/run-with-zoho builds and starts it on 127.0.0.1:443 with a certificate of its own.
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "zoho-data.json")));
var authToken = (string)data["authtoken"];

var app = WebApplication.CreateBuilder(args).Build();

// Records fromIndex to toIndex (1-based, inclusive) of a module, each as FL pairs of field name
// and value; a lone record stands as the row itself, not as an array of one.
app.MapGet("/crm/private/json/{module}/getRecords", (string module, string authtoken, int fromIndex, int toIndex) =>
{
    var records = data["modules"][module]?.AsArray();
    if (records == null) return Results.NotFound();
    var uri = $"/crm/private/json/{module}/getRecords";
    if (authtoken != authToken)
        return Results.Json(new JsonObject { ["response"] = new JsonObject { ["error"] = new JsonObject { ["code"] = "4834", ["message"] = "Invalid Ticket Id" }, ["uri"] = uri } });

    var rows = new JsonArray();
    for (var index = Math.Max(fromIndex, 1); index <= Math.Min(toIndex, records.Count); index++)
    {
        var fields = new JsonArray();
        foreach (var field in records[index - 1].AsObject())
            fields.Add(new JsonObject { ["val"] = field.Key, ["content"] = field.Value.DeepClone() });
        rows.Add(new JsonObject { ["no"] = index.ToString(), ["FL"] = fields });
    }
    if (rows.Count == 0)
        return Results.Json(new JsonObject { ["response"] = new JsonObject { ["nodata"] = new JsonObject { ["code"] = "4422", ["message"] = "There is no data to show" }, ["uri"] = uri } });

    JsonNode row = rows.Count == 1 ? rows[0].DeepClone() : rows;
    return Results.Json(new JsonObject { ["response"] = new JsonObject { ["result"] = new JsonObject { [module] = new JsonObject { ["row"] = row } }, ["uri"] = uri } });
});

// A new auth token for a known e-mail address and its password, as plain KEY=VALUE lines.
app.MapPost("/apiauthtoken/nb/create", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var user = data["users"].AsArray().FirstOrDefault(u => string.Equals((string)u["email"], form["EMAIL_ID"], StringComparison.OrdinalIgnoreCase));
    var answer = user == null ? "CAUSE=NO_SUCH_USER\nRESULT=FALSE"
        : (string)user["password"] != form["PASSWORD"] ? "CAUSE=INVALID_PASSWORD\nRESULT=FALSE"
        : $"AUTHTOKEN={authToken}\nRESULT=TRUE";
    return Results.Text($"#\n{answer}\n");
});

app.Run();
