namespace Velrinix;

sealed record NewsItem(string Title, string Text, string Url)
{
	// Shown until the site's news arrive, and kept when it gives none.
	public static readonly NewsItem[] Fallback =
	[
		new("Добро пожаловать в VELRINIX", "Проверьте файлы клиента и нажмите «Играть».", UpdateEngine.Website),
		new("Новости проекта", "Все объявления и обновления публикуются на сайте.", UpdateEngine.Website + "/news"),
		new("Регистрация", "Создайте игровой аккаунт на сайте проекта.", UpdateEngine.Website + "/register")
	];
}
