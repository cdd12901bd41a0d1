// STAND-IN: zastępcza bramka SMS (SOAP 1.2 przez HTTPS) dla TorveTorService, do prób i testów.
// Prawdziwa bramka operatora jest tu niedostępna; ta odpowiada tylko na to, co wysyła i czyta
// TorveTorService: login, logout, smsSend, smsGetDeliveryLatestReportByExternalId, smsInboxGetMany.
//
// Uruchomienie:
//   dotnet SmsGateway.dll --port 8443 --username LOGIN --password HASLO --cert brama.pem
//                         --inbox odebrane.txt [--number 48500000000]
// --cert: tu zapisywany jest (w PEM) certyfikat dla localhost i 127.0.0.1, tworzony przy każdym
//         starcie; program ufa mu przez SSL_CERT_FILE=brama.pem.
// --inbox: SMS odebrane przez bramkę, jeden w wierszu: nadawca;yyyy-MM-dd HH:mm:ss;treść
//          (id wiadomości to numer wiersza).
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.ClearProviders();

var konf = builder.Configuration;
int port = int.Parse(konf["port"] ?? "8443");
string username = konf["username"] ?? "";
string password = konf["password"] ?? "";
string inbox = konf["inbox"] ?? "";
string number = konf["number"] ?? "";

var cert = Certyfikat(konf["cert"] ?? "brama.pem");
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));

var app = builder.Build();

var sesje = new HashSet<string>();
var wyslane = new List<(int SmsId, int ExternalId, string Dst, string Text, DateTime CreatedAt)>();
int raporty = 0;
var blokada = new object();

XNamespace env = "http://www.w3.org/2003/05/soap-envelope";
XNamespace api = "http://www.example.org/ResellerAPI/";

app.MapPost("/userpanel_webservices.php/mvnoservices/handler", async (HttpContext ctx) =>
{
    var body = await new StreamReader(ctx.Request.Body, Encoding.UTF8).ReadToEndAsync();
    var operacja = XDocument.Parse(body).Root.Element(env + "Body").Elements().First();
    string Pole(string nazwa) => operacja.Descendants().FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value ?? "";

    lock (blokada)
    {
        switch (operacja.Name.LocalName)
        {
            case "login":
                if (Pole("username") != username || Pole("password") != password)
                    return Blad("Invalid username/password!");
                var sesja = Guid.NewGuid().ToString("N");
                sesje.Add(sesja);
                return Odpowiedz(new XElement(api + "loginResponse", sesja));

            case "logout":
                sesje.Remove(Pole("sessionID"));
                return Odpowiedz(new XElement(api + "logoutResponse"));
        }

        if (!sesje.Contains(ctx.Request.Cookies["sessionID"] ?? ""))
            return Blad("Session expired!");

        switch (operacja.Name.LocalName)
        {
            case "smsSend":
                if (!PoprawnyNumer(Pole("src")) || !PoprawnyNumer(Pole("dst")))
                    return Blad("Invalid phone number!");
                var sms = (SmsId: wyslane.Count + 1, ExternalId: int.Parse(Pole("external_id")), Dst: Pole("dst"), Text: Pole("message"), CreatedAt: DateTime.Now);
                wyslane.Add(sms);
                Console.WriteLine($"SMS {sms.SmsId} do {sms.Dst}: {sms.Text}");
                return Odpowiedz(new XElement(api + "smsSendResponse",
                    new XElement("sms_id", sms.SmsId),
                    new XElement("status", 100)));

            case "smsGetDeliveryLatestReportByExternalId":
                // Id zewnętrzne jest samym tekstem elementu żądania; nieliczbowe kończy się błędem 500.
                int externalId = int.Parse(operacja.Value.Trim());
                var odpowiedz = new XElement(api + "smsGetDeliveryLatestReportByExternalIdResponse");
                var wyslany = wyslane.LastOrDefault(s => s.ExternalId == externalId);
                if (wyslany.SmsId > 0)
                    odpowiedz.Add(new XElement("smsGetDeliveryLatestReportByExternalIdResponse",
                        new XElement("id", ++raporty),
                        new XElement("sms_id", wyslany.SmsId),
                        new XElement("sms_external_id", externalId),
                        new XElement("delivery_report_type", 1),
                        new XElement("created_at", wyslany.CreatedAt.ToString("yyyy-MM-dd HH:mm:ss"))));
                return Odpowiedz(odpowiedz);

            case "smsInboxGetMany":
                var od = DateTime.Parse(Pole("created_at_from"), CultureInfo.InvariantCulture);
                var doKiedy = DateTime.Parse(Pole("created_at_to"), CultureInfo.InvariantCulture);
                var lista = new XElement(api + "smsInboxGetManyResponse");
                var wiersze = File.Exists(inbox) ? File.ReadAllLines(inbox) : [];
                for (int i = 0; i < wiersze.Length; i++)
                {
                    var pola = wiersze[i].Split(';', 3);
                    if (pola.Length < 3)
                        continue;
                    var data = DateTime.Parse(pola[1], CultureInfo.InvariantCulture);
                    if (data < od || data > doKiedy)
                        continue;
                    lista.Add(new XElement("items",
                        new XElement("id", i + 1),
                        new XElement("binary_message", pola[2]),
                        new XElement("sender_phone_number", pola[0]),
                        new XElement("sender_phone_number_international", Miedzynarodowy(pola[0])),
                        new XElement("receiver_phone_number_international", Miedzynarodowy(number)),
                        new XElement("created_at", data.ToString("yyyy-MM-dd HH:mm:ss")),
                        new XElement("sim_card_id", 1)));
                }
                return Odpowiedz(lista);

            default:
                return Blad("Unknown operation: " + operacja.Name.LocalName);
        }
    }
});

app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine($"Bramka SMS (zastępcza) nasłuchuje na https://127.0.0.1:{port}"));
app.Run();

IResult Odpowiedz(XElement wynik) =>
    Results.Text(new XDocument(new XElement(env + "Envelope", new XAttribute(XNamespace.Xmlns + "env", env.NamespaceName),
        new XAttribute(XNamespace.Xmlns + "ns1", api.NamespaceName), new XElement(env + "Body", wynik))).ToString(),
        "application/soap+xml", Encoding.UTF8);

// Błąd SOAP przekazywany z kodem HTTP 200
IResult Blad(string tekst) =>
    Odpowiedz(new XElement(env + "Fault",
        new XElement(env + "Code", new XElement(env + "Value", "env:Sender")),
        new XElement(env + "Reason", new XElement(env + "Text", new XAttribute(XNamespace.Xml + "lang", "en"), tekst))));

static bool PoprawnyNumer(string numer) => Regex.IsMatch(Regex.Replace(numer, "[ -]", ""), @"^\+?\d{9,15}$");

static string Miedzynarodowy(string numer)
{
    var cyfry = Regex.Replace(numer, @"\D", "");
    return cyfry.Length == 9 ? "48" + cyfry : cyfry.TrimStart('0');
}

static X509Certificate2 Certyfikat(string plik)
{
    using var rsa = RSA.Create(2048);
    var zadanie = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var san = new SubjectAlternativeNameBuilder();
    san.AddDnsName("localhost");
    san.AddIpAddress(IPAddress.Loopback);
    zadanie.CertificateExtensions.Add(san.Build());
    zadanie.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
    using var cert = zadanie.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
    File.WriteAllText(plik, cert.ExportCertificatePem());
    return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
}
