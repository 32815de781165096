// Stand-in for the update site https://updates.example/launcher/, which can't be had here: it
// publishes a client folder as one signed release and serves it, with its news, over HTTPS with
// byte ranges on 127.0.0.1:443.
// Use: dotnet run --project stubs/UpdateServer -- CLIENT_FOLDER [NEWS_FILE]
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.Extensions.FileProviders;

if (args.Length is < 1 or > 2)
{
	Console.Error.WriteLine("Usage: UpdateServer CLIENT_FOLDER [NEWS_FILE]");
	return 2;
}

var site = Directory.CreateTempSubdirectory("updates-").FullName;
UpdateSite.Publish(args[0], site);
// Without a news file news.json is missing, and the launcher keeps its fallback news.
if (args.Length == 2)
	File.Copy(args[1], Path.Combine(site, "launcher", "news.json"));
await UpdateSite.Start(site).WaitForShutdownAsync();
return 0;

public sealed record Entry(string Path, long Size, string Sha256, long Offset, long PackedSize,
	string Compression, string? Url = null, bool Seed = false);

public sealed record Manifest(int Schema, string Release, string Archive, long ArchiveSize, Entry[] Files);

public static class UpdateSite
{
	public const string Address = "https://updates.example/launcher/";
	static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

	public static string Certificate => Path.Combine(AppContext.BaseDirectory, "updates.example.pfx");

	// Every file of the client folder goes into launcher/archive.bin one after another, deflated
	// where that makes it smaller, and the signed manifest lists them.
	public static Manifest Publish(string client, string site)
	{
		var launcher = Directory.CreateDirectory(Path.Combine(site, "launcher")).FullName;
		var files = new List<Entry>();
		using var archive = File.Create(Path.Combine(launcher, "archive.bin"));
		foreach (var path in Directory.EnumerateFiles(client, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
		{
			var data = File.ReadAllBytes(path);
			var deflated = new MemoryStream();
			using (var deflate = new DeflateStream(deflated, CompressionLevel.SmallestSize, true))
				deflate.Write(data);
			bool smaller = deflated.Length < data.Length;
			var packed = smaller ? deflated.ToArray() : data;
			files.Add(new(Path.GetRelativePath(client, path).Replace(Path.DirectorySeparatorChar, '/'), data.Length,
				Convert.ToHexStringLower(SHA256.HashData(data)), archive.Position, packed.Length,
				smaller ? "deflate" : "stored"));
			archive.Write(packed);
		}
		var manifest = new Manifest(1, DateTime.UtcNow.ToString("yyyyMMdd.HHmmss"), Address + "archive.bin",
			archive.Length, [.. files]);
		WriteManifest(site, manifest);
		return manifest;
	}

	// Writes launcher/manifest.json: the payload in base64 and its signature (RSA, SHA-256,
	// PKCS#1), made with release-key.pem unless another key is given.
	public static void WriteManifest(string site, Manifest manifest, RSA? key = null)
	{
		var payload = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
		using var release = RSA.Create();
		release.ImportFromPem(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "release-key.pem")));
		var signature = (key ?? release).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		File.WriteAllBytes(Path.Combine(site, "launcher", "manifest.json"), JsonSerializer.SerializeToUtf8Bytes(
			new { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) }, Json));
	}

	// Static files answer Range requests with 206 and Content-Range.
	public static WebApplication Start(string site)
	{
		var builder = WebApplication.CreateBuilder();
		builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443,
			listen => listen.UseHttps(X509CertificateLoader.LoadPkcs12FromFile(Certificate, null))));
		var app = builder.Build();
		app.UseStaticFiles(new StaticFileOptions {
			FileProvider = new PhysicalFileProvider(site),
			ServeUnknownFileTypes = true
		});
		app.Start();
		return app;
	}
}
