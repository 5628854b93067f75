// Stand-in for Salesforce's OAuth token endpoint and Pardot's XML API for prospects and custom
// fields, for one account given on the command line; everything is kept in memory.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;

public class PardotServer
{
    private readonly IConfiguration _account;
    private readonly ConcurrentDictionary<string, DateTime> _tokens = new ConcurrentDictionary<string, DateTime>();
    private readonly List<Dictionary<string, string>> _prospects = new List<Dictionary<string, string>>();
    private readonly List<(string FieldId, string Type)> _customFields;

    private PardotServer(IConfiguration account)
    {
        _account = account;
        _customFields = (account["CustomFields"] ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(f => f.Split(':')).Select(f => (f[0], f.Length > 1 ? f[1] : "Text")).ToList();
    }

    public static void Main(string[] args)
    {
        Build(args).Run();
    }

    /// <summary>
    /// Settings: --urls, --Email, --Password, --Token, --ConsumerKey, --ConsumerSecret,
    /// --BusinessUnitId, --CustomFields field_id:Type,... and --TokenLifetimeSeconds.
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var server = new PardotServer(app.Configuration);
        app.MapPost("/services/oauth2/token", (HttpRequest request) => server.Token(request.Form));
        app.MapPost("/services/oauth2/revoke", (HttpRequest request) => server._tokens.TryRemove(request.Form["token"].ToString(), out _));
        app.MapMethods("/api/{apiObject}/version/{version}/do/{**path}", new[] { "GET", "POST" },
            (HttpRequest request, string apiObject, string version, string path) => server.Api(request, apiObject, version, path));
        return app;
    }

    private IResult Token(IFormCollection form)
    {
        // Only the username-password flow is served and any other grant_type, refresh_token
        // included, is refused, whereas Salesforce also takes the authorization-code,
        // refresh-token and JWT bearer flows.
        if (form["grant_type"] != "password")
        {
            return Results.BadRequest(new Dictionary<string, string> { ["error"] = "unsupported_grant_type", ["error_description"] = "grant type not supported" });
        }

        if (form["client_id"] != _account["ConsumerKey"] || form["client_secret"] != _account["ConsumerSecret"])
        {
            return Results.BadRequest(new Dictionary<string, string> { ["error"] = "invalid_client_id", ["error_description"] = "client identifier invalid" });
        }

        if (form["username"] != _account["Email"] || form["password"] != _account["Password"] + _account["Token"])
        {
            return Results.BadRequest(new Dictionary<string, string> { ["error"] = "invalid_grant", ["error_description"] = "authentication failure" });
        }

        var token = Guid.NewGuid().ToString("N");
        _tokens[token] = DateTime.UtcNow.AddSeconds(double.Parse(_account["TokenLifetimeSeconds"] ?? "7200"));
        // The reply gives a fixed local instance_url and the token's first eight characters as
        // signature; Salesforce returns the org's own instance URL and a Base64 HMAC-SHA256
        // signature over id and issued_at made with the consumer secret.
        return Results.Ok(new Dictionary<string, string>
        {
            ["access_token"] = token,
            ["instance_url"] = "http://127.0.0.1",
            ["id"] = "/id/" + _account["Email"],
            ["token_type"] = "Bearer",
            ["issued_at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(),
            ["signature"] = token.Substring(0, 8)
        });
    }

    private IResult Api(HttpRequest request, string apiObject, string version, string path)
    {
        var authorization = request.Headers.Authorization.ToString();
        if (!authorization.StartsWith("Bearer ") || !_tokens.TryGetValue(authorization.Substring(7), out var expires) || expires < DateTime.UtcNow)
        {
            return Xml(Error("184", "access_token is invalid, unknown, or malformed"), StatusCodes.Status401Unauthorized);
        }

        if (request.Headers["Pardot-Business-Unit-Id"] != _account["BusinessUnitId"])
        {
            return Xml(Error("181", "Business Unit ID is invalid"));
        }

        if (version != "3" && version != "4")
        {
            return Xml(Error("1", "Invalid API version"));
        }

        var form = request.HasFormContentType ? request.Form : new FormCollection(null);
        var segments = path.Split('/');
        lock (_prospects)
        {
            switch (apiObject + "/" + segments[0])
            {
                case "customField/query":
                    return Xml(Ok(new XElement("result", new XElement("total_results", _customFields.Count),
                        _customFields.Select((f, i) => new XElement("customField", new XElement("id", i + 1), new XElement("name", f.FieldId),
                            new XElement("field_id", f.FieldId), new XElement("type", f.Type))))));
                case "prospect/query":
                    var offset = int.Parse(form["offset"].FirstOrDefault() ?? "0");
                    var limit = Math.Min(int.Parse(form["limit"].FirstOrDefault() ?? "200"), 200);
                    return Xml(Ok(new XElement("result", new XElement("total_results", _prospects.Count),
                        _prospects.Skip(offset).Take(limit).Select(ProspectXml))));
                case "prospect/create" when segments.Length == 3 && segments[1] == "email":
                    if (!segments[2].Contains('@'))
                    {
                        return Xml(Error("4", "Invalid prospect email address"));
                    }

                    var created = new Dictionary<string, string> { ["id"] = (_prospects.Count + 1).ToString() };
                    _prospects.Add(created);
                    Save(created, form, segments[2]);
                    return Xml(Ok(ProspectXml(created)));
                case "prospect/update" when segments.Length == 3 && segments[1] == "id":
                case "prospect/read" when segments.Length == 3:
                    var prospect = _prospects.FirstOrDefault(p => p[segments[1]] == segments[2]);
                    if (prospect == null)
                    {
                        return Xml(segments[1] == "email" ? Error("4", "Invalid prospect email address") : Error("3", "Invalid prospect ID"));
                    }

                    if (segments[0] == "update")
                    {
                        Save(prospect, form, form["email"].FirstOrDefault() ?? prospect["email"]);
                    }

                    return Xml(Ok(ProspectXml(prospect)));
                default:
                    return Xml(Error("1", "Invalid action"));
            }
        }
    }

    /// <summary>
    /// A checkbox or multi-select custom field arrives as field_id_0, field_id_1, ... and is kept
    /// as its values joined by commas.
    /// </summary>
    private void Save(Dictionary<string, string> prospect, IFormCollection form, string email)
    {
        foreach (var field in form)
        {
            var multiValue = _customFields.FirstOrDefault(f => f.Type is "Checkbox" or "Multi-Select" && field.Key.StartsWith(f.FieldId + "_"));
            if (multiValue.FieldId == null)
            {
                prospect[field.Key] = field.Value;
            }
        }

        foreach (var field in _customFields.Where(f => f.Type is "Checkbox" or "Multi-Select"))
        {
            var values = form.Where(f => f.Key.StartsWith(field.FieldId + "_")).OrderBy(f => f.Key).Select(f => f.Value.ToString()).ToList();
            if (values.Count > 0)
            {
                prospect[field.FieldId] = string.Join(",", values);
            }
        }

        prospect["email"] = email;
    }

    private static XElement ProspectXml(Dictionary<string, string> prospect)
    {
        return new XElement("prospect", prospect.Select(f => new XElement(XmlConvert.EncodeLocalName(f.Key), f.Value)));
    }

    private static XElement Ok(XElement content)
    {
        return new XElement("rsp", new XAttribute("stat", "ok"), new XAttribute("version", "1.0"), content);
    }

    private static XElement Error(string code, string message)
    {
        return new XElement("rsp", new XAttribute("stat", "fail"), new XAttribute("version", "1.0"),
            new XElement("err", new XAttribute("code", code), message));
    }

    private static IResult Xml(XElement rsp, int statusCode = StatusCodes.Status200OK)
    {
        return Results.Text(new XDocument(rsp).ToString(), "application/xml", null, statusCode);
    }
}
