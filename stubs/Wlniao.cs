// Stand-in for the Wlniao framework library, which no registry here serves: only the members
// that this program calls, written from its callers.
using System.Globalization;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;

namespace Wlniao
{
	public static class DateTools
	{
		public static DateTime GetNow() => DateTime.Now;
		public static long GetUnix() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
		// Unix seconds of a local date and time given as text.
		public static long GetUnix(string text) => new DateTimeOffset(DateTime.Parse(text, CultureInfo.InvariantCulture)).ToUnixTimeSeconds();
		public static string FormatUnix(long seconds, string format) => DateTimeOffset.FromUnixTimeSeconds(seconds).LocalDateTime.ToString(format);
		public static DateTime ConvertToUtc(string text) => DateTime.Parse(text, CultureInfo.InvariantCulture).ToUniversalTime();
	}
	public static class Convert
	{
		public static long ToLong(string text) => long.TryParse(text, out var value) ? value : 0;
	}
	public static class StringExtensions
	{
		// The comma-separated parts, empty ones left out.
		public static string[] SplitBy(this string text) => text?.Split(',', StringSplitOptions.RemoveEmptyEntries) ?? new string[0];
	}
	public class BaseController : Controller
	{
		protected string method => Request.Query["method"];
		protected string GetRequest(string name, string value)
		{
			string text = Request.Query[name];
			return string.IsNullOrEmpty(text) ? value : text;
		}
		protected int GetRequestInt(string name) => int.TryParse(GetRequest(name, ""), out var value) ? value : 0;
		protected string PostRequest(string name, string value)
		{
			string text = Request.HasFormContentType ? Request.Form[name] : "";
			return string.IsNullOrEmpty(text) ? value : text;
		}
		protected int PostRequestInt(string name) => int.TryParse(PostRequest(name, ""), out var value) ? value : 0;
		protected ContentResult JsonStr(string json) => Content(json, "application/json");
	}
}
namespace Wlniao.Data
{
	public class Pager<T>
	{
		public int page { get; set; }
		public int size { get; set; }
		public int total { get; set; }
		// A page below 1 counts as the first.
		public int skip => (Math.Max(page, 1) - 1) * size;
		public List<T> rows { get; set; } = new List<T>();
		public string message { get; set; }
	}
	public static class ExpressionExtensions
	{
		// Both filters over one parameter, so that the query provider can translate the whole.
		public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
		{
			var body = new Replace { from = right.Parameters[0], to = left.Parameters[0] }.Visit(right.Body);
			return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, body), left.Parameters);
		}
		class Replace : ExpressionVisitor
		{
			public ParameterExpression from, to;
			protected override Expression VisitParameter(ParameterExpression node) => node == from ? to : node;
		}
	}
}
namespace Wlniao.Text
{
	public static class StringUtil
	{
		public static string UrlEncode(string text) => Uri.EscapeDataString(text);
	}
}
