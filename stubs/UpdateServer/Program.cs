/*
 * Stand-in for the release server the updater talks to, for trying the updater here. At start it
 * makes a self-signed certificate for localhost, writes its PEM to --cert-out and listens on
 * https://localhost:PORT only. GET /manifest.json builds the manifest from the content folder at
 * each request (every file under DIR/<Platform>/<Kind>/ is a package) and signs it with the ECDSA
 * key of --signing-key; GET /files/{path} serves a package file with range support.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Serialization;
using Briritra.Next.Core.Patching;

var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["application-id"] = "kr.briritra.learningstudio.next" };
for (var index = 0; index + 1 < args.Length; index += 2) options[args[index].TrimStart('-')] = args[index + 1];
var content = Path.GetFullPath(options["content"]);
using var signingKey = ECDsa.Create();
signingKey.ImportFromPem(File.ReadAllText(options["signing-key"]));

using var certificateKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=localhost", certificateKey, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
File.WriteAllText(options["cert-out"], certificate.ExportCertificatePem());

var builder = WebApplication.CreateBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(int.Parse(options["port"]), listen => listen.UseHttps(certificate)));
builder.Services.ConfigureHttpJsonOptions(json => json.SerializerOptions.Converters.Add(new JsonStringEnumConverter()));
var app = builder.Build();

app.MapGet("/manifest.json", (HttpRequest http) =>
{
    var packages = new List<PatchPackage>();
    foreach (var file in Directory.EnumerateFiles(content, "*", SearchOption.AllDirectories).Order())
    {
        var parts = Path.GetRelativePath(content, file).Replace('\\', '/').Split('/', 3);
        if (parts.Length < 3 || !Enum.TryParse(parts[0], out PatchPlatform platform) || !Enum.TryParse(parts[1], out PatchPackageKind kind)) continue;
        using var stream = File.OpenRead(file);
        var url = new Uri($"{http.Scheme}://{http.Host}/files/{string.Join('/', parts.SelectMany(part => part.Split('/')).Select(Uri.EscapeDataString))}");
        packages.Add(new PatchPackage(parts[2], url, Convert.ToHexStringLower(SHA256.HashData(stream)), stream.Length, platform, kind));
    }
    var manifest = new PatchManifest(1, options["application-id"], "stable", options["release"], options["version"], "0.0.0", DateTimeOffset.UtcNow, packages);
    var signature = signingKey.SignData(PatchManifestCodec.GetSignedBytes(manifest), HashAlgorithmName.SHA256);
    return Results.Json(new SignedPatchManifest(manifest, Convert.ToBase64String(signature)));
});

app.MapGet("/files/{**path}", (string path) =>
{
    var file = Path.GetFullPath(Path.Combine(content, path));
    return file.StartsWith(content + Path.DirectorySeparatorChar) && File.Exists(file)
        ? Results.File(file, "application/octet-stream", enableRangeProcessing: true)
        : Results.NotFound();
});

app.Run();
