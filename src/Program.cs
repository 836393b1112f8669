/*
 * Configures MVC controllers and cookie sign-in that sends signed-out users to /signin, creates
 * the SQLite tables if they are absent, then maps sign-in, an authorized file download and the
 * default route to the desktop controller.
 */
using Microsoft.AspNetCore.Authentication.Cookies;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddControllersWithViews();
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme).AddCookie(o => o.LoginPath = "/signin");
var web = builder.Build();
Models.MyContext.connection = web.Configuration.GetConnectionString("default");
using (var db = new Models.MyContext()) db.Database.EnsureCreated();
web.UseAuthentication();
web.UseAuthorization();
web.MapSignIn();
// The stored files that the pagers link to, under the folder "files" of appsettings.json.
web.MapGet("/download", (string title, string path) =>
{
	// The trailing separator makes the prefix check reject a sibling folder such as files2, and a
	// path like ../test.db resolves outside root and gets 404.
	var root = Path.GetFullPath(Path.Combine(web.Environment.ContentRootPath, web.Configuration["files"])) + Path.DirectorySeparatorChar;
	var file = Path.GetFullPath(Path.Combine(root, path));
	return file.StartsWith(root) && File.Exists(file) ? Results.File(file, null, title) : Results.NotFound();
}).RequireAuthorization();
web.MapControllerRoute("default", "{controller=desktop}/{action=enter}/{id?}");
web.Run();
