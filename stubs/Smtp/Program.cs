// Stand-in for the SMTP server of MAIL_Parameters: SmtpServer (the served package) does the
// protocol, with STARTTLS and AUTH required. Each message is saved, attachments included, as an
// .eml file under mail/. Usage: dotnet Smtp.dll <port>; the certificate is certs/smtp.pfx, made by
// scripts/setup.sh for localhost; the login is SMTP_USER / SMTP_PASSWORD (default: MAIL_FROM of
// db/seed.sql and the password the service sends).
using System.Buffers;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.Protocol;
using SmtpServer.Storage;

int port = args.Length > 0 ? int.Parse(args[0]) : 2525;
string folder = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", ".."));
string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is string v && v.Length > 0 ? v : fallback;
var certificate = X509CertificateLoader.LoadPkcs12FromFile(Setting("SMTP_CERTIFICATE", Path.Combine(folder, "certs", "smtp.pfx")), "");
string mailFolder = Setting("SMTP_MAIL", Path.Combine(folder, "mail"));
Directory.CreateDirectory(mailFolder);

var options = new SmtpServerOptionsBuilder()
    .ServerName("localhost")
    .Endpoint(endpoint => endpoint.Port(port, false).AllowUnsecureAuthentication(false).AuthenticationRequired().Certificate(certificate)
        .SupportedSslProtocols(SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12 | SslProtocols.Tls13))
    .Build();
var services = new SmtpServer.ComponentModel.ServiceProvider();
services.Add(new EmlStore(mailFolder));
services.Add(new Login(Setting("SMTP_USER", "elridor@elridor.local"), Setting("SMTP_PASSWORD", "YOUR_SMTP_PASSWORD")));
Console.WriteLine("SMTP stand-in listening on port " + port + ", mail in " + mailFolder);
await new SmtpServer.SmtpServer(options, services).StartAsync(CancellationToken.None);

class EmlStore(string folder) : MessageStore
{
    public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
    {
        string file = Path.Combine(folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + Guid.NewGuid().ToString("N").Substring(0, 6) + ".eml");
        await File.WriteAllBytesAsync(file, buffer.ToArray(), cancellationToken);
        Console.WriteLine($"{DateTime.Now:O} mail from {transaction.From.User + "@" + transaction.From.Host} to {string.Join(",", transaction.To.Select(t => t.User + "@" + t.Host))} saved as {Path.GetFileName(file)}");
        return SmtpResponse.Ok;
    }
}

class Login(string user, string password) : UserAuthenticator
{
    public override Task<bool> AuthenticateAsync(ISessionContext context, string user1, string password1, CancellationToken cancellationToken)
    {
        bool ok = user1 == user && password1 == password;
        Console.WriteLine($"{DateTime.Now:O} AUTH {user1}: {(ok ? "accepted" : "refused")}");
        return Task.FromResult(ok);
    }
}
