// Package server stand-in: a small working replacement for the package server that the clients
// (the PowerShell module, the wizard and the install engine) talk to over REST. It serves the
// packages of a data folder, imported with the clients' own package-import logic, and answers
// from that folder only: the source list, package versions and their file lists, files by hash,
// server settings, personal-token sign-in, installers, install instructions, client commands and
// install telemetry (recorded under the data folder). Azure blob storage and the WCF transport
// are not served.
//
//   dotnet run --project stubs/PackageServer -- <port> <data folder>
//
// Data folder: server.json {Name, ServerId}, users.json [{UserId, Email, Enabled,
// Tokens: [{Name, Token, ExpirationDate}]}], packages/ (package folders and zips),
// installers/<guid>.json, instructions/<guid>.json, commands/<guid>.json; telemetry/ is written.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MelriVik.GoCurrent.Common;
using MelriVik.UpdateService.Common.Rest;
using Newtonsoft.Json;

namespace PackageServer
{
    public static class PackageServerApp
    {
        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.Error.WriteLine("usage: PackageServer <port> <data folder>");
                Environment.Exit(2);
                return;
            }

            Create(port, args[1]).Run();
        }

        /// <summary>
        /// Builds the server bound to 127.0.0.1:port over the given data folder; packages are
        /// imported here, into a store folder that is removed when the server stops.
        /// </summary>
        public static WebApplication Create(int port, string dataDir)
        {
            var builder = WebApplication.CreateBuilder();
            builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, port));
            var app = builder.Build();

            var workDir = Path.Combine(Path.GetTempPath(), "PackageServer-" + Path.GetRandomFileName());
            var store = new PackageStore(Path.Combine(dataDir, "packages"), workDir);
            app.Lifetime.ApplicationStopped.Register(() =>
            {
                if (Directory.Exists(workDir))
                    Directory.Delete(workDir, true);
            });

            var serverInfo = ReadJson<ServerInfoDto>(Path.Combine(dataDir, "server.json"));
            if (serverInfo == null)
            {
                serverInfo = new ServerInfoDto { Name = Path.GetFileName(Path.GetFullPath(dataDir).TrimEnd('/', '\\')), ServerId = Guid.NewGuid() };
                File.WriteAllText(Path.Combine(dataDir, "server.json"), JsonConvert.SerializeObject(serverInfo, Formatting.Indented));
            }
            serverInfo.Version = typeof(PackageServerApp).Assembly.GetName().Version.ToString();
            serverInfo.ClientAuthenticationType = new List<AuthenticationType> { AuthenticationType.None };
            store.SourceList.ServerName = serverInfo.Name;
            store.SourceList.ServerGuid = serverInfo.ServerId;
            store.SourceList.ServerVersion = serverInfo.Version;

            var usersFile = Path.Combine(dataDir, "users.json");
            var users = ReadJson<List<UserRecord>>(usersFile) ?? new List<UserRecord>();
            var sessions = new ConcurrentDictionary<string, (UserRecord User, DateTimeOffset Expires)>();

            UserRecord SignedInUser(HttpRequest request)
            {
                var header = request.Headers.Authorization.ToString();
                return header.StartsWith("Bearer ") && sessions.TryGetValue(header.Substring(7), out var session) && session.Expires > DateTimeOffset.UtcNow
                    ? session.User
                    : null;
            }

            app.MapGet("api/SourceList", () => Json(store.SourceList));

            app.MapGet("api/v1/Packages/{id}/{version}/files", (string id, string version) =>
            {
                var files = store.GetFileList(Uri.UnescapeDataString(id), version);
                if (files == null)
                    return NotFound($"Package \"{Uri.UnescapeDataString(id)}\" version {version} does not exist.");

                return Json(new PackageVersionFileDtoPagedResult
                {
                    Data = files.Select(f => new PackageVersionFileDto
                    {
                        FilePath = f.Destination, Hash = f.Hash, Size = f.Size, CompressedSize = f.CompressedSize,
                        CompressedHash = f.CompressedHash, Prefetch = f.Prefetch, Store = f.Store
                    }).ToList()
                });
            });

            app.MapGet("api/v1/Packages/{id}/{version}", (string id, string version) =>
            {
                var manifest = store.GetManifest(Uri.UnescapeDataString(id), version);
                if (manifest == null)
                    return NotFound($"Package \"{Uri.UnescapeDataString(id)}\" version {version} does not exist.");

                return Json(new PackageVersionDto
                {
                    PackageId = manifest.Id, Name = manifest.Name, DisplayName = manifest.DisplayName,
                    Description = manifest.Description, Version = manifest.Version
                });
            });

            // Files are kept on the server itself, so the storage call answers 404 and the clients
            // download through api/v1/Files.
            app.MapGet("api/v1/files/storage", () => NotFound("Files are served by this server."));

            app.MapGet("api/v1/Files/{hash}", (HttpResponse response, string hash) =>
            {
                var path = store.GetStoredFile(Uri.UnescapeDataString(hash));
                if (path == null)
                    return NotFound($"File \"{Uri.UnescapeDataString(hash)}\" does not exist.");

                response.Headers[CommunicationHeaderConstants.GetUsHeaderKey("compressedHash")] = store.GetCompressedHash(path);
                return Results.File(path, "application/zip", enableRangeProcessing: true);
            });

            app.MapGet("api/v1/Settings/server", () => Json(serverInfo));

            app.MapPost("api/v1/PersonalTokens/authenticate", (string userName, string personalToken) =>
            {
                var user = users.FirstOrDefault(u => u.Enabled
                    && (string.Equals(u.Email, userName, StringComparison.OrdinalIgnoreCase) || string.Equals(u.UserId, userName, StringComparison.OrdinalIgnoreCase))
                    && u.Tokens.Any(t => t.Token == personalToken && t.ExpirationDate > DateTimeOffset.UtcNow));
                if (user == null)
                    return Json(new ProblemDetails { Title = "Unauthorized", Status = 401, Detail = "Unknown user or invalid personal token." }, 401);

                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                var expires = DateTimeOffset.UtcNow.AddHours(1);
                sessions[token] = (user, expires);
                return Json(new LoginDto { Token = token, TokenExpires = expires });
            });

            app.MapPost("api/v1/PersonalTokens", async (HttpRequest request) =>
            {
                var user = SignedInUser(request);
                if (user == null)
                    return Results.Unauthorized();

                var tokenRequest = JsonConvert.DeserializeObject<PersonalTokenDto>(await new StreamReader(request.Body).ReadToEndAsync());
                var token = new PersonalTokenRecord
                {
                    Name = tokenRequest.Name, Description = tokenRequest.Description, ExpirationDate = tokenRequest.ExpirationDate,
                    Token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
                };
                lock (users)
                {
                    user.Tokens.Add(token);
                    File.WriteAllText(usersFile, JsonConvert.SerializeObject(users, Formatting.Indented));
                }
                return Json(token.Token);
            });

            app.MapGet("api/v1/Users/me", (HttpRequest request) =>
            {
                var user = SignedInUser(request);
                return user == null ? Results.Unauthorized() : Json(user.ToDto());
            });

            app.MapGet("api/v1/Installers/{id:guid}", (Guid id) =>
            {
                var installer = ReadInstaller(dataDir, id);
                return installer == null ? NotFound($"Installer {id} does not exist.") : Json(installer);
            });

            app.MapGet("api/v1/Installers/{id:guid}/packages", (Guid id, int? page, int? perPage) =>
            {
                var installer = ReadInstaller(dataDir, id);
                if (installer == null)
                    return NotFound($"Installer {id} does not exist.");

                IEnumerable<InstallerPackageDto> packages = installer.Packages;
                if (perPage > 0)
                    packages = packages.Skip(((page ?? 1) - 1) * perPage.Value).Take(perPage.Value);
                return Json(new InstallerPackageDtoPagedResult { Data = packages.ToList() });
            });

            app.MapGet("api/v1/InstallInstructions", (Guid[] ids) =>
                Json(ids.Select(id => ReadJson<InstallInstructionDto>(Path.Combine(dataDir, "instructions", id + ".json")))
                    .Where(i => i != null).ToList()));

            app.MapGet("api/v1/ClientCommands/{id:guid}", (Guid id) =>
            {
                var command = ReadJson<ClientCommand>(Path.Combine(dataDir, "commands", id + ".json"));
                return command == null ? NotFound($"Client command {id} does not exist.") : Json(command);
            });

            app.MapGet("api/v1/Clients/ping", () => Json(DateTimeOffset.UtcNow));

            app.MapPost("api/v1/Telemetry/install", async (HttpRequest request) =>
            {
                var text = await new StreamReader(request.Body).ReadToEndAsync();
                var telemetry = JsonConvert.DeserializeObject<InstallTelemetryDto>(text);
                if (telemetry == null)
                    return Json(new ValidationProblemDetails { Title = "Bad Request", Status = 400, Detail = "No telemetry in the request." }, 400);

                var id = telemetry.Guid == Guid.Empty ? Guid.NewGuid() : telemetry.Guid;
                Directory.CreateDirectory(Path.Combine(dataDir, "telemetry"));
                File.WriteAllText(Path.Combine(dataDir, "telemetry", id + ".json"), text);
                return Json(id);
            });

            return app;
        }

        private static InstallerDto ReadInstaller(string dataDir, Guid id)
        {
            var installer = ReadJson<InstallerDto>(Path.Combine(dataDir, "installers", id + ".json"));
            if (installer == null)
                return null;

            installer.InstallerId = id;
            installer.Packages ??= new List<InstallerPackageDto>();
            installer.Instructions ??= new List<InstallerInstructionDto>();
            var index = 0;
            foreach (var package in installer.Packages)
                package.Index = index++;
            return installer;
        }

        private static T ReadJson<T>(string path) where T : class
        {
            return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : null;
        }

        private static IResult Json(object value, int statusCode = 200)
        {
            return Results.Content(JsonConvert.SerializeObject(value), "application/json", Encoding.UTF8, statusCode);
        }

        private static IResult NotFound(string detail)
        {
            return Json(new ProblemDetails { Title = "Not Found", Status = 404, Detail = detail }, 404);
        }
    }

    public class UserRecord
    {
        public string UserId { get; set; }
        public string Email { get; set; }
        public bool Enabled { get; set; }
        public List<PersonalTokenRecord> Tokens { get; set; } = new List<PersonalTokenRecord>();

        public UserDto ToDto() => new UserDto { Email = Email };
    }

    public class PersonalTokenRecord : PersonalTokenDto
    {
        public string Token { get; set; }
    }
}
