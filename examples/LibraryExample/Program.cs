// Uses ZeusApi and SwerveApi against a server such as the stand-in of stubs/StandInServer:
// dotnet run --project examples/LibraryExample -- http://127.0.0.1:5080 example admin admin
using System.Text;
using ZeusApi;

// Four positional arguments are needed; with fewer, the usage line is printed and the program
// exits with code 1.
if (args.Length < 4)
{
    Console.WriteLine("usage: LibraryExample <server url> <organization> <user> <password>");
    return 1;
}
var (url, organization, user, password) = (args[0], args[1], args[2], args[3]);

var client = new ZeusClient(url) { CentralUrl = url };
var member = await client.LoginAsync(user, password, organization, ClientType.Sync);
Console.WriteLine($"Signed in as {member.ShortName} of {member.OrganizationShortName}, filespace {client.FilespaceId}");

var folder = await client.MakeDirectoryAsync("/Example");
Console.WriteLine($"Folder: {folder.Path}{folder.Name}");

// The stream holds the 22 UTF-8 bytes of the greeting, so the reported Size should be 22; the
// creation and modification times are both the current UTC time.
var uploaded = await client.UploadFileAsync(new MemoryStream(Encoding.UTF8.GetBytes("Hello from the example")), "/Example/hello.txt", DateTime.UtcNow, DateTime.UtcNow);
Console.WriteLine($"Uploaded: {uploaded.Name}, {uploaded.Size} bytes, MD5 {uploaded.MD5}");

foreach (var file in (await client.GetFileListAsync("/Example")).Files)
    Console.WriteLine($"Listed: {file.Name} {file.Size} bytes, modified {file.Modified:u}");

var target = new MemoryStream();
await client.DownloadFileAsync("/Example/hello.txt", target);
Console.WriteLine($"Downloaded: \"{Encoding.UTF8.GetString(target.ToArray())}\"");

Console.WriteLine($"Registration service, valid warranty: {await client.HasValidWarrantyAsync()}");
var warranty = await new SwerveApi.Client(url.TrimEnd('/') + "/").GetWarrantyInfoAsync(SwerveApi.Application.SurveyPro, "EXAMPLE-1");
Console.WriteLine($"Warranty service, status: {warranty.Status}");

// Logout is the last call on the client, after every request made in the session opened by
// LoginAsync.
await client.LogoutAsync();
return 0;
