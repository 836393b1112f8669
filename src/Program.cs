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
web.MapControllerRoute("default", "{controller=desktop}/{action=enter}/{id?}");
web.Run();
