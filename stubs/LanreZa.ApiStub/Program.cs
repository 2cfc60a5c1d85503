// Stand-in for the vendor's licence and update server (LANREZA_API), on loopback only.
// Licence activation and validation are always refused; deactivation is accepted. Update checks are
// answered with a manifest for the installer file and version given on the command line, signed with
// this stand-in's own private key (update-key.pem; UpdateCheck.PublicKeyPem is its public half), and
// the installer is served at the manifest's Url.
//
//   dotnet run --project stubs/LanreZa.ApiStub -- PORT INSTALLER-FILE VERSION
using System.Buffers.Text;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

if (args.Length < 3 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: LanreZa.ApiStub PORT INSTALLER-FILE VERSION");
    return 2;
}
var installer = Path.GetFullPath(args[1]);
var version = args[2];
var bytes = File.ReadAllBytes(installer);
var prefix = $"http://127.0.0.1:{port}/";
var manifest = JsonSerializer.Serialize(new
{
    version,
    url = $"{prefix}download/{Path.GetFileName(installer)}",
    size = bytes.LongLength,
    sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)),
});

using var key = ECDsa.Create();
key.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update-key.pem")));
var data = Base64Url.EncodeToString(Encoding.UTF8.GetBytes(manifest));
var sig = Base64Url.EncodeToString(key.SignData(Encoding.ASCII.GetBytes(data), HashAlgorithmName.SHA256,
    DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"Licence/update stand-in on {prefix}: version {version}, {installer} ({bytes.Length} bytes)");

while (true)
{
    var ctx = await listener.GetContextAsync();
    var path = ctx.Request.Url!.AbsolutePath;
    Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery}");
    object? reply = path switch
    {
        "/api/license/activate" or "/api/license/validate" => new { ok = false, error = "invalid_key" },
        "/api/license/deactivate" => new { ok = true },
        "/api/update/check" => new { ok = true, version, manifest = data, sig2 = sig },
        _ => null,
    };
    if (reply is not null)
    {
        ctx.Response.ContentType = "application/json";
        await ctx.Response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(reply));
    }
    else if (path == $"/download/{Path.GetFileName(installer)}")
    {
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
    }
    else ctx.Response.StatusCode = 404;
    ctx.Response.Close();
}
