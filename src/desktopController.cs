/*
 * An ASP.NET Core MVC controller whose actions either render a view or, when the inherited
 * `method` value names an operation, answer with JSON. `task` pages Apply records belonging to the
 * current `_wkey` and `_sid`. `topic` pages either Apply records or Topic records, and also loads,
 * saves and deletes single Topic rows scoped to `_wkey`. Each paging branch builds an expression
 * filter by chaining `And`, counts the matches, takes one sorted page, and maps each row into an
 * anonymous object with its parsed file links. When no operation is named, both actions fill
 * ViewBag with precomputed date ranges for the view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Wlniao;
using Wlniao.Data;
using Wlniao.Text;
using app.Business;
using Models;

namespace app.Controllers
{
    public class desktopController : AuthController
    {
		/// <summary>
		/// Used by the get, set and del branches of `topic`. The pager branches declare a local
		/// `db` that shadows this field.
		/// </summary>
		protected MyContext db = new MyContext();
		public IActionResult enter()
        {
			return View();
		}
		/// <summary>
		/// When `method` is "pager", returns a JSON page of the caller's own Apply rows. Otherwise
		/// it renders the view with ready-made date ranges.
		/// </summary>
		public IActionResult task()
        {
			if (method == "pager")
			{
				var db = new MyContext();
				var pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("size") };
				string key = GetRequest("key","");
				// Client values are in milliseconds and are divided by 1000 to compare with
				// `create` in seconds, so 1700000000123 becomes 1700000000. A bound that is not
				// positive after conversion is not applied.
				long start = Wlniao.Convert.ToLong(GetRequest("start", "")) / 1000;
				long end = Wlniao.Convert.ToLong(GetRequest("end", "")) / 1000;
				try
				{
					// The base filter keeps only rows whose `wkey` equals `_wkey` and whose `uid`
					// equals `_sid`.
					Expression<Func<Models.Apply, bool>> filter = a => a.wkey == this._wkey && a.uid == this._sid;
					if (start > 0) filter = filter.And(a => a.create >= start);
					// Adding 86399 seconds (one day minus one second) lets a day-level end value
					// include rows created later that day; an end of 1700000000 admits rows up to
					// 1700086399.
					if( end > 0) filter = filter.And(a => a.create <= (end + 86399));
					if (!string.IsNullOrEmpty(key))filter = filter.And(a => a.title.Contains(key) || a.content.Contains(key));
					// The total is counted with the full filter before paging, so it reflects
					// every match rather than only the returned page.
					pager.total = db.Apply.Count(filter);
					var list = db.Apply.Where(filter).OrderByDescending(a => a.create).Skip(pager.skip).Take(pager.size).ToList();
					foreach (Models.Apply model in list)
					{
						var files = new List<object>();
						// `files` is expected to be a JSON list of objects with "name" and "url"
						// keys. A parse error or missing key is swallowed, leaving whatever links
						// were added before the failure.
						try
						{
							//创建一个用来存放数据的列表类型
							var list_dictionary = JsonConvert.DeserializeObject<List <Dictionary<string, string>>>(model.files);
							//list集合中存放着字典。
							foreach (Dictionary<string, string> dict in list_dictionary)
							{
								// Both the name and the stored url are URL-encoded into a
								// /download link.
								files.Add(new { name = dict["name"], url = "/download?title=" + StringUtil.UrlEncode(dict["name"]) + "&path=" + StringUtil.UrlEncode(dict["url"]) });
							}
						}
						catch { }
						// `participants` is the number of entries `SplitBy` yields from the
						// participant string.
						pager.rows.Add(new
						{
							id = model.id,
							flow = model.flow,
							title = model.title,
							content = model.content,
							participantnames = model.participantnames,
							participants = model.participant.SplitBy().Length,
							uname = app.Business.User.GetName(model.wkey,model.uid),
							create = DateTools.FormatUnix(model.create, "yyyy-MM-dd HH:mm:ss"),
							files = files
						});
					}
				}
				catch (Exception ex)
				{
					// On any exception, the pager is still serialized with the rows added so far,
					// and the error text goes in `message`.
					pager.message = ex.Message;
				}
				var json = JsonConvert.SerializeObject(pager);
				return JsonStr(json);
			}
			else
			{
				//用于其它日期
				DateTime Time = DateTools.GetNow();
				// `preMonth` is the number of months to add to January 1 to reach the current
				// quarter's start. In May, 5/3*3 gives 3, so the quarter starts April 1. In March,
				// 3/3*3 gives 3, but the remainder is 0, so 3 is reduced to 0, giving January 1.
				int preMonth = Time.Month / 3 * 3;
				if (Time.Month % 3 == 0)
				{
					preMonth = preMonth - 3;
				}
				ViewBag.Today = Time.ToString("yyyy-MM-dd");
				ViewBag.Yeserday = Time.AddDays(-1).ToString("yyyy-MM-dd");
				ViewBag.MonthStart = Time.ToString("yyyy-MM-01");
				// Parses the next month's first day and steps back one day, giving the last day of
				// the current month. In February, for example, this yields February 28 or 29
				// without a leap-year check.
				ViewBag.MonthEnd = DateTools.ConvertToUtc(Time.AddMonths(1).ToString("yyyy-MM-01 23:59:59")).AddDays(-1).ToString("yyyy-MM-dd");
				ViewBag.QuarterStart = new DateTime(Time.Year, 1, 1).AddMonths(preMonth).ToString("yyyy-MM-01");
				// Adding `preMonth` + 3 months and subtracting a day gives the quarter's last day;
				// in May, January 1 plus 6 months is July 1, so the quarter ends June 30.
				ViewBag.QuarterEnd = new DateTime(Time.Year, 1, 1).AddMonths(preMonth + 3).AddDays(-1).ToString("yyyy-MM-dd");
				ViewBag.YearStart = Time.ToString("yyyy-01-01");
				ViewBag.YearEnd = Time.ToString("yyyy-12-31");
				ViewBag.PrevYearStart = Time.AddYears(-1).ToString("yyyy-01-01");
				ViewBag.PrevYearEnd = Time.AddYears(-1).ToString("yyyy-12-31");

				ViewBag.PrevMonthStart = Time.AddMonths(-1).ToString("yyyy-MM-01");
				// Steps back one day from the current month's first day to get the previous
				// month's last day.
				ViewBag.PrevMonthEnd = DateTools.ConvertToUtc(Time.ToString("yyyy-MM-01 23:59:59")).AddDays(-1).ToString("yyyy-MM-dd");

				// In the first quarter `preMonth` is 0, so subtracting 3 months lands on October 1
				// of the previous year.
				ViewBag.PrevQuarterStart = new DateTime(Time.Year, 1, 1).AddMonths(preMonth - 3).ToString("yyyy-MM-01");
				ViewBag.PrevQuarterEnd = new DateTime(Time.Year, 1, 1).AddMonths(preMonth).AddDays(-1).ToString("yyyy-MM-dd");

				// Converts the current month's bounds to Unix values, giving the view a default
				// range of this month.
				ViewBag.UnixStart = DateTools.GetUnix(ViewBag.MonthStart);
				ViewBag.UnixEnd = DateTools.GetUnix(ViewBag.MonthEnd);

				return View();
			}
		}
		/// <summary>
		/// Dispatches on `method`: "pager" lists rows, "get" loads one topic, "set" creates or
		/// edits one, and "del" removes one. Any other value renders the view.
		/// </summary>
		public IActionResult topic()
		{
			if (method == "pager")
			{
				var db = new MyContext();
				var pager = new Pager<object>() { page = GetRequestInt("page"), size = GetRequestInt("size") };
				string key = GetRequest("key", "");
				int active = GetRequestInt("active");
				long start = Wlniao.Convert.ToLong(GetRequest("start", "")) / 1000;
				long end = Wlniao.Convert.ToLong(GetRequest("end", "")) / 1000;
				try
				{
					// An `active` value of 3 lists Apply rows for the whole `_wkey`, not only the
					// caller's. Any other value lists Topic rows whose `state` equals `active`. In
					// both branches the key is also matched against the raw files JSON text.
					if (active == 3)
					{
						Expression<Func<Models.Apply, bool>> filter = a => a.wkey == this._wkey;
						if (start > 0) filter = filter.And(a => a.create >= start);
						if (end > 0) filter = filter.And(a => a.create <= (end + 86399));
						if (!string.IsNullOrEmpty(key)) filter = filter.And(a => a.title.Contains(key) || a.content.Contains(key) || a.files.Contains(key));
						pager.total = db.Apply.Count(filter);
						var list = db.Apply.Where(filter).OrderByDescending(a => a.id).Skip(pager.skip).Take(pager.size).ToList();
						foreach (Models.Apply model in list)
						{
							var files = new List<object>();
							try
							{
								//创建一个用来存放数据的列表类型
								var list_dictionary = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(model.files);
								//list集合中存放着字典。
								foreach (Dictionary<string, string> dict in list_dictionary)
								{
									files.Add(new { name = dict["name"], url = "/download?title=" + StringUtil.UrlEncode(dict["name"]) + "&path=" + StringUtil.UrlEncode(dict["url"]) });
								}
							}
							catch { }
							pager.rows.Add(new
							{
								id = model.id,
								title = model.title,
								content = model.content,
								duration = model.duration,
								department = model.department,
								participantnames = model.participantnames,
								participant = model.participant.SplitBy().Length,
								uname = app.Business.User.GetName(model.wkey, model.uid),
								create = DateTools.FormatUnix(model.create, "yyyy-MM-dd HH:mm:ss"),
								files = files
							});
						}
					}
					else
					{
						// Filters Topic rows on `state == active`, so the chosen tab decides which
						// topic state is listed.
						Expression<Func<Models.Topic, bool>> filter = a => a.wkey == this._wkey && a.state == active;
						if (start > 0) filter = filter.And(a => a.create >= start);
						if (end > 0) filter = filter.And(a => a.create <= (end + 86399));
						if (!string.IsNullOrEmpty(key)) filter = filter.And(a => a.title.Contains(key) || a.content.Contains(key) || a.files.Contains(key));
						pager.total = db.Topic.Count(filter);
						var list = db.Topic.Where(filter).OrderByDescending(a => a.id).Skip(pager.skip).Take(pager.size).ToList();
						foreach (Models.Topic model in list)
						{
							var files = new List<object>();
							try
							{
								//创建一个用来存放数据的列表类型
								var list_dictionary = JsonConvert.DeserializeObject<List<Dictionary<string, string>>>(model.files);
								//list集合中存放着字典。
								foreach (Dictionary<string, string> dict in list_dictionary)
								{
									files.Add(new { name = dict["name"], url = "/download?title=" + StringUtil.UrlEncode(dict["name"]) + "&path=" + StringUtil.UrlEncode(dict["url"]) });
								}
							}
							catch { }
							pager.rows.Add(new
							{
								id = model.id,
								title = model.title,
								content = model.content,
								duration = model.duration,
								department = model.department,
								participantnames = model.participantnames,
								participant = model.participant.SplitBy().Length,
								uname = app.Business.User.GetName(model.wkey, model.uid),
								create = DateTools.FormatUnix(model.create, "yyyy-MM-dd HH:mm:ss"),
								files = files
							});
						}
					}
				}
				catch (Exception ex)
				{
					pager.message = ex.Message;
				}
				var json = JsonConvert.SerializeObject(pager);
				return JsonStr(json);
			}
			else if (method == "get")
			{
				string id = this.PostRequest("id", "");
				// The lookup also requires a matching `wkey`, so an id from another `_wkey` gets
				// the failure message.
				var model = db.Topic.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
				if (model == null)
				{
					return Json(new { message = "数据加载失败" });
				}
				else
				{
					// Returns `files` as its stored JSON string, unlike the pager branches, which
					// expand it into download links.
					return Json(new { id = model.id, title = model.title, content = model.content, duration = model.duration, department = model.department, participant = model.participant, participantnames = model.participantnames, files = model.files, success = true });
				}
			}
			else if (method == "set")
			{
				string id = this.PostRequest("id", "");
				string title = this.PostRequest("title", "");
				if(string.IsNullOrEmpty(title))
				{
					return Json(new { message = "议题名称不能为空，请填写" });
				}
				// An empty id starts a new Topic with `state` 1 and the current Unix time.
				// Otherwise the existing row is loaded, scoped to `_wkey`, and a miss yields null,
				// which the next check reports.
				var model = string.IsNullOrEmpty(id) ? new Models.Topic() { wkey = this._wkey,state = 1, create = DateTools.GetUnix() } : db.Topic.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
				if (model == null)
				{
					return Json(new { message = "要编辑的记录无效，请重新选择" });
				}
				model.title = title;
				model.content = this.PostRequest("content", "");
				model.duration = this.PostRequestInt("duration");
				model.department = this.PostRequest("department", "");
				model.participant = this.PostRequest("participant", "");
				model.participantnames = this.PostRequest("participantnames", "");
				// Every field is overwritten from the post, so an edit that omits a text field
				// clears it to an empty string.
				model.files = this.PostRequest("files", "");
				// `uid` is set to the current `_sid` on every save, including edits of rows first
				// saved under another uid.
				model.uid = this._sid;
				// A new record is recognized by its still-empty id and receives a fresh Guid
				// string before `Add`; an existing one is marked for update.
				if (string.IsNullOrEmpty(model.id))
				{
					model.id = Guid.NewGuid().ToString();
					db.Add(model);
				}
				else
				{
					db.Update(model);
				}
				// A positive count means at least one row was written; zero is reported as a
				// failed submission.
				if (db.SaveChanges() > 0)
				{
					return Json(new { success = true, message = "操作成功，申报信息已提交" });
				}
				else
				{
					return Json(new { message = "操作失败，申报信息未提交" });
				}
			}
			else if (method =="del")
			{
				string id = this.PostRequest("id", "");
				// Deletion is limited to rows under the caller's `_wkey`.
				var model = db.Topic.Where(a => a.id == id && a.wkey == _wkey).FirstOrDefault();
				if (model == null)
				{
					return Json(new { message = "要删除的记录无效，请重新选择" });
				}
				db.Remove(model);
				if (db.SaveChanges() > 0)
				{
					return Json(new { message = "操作成功，所选议题已删除" , success = true });
				}
				else
				{
					return Json(new { message = "操作失败，请尝试重新提交" });
				}
			}
			else
			{
				//用于其它日期
				DateTime Time = DateTools.GetNow();
				// Same quarter arithmetic and ViewBag ranges as in `task`, so both views receive
				// identical date presets.
				int preMonth = Time.Month / 3 * 3;
				if (Time.Month % 3 == 0)
				{
					preMonth = preMonth - 3;
				}
				ViewBag.Today = Time.ToString("yyyy-MM-dd");
				ViewBag.Yeserday = Time.AddDays(-1).ToString("yyyy-MM-dd");
				ViewBag.MonthStart = Time.ToString("yyyy-MM-01");
				ViewBag.MonthEnd = DateTools.ConvertToUtc(Time.AddMonths(1).ToString("yyyy-MM-01 23:59:59")).AddDays(-1).ToString("yyyy-MM-dd");
				ViewBag.QuarterStart = new DateTime(Time.Year, 1, 1).AddMonths(preMonth).ToString("yyyy-MM-01");
				ViewBag.QuarterEnd = new DateTime(Time.Year, 1, 1).AddMonths(preMonth + 3).AddDays(-1).ToString("yyyy-MM-dd");
				ViewBag.YearStart = Time.ToString("yyyy-01-01");
				ViewBag.YearEnd = Time.ToString("yyyy-12-31");
				ViewBag.PrevYearStart = Time.AddYears(-1).ToString("yyyy-01-01");
				ViewBag.PrevYearEnd = Time.AddYears(-1).ToString("yyyy-12-31");

				ViewBag.PrevMonthStart = Time.AddMonths(-1).ToString("yyyy-MM-01");
				ViewBag.PrevMonthEnd = DateTools.ConvertToUtc(Time.ToString("yyyy-MM-01 23:59:59")).AddDays(-1).ToString("yyyy-MM-dd");

				ViewBag.PrevQuarterStart = new DateTime(Time.Year, 1, 1).AddMonths(preMonth - 3).ToString("yyyy-MM-01");
				ViewBag.PrevQuarterEnd = new DateTime(Time.Year, 1, 1).AddMonths(preMonth).AddDays(-1).ToString("yyyy-MM-dd");

				ViewBag.UnixStart = DateTools.GetUnix(ViewBag.MonthStart);
				ViewBag.UnixEnd = DateTools.GetUnix(ViewBag.MonthEnd);

				return View();
			}
		}
	}
}
