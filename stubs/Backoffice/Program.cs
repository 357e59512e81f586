// Stand-in for the backoffice: the DUS SOAP web service (wire contract at the top of
// 002_DUService/src/ProxyWS/DusService.cs), its mirror sites, the news URLs (/News.aspx and the fallback
// /News2.aspx) and the AutoUpdate site of SelfDownloader, on http://127.0.0.1:<port>/.
// Every answer is computed from the data file, read again on each request, and from the folder www beside it
// (mirror files, probe files, AutoUpdate files). SetCurrentVersionBranded and SetSectionStatus are appended,
// one line per call, to received.log beside the data file.
// Usage: mono Backoffice.exe [port, default 8090] [data file, default backoffice.xml beside the exe]
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

using RENVITIX.Common;
using Serialization = RENVITIX.Common.Utils.Serialization;

namespace Backoffice
{
    internal static class Program
    {
        private static readonly XNamespace Ns = "http://tempuri.org/DUS/";
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Px = "http://tempuri.org/DUS/px";
        private static readonly string[] WithHeader = { "SetProductVersion", "GetUpdates", "GetAllUpdates", "GetRevocationList", "SetCurrentVersionBranded", "SetSectionStatus" };
        private static string baseUrl;
        private static string dataFile;
        private static string www;

        private static void Main(string[] args)
        {
            baseUrl = string.Format("http://127.0.0.1:{0}/", args.Length > 0 ? int.Parse(args[0]) : 8090);
            dataFile = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backoffice.xml"));
            www = Path.Combine(Path.GetDirectoryName(dataFile), "www");
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(baseUrl);
            listener.Start();
            Console.WriteLine("Backoffice on {0}, data {1}", baseUrl, dataFile);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerResponse response = context.Response;
                byte[] body;
                response.ContentType = "text/xml; charset=utf-8";
                try
                {
                    body = Answer(context.Request, response);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    response.StatusCode = 500;
                    body = Encoding.UTF8.GetBytes(ex.Message);
                }
                try
                {
                    response.ContentLength64 = body.Length;
                    response.OutputStream.Write(body, 0, body.Length);
                    response.Close();
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }
        }

        private static byte[] Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            Console.WriteLine("{0} {1}", request.HttpMethod, request.Url);
            if (request.HttpMethod == "POST")
            {
                return Encoding.UTF8.GetBytes(Soap11(XElement.Load(request.InputStream), response).ToString(SaveOptions.DisableFormatting));
            }
            if (path == "/News.aspx" || path == "/News2.aspx")
            {
                return Encoding.UTF8.GetBytes(News(request.QueryString));
            }
            string file = Path.Combine(www, path.TrimStart('/'));
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return new byte[0];
            }
            response.ContentType = "application/octet-stream";
            return File.ReadAllBytes(file);
        }

        #region SOAP

        private static XElement Soap11(XElement envelope, HttpListenerResponse response)
        {
            XDocument data = XDocument.Load(dataFile);
            XElement call = envelope.Element(Soap + "Body").Elements().First();
            string method = call.Name.LocalName;
            object result = null;
            try
            {
                XElement customer = WithHeader.Contains(method) ? Customer(data, envelope.Element(Soap + "Header")?.Element(Ns + "CustomerCredentials")) : null;
                switch (method)
                {
                    case "Ping":
                        result = "OK";
                        break;
                    case "GetVersion":
                        result = (string)data.Root.Attribute("Version");
                        break;
                    case "SetProductVersion":
                        XElement product = Product(data, call.Descendants(Ns + "ClientStatus").First());
                        result = product == null ? (int)ProductVersionResponse.Error : Enabled(customer, (string)product.Attribute("ProductCode")) ? (int)ProductVersionResponse.InclusionList : (int)ProductVersionResponse.None;
                        break;
                    case "GetUpdates":
                    case "GetAllUpdates":
                        result = call.Descendants(Ns + "ClientStatus").SelectMany(status => Sections(data, customer, status, method == "GetAllUpdates")).ToList();
                        break;
                    case "GetRevocationList":
                        result = call.Descendants(Ns + "ClientRevocationStatus").SelectMany(status => Revocations(data, status)).ToList();
                        break;
                    case "SetCurrentVersionBranded":
                        Record(method, customer, new[] { call });
                        result = Enabled(customer, (string)call.Element(Ns + "productCode"));
                        break;
                    case "Probe":
                        result = data.Root.Elements("Probe").Select(probe => new XElement(Ns + "string", baseUrl + (string)probe.Attribute("Url"))).ToList();
                        break;
                    case "SetSectionStatus":
                        Record(method, customer, call.Descendants(Ns + "SectionStatus"));
                        break;
                    case "GetUpdatesByStatusINF":
                        XElement statusINF = StatusINF((string)call.Element(Ns + "statusFile"));
                        result = Sections(data, Customer(data, (string)statusINF.Element(Ns + "CustomerCode")), statusINF, false).ToList();
                        break;
                    default:
                        throw new Fault(ErrorType.Err_Generic, "Metodo sconosciuto: " + method);
                }
            }
            catch (Fault fault)
            {
                response.StatusCode = 500;
                return Envelope(new XElement(Soap + "Fault",
                    new XElement("faultcode", "soap:Client"),
                    new XElement("faultstring", fault.Message),
                    new XElement("detail", new XElement(Px + "err", new XAttribute(XNamespace.Xmlns + "px", Px),
                        new XAttribute(Px + "code", (int)fault.Code), new XAttribute(Px + "message", fault.Message)))));
            }
            return Envelope(new XElement(Ns + (method + "Response"), method == "SetSectionStatus" ? null : new XElement(Ns + (method + "Result"), result)));
        }

        private static XElement Envelope(XElement body)
        {
            return new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap), new XElement(Soap + "Body", body));
        }

        /// <summary>
        /// The customer of the header; its password must be the daily token of today, yesterday or tomorrow.
        /// </summary>
        private static XElement Customer(XDocument data, XElement credentials)
        {
            string code = (string)credentials?.Element(Ns + "Code");
            XElement customer = Customer(data, code);
            string password = (string)credentials.Element(Ns + "Password");
            if (!new[] { -1, 0, 1 }.Any(days => new Serialization().CalculatePassword(code, DateTime.Now.Date.AddDays(days)) == password))
            {
                throw new Fault(ErrorType.Err_NoValidCredential, "Password errata per il cliente " + code);
            }
            return customer;
        }

        private static XElement Customer(XDocument data, string code)
        {
            XElement customer = data.Root.Elements("Customer").FirstOrDefault(c => (string)c.Attribute("Code") == code);
            if (customer == null)
            {
                throw new Fault(ErrorType.Err_UserNotRegistered, "Cliente sconosciuto: " + code);
            }
            return customer;
        }

        /// <summary>
        /// The sections of the product that are not revoked and, unless all, that carry a module newer than the
        /// client's one (a missing module counts as version 0) whose MinVersion the client's version reaches.
        /// </summary>
        private static IEnumerable<XElement> Sections(XDocument data, XElement customer, XElement status, bool all)
        {
            XElement product = Product(data, status);
            if (product == null || !Enabled(customer, (string)product.Attribute("ProductCode")))
            {
                return Enumerable.Empty<XElement>();
            }
            return product.Elements("Section")
                .Where(section => (bool?)section.Attribute("Revoked") != true && (all || section.Elements("Module").Any(module =>
                {
                    string installed = (string)status.Descendants(Ns + "Module").FirstOrDefault(m => (string)m.Element(Ns + "Code") == (string)module.Attribute("Code"))?.Element(Ns + "Version") ?? "";
                    return Compare(installed, (string)module.Attribute("Version")) < 0 && Compare(installed, (string)module.Attribute("MinVersion") ?? "") >= 0;
                })))
                .Select(section => SectionUpdateInfo(data, product, section));
        }

        private static XElement SectionUpdateInfo(XDocument data, XElement product, XElement section)
        {
            string releaseCode = (string)section.Attribute("ReleaseCode");
            string firstSite = (string)data.Root.Element("Site").Attribute("Url");
            return new XElement(Ns + "SectionUpdateInfo",
                Copy(section, "PackageDir"), Copy(section, "SectionName"), Copy(product, "ProductCode"),
                Copy(product, "Description", "ProductDescription"), Copy(product, "LineCode"), Copy(product, "Extension"),
                Copy(section, "DescriptionHTML"), Copy(section, "DocumentUrl"),
                new XElement(Ns + "ReleaseDate", (DateTime)section.Attribute("ReleaseDate")),
                new XElement(Ns + "ReleaseCode", releaseCode),
                new XElement(Ns + "PackageType", "Dynet"),
                new XElement(Ns + "Sites", data.Root.Elements("Site").Select(site => new XElement(Ns + "SiteUpdateInfo",
                    Copy(site, "Name"), new XElement(Ns + "URL", baseUrl + (string)site.Attribute("Url"))))),
                new XElement(Ns + "Updates", section.Elements("File").Select(file =>
                {
                    FileInfo local = new FileInfo(Path.Combine(www, firstSite + (string)file.Attribute("Url")));
                    return new XElement(Ns + "UpdateInfo",
                        Copy(file, "Url", "PackageUrl"), Copy(file, "Description"),
                        new XElement(Ns + "Size", local.Exists ? local.Length : 0),
                        new XElement(Ns + "Crc", (string)file.Attribute("Crc") ?? "-1"),
                        new XElement(Ns + "ReleaseCode", releaseCode.Replace(".", "")),
                        new XElement(Ns + "Modules", section.Elements("Module").Select(module => new XElement(Ns + "ModuleOut",
                            Copy(module, "Code"), Copy(module, "Version"), Copy(module, "MinVersion")))));
                })));
        }

        private static IEnumerable<XElement> Revocations(XDocument data, XElement status)
        {
            XElement product = Product(data, status);
            return product == null ? Enumerable.Empty<XElement>() : product.Elements("Section")
                .Where(section => (bool?)section.Attribute("Revoked") == true)
                .Select(section => new XElement(Ns + "RevocationInfo",
                    Copy(product, "Brand"), Copy(product, "ProductCode"), Copy(product, "LineCode"), Copy(product, "Extension"),
                    Copy(section, "PackageDir"),
                    new XElement(Ns + "PackageNames", section.Elements("File").Select(file => new XElement(Ns + "string", Path.GetFileName((string)file.Attribute("Url"))))),
                    new XElement(Ns + "UpdateType", (int?)status.Element(Ns + "UpdateType") ?? 0)));
        }

        /// <summary>
        /// The status file of GetUpdatesByStatusINF: lines key=value, CustomerCode, Brand, ProductCode, LineCode and
        /// Extension of the product, every other key a module code with its version. The code argument is not used.
        /// </summary>
        private static XElement StatusINF(string base64)
        {
            string[] productKeys = { "CustomerCode", "Brand", "ProductCode", "LineCode", "Extension" };
            return new XElement(Ns + "ClientStatus", Encoding.UTF8.GetString(Convert.FromBase64String(base64))
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(line => line.Split(new[] { '=' }, 2)).Where(pair => pair.Length == 2)
                .Select(pair => productKeys.Contains(pair[0].Trim()) ? new XElement(Ns + pair[0].Trim(), pair[1].Trim())
                    : new XElement(Ns + "Module", new XElement(Ns + "Code", pair[0].Trim()), new XElement(Ns + "Version", pair[1].Trim()))));
        }

        private static void Record(string method, XElement customer, IEnumerable<XElement> rows)
        {
            StringBuilder line = new StringBuilder();
            line.AppendFormat("{0:s} {1} Customer={2}", DateTime.Now, method, (string)customer.Attribute("Code"));
            foreach (XElement row in rows)
            {
                line.Append(" |");
                foreach (XElement value in row.Elements())
                {
                    line.AppendFormat(" {0}={1}", value.Name.LocalName, value.Value);
                }
            }
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(dataFile), "received.log"), line.ToString() + Environment.NewLine);
        }

        #endregion

        #region News

        /// <summary>
        /// The query of BODNNManager: the product's News (Type news, existnews) or Pill (pills, existpills) items dated
        /// after BeginDate, for a customer enabled to the product.
        /// </summary>
        private static string News(NameValueCollection query)
        {
            XDocument data = XDocument.Load(dataFile);
            string type = query["Type"];
            XElement customer = data.Root.Elements("Customer").FirstOrDefault(c => (string)c.Attribute("Code") == query["CustomerCode"]);
            XElement product = Product(data, query["Brand"], query["ProductCode"], query["LineCode"], query["Extension"]);
            DateTime beginDate = DateTime.Parse(query["BeginDate"], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            List<XElement> items = customer == null || product == null || !Enabled(customer, (string)product.Attribute("ProductCode")) ? new List<XElement>()
                : product.Elements(type.EndsWith("pills") ? "Pill" : "News").Where(item => (DateTime)item.Attribute("Date") > beginDate).ToList();
            if (type.StartsWith("exist"))
            {
                return items.Any() ? bool.TrueString : bool.FalseString;
            }
            if (type == "pills")
            {
                return new XElement("pills", items.GroupBy(item => (string)item.Attribute("Category"))
                    .Select(category => new XElement("category", new XAttribute("name", category.Key), category.Select(Item)))).ToString();
            }
            return new XElement("rss", new XAttribute("version", "2.0"), new XElement("channel",
                new XElement("title", (string)product?.Attribute("Description")), new XElement("link", baseUrl),
                new XElement("description", (string)product?.Attribute("Description")), items.Select(Item))).ToString();
        }

        private static XElement Item(XElement item)
        {
            return new XElement("item", new XElement("title", (string)item.Attribute("Title")), new XElement("link", (string)item.Attribute("Link")),
                new XElement("description", item.Value), new XElement("pubDate", ((DateTime)item.Attribute("Date")).ToString("r")));
        }

        #endregion

        #region Data

        /// <summary>
        /// The product of Brand and ProductCode or, when ProductCode is empty, of Brand, LineCode and Extension.
        /// </summary>
        private static XElement Product(XDocument data, XElement status)
        {
            return Product(data, (string)status.Element(Ns + "Brand"), (string)status.Element(Ns + "ProductCode"),
                (string)status.Element(Ns + "LineCode"), (string)status.Element(Ns + "Extension"));
        }

        private static XElement Product(XDocument data, string brand, string productCode, string lineCode, string extension)
        {
            return data.Root.Elements("Product").FirstOrDefault(product => Same(product, "Brand", brand) && (string.IsNullOrEmpty(productCode)
                ? Same(product, "LineCode", lineCode) && Same(product, "Extension", extension) : Same(product, "ProductCode", productCode)));
        }

        private static bool Enabled(XElement customer, string productCode)
        {
            return customer.Elements("Enabled").Any(enabled => Same(enabled, "ProductCode", productCode));
        }

        private static bool Same(XElement element, string attribute, string value)
        {
            return string.Equals(((string)element.Attribute(attribute) ?? "").Trim(), (value ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares fixed-width digit versions such as 00100000001; a shorter one counts as padded with leading zeros.
        /// </summary>
        private static int Compare(string a, string b)
        {
            return string.CompareOrdinal(a.PadLeft(20, '0'), b.PadLeft(20, '0'));
        }

        private static XElement Copy(XElement from, string attribute, string name = null)
        {
            return new XElement(Ns + (name ?? attribute), (string)from.Attribute(attribute));
        }

        #endregion

        private class Fault : Exception
        {
            public Fault(ErrorType code, string message) : base(message)
            {
                Code = code;
            }

            public ErrorType Code { get; }
        }
    }
}
