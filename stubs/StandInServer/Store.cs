// Stand-in for the cloud file server, its registration service, the warranty service and the
// crash-report service, which can't be had here. This file holds their state in memory: the
// organizations, members, devices, groups, filespaces with their files and folders (times, sizes,
// MD5s, entry ids), deleted entries, activity, sign-in tickets and the crash reports received.
// Sign-in is a plain stand-in over the members it holds. One lock guards every call.
using System.Security.Cryptography;

namespace StandInServer;

/// <summary>A failure answered as {Success:false, ErrorId, Message}.</summary>
public class ApiError(string errorId, string message, int status = 400) : Exception(message)
{
    public string ErrorId { get; } = errorId;
    public int Status { get; } = status;
}

public class Org
{
    public string OrgId = Guid.NewGuid().ToString(), ShortName = "", Title = "", Description = "", SystemAndServiceEmail = "";
    public string GroupId = Guid.NewGuid().ToString();
    public DateTime CreateTime = DateTime.UtcNow;
}

public class Member
{
    public string MemberId = Guid.NewGuid().ToString(), OrgId = "", ShortName = "", Password = "", FirstName = "", LastName = "", EmailAddress = "";
    public bool OrgAdmin, LoginEnabled = true;
    public DateTime? LastLoginTime;
}

public class Device
{
    public string DeviceId = Guid.NewGuid().ToString(), OrgId = "", ShortName = "", Password = "", SerialNumber = "", Description = "", DeviceType = "spectra", Status = "registered";
    public DateTime? LastLoginTime;
}

public class Node
{
    public string EntryId = Guid.NewGuid().ToString(), Path = "/";
    public bool IsFolder;
    public DateTime Created, Modified, Changed;
    public byte[] Data = [];
    public string Md5 = "", ModifyMember = "";
    public string Name => Path == "/" ? "" : Path[(Path.LastIndexOf('/') + 1)..];
}

public class Deleted
{
    public string Cookie = Guid.NewGuid().ToString();
    public required Node Top;
    public List<Node> Below = [];
}

public class Activity
{
    public long EventId;
    public DateTime EventTime;
    public string AccountId = "", ShortName = "", EntryId = "", PathBefore = "", PathAfter = "";
    public bool IsFolder;
    public int Operation; // 0 New, 1 Update, 2 Delete, 3 Rename
    public long Size;
}

public class Filespace
{
    public string FilespaceId = Guid.NewGuid().ToString(), OrgId = "", ShortName = "", Title = "", Description = "";
    public List<(string Entry, string Type, string Level)> Acl = [];
    public Dictionary<string, Node> Nodes = new(StringComparer.OrdinalIgnoreCase);
    public List<Deleted> Deleted = [];
    public List<Activity> Activity = [];
}

public record Session(string Ticket, Member Member);

public class Store
{
    public readonly object Lock = new();
    public List<Org> Orgs = [];
    public List<Member> Members = [];
    public List<Device> Devices = [];
    public List<Filespace> Filespaces = [];
    public Dictionary<string, Session> Sessions = [];
    public List<string> CrashReports = [];
    private long _lastEventId;

    public static ApiError NotFound(string what) => new("FILE_DOES_NOT_EXIST", $"{what} does not exist", 404);

    /// <summary>Seeds one organization with its AllUsers group, an admin member and a "sync" filespace.</summary>
    public Store(string orgShortName, string adminShortName, string adminPassword)
    {
        var org = AddOrg(orgShortName, orgShortName, "", "");
        Members.Add(new Member { OrgId = org.OrgId, ShortName = adminShortName, Password = adminPassword, FirstName = adminShortName, OrgAdmin = true });
        var sync = AddFilespace(org.OrgId, "sync", "Sync", "");
        sync.Acl.Add((org.GroupId, "Group", "Editor"));
    }

    public Org AddOrg(string shortName, string title, string description, string email)
    {
        if (Orgs.Any(o => o.Title.Equals(title, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError("ORGANIZATION_WITH_THIS_TITLE_ALREADY_EXIST", $"An organization titled {title} already exists");
        if (Orgs.Any(o => o.ShortName.Equals(shortName, StringComparison.OrdinalIgnoreCase)))
            throw new ApiError("ORGANIZATION_WITH_THIS_SHORTNAME_ALREADY_EXIST", $"An organization named {shortName} already exists");
        var org = new Org { ShortName = shortName, Title = title, Description = description, SystemAndServiceEmail = email };
        Orgs.Add(org);
        return org;
    }

    public Filespace AddFilespace(string orgId, string shortName, string title, string description)
    {
        var now = DateTime.UtcNow;
        var fs = new Filespace { OrgId = orgId, ShortName = shortName, Title = title, Description = description };
        fs.Nodes["/"] = new Node { IsFolder = true, Created = now, Modified = now, Changed = now };
        Filespaces.Add(fs);
        return fs;
    }

    public Org Org(string? orgId) => Orgs.FirstOrDefault(o => o.OrgId == orgId) ?? throw NotFound("Organization");
    public Member Member(string? id) => Members.FirstOrDefault(m => m.MemberId == id) ?? throw NotFound("Member");
    public Device Device(string? id) => Devices.FirstOrDefault(d => d.DeviceId == id) ?? throw NotFound("Device");
    public Filespace Filespace(string? id) => Filespaces.FirstOrDefault(f => f.FilespaceId.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? throw NotFound("Filespace");

    /// <summary>Members and devices share the short names of an organization.</summary>
    public bool ShortNameTaken(string orgId, string shortName, string? exceptId) =>
        Members.Any(m => m.OrgId == orgId && m.MemberId != exceptId && m.ShortName.Equals(shortName, StringComparison.OrdinalIgnoreCase)) ||
        Devices.Any(d => d.OrgId == orgId && d.DeviceId != exceptId && d.ShortName.Equals(shortName, StringComparison.OrdinalIgnoreCase));

    public Session Login(string? orgName, string? userName, string? password)
    {
        var org = Orgs.FirstOrDefault(o => o.ShortName.Equals(orgName, StringComparison.OrdinalIgnoreCase));
        var member = Members.FirstOrDefault(m => m.OrgId == org?.OrgId && m.ShortName.Equals(userName, StringComparison.OrdinalIgnoreCase));
        if (member == null || member.Password != password)
            throw new ApiError("NOT_AUTHENTICATED", "The user name or password is wrong", 401);
        if (!member.LoginEnabled)
            throw new ApiError("ACCOUNT_IS_DISABLED", "The account is disabled", 403);
        member.LastLoginTime = DateTime.UtcNow;
        var session = new Session(Guid.NewGuid().ToString("N"), member);
        Sessions[session.Ticket] = session;
        return session;
    }

    public Session Authenticate(string? ticket) =>
        ticket != null && Sessions.TryGetValue(ticket, out var session) ? session : throw new ApiError("NOT_AUTHENTICATED", "Not signed in", 401);

    // Files and folders

    /// <summary>"/a//b/" and "a/b" both give "/a/b"; the root is "/".</summary>
    public static string Norm(string? path) => "/" + string.Join('/', (path ?? "").Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries));

    public static string Parent(string path) => path.LastIndexOf('/') <= 0 ? "/" : path[..path.LastIndexOf('/')];

    public static bool IsBelow(string path, string folder) => folder == "/" ? path != "/" : path.StartsWith(folder + "/", StringComparison.OrdinalIgnoreCase);

    public Node Get(Filespace fs, string? path) => fs.Nodes.TryGetValue(Norm(path), out var node) ? node : throw NotFound(Norm(path));

    public IEnumerable<Node> Children(Filespace fs, string folder) => fs.Nodes.Values.Where(n => n.Path != "/" && Parent(n.Path).Equals(folder, StringComparison.OrdinalIgnoreCase)).OrderBy(n => n.Path);

    /// <summary>The newest change of the folder or of anything below it.</summary>
    public DateTime LastChange(Filespace fs, string? path)
    {
        var folder = Get(fs, path);
        return fs.Nodes.Values.Where(n => n == folder || IsBelow(n.Path, folder.Path)).Max(n => n.Changed);
    }

    private void Touch(Filespace fs, string path, DateTime now)
    {
        if (fs.Nodes.TryGetValue(path, out var node))
            node.Changed = now;
    }

    private void Log(Filespace fs, Member who, int operation, Node node, string before, string after) =>
        fs.Activity.Add(new Activity
        {
            EventId = ++_lastEventId, EventTime = DateTime.UtcNow, AccountId = who.MemberId, ShortName = who.ShortName, EntryId = node.EntryId,
            PathBefore = before, PathAfter = after, IsFolder = node.IsFolder, Operation = operation, Size = node.Data.LongLength
        });

    /// <summary>Creates the folder and any missing parents; an existing folder is returned as it is.</summary>
    public Node MakeDirectory(Filespace fs, Member who, string? path)
    {
        path = Norm(path);
        if (fs.Nodes.TryGetValue(path, out var existing))
            return existing.IsFolder ? existing : throw new ApiError("UNKNOWN_SERVER_ERROR", $"A file already exists at {path}");
        MakeDirectory(fs, who, Parent(path));
        var now = DateTime.UtcNow;
        var node = new Node { Path = path, IsFolder = true, Created = now, Modified = now, Changed = now, ModifyMember = who.ShortName };
        fs.Nodes[path] = node;
        Touch(fs, Parent(path), now);
        Log(fs, who, 0, node, "", path);
        return node;
    }

    /// <summary>Stores a file, creating missing parent folders; a replaced file keeps its entry id.</summary>
    public Node PutFile(Filespace fs, Member who, string path, byte[] data, DateTime? created, DateTime? modified, bool replace)
    {
        path = Norm(path);
        var now = DateTime.UtcNow;
        fs.Nodes.TryGetValue(path, out var node);
        if (node != null && (node.IsFolder || !replace))
            throw new ApiError("UNKNOWN_SERVER_ERROR", $"An entry already exists at {path}");
        MakeDirectory(fs, who, Parent(path));
        var isNew = node == null;
        node ??= new Node { Path = path };
        node.Data = data;
        node.Md5 = Convert.ToHexStringLower(MD5.HashData(data));
        node.Created = created ?? (isNew ? now : node.Created);
        node.Modified = modified ?? now;
        node.Changed = now;
        node.ModifyMember = who.ShortName;
        fs.Nodes[path] = node;
        Touch(fs, Parent(path), now);
        Log(fs, who, isNew ? 0 : 1, node, isNew ? "" : path, path);
        return node;
    }

    /// <summary>Moves the entry and everything below it; entry ids are kept.</summary>
    public Node Rename(Filespace fs, Member who, string? path, string newPath)
    {
        var node = Get(fs, path);
        newPath = Norm(newPath);
        if (node.Path == "/")
            throw new ApiError("MALFORMED_PATH", "The root can't be renamed");
        if (fs.Nodes.TryGetValue(newPath, out var other) && other != node)
            throw new ApiError("UNKNOWN_SERVER_ERROR", $"An entry already exists at {newPath}");
        var parent = Get(fs, Parent(newPath));
        if (!parent.IsFolder)
            throw NotFound(parent.Path);
        var oldPath = node.Path;
        var now = DateTime.UtcNow;
        foreach (var n in fs.Nodes.Values.Where(n => n == node || IsBelow(n.Path, oldPath)).ToList())
        {
            fs.Nodes.Remove(n.Path);
            n.Path = newPath + n.Path[oldPath.Length..];
            fs.Nodes[n.Path] = n;
        }
        node.Changed = now;
        Touch(fs, Parent(oldPath), now);
        Touch(fs, Parent(newPath), now);
        Log(fs, who, 3, node, oldPath, newPath);
        return node;
    }

    /// <summary>Keeps the entry, and everything below it, as one deleted entry.</summary>
    public Deleted Delete(Filespace fs, Member who, string? path)
    {
        var node = Get(fs, path);
        if (node.Path == "/")
            throw new ApiError("MALFORMED_PATH", "The root can't be deleted");
        var deleted = new Deleted { Top = node, Below = fs.Nodes.Values.Where(n => IsBelow(n.Path, node.Path)).ToList() };
        foreach (var n in deleted.Below.Append(node))
            fs.Nodes.Remove(n.Path);
        fs.Deleted.Add(deleted);
        Touch(fs, Parent(node.Path), DateTime.UtcNow);
        Log(fs, who, 2, node, node.Path, node.Name);
        return deleted;
    }

    public IEnumerable<Deleted> DeletedBelow(Filespace fs, string folder, bool recursive, bool folders) =>
        fs.Deleted.Where(d => d.Top.IsFolder == folders && (recursive ? IsBelow(d.Top.Path, Norm(folder)) : Parent(d.Top.Path).Equals(Norm(folder), StringComparison.OrdinalIgnoreCase)));

    /// <summary>
    /// Puts a deleted entry back at path. An entry that stands in the way is replaced when
    /// overwrite is set (it becomes a deleted entry itself and is named in the conflicts), else
    /// the undelete fails.
    /// </summary>
    public (Node Node, Dictionary<string, string> Conflicts) Undelete(Filespace fs, Member who, string cookie, string path, bool overwrite, bool folder)
    {
        var deleted = fs.Deleted.FirstOrDefault(d => d.Cookie == cookie && d.Top.IsFolder == folder) ?? throw NotFound("Deleted entry");
        path = Norm(path);
        var oldPath = deleted.Top.Path;
        var conflicts = new Dictionary<string, string>();
        foreach (var n in deleted.Below.Append(deleted.Top))
        {
            var target = path + n.Path[oldPath.Length..];
            if (fs.Nodes.TryGetValue(target, out var existing) && !(existing.IsFolder && n.IsFolder))
            {
                if (!overwrite)
                    throw new ApiError("UNKNOWN_SERVER_ERROR", $"An entry already exists at {target}");
                conflicts[target] = existing.EntryId;
            }
        }
        foreach (var target in conflicts.Keys)
            Delete(fs, who, target);
        MakeDirectory(fs, who, Parent(path));
        var now = DateTime.UtcNow;
        foreach (var n in deleted.Below.Append(deleted.Top).OrderBy(n => n.Path.Length))
        {
            n.Path = path + n.Path[oldPath.Length..];
            n.Changed = now;
            if (!fs.Nodes.TryGetValue(n.Path, out var existing) || !existing.IsFolder)
                fs.Nodes[n.Path] = n;
        }
        fs.Deleted.Remove(deleted);
        Touch(fs, Parent(path), now);
        Log(fs, who, 1, deleted.Top, "", path);
        return (fs.Nodes[path], conflicts);
    }

    /// <summary>Events after the given event id, or from the given time, oldest first.</summary>
    public IEnumerable<Activity> ActivitySince(Filespace fs, long? sinceEventId, DateTime? since) =>
        fs.Activity.Where(a => sinceEventId.HasValue ? a.EventId > sinceEventId : a.EventTime >= since);
}
