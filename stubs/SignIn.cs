// Stand-in for the sign-in service of the larger program: /signin?wkey=W&sid=U signs that user
// in with the cookie sign-in and checks nothing more; without both it asks for them.
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;

public static class SignIn
{
	public static void MapSignIn(this WebApplication app) => app.MapGet("/signin", async (HttpContext context, string wkey, string sid, string ReturnUrl) =>
	{
		if (string.IsNullOrEmpty(wkey) || string.IsNullOrEmpty(sid))
		{
			return Results.Content("<form>wkey <input name=\"wkey\"> sid <input name=\"sid\"><input type=\"hidden\" name=\"ReturnUrl\" value=\"" + System.Net.WebUtility.HtmlEncode(ReturnUrl) + "\"> <button>登录</button></form>", "text/html; charset=utf-8");
		}
		var identity = new ClaimsIdentity(new[] { new Claim("wkey", wkey), new Claim("sid", sid) }, CookieAuthenticationDefaults.AuthenticationScheme);
		await context.SignInAsync(new ClaimsPrincipal(identity));
		return Results.Redirect(string.IsNullOrEmpty(ReturnUrl) ? "/desktop/enter" : ReturnUrl);
	});
}
