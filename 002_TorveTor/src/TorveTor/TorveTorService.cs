/*
 * Wraps an SMS reseller web service that speaks SOAP 1.2. Each call builds an envelope as a
 * string, posts it to one handler URL, and reads the reply with LINQ to XML by local element name.
 * LoginAsync has to run first, because it puts the returned session ID in a default Cookie header
 * that later requests of the same instance carry. SendSmsAsync and GetLatestDeliveryReportAsync
 * encode faults and missing or unparsable fields as negative numbers in their tuples. LoginAsync
 * throws on most SOAP faults, and the calls that use EnsureSuccessStatusCode throw on a
 * non-success HTTP status.
 */
using System.Net;
using System.Security;
using System.Text;
using System.Xml.Linq;

namespace TorveTor
{
    public class TorveTorService
    {
        /// <summary>
        /// Full handler URL, built once in the constructor by appending the fixed handler path to
        /// the base address.
        /// </summary>
        private readonly string Endpoint;
        private readonly HttpClient Http;

        private readonly string login;
        private readonly string pass;
        private readonly string srcNumber;

        /// <summary>
        /// Each instance has its own HttpClient, so its session cookie is never sent with another
        /// instance's requests.
        /// </summary>
        private TorveTorService()
        {
            Http = new HttpClient(new HttpClientHandler
            {
                CookieContainer = new CookieContainer(),
                UseCookies = true
            });

        }
        public TorveTorService(string Endpoint, string login, string pass, string srcNumber) : this()
        {
            this.Endpoint = Endpoint + "/userpanel_webservices.php/mvnoservices/handler";
            this.login = login;
            this.pass = pass;
            this.srcNumber = srcNumber;
        }

        /// <summary>
        /// Returns either the session ID or the literal string "Invalid credentials", so callers
        /// must compare the value to tell a rejected login from a session.
        /// </summary>
        public async Task<string> LoginAsync()
        {
            
            string requestXml = 
                ($"<soap12:Envelope xmlns:soap12='http://www.w3.org/2003/05/soap-envelope' xmlns:ns='http://www.example.org/ResellerAPI/'>" +
                $"<soap12:Body>" +
                $"<ns:login>" +
                $"<username>" + SecurityElement.Escape(login) + "</username>" +
                $"<password>" + SecurityElement.Escape(pass) + "</password>" +
                $"<timeout>" + 3600 + "</timeout>" +
                $"</ns:login>" +
                $"</soap12:Body>" +
                $"</soap12:Envelope>").Trim();
            var response = await Http.PostAsync(Endpoint, new StringContent(requestXml, Encoding.UTF8, "text/xml"));
            response.EnsureSuccessStatusCode();
            var responseXml = await response.Content.ReadAsStringAsync();
            var xDoc = XDocument.Parse(responseXml);
            string value = "";

            XNamespace fault = "http://www.w3.org/2003/05/soap-envelope";

            // Looks for the first element named Text at any depth under Body, whatever its
            // namespace, and treats its presence as a fault. If the reply has no Body, the Element
            // call returns null and the chain throws.
            var textElement = xDoc.Root.Element(fault + "Body")
                              .Descendants()
                              .FirstOrDefault(e => e.Name.LocalName == "Text");

            // This exact fault text is the only failure mapped to a return value; any other fault
            // is thrown with its text.
            if (textElement != null && textElement.Value == "Invalid username/password!")
            {
                return "Invalid credentials";
            }
            if (textElement != null)
            {
                throw new Exception(textElement.Value);
            }

            // Takes the first loginResponse with no child elements, so its Value is the bare
            // session ID. If there is none, the value is empty and the header becomes "sessionID="
            // with nothing after it.
            var respElement = xDoc.Descendants().FirstOrDefault(e => e.Name.LocalName == "loginResponse" && !e.HasElements);
            value = respElement?.Value ?? "";
            // The handler's CookieContainer is not touched here; the session is sent as a default
            // Cookie header on this instance's client, so it applies to every later call of this
            // instance until the next login replaces it. Removing first keeps only one Cookie
            // header.
            Http.DefaultRequestHeaders.Remove("Cookie");
            Http.DefaultRequestHeaders.Add("Cookie", "sessionID=" + value);
            return value;
        }

        /// <summary>
        /// Posts the logout envelope for the given session without reading or checking the reply,
        /// and leaves the Cookie header from LoginAsync on the client.
        /// </summary>
        public async Task LogoutAsync(string sessionId)
        {
            string requestXml =
                "<soap12:Envelope xmlns:soap12='http://www.w3.org/2003/05/soap-envelope' xmlns:ns='http://www.example.org/ResellerAPI/'>" +
                "<soap12:Body>" +
                "<ns:logout>" +
                "<sessionID>" + SecurityElement.Escape(sessionId) + "</sessionID>" +
                "</ns:logout>" +
                "</soap12:Body>" +
                "</soap12:Envelope>";

            var response = await Http.PostAsync(Endpoint, new StringContent(requestXml, Encoding.UTF8, "text/xml"));
        }

        /// <summary>
        /// Returns (-2, -2) for a SOAP Fault and (-3, -3) when no smsSendResponse element exists.
        /// Otherwise each field is the parsed number, or -1 when that child is missing or not an
        /// integer.
        /// </summary>
        public async Task<(int? status, int? smsId)> SendSmsAsync(string srcNumber, string dst, string message, int externalId)
        {
            // Replaces the ampersand first so the entities added by the later replacements are not
            // escaped a second time; "a<b & c" becomes "a&lt;b &amp; c".
            static string EscapeXml(string s) => s
            .Replace("&", "&amp;")
            .Replace("<", "&lt;")
            .Replace(">", "&gt;")
            .Replace("\"", "&quot;")
            .Replace("'", "&apos;");

            // Only source, destination, text and external ID vary between requests; the retry
            // count of 1 and interval of 60 are fixed.
            string xml =
                $"<soap12:Envelope xmlns:soap12='http://www.w3.org/2003/05/soap-envelope' xmlns:ns='http://www.example.org/ResellerAPI/'>" +
                $"<soap12:Body>" +
                $"<ns:smsSend>" +
                $"<smsSendRequest>" +
                $"<src>{SecurityElement.Escape(srcNumber)}</src>" +
                $"<dst>{SecurityElement.Escape(dst)}</dst>" +
                $"<message>{EscapeXml(message)}</message>" +
                $"<external_id>{externalId}</external_id>" +
                $"<max_retry_count>1</max_retry_count>" +
                $"<retry_interval>60</retry_interval>" +
                $"</smsSendRequest>" +
                $"</ns:smsSend>" +
                $"</soap12:Body>" +
                $"</soap12:Envelope>";

            var response = await Http.PostAsync(Endpoint, new StringContent(xml, Encoding.UTF8, "text/xml"));
            response.EnsureSuccessStatusCode();

            var responseXml = await response.Content.ReadAsStringAsync();
            var doc = XDocument.Parse(responseXml);

            XNamespace soapNs = "http://www.w3.org/2003/05/soap-envelope";
            // Only a Fault that is a direct child of Body counts here, and the null-conditional
            // keeps a reply without Body from throwing.
            var fault = doc.Root.Element(soapNs + "Body")?.Element(soapNs + "Fault");

            if (fault != null)
            {
                return (-2, -2);
            }

            // Matches any element whose local name contains "smsSendResponse", so a wrapper or an
            // inner element of that kind is found, whichever comes first in document order.
            var smsSendRawResponse = doc.Descendants()
                .FirstOrDefault(e => e.Name.LocalName.Contains("smsSendResponse"));

            if (smsSendRawResponse is null)
                return (-3, -3);

            var smsId = smsSendRawResponse.Descendants()?.FirstOrDefault(e => e.Name.LocalName == "sms_id")?.Value;
            var status = smsSendRawResponse.Descendants()?.FirstOrDefault(e => e.Name.LocalName == "status")?.Value;

            // A reply with status "1" and sms_id "abc" yields (1, -1).
            return (int.TryParse(status, out var statusVal) ? statusVal : -1, int.TryParse(smsId, out var id) ? id : -1);
        }


        public async Task<(
            int? DeliveryReportId,
            int? SmsId,
            int? ExternalId,
            int? DeliveryReportType,
            string? CreatedAt
        )> GetLatestDeliveryReportAsync(int externalId)
        {
            // Because externalId is an int, escaping leaves its digits and minus sign unchanged;
            // 42 is sent as 42 and -7 as -7.
            string safeExternalId = SecurityElement.Escape(externalId.ToString());

            // The ID goes in as the text content of the request element, not as a child element,
            // and xmlns="" takes that element out of the default namespace.
            var requestXml = """
                <?xml version="1.0" encoding="utf-8"?>
                <soap12:Envelope xmlns:soap12="http://www.w3.org/2003/05/soap-envelope" 
                                xmlns:ns="http://www.example.org/ResellerAPI/">
                <soap12:Body>
                    <ns:smsGetDeliveryLatestReportByExternalId>
                    <smsGetDeliveryLatestReportByExternalIdRequest xmlns="">
                """ + safeExternalId + """
                </smsGetDeliveryLatestReportByExternalIdRequest>
                    </ns:smsGetDeliveryLatestReportByExternalId>
                </soap12:Body>
                </soap12:Envelope>
                """;


            // This call uses SendAsync with the application/soap+xml content type, while the other
            // calls post text/xml.
            var request = new HttpRequestMessage(HttpMethod.Post, Endpoint)
            {
                Content = new StringContent(requestXml, Encoding.UTF8, "application/soap+xml")
            };

            var response = await Http.SendAsync(request);
            var content = await response.Content.ReadAsStringAsync();

            // An HTTP error is returned rather than thrown, with the status code in the
            // DeliveryReportType slot; a 500 reply gives (-1, -1, externalId, 500, "").
            if (!response.IsSuccessStatusCode)
                return (-1, -1, externalId, (int)response.StatusCode, "");

            response.EnsureSuccessStatusCode();

            var xDoc = XDocument.Parse(content);

            // Uses the second element with this local name in document order. If there is only
            // one, the result is null and the fallback tuple below is returned.
            var element = xDoc.Descendants()
                               .Where(e => e.Name.LocalName == "smsGetDeliveryLatestReportByExternalIdResponse")
                               .Skip(1)
                               .FirstOrDefault();
            if (element == null) return (-1, -1, externalId, -1, "");

            // The report fields are read in the matched element's own namespace, so children in a
            // different namespace would be missing and map to -1.
            var ns = element.Name.Namespace;
            var idText = element.Element(ns + "id")?.Value;
            var smsIdText = element.Element(ns + "sms_id")?.Value;
            var smsExternalIdText = element.Element(ns + "sms_external_id")?.Value;
            var deliveryReportTypeText = element.Element(ns + "delivery_report_type")?.Value;
            var createdAtText = element.Element(ns + "created_at")?.Value;

            // The three IDs and the type fall back to -1 when missing or not integers, while
            // CreatedAt stays null when absent and is not parsed as a date.
            return
            (
                int.TryParse(idText, out var id) ? id : -1,
                int.TryParse(smsIdText, out var smsId) ? smsId : -1,
                int.TryParse(smsExternalIdText, out var extId) ? extId : -1,
                int.TryParse(deliveryReportTypeText, out var reportType) ? reportType : -1,
                createdAtText
            );
        }

        /// <summary>
        /// The two range bounds are passed through escaped but otherwise unchanged, so their format
        /// is whatever the service accepts.
        /// </summary>
        public async Task<List<Dictionary<string, string>>> GetSmsInBoxAsync(string od, string dok)
        {
            string requestXml =
               $"<soap12:Envelope xmlns:soap12='http://www.w3.org/2003/05/soap-envelope' xmlns:ns='http://www.example.org/ResellerAPI/'>" +
               $"<soap12:Body>" +
               $"<ns:smsInboxGetMany>" +
               $"<smsInboxGetManyRequest>" +
               $"<created_at_from>{SecurityElement.Escape(od)}</created_at_from>" +
               $"<created_at_to>{SecurityElement.Escape(dok)}</created_at_to>" +
               $"</smsInboxGetManyRequest>" +
               $"</ns:smsInboxGetMany>" +
               $"</soap12:Body>" +
               $"</soap12:Envelope>";


            var response = await Http.PostAsync(Endpoint, new StringContent(requestXml, Encoding.UTF8, "text/xml"));
            response.EnsureSuccessStatusCode();

            var responseXml = await response.Content.ReadAsStringAsync();
            var xDoc = XDocument.Parse(responseXml);


            // Every element named items, at any depth, is one inbox message; a reply with none
            // yields an empty list.
            var itemsNodes = xDoc.Descendants().Where(e => e.Name.LocalName == "items");

            var messages = new List<Dictionary<string, string>>();
            foreach (var itemsNode in itemsNodes)
            {
                var ns = itemsNode.Name.Namespace;
                // Each dictionary always has these seven keys, with an empty string for a missing
                // child. The "message" key holds the binary_message element's text as received,
                // with no decoding.
                var dict = new Dictionary<string, string>
                {
                    ["id"] = itemsNode.Element(ns + "id")?.Value ?? "",
                    ["message"] = itemsNode.Element(ns + "binary_message")?.Value ?? "",
                    ["sender_phone_number"] = itemsNode.Element(ns + "sender_phone_number")?.Value ?? "",
                    ["sender_phone_number_international"] = itemsNode.Element(ns + "sender_phone_number_international")?.Value ?? "",
                    ["receiver_phone_number_international"] = itemsNode.Element(ns + "receiver_phone_number_international")?.Value ?? "",
                    ["created_at"] = itemsNode.Element(ns + "created_at")?.Value ?? "",
                    ["sim_card_id"] = itemsNode.Element(ns + "sim_card_id")?.Value ?? "",
                };

                messages.Add(dict);

            }
            return messages;
        }
    }
}
