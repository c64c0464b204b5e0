// Stand-in for the bank's REST API (token, initiate, submit and get payment), on this machine.
// Usage: dotnet BankApi.dll <port>. The client credentials are those of db/seed.sql's Utilities rows
// (BANKAPI_CLIENT_ID, BANKAPI_CLIENT_SECRET, BANKAPI_USERNAME, BANKAPI_PASSWORD override them); the
// OTP is 1234. The payer account holds BANKAPI_BALANCE (default 1,000,000): a submit above what is
// left is refused. Tokens, payments and the balance are kept in data/state.json under its folder, so
// a restart forgets nothing; every request is logged to standard output.
using System.Collections.Concurrent;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;

int port = args.Length > 0 ? int.Parse(args[0]) : 18081;
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;
string clientId = Setting("BANKAPI_CLIENT_ID", "elridor-client"), clientSecret = Setting("BANKAPI_CLIENT_SECRET", "elridor-secret");
string user = Setting("BANKAPI_USERNAME", "elridor"), userPassword = Setting("BANKAPI_PASSWORD", "elridor&pass");
const string Otp = "1234";
decimal balance = decimal.Parse(Setting("BANKAPI_BALANCE", "1000000"), System.Globalization.CultureInfo.InvariantCulture);
var tokens = new ConcurrentDictionary<string, DateTime>();
var payments = new ConcurrentDictionary<string, JsonObject>();
string stateFile = Setting("BANKAPI_STATE", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data", "state.json")));
if (File.Exists(stateFile))
{
    var state = JsonNode.Parse(File.ReadAllText(stateFile)).AsObject();
    balance = state["balance"].GetValue<decimal>();
    foreach (var t in state["tokens"].AsObject())
        tokens[t.Key] = t.Value.GetValue<DateTime>();
    foreach (var p in state["payments"].AsObject())
        payments[p.Key] = p.Value.DeepClone().AsObject();
}

void Save()
{
    lock (payments)
    {
        var state = new JsonObject { ["balance"] = balance, ["tokens"] = new JsonObject(), ["payments"] = new JsonObject() };
        foreach (var t in tokens)
            state["tokens"][t.Key] = t.Value;
        foreach (var p in payments)
            lock (p.Value)
                state["payments"][p.Key] = p.Value.DeepClone();
        Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
        File.WriteAllText(stateFile, state.ToJsonString());
    }
}

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://localhost:" + port);
var app = builder.Build();

app.Use(async (context, next) =>
{
    context.Request.EnableBuffering();
    string body = await new StreamReader(context.Request.Body).ReadToEndAsync();
    context.Request.Body.Position = 0;
    await next();
    Console.WriteLine($"{DateTime.Now:O} {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode} {body}");
});

// Replies are written as JSON nodes, so member names stay as they are, and chunked: Mono's
// HttpWebRequest keeps a connection busy after some Content-Length replies that are read but not
// closed, and the service never closes them.
IResult Json(JsonNode node, int status = 200) => Results.Json(node, statusCode: status);

IResult Error(int status, string code, string message) =>
    Json(new JsonObject { ["ErrorCode"] = code, ["ErrorMessage"] = message, ["ResponseMessage"] = message }, status);

bool Authorized(HttpRequest request) =>
    request.Headers["X-IBM-Client-Id"] == clientId
    && request.Headers.Authorization.ToString() is string auth && auth.StartsWith("Bearer ")
    && tokens.TryGetValue(auth.Substring(7), out DateTime expiry) && expiry > DateTime.Now;

// Valid when the IBAN moved to the end, with letters as 10..35, leaves 1 modulo 97.
bool ValidIban(string iban)
{
    if (string.IsNullOrEmpty(iban) || iban.Length < 15 || iban.Length > 34 || !iban.All(char.IsLetterOrDigit))
        return false;
    string moved = (iban.Substring(4) + iban.Substring(0, 4)).ToUpperInvariant();
    return BigInteger.Parse(string.Concat(moved.Select(ch => char.IsDigit(ch) ? ch.ToString() : (ch - 'A' + 10).ToString()))) % 97 == 1;
}

JsonObject History(JsonObject payment, string status)
{
    payment["PaymentStatus"] = status;
    payment["TransactionHistoryList"].AsArray().Add(new JsonObject { ["Status"] = status, ["Date"] = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") });
    return payment;
}

app.MapPost("/oauth2/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    string Field(string name) => form.TryGetValue(name, out var v) ? v.ToString() : null;
    if (Field("client_id") != clientId || Field("client_secret") != clientSecret || Field("username") != user || Field("password") != userPassword)
        return Error(401, "401", "Invalid client or user credentials");
    string token = Guid.NewGuid().ToString("N");
    tokens[token] = DateTime.Now.AddSeconds(3600);
    Save();
    return Json(new JsonObject
    {
        ["token_type"] = "Bearer", ["access_token"] = token, ["expires_in"] = "3600", ["scope"] = Field("scope") ?? "",
        ["refresh_token"] = Guid.NewGuid().ToString("N"), ["consented_on"] = DateTimeOffset.Now.ToUnixTimeSeconds().ToString(), ["refresh_token_expires_in"] = "86400"
    });
});

app.MapPost("/payments", async (HttpRequest request) =>
{
    if (!Authorized(request))
        return Error(401, "401", "Unauthorized");
    JsonObject body;
    try { body = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()).AsObject(); }
    catch (JsonException) { return Error(400, "1000", "Request not parsable"); }
    var beneficiary = body["BeneficiaryDetails"] as JsonObject;
    string iban = beneficiary?["BeneficiaryIBAN"]?.GetValue<string>();
    decimal amount = body["InstructedAmount"]?.GetValue<decimal>() ?? 0;
    string currency = body["InstructedCCY"]?.GetValue<string>();
    if (!ValidIban(iban))
        return Error(400, "1001", "Invalid beneficiary IBAN");
    if (amount <= 0)
        return Error(400, "1002", "Invalid amount");
    if (string.IsNullOrEmpty(currency) || currency.Length != 3)
        return Error(400, "1003", "Invalid currency");
    string id = "PAY" + DateTime.Now.ToString("yyyyMMddHHmmss") + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant();
    var payment = new JsonObject
    {
        ["PaymentId"] = id, ["PaymentIBAN"] = body["PaymentIBAN"]?.GetValue<string>(), ["ContactPhoneNumber"] = body["ContactPhoneNumber"]?.GetValue<string>(),
        ["TotalAmount"] = amount, ["TotalAmountCCY"] = currency, ["ExchangeRate"] = null, ["ExpiryDate"] = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd"),
        ["ResponseMessage"] = "Payment initiated", ["BeneficiaryDetails"] = beneficiary.DeepClone(),
        ["TransactionDetails"] = new JsonObject { ["EndToEndId"] = body["EndToEndId"]?.DeepClone(), ["InstrId"] = body["InstrId"]?.DeepClone(), ["DetailsofPayment"] = body["DetailsofPayment"]?.DeepClone(), ["ValueDate"] = body["ValueDate"]?.DeepClone() },
        ["Charges"] = new JsonObject { ["ChargingOption"] = body["ChargingOption"]?.DeepClone(), ["Amount"] = 0 },
        ["Authorization"] = new JsonObject { ["Method"] = "OTP" }, ["TransactionHistoryList"] = new JsonArray()
    };
    payments[id] = History(payment, "PENDING AUTHORISATION");
    Save();
    return Json(payment.DeepClone());
});

app.MapPost("/payments/{id}/submit", async (HttpRequest request, string id) =>
{
    if (!Authorized(request))
        return Error(401, "401", "Unauthorized");
    if (!payments.TryGetValue(id, out JsonObject payment))
        return Error(404, "1004", "Unknown payment");
    string otp = null;
    try { otp = JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync())?["OTP"]?.GetValue<string>(); } catch (JsonException) { }
    if (otp != Otp)
        return Error(400, "1005", "Invalid OTP");
    lock (payment)
    {
        if (payment["PaymentStatus"].GetValue<string>() != "PENDING AUTHORISATION")
            return Error(409, "1006", "Payment already submitted");
        decimal amount = payment["TotalAmount"].GetValue<decimal>();
        lock (tokens)
        {
            if (amount > balance)
                return Error(422, "1007", "Insufficient funds");
            balance -= amount;
        }
        payment["ResponseMessage"] = "Payment submitted";
        History(payment, "PENDING EXECUTION");
    }
    Save();
    lock (payment)
    {
        return Json(payment.DeepClone());
    }
});

app.MapGet("/payments/{id}", (HttpRequest request, string id) =>
{
    if (!Authorized(request))
        return Error(401, "401", "Unauthorized");
    if (!payments.TryGetValue(id, out JsonObject payment))
        return Error(404, "1004", "Unknown payment");
    lock (payment)
    {
        // The bank executes a submitted payment by the time its status is first asked for.
        if (payment["PaymentStatus"].GetValue<string>() == "PENDING EXECUTION")
        {
            payment["ResponseMessage"] = "Payment executed";
            History(payment, "EXECUTED");
        }
    }
    Save();
    lock (payment)
    {
        return Json(payment.DeepClone());
    }
});

Console.WriteLine("Bank API stand-in listening on port " + port);
app.Run();
