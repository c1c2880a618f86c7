// Stand-in web program for the servers that can't be had here, on one loopback address:
// - the cloud file server ("lantalia" form posts and GETs under /lantalia/), over Store.cs;
// - the registration service (/api/activity, /api/devices/..., /api/install/latest/), whose
//   warranty status (devices/status) is a licence check and never answers "OK";
// - the warranty service of SwerveApi (/api/warranty/...), a licence server that always answers a
//   warranty that is not valid;
// - the crash-report SOAP service (SubmitBoomFile at /Service.asmx), which keeps each report.
// getthumbnail answers the stored bytes as they are: there is no renderer.
// Start: dotnet run --project stubs/StandInServer -- --urls http://127.0.0.1:5080 --org example --user admin --password admin
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace StandInServer;

public static class StandIn
{
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = null };
    private const string LantaliaTime = "yyyy-MM-dd-HH:mm:ss.fff";

    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Options: --org, --user and --password seed the organization and its admin member; --latest-version.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var config = builder.Configuration;
        var store = new Store(config["org"] ?? "example", config["user"] ?? "admin", config["password"] ?? "admin");
        builder.Services.AddSingleton(store);
        var app = builder.Build();

        app.MapPost("/lantalia/{api}", async (HttpContext ctx, string api) =>
        {
            var request = ctx.Request;
            var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
            var body = new MemoryStream();
            if (api.Equals("putfile", StringComparison.OrdinalIgnoreCase))
                await request.Body.CopyToAsync(body);
            string? F(string key) => form.TryGetValue(key, out var v) ? v.ToString() : request.Query.TryGetValue(key, out var q) ? q.ToString() : null;
            return Answer(store, null, () => Lantalia(store, api.ToLowerInvariant(), F, Ticket(request), body.ToArray()));
        });

        app.MapGet("/lantalia/{api}", (HttpContext ctx, string api) =>
        {
            var query = ctx.Request.Query;
            api = api.ToLowerInvariant();
            return Answer(store, api is "getfile" or "getthumbnail" ? 500 : null, () =>
            {
                switch (api)
                {
                    case "noop":
                        return Ok();
                    case "logoff":
                        store.Sessions.Remove(store.Authenticate(Ticket(ctx.Request)).Ticket);
                        return Ok();
                    case "getfile":
                    case "getthumbnail":
                        store.Authenticate(Ticket(ctx.Request));
                        var node = store.Get(store.Filespace(query["filespaceid"]), query["path"]);
                        return node.IsFolder ? throw Store.NotFound(node.Path) : Results.Bytes(node.Data, "application/octet-stream");
                    default:
                        throw new ApiError("UNKNOWN_SERVER_ERROR", $"Unknown request {api}", 404);
                }
            });
        });

        app.MapGet("/api/activity", (HttpContext ctx) =>
        {
            var query = ctx.Request.Query;
            lock (store.Lock)
            {
                if (!store.Sessions.ContainsKey(query["ticket"].ToString()))
                    return Results.Unauthorized();
                var from = DateTime.ParseExact(query["fromdate"]!, "M/d/yyyy h:m:s.fff tt", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                var to = DateTime.ParseExact(query["todate"]!, "M/d/yyyy h:m:s.fff tt", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                var events = store.Filespace(query["filespaceid"]).Activity.Where(a => a.EventTime >= from && a.EventTime <= to)
                    .Skip(int.Parse(query["offset"]!)).Take(int.Parse(query["limit"]!));
                return Results.Json(events.Select(a =>
                {
                    var path = a.Operation == 2 ? a.PathBefore : a.PathAfter;
                    var activity = a.Operation switch
                    {
                        0 => 1,
                        1 => a.PathBefore == "" ? 5 : 2,
                        2 => 3,
                        _ => Store.Parent(a.PathBefore).Equals(Store.Parent(a.PathAfter), StringComparison.OrdinalIgnoreCase) ? 4 : 7
                    };
                    return new { Activity = activity, Time = a.EventTime, a.IsFolder, FileName = path[(path.LastIndexOf('/') + 1)..], FilePath = path[..(path.LastIndexOf('/') + 1)], FileSize = a.Size, Username = a.ShortName, EventId = a.EventId.ToString() };
                }).ToList(), JsonOptions);
            }
        });

        // The licence check: a signed-in caller is told that no device has a valid warranty.
        app.MapPost("/api/devices/status/", (JsonElement body) =>
        {
            lock (store.Lock)
                return store.Sessions.ContainsKey(Text(body, "ticket")) ? Results.Json("NO_VALID_WARRANTY") : Results.Unauthorized();
        });

        app.MapPost("/api/install/latest/", (HttpContext ctx, JsonElement body) => Results.Json(new
        {
            Version = config["latest-version"] ?? "1.0.0",
            Required = false,
            DownloadPageUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}/downloads/{Text(body, "application")}"
        }, JsonOptions));

        app.MapPost("/api/devices/info/", (JsonElement body) =>
        {
            lock (store.Lock)
            {
                if (!store.Sessions.TryGetValue(Text(body, "ticket"), out var session))
                    return Results.Unauthorized();
                var serial = Text(body, "serialNumber");
                var device = store.Devices.FirstOrDefault(d => d.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase));
                var status = device == null ? 2 : device.OrgId == session.Member.OrgId ? 1 : 4;
                return Results.Json(new { Status = status, SerialNumber = serial, Name = status == 1 ? device!.ShortName : null }, JsonOptions);
            }
        });

        // Registers the device of this serial number in the caller's organization, or renames it.
        app.MapPost("/api/devices/register/", (JsonElement body) =>
        {
            lock (store.Lock)
            {
                if (!store.Sessions.TryGetValue(Text(body, "ticket"), out var session))
                    return Results.Unauthorized();
                var serial = Text(body, "serialNumber");
                var name = Text(body, "name");
                var orgId = session.Member.OrgId;
                var device = store.Devices.FirstOrDefault(d => d.SerialNumber.Equals(serial, StringComparison.OrdinalIgnoreCase));
                int status;
                if (serial == "" || name == "")
                    status = 0;
                else if (device != null && device.OrgId != orgId)
                    status = 4;
                else if (store.ShortNameTaken(orgId, name, device?.DeviceId))
                    status = 3;
                else
                {
                    if (device == null)
                        store.Devices.Add(device = new Device { OrgId = orgId, SerialNumber = serial });
                    device.ShortName = name;
                    device.Description = Text(body, "description");
                    device.DeviceType = body.GetProperty("type").GetInt32() == 2 ? "spectragnss" : "spectra";
                    status = 1;
                }
                return Results.Json(new { Status = status, SerialNumber = serial, Name = name }, JsonOptions);
            }
        });

        // The licence server of SwerveApi: every warranty it reports has expired.
        app.MapPost("/api/warranty/{kind}/{application}/{serialNumber}/", () => Results.Json(new
        {
            Status = 1,
            VersionInstalled = "",
            Metacode = "",
            ExpirationDate = DateTime.MinValue,
            VersionAvailable = "",
            ReadmeLink = "",
            DownloadLink = ""
        }, JsonOptions));

        app.MapPost("/Service.asmx", async (HttpContext ctx, ILogger<Store> log) =>
        {
            var request = await XDocument.LoadAsync(ctx.Request.Body, LoadOptions.None, ctx.RequestAborted);
            var report = request.Descendants().FirstOrDefault(e => e.Name.LocalName == "boomFileContents")?.Value ?? "";
            lock (store.Lock)
                store.CrashReports.Add(report);
            log.LogInformation("Crash report received ({Length} characters)", report.Length);
            XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/", tempuri = "http://tempuri.org/";
            var response = new XElement(soap + "Envelope", new XElement(soap + "Body",
                new XElement(tempuri + "SubmitBoomFileResponse", new XElement(tempuri + "SubmitBoomFileResult", report == "" ? "Failure" : "Success"))));
            return Results.Text(response.ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");
        });

        return app;
    }

    private static string? Ticket(HttpRequest request) => request.Cookies["ticket"] ?? request.Query["ticket"].FirstOrDefault();

    private static string Text(JsonElement body, string name) =>
        body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString()! : "";

    private static object Ok() => new { Success = true };

    private static IResult Answer(Store store, int? errorStatus, Func<object> work)
    {
        try
        {
            object result;
            lock (store.Lock)
                result = work();
            return result as IResult ?? Results.Json(result, JsonOptions);
        }
        catch (ApiError e)
        {
            return Results.Json(new { Success = false, e.ErrorId, e.Message }, JsonOptions, statusCode: errorStatus ?? e.Status);
        }
    }

    private static DateTime? ParseTime(string? text) => text == null ? null :
        DateTime.ParseExact(text, LantaliaTime, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    private static Dictionary<string, object?> Entry(Node n) => new()
    {
        ["EntryName"] = n.Name, ["EntryId"] = n.EntryId, ["IsFolder"] = n.IsFolder, ["MD5Hash"] = n.IsFolder ? null : n.Md5,
        ["CreateTime"] = n.Created, ["ModifyTime"] = n.Modified, ["ModifyMemberDisplayName"] = n.ModifyMember,
        ["Size"] = n.IsFolder ? null : n.Data.LongLength, ["Success"] = true
    };

    private static object MemberJson(Store store, Member m)
    {
        var org = store.Orgs.FirstOrDefault(o => o.OrgId == m.OrgId);
        return new { m.FirstName, m.LastName, m.MemberId, m.EmailAddress, m.OrgAdmin, m.OrgId, OrgShortName = org?.ShortName, OrgTitle = org?.Title, m.LoginEnabled, m.ShortName, m.LastLoginTime, type = 1 };
    }

    private static object DeviceJson(Store store, Device d)
    {
        var org = store.Orgs.FirstOrDefault(o => o.OrgId == d.OrgId);
        return new { d.DeviceId, d.Description, d.SerialNumber, d.DeviceType, d.ShortName, d.OrgId, OrgName = org?.ShortName, OrgShortName = org?.ShortName, OrgTitle = org?.Title, d.LastLoginTime, Status = d.Status == "registered" ? 1 : 0, LoginEnabled = true };
    }

    private static object FilespaceJson(Filespace fs) => new { Success = true, fs.ShortName, fs.Title, fs.Description, fs.FilespaceId, fs.OrgId };

    private static object DeletedJson(Deleted d) => new
    {
        EntryId = d.Cookie, EntryName = d.Top.Path, ModifyTime = d.Top.Modified, ModifyMember = d.Top.ModifyMember,
        ModifyMemberDisplayName = d.Top.ModifyMember, Size = d.Top.IsFolder ? 0 : d.Top.Data.LongLength
    };

    private static object Lantalia(Store store, string api, Func<string, string?> F, string? ticket, byte[] body)
    {
        if (api == "noop")
            return Ok();
        if (api == "login")
        {
            var session = store.Login(F("orgname"), F("username"), F("password"));
            return new { Success = true, session.Ticket, AccountId = session.Member.MemberId, CurrentTime = DateTime.UtcNow, LastLoginMethod = "lantalia", Protocol = "lantalia" };
        }
        if (api == "getfilespace")
            return FilespaceJson(store.Filespace(F("filespaceid")));

        var who = store.Authenticate(ticket).Member;
        Filespace Fs() => store.Filespace(F("filespaceid"));
        switch (api)
        {
            case "getmember":
                return new { Success = true, Data = MemberJson(store, F("memberid") == null ? who : store.Member(F("memberid"))) };
            case "getmembers":
                return new { Success = true, Members = store.Members.Where(m => m.OrgId == F("orgid")).Select(m => MemberJson(store, m)).ToList() };
            case "setmember":
            {
                var member = F("memberid") == null ? new Member { OrgId = store.Org(F("orgid")).OrgId } : store.Member(F("memberid"));
                var shortName = F("shortname") ?? member.ShortName;
                if (store.ShortNameTaken(member.OrgId, shortName, member.MemberId))
                    throw new ApiError("MEMBER_WITH_THIS_SHORTNAME_IN_THIS_ORGANIZATION_ALREADY_EXISTS", $"{shortName} is taken");
                member.ShortName = shortName;
                member.FirstName = F("firstname") ?? member.FirstName;
                member.LastName = F("lastname") ?? member.LastName;
                member.Password = F("password") ?? member.Password;
                member.EmailAddress = F("emailaddress") ?? member.EmailAddress;
                member.LoginEnabled = bool.Parse(F("loginenabled") ?? member.LoginEnabled.ToString());
                member.OrgAdmin = bool.Parse(F("orgadmin") ?? member.OrgAdmin.ToString());
                if (!store.Members.Contains(member))
                    store.Members.Add(member);
                return new { Success = true, member.MemberId };
            }
            case "deletemember":
                store.Members.Remove(store.Member(F("memberid")));
                return Ok();
            case "getfilespaces":
                return new { Success = true, Filespaces = store.Filespaces.Where(f => f.OrgId == F("orgid")).Select(FilespaceJson).ToList() };
            case "setfilespace":
            {
                var org = store.Org(F("orgid"));
                if (store.Filespaces.Any(f => f.OrgId == org.OrgId && f.ShortName.Equals(F("shortname"), StringComparison.OrdinalIgnoreCase)))
                    throw new ApiError("UNKNOWN_SERVER_ERROR", $"A filespace named {F("shortname")} already exists");
                return FilespaceJson(store.AddFilespace(org.OrgId, F("shortname") ?? "", F("title") ?? "", F("description") ?? ""));
            }
            case "deletefilespace":
                store.Filespaces.Remove(Fs());
                return Ok();
            case "getgroups":
            {
                var org = store.Org(F("orgid"));
                var group = new { org.GroupId, GroupName = "AllUsers", GroupType = "EZOnLine", org.CreateTime, ModifyTime = org.CreateTime, OrgDisplayName = org.Title, org.OrgId, OrgName = org.ShortName };
                return new { Success = true, Groups = new[] { group } };
            }
            case "putresourceacl":
            {
                var fs = store.Filespace(F("resourceid"));
                if (F("appendtoexistingacl") != "true")
                    fs.Acl.Clear();
                fs.Acl.Add((F("aclentry") ?? "", F("aclentrytype") ?? "", F("aclentrylevel") ?? ""));
                return Ok();
            }
            case "getfilespaceactivity":
            {
                var events = store.ActivitySince(Fs(), long.TryParse(F("sinceeventid"), out var id) ? id : null, ParseTime(F("sincecreatetime")));
                if (F("orderdirection") == "desc")
                    events = events.Reverse();
                var data = events.Take(int.Parse(F("limit") ?? "100")).Select(a => new
                {
                    EventId = a.EventId.ToString(), a.EventTime, a.AccountId, a.ShortName, a.EntryId, a.PathBefore, a.PathAfter,
                    PathType = a.IsFolder ? 1 : 0, a.Operation, a.Size, Protocol = "lantalia"
                });
                return new { Success = true, Data = data.ToList() };
            }
            case "lastdirchange":
                return new { Success = true, LastUpdatedDateTime = store.LastChange(Fs(), F("path")) };
            case "dir":
            {
                var fs = Fs();
                var node = store.Get(fs, F("path"));
                var reply = Entry(node);
                reply["Entries"] = node.IsFolder ? store.Children(fs, node.Path).Select(Entry).ToList() : [Entry(node)];
                return reply;
            }
            case "del":
                store.Delete(Fs(), who, F("path"));
                return Ok();
            case "ren":
                store.Rename(Fs(), who, F("path"), F("newpath") ?? "");
                return Ok();
            case "mkdir":
            {
                var node = store.MakeDirectory(Fs(), who, F("path"));
                return new { Success = true, node.EntryId, node.Path };
            }
            case "putfile":
            {
                var node = store.PutFile(Fs(), who, F("path") ?? "", body, ParseTime(F("createtime")), ParseTime(F("modifytime")), F("replace") == "true");
                return new { Success = true, node.EntryId, node.Path };
            }
            case "getdeletedfolders":
                return new { Success = true, Folders = store.DeletedBelow(Fs(), F("path") ?? "/", F("recursive") == "true", true).Select(DeletedJson).ToList() };
            case "getdeletedfiles":
                return new { Success = true, Files = store.DeletedBelow(Fs(), F("path") ?? "/", F("recursive") == "true", false).Select(DeletedJson).ToList() };
            case "undeletefile":
            case "undeletefolder":
            {
                var folder = api == "undeletefolder";
                var (node, conflicts) = store.Undelete(Fs(), who, F("deletecookie") ?? "", F("path") ?? "", F(folder ? "merge" : "overwrite") == "true", folder);
                var reply = Entry(node);
                if (!folder)
                    reply["Entries"] = new[] { Entry(node) };
                reply["DeleteCookie"] = F("deletecookie");
                reply["Conflicts"] = conflicts;
                return reply;
            }
            case "getdevice":
                return new { Success = true, Data = DeviceJson(store, store.Device(F("deviceid"))) };
            case "getdevices":
            {
                var devices = store.Devices.Where(d => d.OrgId == F("orgid")).Select(d => DeviceJson(store, d)).ToList();
                return new { Success = true, DeviceLicenseCount = 100, DeviceLicenseUsed = devices.Count, Devices = devices };
            }
            case "setdevice":
            {
                var device = F("deviceid") == null ? new Device { OrgId = store.Org(F("orgid")).OrgId } : store.Device(F("deviceid"));
                var shortName = F("shortname") ?? device.ShortName;
                if (store.ShortNameTaken(device.OrgId, shortName, device.DeviceId))
                    throw new ApiError("DEVICE_OR_MEMBER_WITH_THIS_SHORTNAME_IN_THIS_ORGANIZATION_ALREADY_EXISTS", $"{shortName} is taken");
                device.ShortName = shortName;
                device.Description = F("description") ?? device.Description;
                device.SerialNumber = F("serialnumber") ?? device.SerialNumber;
                device.Password = F("password") ?? device.Password;
                device.DeviceType = F("devicetype") ?? device.DeviceType;
                device.Status = F("status") ?? device.Status;
                if (!store.Devices.Contains(device))
                    store.Devices.Add(device);
                return new { Success = true, device.DeviceId };
            }
            case "deletedevice":
                store.Devices.Remove(store.Device(F("deviceid")));
                return Ok();
            case "getorganizationdashboard":
                return new { Success = true, Devices = store.Devices.Where(d => d.SerialNumber.Equals(F("query"), StringComparison.OrdinalIgnoreCase)).Select(d => DeviceJson(store, d)).ToList() };
            case "setorganization":
            {
                var org = store.AddOrg(F("shortname") ?? "", F("title") ?? "", F("description") ?? "", F("systemandserviceemail") ?? "");
                return new { Success = true, org.OrgId };
            }
            case "getorganization":
            {
                var org = store.Org(F("orgid"));
                return new { Success = true, Data = new { org.Title, org.ShortName, org.Description, org.OrgId, org.SystemAndServiceEmail } };
            }
            case "findspecificorganization":
            {
                var org = store.Orgs.FirstOrDefault(o => o.ShortName.Equals(F("shortname"), StringComparison.OrdinalIgnoreCase)) ?? throw Store.NotFound("Organization");
                return new { Success = true, org.OrgId, org.ShortName, org.Title };
            }
            default:
                throw new ApiError("UNKNOWN_SERVER_ERROR", $"Unknown request {api}", 404);
        }
    }
}
