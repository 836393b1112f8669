using Microsoft.AspNetCore.Authorization;

namespace app.Controllers
{
	// The base of the signed-in pages: one not signed in is sent to sign in.
	[Authorize]
	public class AuthController : Wlniao.BaseController
	{
		protected string _wkey => User.FindFirst("wkey")?.Value;
		protected string _sid => User.FindFirst("sid")?.Value;
	}
}
