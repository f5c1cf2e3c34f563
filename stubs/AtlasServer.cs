// Stand-in for the ATLAS server: a small in-memory OData data service (Atom payloads) on HttpListener,
// bound to a free port of 127.0.0.1. It holds the entity sets Patient, Session, File and Clinic keyed
// by Id, and answers only with what clients stored.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml.Linq;

namespace ZALNERO.Atlas.Server {
  public class AtlasServer : IDisposable {
    private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
    private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
    private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";

    private readonly HttpListener listener = new HttpListener();

    /// <summary>
    /// Entity set name to the m:properties of each stored entity by Id.
    /// </summary>
    private readonly Dictionary<string, SortedDictionary<int, XElement>> sets =
      new[] {"Patient", "Session", "File", "Clinic"}.ToDictionary(s => s, s => new SortedDictionary<int, XElement>());

    private int lastId;

    public Uri ServiceRoot { get; }

    /// <summary>
    /// Start serving on a free port of 127.0.0.1.
    /// </summary>
    public AtlasServer() {
      var free = new TcpListener(IPAddress.Loopback, 0);
      free.Start();
      ServiceRoot = new Uri($"http://127.0.0.1:{((IPEndPoint) free.LocalEndpoint).Port}/");
      free.Stop();
      listener.Prefixes.Add(ServiceRoot.ToString());
      listener.Start();
      new Thread(Serve) {IsBackground = true}.Start();
    }

    public void Dispose() => listener.Close();

    private void Serve() {
      while (true) {
        HttpListenerContext context;
        try {
          context = listener.GetContext();
        }
        catch (Exception) {
          return; // closed
        }

        Answer(context.Request, context.Response);
        context.Response.Close();
      }
    }

    private void Answer(HttpListenerRequest request, HttpListenerResponse response) {
      // Set, Set(), Set(key), Set(key)/Navigation, Set(key)/Navigation()
      var path = Regex.Match(request.Url.AbsolutePath, @"^/(\w+)(?:\((\d*)\))?(?:/(\w+))?");
      if (!path.Success || !sets.TryGetValue(path.Groups[1].Value, out var set)) {
        response.StatusCode = 404;
        return;
      }

      var name = path.Groups[1].Value;
      int.TryParse(path.Groups[2].Value, out var key);
      var navigation = path.Groups[3].Value;
      set.TryGetValue(key, out var row);
      if (key != 0 && row == null) {
        response.StatusCode = 404;
        return;
      }

      switch (request.HttpMethod) {
        case "GET" when key == 0:
          var filter = request.QueryString["$filter"];
          var rows = set.Values.Where(r => filter == null || Regex.Split(filter, " and ").All(c => Matches(r, c)));
          var top = request.QueryString["$top"];
          Write(response, 200, Feed(name, top == null ? rows : rows.Take(int.Parse(top))));
          return;
        case "GET" when navigation == string.Empty:
          Write(response, 200, Entry(name, row));
          return;
        case "GET" when sets.ContainsKey(navigation):
          // A reference: the row of the navigation's set whose Id is this row's <Navigation>Id.
          int.TryParse(Value(row, navigation + "Id"), out var id);
          if (sets[navigation].TryGetValue(id, out var target)) {
            Write(response, 200, Entry(navigation, target));
          }
          else {
            response.StatusCode = 204;
          }

          return;
        case "GET":
          // A collection: the rows of the set named in singular whose <Set>Id is this row's key.
          var many = navigation.TrimEnd('s');
          Write(response, 200, Feed(many, sets[many].Values.Where(r => Value(r, name + "Id") == key.ToString())));
          return;
        case "POST":
          row = Properties(request);
          row.SetElementValue(D + "Id", ++lastId);
          set[lastId] = row;
          response.Headers["Location"] = Uri(name, row);
          Write(response, 201, Entry(name, row));
          return;
        case "MERGE":
          foreach (var property in Properties(request).Elements()) {
            row.Elements(property.Name).Remove();
            row.Add(property);
          }

          break;
        case "PUT":
          set[key] = Properties(request);
          break;
        case "DELETE":
          set.Remove(key);
          break;
      }

      response.StatusCode = 204;
    }

    private static XElement Properties(HttpListenerRequest request) =>
      XDocument.Load(request.InputStream).Descendants(M + "properties").First();

    private static string Value(XElement row, string property) {
      var element = row.Element(D + property);
      return element == null || (string) element.Attribute(M + "null") == "true" ? null : element.Value;
    }

    /// <summary>
    /// A clause "Property eq literal", also as "(cast(Property,'Edm.Type')) eq literal".
    /// </summary>
    private static bool Matches(XElement row, string clause) {
      var parts = Regex.Match(clause, @"^[(\s]*(?:cast\()?(\w+)(?:,'[\w.]+'\))?\)*\s+eq\s+(?:\w*'(.*)'|(\w+?)L?)\)*$");
      var literal = parts.Groups[2].Success ? parts.Groups[2].Value.Replace("''", "'") : parts.Groups[3].Value;
      return Value(row, parts.Groups[1].Value) == (literal == "null" && !parts.Groups[2].Success ? null : literal);
    }

    private string Uri(string set, XElement row) => $"{ServiceRoot}{set}({Value(row, "Id")})";

    private XElement Entry(string set, XElement row) =>
      new XElement(Atom + "entry",
                   new XElement(Atom + "id", Uri(set, row)),
                   new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("href", Uri(set, row))),
                   new XElement(Atom + "content", new XAttribute("type", "application/xml"), row));

    private XElement Feed(string set, IEnumerable<XElement> rows) =>
      new XElement(Atom + "feed", new XElement(Atom + "id", ServiceRoot + set), rows.Select(r => Entry(set, r)));

    private static void Write(HttpListenerResponse response, int status, XElement body) {
      response.StatusCode = status;
      response.ContentType = "application/atom+xml;charset=utf-8";
      body.Save(response.OutputStream);
    }
  }
}
