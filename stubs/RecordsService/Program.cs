// Stand-in for the records web service, for trying the Checksum Tool and the Web Service Toolbox.
// It serves the calls the two windows make under /APEX/Service/APEXPublicServer.svc: users and
// their passwords come from appsettings.json, payloads are files in its data folder, and tokens,
// checksums, lock states and transactions are kept in memory.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Xml;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(options =>
{
    options.SerializerOptions.PropertyNamingPolicy = null;
    options.SerializerOptions.DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull;
});
var app = builder.Build();

var passwords = app.Configuration.GetSection("Users").GetChildren().ToDictionary(user => user.Key, user => user.Value ?? "");
var salts = passwords.ToDictionary(user => user.Key, _ => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)));
var dataFolder = Path.Combine(app.Environment.ContentRootPath, app.Configuration["DataFolder"] ?? "data");
string[] repositories = ["requests", "responses"];
string[] statuses = ["Received", "Finalized"];
const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
foreach (var repository in repositories)
    Directory.CreateDirectory(Path.Combine(dataFolder, repository));

var tokens = new ConcurrentDictionary<string, string>();                 // access token -> user name
var checksums = new ConcurrentDictionary<string, string>();              // checksum key -> checksum
var lockStatuses = new ConcurrentDictionary<string, string>();           // payload path -> Locked / Unlocked
var transactions = new ConcurrentDictionary<string, Transaction>();      // transaction id -> transaction

string? UserOf(HttpRequest request) => tokens.GetValueOrDefault(request.Headers["access_token"].ToString());

string? PayloadPath(string repository, string fileName)
{
    var folder = Path.Combine(dataFolder, repository);
    return repositories.Contains(repository) && Directory.GetFiles(folder).Select(Path.GetFileName).Contains(fileName)
        ? Path.Combine(folder, fileName) : null;
}

StatusChange StatusChangeAt(int index) => new((index + 1).ToString(), statuses[index], DateTime.Now.ToString(TimeFormat));

var service = app.MapGroup("/APEX/Service/APEXPublicServer.svc");
var secured = service.MapGroup("").AddEndpointFilter(async (context, next) =>
    UserOf(context.HttpContext.Request) is null ? Error(401, "Missing or unknown access_token.") : await next(context));

service.MapGet("/user/{user_name}/salt", (string user_name) =>
    salts.TryGetValue(user_name, out var salt) ? Results.Json(new { salt }) : Error(404, "Unknown user " + user_name + "."));

service.MapPost("/user/login", async (HttpRequest request) =>
{
    var body = await ReadJson(request);
    var userName = body?["user_name"]?.ToString() ?? "";
    if (!passwords.TryGetValue(userName, out var password) || body?["password"]?.ToString() != HashPassword(password + salts[userName]))
        return Error(401, "Invalid user name or password.");
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    tokens[token] = userName;
    return Results.Json(new { access_token = token });
});

secured.MapPost("/StoreChecksum", async (HttpRequest request) =>
{
    var checksum = (await ReadJson(request))?["checksum"]?.ToString();
    if (string.IsNullOrEmpty(checksum))
        return Error(400, "No checksum given.");
    var key = Guid.NewGuid().ToString();
    checksums[key] = checksum;
    return Results.Json(new { checksum_key = key });
});

secured.MapPost("/ValidateChecksum", async (HttpRequest request) =>
{
    var body = await ReadJson(request);
    var valid = checksums.TryGetValue(body?["checksum_key"]?.ToString() ?? "", out var stored) && stored == body?["checksum"]?.ToString();
    return Results.Json(new { is_valid = valid ? "true" : "false" });
});

secured.MapGet("/payloads/{repository}", (string repository) =>
{
    if (!repositories.Contains(repository))
        return Error(404, "Unknown repository " + repository + ".");
    var result = Directory.GetFiles(Path.Combine(dataFolder, repository)).Order().Select(path => new
    {
        created = File.GetCreationTime(path).ToString(TimeFormat),
        file_name = Path.GetFileName(path),
        lock_status = lockStatuses.GetValueOrDefault(path, "Unlocked"),
        modified = File.GetLastWriteTime(path).ToString(TimeFormat),
    });
    return Results.Json(new { result });
});

secured.MapPost("/payloads/{repository}", async (string repository, HttpRequest request) =>
{
    if (!repositories.Contains(repository))
        return Error(404, "Unknown repository " + repository + ".");
    var xml = await new StreamReader(request.Body).ReadToEndAsync();
    var payload = new XmlDocument();
    try
    {
        payload.LoadXml(xml);
    }
    catch (XmlException e)
    {
        return Error(400, "The payload is not XML: " + e.Message);
    }
    var fileName = Guid.NewGuid().ToString("N") + ".xml";
    await File.WriteAllTextAsync(Path.Combine(dataFolder, repository, fileName), xml);
    transactions[fileName] = new Transaction(fileName, UserOf(request)!,
        payload.SelectSingleNode("/REQUEST_GROUP/REQUESTING_PARTY/@_Identifier | /RESPONSE_GROUP/REQUESTING_PARTY/@_Identifier")?.Value ?? "",
        payload.SelectSingleNode("/REQUEST_GROUP/REQUEST/PRIA_REQUEST/RECORDING_TRANSACTION_IDENTIFIER/@_Value"
            + " | /RESPONSE_GROUP/RESPONSE/RESPONSE_DATA/PRIA_RESPONSE/RECORDING_TRANSACTION_IDENTIFIER/@_Value")?.Value ?? "",
        DateTime.Now, [StatusChangeAt(0)]);
    return Results.Json(new { result = fileName });
});

secured.MapPatch("/payloads/{repository}/{file_name}", (string repository, string file_name, string? operation) =>
{
    var path = PayloadPath(repository, file_name);
    if (path is null)
        return Error(404, "Unknown remote file " + repository + "/" + file_name + ".");
    switch (operation)
    {
        case "lock":
        case "unlock":
            lockStatuses[path] = operation == "lock" ? "Locked" : "Unlocked";
            return Results.Json(new { result = lockStatuses[path] });
        case "finalize":
            if (!transactions.TryGetValue(file_name, out var transaction))
                return Error(404, "No transaction " + file_name + ".");
            if (transaction.History.Count == statuses.Length)
                return Error(400, "Transaction " + file_name + " is already " + statuses[^1] + ".");
            transaction.History.Add(StatusChangeAt(transaction.History.Count));
            return Results.Json(new { result = transaction.History[^1].Status });
        default:
            return Error(400, "Unknown operation " + operation + ".");
    }
});

secured.MapGet("/payloads/{repository}/{file_name}", (string repository, string file_name) =>
    PayloadPath(repository, file_name) is { } path
        ? Results.Text(File.ReadAllText(path), "application/xml")
        : Error(404, "Unknown remote file " + repository + "/" + file_name + "."));

secured.MapDelete("/payloads/{repository}/{file_name}", (string repository, string file_name) =>
{
    var path = PayloadPath(repository, file_name);
    if (path is null)
        return Error(404, "Unknown remote file " + repository + "/" + file_name + ".");
    if (lockStatuses.GetValueOrDefault(path) != "Locked")
        return Error(409, "Remote file " + file_name + " is not locked.");
    File.Delete(path);
    lockStatuses.TryRemove(path, out _);
    return Results.Json(new { result = file_name });
});

secured.MapGet("/transaction", (string? submitter_id, string? primary_reference, bool? include_history) =>
{
    var transaction = transactions.Values
        .Where(t => t.SubmitterId == (submitter_id ?? "") && t.PrimaryReference == (primary_reference ?? ""))
        .MaxBy(t => t.Created);
    if (transaction is null)
        return Error(404, "No transaction found for submitter " + submitter_id + " and primary reference " + primary_reference + ".");
    var current = transaction.History[^1];
    return Results.Json(new
    {
        result = new
        {
            TRANSACTION_ID = transaction.Id,
            PRIMARY_REFERENCE = transaction.PrimaryReference,
            SECONDARY_REFERENCE = "",
            COUNTY_NAME = "",
            SUBMITTER_ID = transaction.SubmitterId,
            AGENT_ID = "",
            CREATOR_USER_NAME = transaction.CreatorUserName,
            CREATED = transaction.History[0].Timestamp,
            LAST_MODIFIED = current.Timestamp,
            TRANSACTION_STATUS_ID = current.Id,
            TRANSACTION_STATUS = current.Status,
            TRANSACTION_STATUS_HISTORY = include_history == true
                ? transaction.History.Select(s => new { TRANSACTION_STATUS_ID = s.Id, TRANSACTION_STATUS = s.Status, TIMESTAMP = s.Timestamp })
                : null,
        }
    });
});

app.Run();

static IResult Error(int statusCode, string message) =>
    Results.Json(new { Exception = new { Message = message } }, statusCode: statusCode);

static async Task<JsonObject?> ReadJson(HttpRequest request)
{
    try
    {
        return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject;
    }
    catch (System.Text.Json.JsonException)
    {
        return null;
    }
}

static string HashPassword(string passwordSalted) =>
    Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(passwordSalted)));

record Transaction(string Id, string CreatorUserName, string SubmitterId, string PrimaryReference, DateTime Created, List<StatusChange> History);

record StatusChange(string Id, string Status, string Timestamp);
