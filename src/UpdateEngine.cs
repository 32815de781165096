/*
 * Keeps a client folder in sync with a signed release manifest fetched over HTTPS. RunAsync checks
 * the folder, takes an exclusive lock file in a cache subfolder, reads and verifies the manifest,
 * then validates every entry before comparing local files by size and SHA-256. Missing or
 * mismatched files are fetched by HTTP range into a resumable partial file in the cache. Each one
 * is inflated if needed, hash-checked again and moved into place. Every file system path goes
 * through TargetPath, which rejects unsafe names and reparse points at each level.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;

namespace Velrinix;

sealed class UpdateEngine
{
   static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

   public const string Website = "https://updates.example/ru";
   const string Endpoint = "https://updates.example/launcher/";
   const string Game = "system/L2.exe";
   readonly HttpClient http;

   public UpdateEngine()
   {
      // Redirects are disabled so a response only comes from the host that was asked. The infinite
      // client timeout leaves timing to the linked cancellation sources created per call.
      http = new(new SocketsHttpHandler { AllowAutoRedirect = false });
      http.Timeout = Timeout.InfiniteTimeSpan;
   }

   /// <summary>
   /// Requires an absolute https URI on the project host, with the default port and no user info. A
   /// null or relative string makes TryCreate fail, so the result is false.
   /// </summary>
   static public bool IsProjectAddress( string address )
   {
      return Uri.TryCreate( address, UriKind.Absolute, out var uri )
         && uri.Scheme == Uri.UriSchemeHttps
         && uri.IdnHost == "updates.example"
         && uri.IsDefaultPort
         && uri.UserInfo.Length == 0;
   }
   public async Task<List<NewsItem>> GetNewsAsync( CancellationToken cancel )
   {
      // The body is capped at 64 KiB before parsing. A JSON null yields an empty array.
      var news = JsonSerializer.Deserialize<NewsItem[]>(
         await ReadLimited( $"{Endpoint}news.json", 64 * 1024, cancel ),
         Json ) ?? [];
      // Keeps entries whose title has 1–89 characters, whose text has 1–229 characters and whose
      // link passes IsProjectAddress, and returns at most the first three.
      return news.Where( n => n.Title?.Length is > 0 and < 90
         && n.Text?.Length is > 0 and < 230
         && IsProjectAddress( n.Url ) ).Take( 3 ).ToList();
   }
   /// <summary>
   /// Runs the update on a thread-pool thread so hashing never blocks the caller's context. If
   /// cancel is already signalled, the task is cancelled without starting.
   /// </summary>
   public Task UpdateAsync( string folder, IProgress<UpdateProgress> progress, CancellationToken cancel )
      => Task.Run( () => RunAsync( folder, progress, cancel ), cancel );
   public string GamePath( string root )
   {
      // Resolving through TargetPath gives the executable path the same name and reparse-point
      // checks as installed files.
      string path = TargetPath( Path.GetFullPath( root ), Game );
      return File.Exists( path )
         ? path
         : throw new IOException( "Исполняемый файл игры отсутствует." );
   }
   async Task<ReleaseManifest> ReadManifest( CancellationToken cancel )
   {
      // This 30-second limit covers the whole manifest fetch and still honours caller
      // cancellation.
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource( cancel );
      timeout.CancelAfter( TimeSpan.FromSeconds( 30 ) );
      var signed = await ReadLimited( $"{Endpoint}manifest.json", 8 * 1024 * 1024, timeout.Token );
      var envelope = JsonSerializer.Deserialize<Envelope>( signed, Json )
         ?? throw new InvalidDataException( "Пустой список обновлений." );
      // The signature is checked over the raw decoded payload, and only afterwards are those bytes
      // parsed, so unverified content is never interpreted.
      var payload = Convert.FromBase64String( envelope.Payload );
      using var resource = System.Reflection.Assembly.GetExecutingAssembly()
         .GetManifestResourceStream( "VelrinixLauncher.ReleasePublicKey.txt" )
         ?? throw new InvalidOperationException( "В сборке отсутствует ключ проверки обновлений." );
      using var reader = new StreamReader( resource );
      using var key = RSA.Create();
      // The embedded resource holds a base64 SubjectPublicKeyInfo. Verification expects RSA with
      // PKCS#1 v1.5 padding over SHA-256.
      key.ImportSubjectPublicKeyInfo( Convert.FromBase64String( await reader.ReadToEndAsync( cancel ) ), out _ );
      if( !key.VerifyData( payload, Convert.FromBase64String( envelope.Signature ),
         HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1 ) )
      {
         throw new CryptographicException( "Не удалось проверить подпись обновления." );
      }
      var manifest = JsonSerializer.Deserialize<ReleaseManifest>( payload, Json )
         ?? throw new InvalidDataException( "Некорректный список обновлений." );
      // Accepts schema 1 only, an archive URL on the project host, a positive archive size and 1
      // to 20000 file entries.
      if( manifest.Schema is not 1
         || !IsProjectAddress( manifest.Archive )
         || manifest.ArchiveSize < 1
         || manifest.Files is not { Length: > 0 and <= 20000 } )
      {
         throw new InvalidDataException( "Неподдерживаемый формат обновления." );
      }
      return manifest;
   }
   async Task<byte[]> ReadLimited( string uri, int max, CancellationToken cancel )
   {
      using var request = new HttpRequestMessage( HttpMethod.Get, uri );
      request.Headers.CacheControl = new() { NoCache = true };
      using var response = await http.SendAsync( request, HttpCompletionOption.ResponseHeadersRead, cancel );
      response.EnsureSuccessStatusCode();
      // A declared length above max fails early. When the header is absent, the loop enforces the
      // same cap on real bytes: with max 65536, a 70000-byte body fails on the chunk that crosses
      // the limit.
      if( response.Content.Headers.ContentLength > max )
         throw new InvalidDataException( "Слишком большой ответ сайта." );
      await using var source = await response.Content.ReadAsStreamAsync( cancel );
      using var output = new MemoryStream();
      var buffer = new byte[ 32768 ];
      int count;
      while( ( count = await source.ReadAsync( buffer, cancel ) ) != 0 )
      {
         if( output.Length + count > max )
            throw new InvalidDataException( "Слишком большой ответ сайта." );
         output.Write( buffer, 0, count );
      }
      return output.ToArray();
   }
   async Task RunAsync( string folder, IProgress<UpdateProgress> progress, CancellationToken cancel )
   {
      // Trimming the trailing separator lets a drive root such as C:\ compare equal to its own
      // path root, so it is refused.
      string root = Path.TrimEndingDirectorySeparator( Path.GetFullPath( folder ) );
      if( root == Path.GetPathRoot( root ) )
         throw new InvalidOperationException( "Выберите отдельную папку для клиента." );
      Directory.CreateDirectory( root );
      // The folder itself must not be a reparse point. The checks that follow refuse a system
      // drive layout or a folder with more than 100 top-level executables.
      CheckLink( root );
      if( Path.Exists( Path.Combine( root, "Windows", "System32" ) )
         || Directory.EnumerateFiles( root, "*.exe" ).Count() > 100 )
      {
         throw new InvalidOperationException( "Выберите отдельную папку для клиента." );
      }
      Directory.CreateDirectory( TargetPath( root, ".velrinix-cache" ) );
      var lockPath = TargetPath( root, ".velrinix-cache/update.lock" );
      // FileShare.None makes a second concurrent update in the same folder fail to open the lock
      // instead of interleaving writes. The lock is held until RunAsync returns.
      await using var lockFile = new FileStream( lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None );
      var release = await ReadManifest( cancel );
      // Case-insensitive, so paths like a.dll and A.DLL, which map to one file on Windows, count
      // as duplicates.
      var paths = new HashSet<string>( StringComparer.OrdinalIgnoreCase );
      var files = release.Files.Select( file =>
         {
            // Each entry needs non-negative sizes, a 64-character hex digest, stored or deflate
            // compression, and a unique path outside the cache folder.
            if( file is not { Size: >= 0, PackedSize: >= 0, Sha256.Length: 64 }
               || file.Sha256.Any( c => !Uri.IsHexDigit( c ) )
               || file.Compression is not ( "stored" or "deflate" )
               || !paths.Add( file.Path )
               || file.Path.StartsWith( ".velrinix-cache", StringComparison.OrdinalIgnoreCase ) )
            {
               throw new InvalidDataException( "В списке обновлений есть некорректный файл." );
            }
            // An entry without its own URL is a slice of the shared archive. Writing the bound as
            // ArchiveSize - Offset avoids overflow: with size 1000 and offset 900, packed 100
            // passes and packed 101 fails.
            if( file.Url is null && ( file.Offset < 0 || file.PackedSize > release.ArchiveSize - file.Offset )
               || file.Url is not null && !IsProjectAddress( file.Url ) )
            {
               throw new InvalidDataException( "Неверный адрес или диапазон обновления." );
            }
            return ( file, TargetPath( root, file.Path ) );
         } )
         .ToArray();
      // The set's comparer makes this lookup case-insensitive.
      if( !paths.Contains( Game ) )
         throw new InvalidDataException( "Релиз не содержит исполняемый файл игры." );
      var replace = new List<( ReleaseFile file, string path )>();
      var watch = Stopwatch.StartNew();
      long validated = 0;
      long total = files.Sum( p => p.file.Size );
      foreach( var ( file, destination ) in files )
      {
         cancel.ThrowIfCancellationRequested();
         // A missing file is always replaced. An existing Seed file is kept without hashing. Any
         // other file is replaced when its size or hash differs.
         if( !File.Exists( destination ) || !file.Seed
            && !await HasHash( destination, file, cancel ) )
         {
            replace.Add( ( file, destination ) );
         }
         validated += file.Size;
         if( watch.ElapsedMilliseconds > 120 )
         {
            // Checking fills 0–35 percent. With a total of 1000 and 500 validated, the value is
            // 17.5. Math.Max avoids division by zero when every size is zero.
            progress.Report( new( 35.0 * validated / Math.Max( total, 1 ), 0, "Проверяю " + file.Path ) );
            watch.Restart();
         }
      }
      long downloadTotal = replace.Sum( p => p.file.PackedSize );
      long finished = 0;
      foreach( var ( file, destination ) in replace )
      {
         cancel.ThrowIfCancellationRequested();
         // The lambda captures this copy, so later increments of finished do not shift this file's
         // progress.
         long already = finished;
         await Install( release, file, destination, root, cancel, received =>
         {
            // Reports are throttled to about every 100 ms, but the last chunk is always reported.
            // With downloadTotal 200, already 100 and received 50, overall progress is 35 +
            // 65·150/200 = 83.75.
            if( watch.ElapsedMilliseconds >= 100 || received == file.PackedSize )
            {
               progress.Report( new( 35 + 65.0 * ( already + received ) / Math.Max( downloadTotal, 1 ),
                  file.PackedSize > 0 ? 100.0 * received / file.PackedSize : 100,
                  "Загружаю " + file.Path ) );
               watch.Restart();
            }
         } );
         finished += file.PackedSize;
      }
      progress.Report( new( 100, 100, "Все файлы проверены" ) );
   }
   static string TargetPath( string root, string relative )
   {
      // Manifest paths must be non-blank, at most 235 characters long, and use only '/' as a
      // separator, with no colon.
      if( string.IsNullOrWhiteSpace( relative ) || relative.Length > 235
         || relative.Contains( '\\' ) || relative.Contains( ':' ) )
      {
         throw new InvalidDataException( "Небезопасный путь в списке файлов." );
      }
      string current = root;
      foreach( var part in relative.Split( '/' ) )
      {
         // Rejects empty segments such as those from a//b or a leading slash, dot segments, names
         // ending in a dot or space that Windows would strip, invalid characters and device names.
         if( part is "" or "." or ".." || part.EndsWith( '.' ) || part.EndsWith( ' ' )
            || part.IndexOfAny( Path.GetInvalidFileNameChars() ) >= 0 || IsDevicePath( part ) )
         {
            throw new InvalidDataException( "Небезопасное имя файла в списке обновлений." );
         }
         current = Path.Combine( current, part );
         // Checking each prefix as it is built stops any intermediate directory, or the final
         // file, from being a reparse point.
         CheckLink( current );
      }
      return current;
   }
   static bool IsDevicePath( string name )
   {
      // Only the text before the first dot counts, so con.txt is refused. A name like lpt3.dat
      // gives LPT3, whose fourth character is a digit, so it is a device name.
      string upper = name.Split( '.' )[ 0 ].ToUpperInvariant();
      return upper is "NUL" or "CON" or "PRN" or "AUX" or "CONIN$" or "CONOUT$"
         || upper.Length is 4 && upper[ 3 ] is >= '0' and <= '9'
         && ( upper.StartsWith( "COM" ) || upper.StartsWith( "LPT" ) );
   }
   static void CheckLink( string path )
   {
      // A path that does not exist yet passes, because only not-found errors are swallowed. Other
      // I/O errors propagate.
      try
      {
         if( ( File.GetAttributes( path ) & FileAttributes.ReparsePoint ) != 0 )
            throw new IOException( "Выберите папку без перенаправляющих ссылок." );
      }
      catch( Exception error )
      when( error is FileNotFoundException or DirectoryNotFoundException )
      {
      }
   }
   static async Task<bool> HasHash( string path, ReleaseFile file, CancellationToken cancel )
   {
      // Size is compared first, so a file of the wrong length is rejected without being read.
      if( new FileInfo( path ).Length != file.Size )
         return false;
      await using var input = new FileStream( path, FileMode.Open, FileAccess.Read,
         FileShare.Read, 131072,
         FileOptions.SequentialScan | FileOptions.Asynchronous );
      var digest = await SHA256.HashDataAsync( input, cancel );
      return Convert.ToHexString( digest ).Equals( file.Sha256, StringComparison.OrdinalIgnoreCase );
   }
   async Task Install( ReleaseManifest release, ReleaseFile file, string destination,
      string root, CancellationToken cancel, Action<long> progress )
   {
      // The cache name derives from both the path and the expected hash, so a partial download for
      // different content of the same path is never resumed.
      string name = Convert.ToHexString( SHA256.HashData( System.Text.Encoding.UTF8.GetBytes(
         file.Path + ":" + file.Sha256 ) ) );
      string partial = TargetPath( root, ".velrinix-cache/" + name + ".download" );
      string pending = TargetPath( root, ".velrinix-cache/" + name + ".ready" );
      // An empty file is created so its length can be read the same way each time. A length of 0
      // means a fresh start.
      if( !File.Exists( partial ) )
      {
         await using var create = new FileStream( partial, FileMode.CreateNew,
            FileAccess.Write, FileShare.None );
      }
      long present = new FileInfo( partial ).Length;
      // A partial file longer than the packed size cannot be resumed, so it is discarded.
      if( present > file.PackedSize )
      {
         File.Delete( partial );
         throw new IOException( "Старый временный файл не совпадает с обновлением. Запустите проверку снова." );
      }
      if( present < file.PackedSize )
         await Download( release, file, partial, present, cancel, progress );
      if( file.Compression == "deflate" )
      {
         await using var packed = File.OpenRead( partial );
         await using var inflater = new DeflateStream( packed, CompressionMode.Decompress );
         await using var uncompressed = new FileStream( pending, FileMode.Create,
            FileAccess.Write, FileShare.None, 131072, FileOptions.Asynchronous );
         try
         {
            // Output is bounded to file.Size. On corrupt or oversized data, the partial file is
            // closed and deleted so the next run downloads it again.
            await CopyBounded( inflater, uncompressed, file.Size, cancel, _ => { } );
         }
         catch( InvalidDataException )
         {
            packed.Close();
            File.Delete( partial );
            throw;
         }
      }
      // A stored file is hashed and moved straight from the partial file.
      string ready = file.Compression == "deflate" ? pending : partial;
      if( !await HasHash( ready, file, cancel ) )
      {
         File.Delete( partial );
         if( ready != partial )
            File.Delete( ready );
         throw new InvalidDataException( "Контрольная сумма файла не совпала: " + file.Path );
      }
      cancel.ThrowIfCancellationRequested();
      // Re-resolving repeats the name and reparse-point checks just before writing, since
      // directories could change during the download.
      if( TargetPath( root, file.Path ) != destination )
         throw new IOException( "Путь клиентского файла изменился." );
      Directory.CreateDirectory( Path.GetDirectoryName( destination )! );
      // A Seed file is placed only when absent; an existing one stays and the prepared copy is
      // dropped. Non-seed moves overwrite.
      if( file.Seed && File.Exists( destination ) )
         File.Delete( ready );
      else
         File.Move( ready, destination, !file.Seed );
      // After a stored move the partial file is gone, so this cleans up only after inflating.
      if( File.Exists( partial ) )
         File.Delete( partial );
   }
   async Task Download( ReleaseManifest release, ReleaseFile file, string partial,
      long present, CancellationToken cancel, Action<long> progress )
   {
      // Archive slices start at Offset, while per-file URLs start at 0. The end is inclusive:
      // offset 1000 with packed size 500 covers bytes 1000–1499, and resuming with present 200
      // requests 1200–1499.
      long start = file.Url is null ? file.Offset : 0;
      long end = checked( start + file.PackedSize - 1 );
      using var request = new HttpRequestMessage( HttpMethod.Get, file.Url ?? release.Archive );
      request.Headers.Range = new( checked( start + present ), end );
      using var timeout = CancellationTokenSource.CreateLinkedTokenSource( cancel );
      // The 35 seconds cover sending the request and receiving headers. Body reads rely on the
      // per-read idle timeout in CopyBounded.
      timeout.CancelAfter( TimeSpan.FromSeconds( 35 ) );
      using var response = await http.SendAsync( request,
         HttpCompletionOption.ResponseHeadersRead, timeout.Token );
      var range = response.Content.Headers.ContentRange;
      // A 206 response must echo exactly the requested range and the full length of the resource.
      bool valid = response.StatusCode == HttpStatusCode.PartialContent
         && range?.From == start + present && range.To == end
         && range.Length == ( file.Url is null ? release.ArchiveSize : file.PackedSize );
      // A plain 200 is accepted only for a per-file URL fetched from scratch, where the body is
      // the whole file. Any other mismatch fails instead of appending wrong bytes.
      if( !valid && ( file.Url is null || present != 0 || response.StatusCode != HttpStatusCode.OK ) )
         throw new IOException( "Сервер не подтвердил диапазон для файла " + file.Path );
      await using var source = await response.Content.ReadAsStreamAsync( cancel );
      await using var target = new FileStream( partial, FileMode.Append, FileAccess.Write,
         FileShare.None, 131072, FileOptions.Asynchronous );
      // Adding present to each report keeps progress counting the bytes resumed from earlier.
      await CopyBounded( source, target, file.PackedSize - present, cancel,
         received => progress( present + received ) );
   }
   static async Task CopyBounded( Stream from, Stream to, long expected,
      CancellationToken cancel, Action<long> report )
   {
      byte[] buffer = ArrayPool<byte>.Shared.Rent( 131072 );
      long done = 0;
      try
      {
         while( true )
         {
            // A fresh 45-second limit per read fails a stalled connection while letting a slow but
            // steady one continue.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource( cancel );
            idle.CancelAfter( TimeSpan.FromSeconds( 45 ) );
            int count = await from.ReadAsync( buffer.AsMemory(), idle.Token );
            if( count == 0 )
               break;
            // Excess bytes fail before they are written.
            if( count > expected - done )
               throw new InvalidDataException( "Ответ длиннее размера из манифеста." );
            await to.WriteAsync( buffer.AsMemory( 0, count ), cancel );
            done += count;
            report( done );
         }
         // A short stream leaves the partial file in place, so the next run resumes from its
         // length.
         if( done != expected )
            throw new IOException( "Поток прерван. Скачивание можно продолжить." );
      }
      finally
      {
         ArrayPool<byte>.Shared.Return( buffer );
      }
   }
}
