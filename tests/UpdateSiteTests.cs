/*
 * Runs UpdateEngine against a local HTTPS update site whose certificate is trusted for the current
 * user and whose served folder is shared by every test in the "update site" collection. Each test
 * fills its own client folder, publishes it, then may re-sign an altered manifest or spoil archive
 * bytes before running UpdateAsync into its own game folder. Installs are checked by comparing
 * installed bytes with the client's. Refusals are checked by exception message and by the game
 * folder holding nothing but the cache's update.lock. Because the site folder is shared, each
 * publish replaces the manifest and archive left by the previous test.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;

namespace Velrinix.Tests;

// The stand-in update site on 127.0.0.1:443 as https://updates.example, its certificate trusted.
public sealed class UpdateSiteFixture : IDisposable
{
	/// <summary>
	/// Publish and WriteManifest write into the launcher subfolder of this root, so every test
	/// overwrites what the one before it served.
	/// </summary>
	public readonly string Site = Directory.CreateTempSubdirectory("site-").FullName;
	readonly WebApplication app;

	public UpdateSiteFixture()
	{
		using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
		store.Open(OpenFlags.ReadWrite);
		using var certificate = X509CertificateLoader.LoadPkcs12FromFile(UpdateSite.Certificate, null);
		// Only the public part, rebuilt from RawData, goes into the root store, so HTTPS clients
		// accept the site without the private key entering the store.
		store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
		app = UpdateSite.Start(Site);
	}

	/// <summary>
	/// A collection fixture is disposed once, after all tests of the collection have run.
	/// </summary>
	public void Dispose() => app.DisposeAsync().AsTask().Wait();
}

/// <summary>
/// Tests in one collection share this fixture instance and do not run in parallel, so they never
/// serve different releases at once.
/// </summary>
[CollectionDefinition("update site")]
public class UpdateSiteCollection : ICollectionFixture<UpdateSiteFixture>;

[Collection("update site")]
public class UpdateSiteTests(UpdateSiteFixture fixture)
{
	/// <summary>
	/// xUnit builds a new instance per test, so each test gets a new engine and its own fresh
	/// client and game folders.
	/// </summary>
	readonly UpdateEngine engine = new();
	readonly string client = Directory.CreateTempSubdirectory("client-").FullName;
	readonly string folder = Directory.CreateTempSubdirectory("game-").FullName;

	sealed class Recorder : IProgress<UpdateProgress>
	{
		public readonly List<UpdateProgress> Reports = [];
		public void Report(UpdateProgress value) => Reports.Add(value);
	}

	static void Write(string root, string path, byte[] data)
	{
		// Parent folders are created first so nested paths such as data/deep/map.bin can be
		// written.
		Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
		File.WriteAllBytes(Path.Combine(root, path), data);
	}

	// Random files are stored, the text is deflated; in archive order map.bin comes first.
	Manifest Publish()
	{
		// Publish orders paths ordinally, so the archive order is data/deep/map.bin,
		// data/readme.txt, system/L2.exe, which the install test checks as stored, deflate,
		// stored.
		Write(client, "system/L2.exe", RandomNumberGenerator.GetBytes(3000));
		Write(client, "data/deep/map.bin", RandomNumberGenerator.GetBytes(5000));
		Write(client, "data/readme.txt", Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("Добро пожаловать! ", 400))));
		return UpdateSite.Publish(client, fixture.Site);
	}

	// Overwrites bytes of the served archive, as a damaged site would serve them.
	void Spoil(long offset, byte[] bytes)
	{
		// OpenWrite keeps the existing length, so only the given bytes change and every other
		// entry's offset stays valid.
		using var archive = File.OpenWrite(Path.Combine(fixture.Site, "launcher", "archive.bin"));
		archive.Position = offset;
		archive.Write(bytes);
	}

	/// <summary>
	/// For tests that do not inspect progress, the reports go to a recorder nobody reads.
	/// </summary>
	Task Update() => engine.UpdateAsync(folder, new Recorder(), CancellationToken.None);

	void AssertInstalled(params string[] paths)
	{
		foreach (var path in paths)
			Assert.Equal(File.ReadAllBytes(Path.Combine(client, path)), File.ReadAllBytes(Path.Combine(folder, path)));
	}

	async Task AssertRefused<T>(string message) where T : Exception
	{
		var error = await Assert.ThrowsAsync<T>(Update);
		Assert.Equal(message, error.Message);
		// This also proves that nothing valid was installed before the refusal, and that no
		// partial download was left in the cache.
		Assert.Equal([Path.Combine(folder, ".velrinix-cache", "update.lock")],
			Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
	}

	[Fact]
	public async Task NewsKeepsTheFirstThreeValidItems()
	{
		// The empty title, the foreign host, the 90-character title and the 230-character text are
		// dropped, so 89 and 229 characters still pass; the eighth item is valid but comes after
		// three kept ones.
		var news = new NewsItem[] {
			new("Первая", "Текст", "https://updates.example/ru/1"),
			new("", "Без заголовка", "https://updates.example/ru/2"),
			new("Чужая ссылка", "Текст", "https://other.example/ru"),
			new(new string('а', 90), "Длинный заголовок", "https://updates.example/ru/3"),
			new("Длинный текст", new string('а', 230), "https://updates.example/ru/4"),
			new("Вторая", new string('б', 229), "https://updates.example/ru/5"),
			new(new string('в', 89), "Третья", "https://updates.example/ru/6"),
			new("Четвёртая", "Лишняя", "https://updates.example/ru/7")
		};
		// No test may have published yet, so the launcher folder is created before news.json is
		// written.
		Directory.CreateDirectory(Path.Combine(fixture.Site, "launcher"));
		File.WriteAllText(Path.Combine(fixture.Site, "launcher", "news.json"), JsonSerializer.Serialize(news));

		Assert.Equal([news[0], news[5], news[6]], await engine.GetNewsAsync(CancellationToken.None));
	}

	[Fact]
	public async Task CheckFilesInstallsTheReleaseIntoAnEmptyFolder()
	{
		var manifest = Publish();
		Assert.Equal(["stored", "deflate", "stored"], manifest.Files.Select(f => f.Compression));
		var progress = new Recorder();

		await engine.UpdateAsync(folder, progress, CancellationToken.None);

		AssertInstalled("system/L2.exe", "data/deep/map.bin", "data/readme.txt");
		// The final report must be 100 of 100 with the finished message.
		Assert.Equal(new UpdateProgress(100, 100, "Все файлы проверены"), progress.Reports[^1]);
		Assert.Equal(Path.Combine(folder, "system", "L2.exe"), engine.GamePath(folder));
	}

	[Fact]
	public async Task CheckFilesRepairsChangedFilesAndKeepsSeedFiles()
	{
		Write(client, "game.ini", "Resolution=800x600"u8.ToArray());
		var manifest = Publish();
		// Only the manifest is rewritten and re-signed, marking game.ini as a seed file while the
		// archive stays the same.
		UpdateSite.WriteManifest(fixture.Site, manifest with {
			Files = [.. manifest.Files.Select(f => f with { Seed = f.Path == "game.ini" })]
		});
		await Update();
		AssertInstalled("game.ini");
		var untouched = Path.Combine(folder, "system", "L2.exe");
		var written = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
		// An old write time on an untouched file shows it was not rewritten, since rewriting would
		// reset the time.
		File.SetLastWriteTimeUtc(untouched, written);
		Write(folder, "data/readme.txt", "changed"u8.ToArray());
		File.Delete(Path.Combine(folder, "data", "deep", "map.bin"));
		// One file is changed, one is deleted and the seed file is edited; the second update must
		// restore the first two and keep the edit.
		Write(folder, "game.ini", "Resolution=1920x1080"u8.ToArray());

		await Update();

		AssertInstalled("data/readme.txt", "data/deep/map.bin");
		Assert.Equal(written, File.GetLastWriteTimeUtc(untouched));
		Assert.Equal("Resolution=1920x1080", File.ReadAllText(Path.Combine(folder, "game.ini")));
	}

	[Fact]
	public async Task CheckFilesFetchesOwnUrlsAndResumesPartialDownloads()
	{
		var manifest = Publish();
		var extra = RandomNumberGenerator.GetBytes(4000);
		File.WriteAllBytes(Path.Combine(fixture.Site, "launcher", "extra.bin"), extra);
		// With its own Url, offset 0 and the packed size refer to extra.bin itself rather than to
		// archive.bin.
		var own = new Entry("data/extra.bin", extra.Length, Convert.ToHexStringLower(SHA256.HashData(extra)),
			0, extra.Length, "stored", UpdateSite.Address + "extra.bin");
		UpdateSite.WriteManifest(fixture.Site, manifest with { Files = [.. manifest.Files, own] });
		// The game's first 1000 bytes lie in the cache and are spoiled in the archive, so only a
		// resume gives the right file.
		var game = manifest.Files.Single(f => f.Path == "system/L2.exe");
		// The partial file must be named as the engine names its downloads, uppercase hex SHA-256
		// of path, a colon and the hash, or it will not be resumed.
		var name = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(game.Path + ":" + game.Sha256)));
		Write(folder, $".velrinix-cache/{name}.download", File.ReadAllBytes(Path.Combine(client, game.Path))[..1000]);
		// A resume requests the archive from Offset + 1000 onward, past the zeroed bytes, and
		// appends them to the cached start.
		Spoil(game.Offset, new byte[1000]);

		await Update();

		Assert.Equal(extra, File.ReadAllBytes(Path.Combine(folder, "data", "extra.bin")));
		AssertInstalled("system/L2.exe");
	}

	// Each entry is added beside the published ones; with beyond 0 it takes the archive's last
	// bytes, with beyond 1 it ends one byte past the archive.
	[Theory]
	[InlineData("../evil.txt", null, 0, "Небезопасное имя файла в списке обновлений.")]
	[InlineData("data\\evil.txt", null, 0, "Небезопасный путь в списке файлов.")]
	[InlineData("data/CON.txt", null, 0, "Небезопасное имя файла в списке обновлений.")]
	[InlineData(".velrinix-cache/evil.txt", null, 0, "В списке обновлений есть некорректный файл.")]
	[InlineData("data/evil.txt", "https://other.example/evil.txt", 0, "Неверный адрес или диапазон обновления.")]
	[InlineData("data/evil.txt", null, 1, "Неверный адрес или диапазон обновления.")]
	public async Task CheckFilesRefusesUnsafeEntries(string path, string? url, long beyond, string message)
	{
		var manifest = Publish();
		var last = manifest.Files[^1];
		// The copy of the last entry, system/L2.exe, keeps its size and hash, so only the changed
		// path, URL or offset can cause the refusal.
		var entry = last with { Path = path, Url = url, Offset = last.Offset + beyond };
		UpdateSite.WriteManifest(fixture.Site, manifest with { Files = [.. manifest.Files, entry] });

		await AssertRefused<InvalidDataException>(message);
	}

	[Fact]
	public async Task CheckFilesRefusesBadReleasesAndInstallsNothing()
	{
		var manifest = Publish();
		using var stranger = RSA.Create(2048);
		// A fresh 2048-bit key gives a well-formed signature that does not verify against the
		// release key.
		UpdateSite.WriteManifest(fixture.Site, manifest, stranger);
		await AssertRefused<CryptographicException>("Не удалось проверить подпись обновления.");

		// Dropping the last entry removes system/L2.exe; the remaining entries are intact and
		// correctly signed, yet the release is refused.
		UpdateSite.WriteManifest(fixture.Site, manifest with { Files = [.. manifest.Files.SkipLast(1)] });
		await AssertRefused<InvalidDataException>("Релиз не содержит исполняемый файл игры.");

		// A spoiled byte fails the hash, and the partial download goes too.
		UpdateSite.WriteManifest(fixture.Site, manifest);
		// Files[0] is map.bin, stored unpacked, so archive byte Offset + 10 is its byte 10;
		// writing its bitwise complement is sure to change it.
		Spoil(manifest.Files[0].Offset + 10, [(byte)~File.ReadAllBytes(Path.Combine(client, "data", "deep", "map.bin"))[10]]);
		await AssertRefused<InvalidDataException>("Контрольная сумма файла не совпала: data/deep/map.bin");

		// A filesystem root is refused as the game folder.
		var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
			engine.UpdateAsync(Path.GetPathRoot(folder)!, new Recorder(), CancellationToken.None));
		Assert.Equal("Выберите отдельную папку для клиента.", error.Message);
	}
}
