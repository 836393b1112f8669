namespace app.Business
{
	public class User
	{
		// The user's name within the wkey, or an empty string where there is none.
		public static string GetName(string wkey, string uid)
		{
			using var db = new Models.MyContext();
			return db.User.Where(a => a.wkey == wkey && a.id == uid).Select(a => a.name).FirstOrDefault() ?? "";
		}
	}
}
