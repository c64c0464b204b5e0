// Stand-in for the SMS gateway's SOAP 1.1 service (templateSMS and broadcast). It checks the
// AuthHeader against SMS_USER / SMS_PASSWORD (default: the login of db/seed.sql's SMS_Config),
// appends each accepted message (numbers, text, sender) as a JSON line to sms.log in its folder and
// answers "0#!#<message id>", or an error code ("101#!#..." refused login, "102#!#..." no number).
// Usage: dotnet SmsService.dll <port>
using System.Text.Json;
using System.Xml.Linq;

int port = args.Length > 0 ? int.Parse(args[0]) : 18082;
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;
string user = Setting("SMS_USER", "elridor"), password = Setting("SMS_PASSWORD", "smspass");
string log = Setting("SMS_LOG", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "sms.log")));
XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", tempuri = "http://tempuri.org/";
int messages = 0;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://localhost:" + port);
var app = builder.Build();

app.MapPost("/ElbaridService.asmx", async (HttpRequest request) =>
{
    XDocument envelope = XDocument.Parse(await new StreamReader(request.Body).ReadToEndAsync());
    XElement Child(XElement parent, string name) => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);
    string Text(XElement parent, string name) => Child(parent, name)?.Value;
    XElement auth = Child(Child(envelope.Root, "Header"), "AuthHeader");
    XElement operation = Child(envelope.Root, "Body")?.Elements().FirstOrDefault();
    XElement sms = Child(operation, "sms");
    string result;
    if (Text(auth, "username") != user || Text(auth, "password") != password)
        result = "101#!#Authentication failed";
    else if (string.IsNullOrWhiteSpace(Text(sms, "phoneNumber")))
        result = "102#!#No phone number";
    else
    {
        string id = DateTime.Now.ToString("yyyyMMddHHmmss") + Interlocked.Increment(ref messages);
        var record = new
        {
            id, operation = operation.Name.LocalName, numbers = Text(sms, "phoneNumber"), message = Text(sms, "message"),
            sender = Text(sms, "senderId"), type = Text(sms, "sms_type_id"), unicodeMessage = Text(sms, "unicodeMessage"), time = DateTime.Now.ToString("O")
        };
        lock (log)
            File.AppendAllText(log, JsonSerializer.Serialize(record) + Environment.NewLine);
        result = "0#!#" + id;
    }
    Console.WriteLine($"{DateTime.Now:O} {operation?.Name.LocalName} for {Text(sms, "phoneNumber")}: {result}");
    string name = operation?.Name.LocalName ?? "templateSMS";
    var reply = new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", soap),
        new XElement(soap + "Body", new XElement(tempuri + (name + "Response"), new XElement(tempuri + (name + "Result"), result)))));
    return Results.Content(reply.Declaration + reply.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
});

Console.WriteLine("SMS stand-in listening on port " + port + ", log " + log);
app.Run();
