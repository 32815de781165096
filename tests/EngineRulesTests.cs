/*
 * Checks two rules of UpdateEngine: which addresses count as the project's own, and that GamePath
 * refuses a folder without the game executable.
 */
namespace Velrinix.Tests;

public class EngineRulesTests
{
	/// <summary>
	/// Only the first case passes; a plain HTTP scheme, another host, a look-alike letter, an
	/// explicit port or a user part each makes the check fail.
	/// </summary>
	[Theory]
	[InlineData("https://updates.example/ru/news", true)]
	[InlineData("http://updates.example/ru", false)]
	[InlineData("https://project.example/ru", false)]
	[InlineData("https://updаtes.example/ru", false)] // a Cyrillic "а"
	[InlineData("https://updates.example:8443/ru", false)]
	[InlineData("https://user@updates.example/ru", false)]
	public void OnlyProjectAddressesPass(string address, bool expected) =>
		Assert.Equal(expected, UpdateEngine.IsProjectAddress(address));

	[Fact]
	public void GamePathRefusesAFolderWithoutTheGame()
	{
		var folder = Directory.CreateTempSubdirectory().FullName;
		var error = Assert.Throws<IOException>(() => new UpdateEngine().GamePath(folder));
		Assert.Equal("Исполняемый файл игры отсутствует.", error.Message);
	}
}
