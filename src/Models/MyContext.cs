using Microsoft.EntityFrameworkCore;

namespace Models
{
	public class MyContext : DbContext
	{
		// Set at start from the connection string "default" of appsettings.json.
		public static string connection;
		public DbSet<Apply> Apply { get; set; }
		public DbSet<Topic> Topic { get; set; }
		public DbSet<User> User { get; set; }
		protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite(connection);
		protected override void OnModelCreating(ModelBuilder model) => model.Entity<User>().HasKey(a => new { a.wkey, a.id });
	}
	// The fields that topics and applications share; each has a table of its own.
	public class Record
	{
		public string id { get; set; }
		public string wkey { get; set; }
		public string uid { get; set; }
		public string title { get; set; }
		public string content { get; set; }
		public int duration { get; set; }
		public string department { get; set; }
		public string participant { get; set; }
		public string participantnames { get; set; }
		public string files { get; set; }
		public long create { get; set; }
	}
	public class Topic : Record
	{
		public int state { get; set; }
	}
	// An application for a meeting; its rows are written elsewhere in the larger program.
	public class Apply : Record
	{
		public string flow { get; set; }
	}
	public class User
	{
		public string wkey { get; set; }
		public string id { get; set; }
		public string name { get; set; }
	}
}
