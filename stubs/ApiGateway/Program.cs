// Stand-in for the REST gateway that ClientDealer talks to, which cannot be had here. It keeps the
// users of users.json, their sessions, OTPs, tokens and certificates in memory, sends the OTP by
// printing it on the console ("OTP <user>: <code>") and issues real X.509 certificates signed by an
// intermediate CA that a root CA signed, both made when it starts.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

var users = JsonSerializer.Deserialize<Dictionary<string, User>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "users.json")))!;
var sessions = new Dictionary<string, (string User, string Otp)>();
var tokens = new Dictionary<string, string>();
var certificates = new List<Issued>();
var root = MakeCa("CN=ClientDealer Gateway Root CA", null);
var intermediate = MakeCa("CN=ClientDealer Gateway Intermediate CA", root);
const string api = "/v1/service/rest/EnforcementDealerApi/";

var app = WebApplication.CreateBuilder(args).Build();

app.MapPost("/v1/accessmanager/verifycredentials", (HttpContext ctx) =>
{
    var basic = ctx.Request.Headers.Authorization.ToString();
    var pair = basic.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(basic[6..])).Split(':', 2) : [];
    if (pair.Length != 2 || !users.TryGetValue(pair[0], out var user) || user.Password != pair[1])
        return Results.Unauthorized();
    var session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
    var otp = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6");
    lock (sessions) sessions[session] = (pair[0], otp);
    Console.WriteLine($"OTP {pair[0]}: {otp}");
    ctx.Response.Cookies.Append("SESSION", session);
    return Results.Ok();
});

app.MapPost("/v1/verifyOTP", (HttpContext ctx) =>
{
    lock (sessions)
    {
        var session = ctx.Request.Cookies["SESSION"] ?? "";
        if (!sessions.TryGetValue(session, out var s) || s.Otp != ctx.Request.Headers.Authorization.ToString())
            return Results.Unauthorized();
        sessions.Remove(session);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        tokens[token] = s.User;
        ctx.Response.Headers.Authorization = token;
        return Results.Ok();
    }
});

app.MapPost(api + "getSalePoints", (HttpContext ctx, Body body) => Serve(ctx, body, user =>
    Results.Json(new
    {
        type = "getSalePoints", status = "OK", message = "",
        pdvs = users[user].SalePoints.Select(p => new { id = p.Key, nCertificates = p.Value, usedCertificates = Live(user).Count(c => c.idPDV == p.Key) })
    })));

app.MapPost(api + "getCertificates", (HttpContext ctx, Body body) => Serve(ctx, body, user =>
{
    int total = users[user].SalePoints.Values.Sum(), used = Live(user).Count();
    return Results.Json(new
    {
        type = "getCertificates", status = "OK", message = "",
        totalCertificates = total, usedCertificates = used, availableCertificates = total - used,
        certificates = certificates.Where(c => c.idRPDV == user).Select(c => new { c.idCertificate, c.certificateName, c.expirationDate, c.idRPDV, c.idPDV, c.clientHostname })
    });
}));

app.MapPost(api + "createCertificate", (HttpContext ctx, Body body) => Serve(ctx, body, user =>
{
    var idPDV = body.certificate!.idPDV ?? "";
    int total = users[user].SalePoints.Values.Sum(), used = Live(user).Count();
    if (!users[user].SalePoints.TryGetValue(idPDV, out var quota))
        return Error($"Punto vendita {idPDV} sconosciuto.");
    if (Live(user).Count(c => c.idPDV == idPDV) >= quota)
        return Error($"Numero massimo certificati del punto vendita {idPDV} raggiunto.");
    if (used >= total)
        return Error("Numero massimo certificati raggiunto.");

    var now = DateTimeOffset.UtcNow;
    var rsa = RSA.Create(2048);
    var request = new CertificateRequest($"CN={user}_{body.certificate.clientHostname}", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.2")], false));
    var certificate = request.Create(intermediate, now.AddHours(-1), now.AddYears(1), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(rsa);
    var issued = new Issued(certificate.SerialNumber, certificate.GetNameInfo(X509NameType.SimpleName, false), now.ToString("yyyy-MM-dd"),
        now.AddYears(1).ToString("yyyy-MM-dd"), user, body.certificate.clientHostname ?? "", Convert.ToBase64String(certificate.RawData)) { idPDV = idPDV };
    certificates.Add(issued);
    return Results.Json(new
    {
        type = "createCertificate", status = "OK", message = "",
        certificate = new { issued.idCertificate, issued.certificateName, issued.attivationDate, issued.expirationDate, idRPDV = user, idPDV, issued.clientHostname,
            keyStore = Convert.ToBase64String(certificate.Export(X509ContentType.Pfx, user.ToLower())), isValid = "true" },
        totalCertificates = total, usedCertificates = used + 1, availableCertificates = total - used - 1,
        rootCertificates = new[] { Convert.ToBase64String(root.RawData) },
        intermediateCertificates = new[] { Convert.ToBase64String(intermediate.RawData) }
    });
}));

app.MapPost(api + "revokeCertificate", (HttpContext ctx, Body body) => Serve(ctx, body, user =>
{
    var issued = certificates.FirstOrDefault(c => c.idRPDV == user && c.idCertificate == body.certificate!.idCertificate);
    if (issued == null)
        return Error($"Certificato {body.certificate!.idCertificate} sconosciuto.");
    if (issued.idPDV == "-1")
        return Error($"Certificato {issued.idCertificate} già revocato.");
    issued.idPDV = "-1";
    return Results.Json(new
    {
        type = "revokeCertificate", status = "OK", message = "",
        certificate = new { issued.idCertificate, issued.certificateName, issued.attivationDate, issued.expirationDate, idRPDV = user, issued.clientHostname, issued.certificateContent }
    });
}));

app.Run();

// A live token and an idRPDV that is its user, or 401; the token is handed back on every answer.
IResult Serve(HttpContext ctx, Body body, Func<string, IResult> answer)
{
    var token = ctx.Request.Headers.Authorization.ToString();
    string? user;
    lock (sessions)
        if (!tokens.TryGetValue(token, out user))
            return Results.Unauthorized();
    ctx.Response.Headers.Authorization = token;
    if (body.certificate?.idRPDV != user)
        return Error("idRPDV non corrisponde all'utente autenticato.");
    lock (certificates)
        return answer(user);
}

IEnumerable<Issued> Live(string user) => certificates.Where(c => c.idRPDV == user && c.idPDV != "-1");

static IResult Error(string message) => Results.Json(new { type = "ERROR", status = "KO", message });

static X509Certificate2 MakeCa(string name, X509Certificate2? issuer)
{
    var now = DateTimeOffset.UtcNow;
    var rsa = RSA.Create(2048);
    var request = new CertificateRequest(name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
    request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
    return issuer == null
        ? request.CreateSelfSigned(now.AddDays(-1), now.AddYears(10))
        : request.Create(issuer, now.AddDays(-1), now.AddYears(5), RandomNumberGenerator.GetBytes(8)).CopyWithPrivateKey(rsa);
}

record User(string Password, Dictionary<string, int> SalePoints);
record Body(Cert? certificate);
record Cert(string? idRPDV, string? idPDV, string? clientHostname, string? idCertificate);
record Issued(string idCertificate, string certificateName, string attivationDate, string expirationDate, string idRPDV, string clientHostname, string certificateContent)
{
    public string idPDV { get; set; } = "";
}
