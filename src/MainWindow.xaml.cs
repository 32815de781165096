/*
 * WPF launcher window that keeps a game folder in a JSON settings file, shows news, checks and
 * updates the client, and starts the game. The constructor restores the folder from settings, or
 * uses the launcher's own directory when it holds system/L2.exe. Run sends the folder to
 * UpdateEngine.UpdateAsync, relays progress to ShowProgress, records the verified folder and
 * optionally calls LaunchGame. The shared operation field marks a run in progress: Run refuses to
 * start a second one, CheckFiles cancels it, and OnClosing cancels it and keeps the window open.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Win32;

namespace Velrinix;

public partial class MainWindow : Window
{
	readonly UpdateEngine updater = new();
	readonly string settingsPath = Path.Combine(Environment.GetFolderPath(
		Environment.SpecialFolder.LocalApplicationData), "VELRINIX", "Launcher", "settings.json");
	/// <summary>
	/// Set only while UpdateAsync runs and cleared in Run's finally block.
	/// </summary>
	CancellationTokenSource? operation;
	string? folder;
	/// <summary>
	/// Folder whose update completed in this session; ChooseFolder resets it so a newly chosen
	/// folder is checked again before Play launches it.
	/// </summary>
	string? verifiedFolder;
	
	public MainWindow()
	{
		InitializeComponent();
		News.ItemsSource = NewsItem.Fallback;
		
		try
		{
			// The settings file holds only the folder path, stored as a JSON string.
			if (File.Exists(settingsPath))
				folder = JsonSerializer.Deserialize<string>(File.ReadAllText(settingsPath));
			
			// Used only when nothing was saved, which covers a launcher placed inside the game
			// folder itself.
			if (folder == null && File.Exists(Path.Combine(AppContext.BaseDirectory, "system", "L2.exe")))
				folder = Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
		{
		}

		RenderFolder();
		// The fallback list stays if the fetch fails or returns no posts.
		Loaded += async (_, _) => await LoadNews();
		StartShine();
	}

	void StartShine()
	{
		// Honours the system setting that turns off client-area animations.
		if (!SystemParameters.ClientAreaAnimation)
			return;
		var begin = TimeSpan.FromSeconds(2.2);
		var cycle = new Duration(TimeSpan.FromSeconds(3.2));
		// All three stops shift by the same 1.49 over 3.2 seconds, so their spacing is kept; the
		// centre, for example, goes from -0.16 to 1.33. The 2.2-second delay applies only before
		// the first sweep.
		foreach (var (stop, start) in new[] {
			(ShineStart, -0.34), (ShineCenter, -0.16), (ShineEnd, 0.0) })
			stop.BeginAnimation(GradientStop.OffsetProperty,
				new DoubleAnimation(start, start + 1.49, cycle) {
					BeginTime = begin,
					RepeatBehavior = RepeatBehavior.Forever,
					AutoReverse = false
				});
	}

	async Task LoadNews()
	{
		try
		{
			// A timeout surfaces as OperationCanceledException, which the catch below ignores.
			using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
			var posts = await updater.GetNewsAsync(deadline.Token);
			if (posts.Count > 0)
				News.ItemsSource = posts;
		}
		catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or JsonException or OperationCanceledException)
		{
		}
	}

	void TitleDrag(object sender, MouseButtonEventArgs e)
	{
		if (e.LeftButton == MouseButtonState.Pressed)
			DragMove();
	}

	void MinimizeWindow(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

	void CloseWindow(object sender, RoutedEventArgs e) => Close();

	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// The window stays open here, so the user must close it again after Run clears operation.
		if (operation != null)
		{
			operation.Cancel();
			Status.Text = "Останавливаю проверку…";
			e.Cancel = true;
		}
		
		base.OnClosing(e);
	}

	void OpenSite(object sender, RoutedEventArgs e) => OpenBrowser(UpdateEngine.Website);

	void OpenRegistration(object sender, RoutedEventArgs e) => OpenBrowser(UpdateEngine.Website + "/register");

	void OpenNews(object sender, RoutedEventArgs e)
	{
		if (sender is Button { Tag: string url })
			OpenBrowser(url);
	}

	void OpenBrowser(string url)
	{
		// Addresses rejected by IsProjectAddress are ignored without a message, and this covers
		// URLs taken from news buttons.
		if (!UpdateEngine.IsProjectAddress(url))
			return;
		
		try
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
		}
		catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
		{
			Status.Text = "Не удалось открыть браузер.";
		}
	}

	void ChangeFolder(object sender, RoutedEventArgs e) => ChooseFolder();

	bool ChooseFolder()
	{
		var dialog = new OpenFolderDialog { Title = "Папка для клиента VELRINIX" };
		if (Directory.Exists(folder))
			dialog.InitialDirectory = folder;
		
		// A cancelled dialog leaves the current folder unchanged.
		if (dialog.ShowDialog(this) != true)
			return false;
		
		folder = dialog.FolderName;
		verifiedFolder = null;
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(settingsPath)!);
			File.WriteAllText(settingsPath, JsonSerializer.Serialize(folder));
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
		{
			// If saving fails, the chosen folder is kept for this session only.
			Status.Text = "Папка выбрана на этот запуск.";
		}
		
		RenderFolder();
		return true;
	}

	void RenderFolder()
	{
		FolderText.Text = folder ?? "Папка игры не выбрана";
		FolderText.ToolTip = FolderText.Text;
		if (folder != null)
			Status.Text = "Готово к проверке";
	}

	async void CheckFiles(object sender, RoutedEventArgs e)
	{
		// A second click during a run cancels it instead of starting another one.
		if (operation != null)
		{
			operation.Cancel();
			return;
		}

		await Run(false);
	}

	async void Play(object sender, RoutedEventArgs e) => await Run(true);

	async Task Run(bool play)
	{
		// While a run goes on, Play starts no second one; without a folder one is asked for.
		if (operation != null || folder == null && !ChooseFolder())
			return;
		
		// Captured because the folder can be changed through ChangeFolder while UpdateAsync is
		// awaited.
		var root = folder!;
		using var run = new CancellationTokenSource();
		try
		{
			// Play on the folder already verified in this run starts the game at once.
			if (!play || verifiedFolder != root)
			{
				operation = run;
				Status.ToolTip = null;
				await updater.UpdateAsync(root, new Progress<UpdateProgress>(ShowProgress), run.Token);
				// Reached only when UpdateAsync completes, so a failed or cancelled run leaves the
				// folder unverified.
				verifiedFolder = root;
			}
			
			if (play)
				LaunchGame(root);
		}
		catch (OperationCanceledException) when (run.IsCancellationRequested)
		{
			// Only cancellation of this run counts as a stop; any other OperationCanceledException
			// falls through to the general handler.
			Status.Text = "Проверка остановлена.";
		}
		catch (Exception ex)
		{
			Status.Text = ex.Message;
			Status.ToolTip = ex.Message;
		}
		finally
		{
			// Cleared on every outcome so the next click can start a new run.
			operation = null;
		}
	}

	void LaunchGame(string root)
	{
		var game = updater.GamePath(root);
		// WorkingDirectory is set explicitly so the game runs where its data
		// lives, independent of the launcher's own directory.
		System.Diagnostics.Process.Start(
			new System.Diagnostics.ProcessStartInfo(game) {
				WorkingDirectory = Path.GetDirectoryName(game)!,
				UseShellExecute = true
			});
		Status.Text = "Игра запущена";
		Status.ToolTip = null;
	}

	void ShowProgress(UpdateProgress p)
	{
		Status.Text = p.Message;
		TotalProgress.Value = p.Total;
		FileProgress.Value = p.File;
		// Total is shown without decimals, so 42.6 appears as 43%.
		Percent.Text = $"{p.Total:0}%";
	}
}

/// <summary>
/// Describes one release file by path, size and SHA-256, with offset, packed size and compression,
/// plus an optional URL and a Seed flag.
/// </summary>
sealed record ReleaseFile(string Path, long Size, string Sha256, long Offset,
	long PackedSize, string Compression, string? Url = null, bool Seed = false);

sealed record ReleaseManifest(int Schema, string Release, string Archive,
	long ArchiveSize, ReleaseFile[] Files);

/// <summary>
/// Pairs a payload string with its signature.
/// </summary>
sealed record Envelope(string Payload, string Signature);

sealed record UpdateProgress(double Total, double File, string Message);
