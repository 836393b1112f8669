/*
 * Integration tests run the whole site against a temporary SQLite file and files folder. Each
 * client signs in through /signin to get a cookie, then drives the desktop topic and task
 * endpoints over HTTP. Application rows are inserted straight through the data context. One Site
 * fixture is shared by the class, so each test signs in under its own wkey to keep its rows apart.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Models;
using Newtonsoft.Json.Linq;
using Xunit;

public class Site : WebApplicationFactory<Program>
{
	/// <summary>
	/// Each Site instance gets a fresh temporary folder holding both the database file and the
	/// files folder.
	/// </summary>
	public readonly string folder = Directory.CreateTempSubdirectory().FullName;
	protected override void ConfigureWebHost(IWebHostBuilder builder)
	{
		builder.UseSetting("ConnectionStrings:default", "Data Source=" + Path.Combine(folder, "test.db"));
		// files is given as an absolute path, so Path.Combine in the download handler ignores the
		// content root.
		builder.UseSetting("files", Directory.CreateDirectory(Path.Combine(folder, "files")).FullName);
	}
}

public class desktopTests(Site site) : IClassFixture<Site>
{
	async Task<HttpClient> sign(string wkey, string sid)
	{
		// Redirects stay off so that sign-in and Location headers remain visible. The test client
		// keeps cookies, so later calls on it reuse this sign-in.
		var client = site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });
		await client.GetAsync($"/signin?wkey={wkey}&sid={sid}");
		return client;
	}
	static async Task<JObject> get(HttpClient client, string url) => JObject.Parse(await client.GetStringAsync(url));
	static async Task<JObject> post(HttpClient client, string method, params (string, string)[] form)
	{
		// The action name goes in the query string and the fields go in a form body, because
		// PostRequest reads only form content.
		var reply = await client.PostAsync("/desktop/topic?method=" + method, new FormUrlEncodedContent(form.Select(a => KeyValuePair.Create(a.Item1, a.Item2))));
		return JObject.Parse(await reply.Content.ReadAsStringAsync());
	}
	static async Task<string> save(HttpClient client, string title)
	{
		Assert.True((bool)(await post(client, "set", ("title", title), ("participant", "a,b,")))["success"]);
		// Picks the new row by title from the active=1 list, so Single needs the title to be
		// unique within the wkey.
		return (string)(await get(client, "/desktop/topic?method=pager&page=1&size=10&active=1"))["rows"].Single(a => (string)a["title"] == title)["id"];
	}
	/// <summary>
	/// Gives Unix seconds at local midnight of the given day of a fixed month, plus an offset;
	/// unix(10, 86399) is the last second of day 10.
	/// </summary>
	static long unix(int day, int second = 0) => new DateTimeOffset(new DateTime(2026, 3, day)).ToUnixTimeSeconds() + second;
	/// <summary>
	/// Inserts an application with three participants, which task_pager expects to come back as
	/// participants 3.
	/// </summary>
	static void apply(string wkey, string uid, string title, long create, string files = "")
	{
		using var db = new MyContext();
		db.Apply.Add(new Apply { id = Guid.NewGuid().ToString(), wkey = wkey, uid = uid, title = title, content = "", participant = "a,b,c", files = files, create = create });
		db.SaveChanges();
	}

	[Theory]
	[InlineData("/")]
	[InlineData("/desktop/task?method=pager")]
	[InlineData("/desktop/topic?method=get")]
	[InlineData("/download?title=a&path=b")]
	public async Task signed_out_goes_to_signin(string url)
	{
		var reply = await site.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false }).GetAsync(url);
		// Pages, JSON actions and the download all answer a signed-out request with a redirect to
		// /signin carrying the original URL.
		Assert.StartsWith("http://localhost/signin?ReturnUrl=", reply.Headers.Location.ToString());
	}

	[Theory]
	[InlineData("/", "href=\"/desktop/topic\"")]
	[InlineData("/desktop/task", "value=\"{0}\" selected")]
	[InlineData("/desktop/topic", "name=\"participantnames\"")]
	public async Task pages_render_for_a_signed_in_user(string url, string part)
	{
		var now = DateTime.Now;
		// The first and last day of the current month, comma-joined. On the 17th of a 30-day month
		// this gives that month's 01 and 30, and the task page should show them as the selected
		// option.
		var month = now.ToString("yyyy-MM-01,") + now.AddDays(1 - now.Day).AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd");
		Assert.Contains(string.Format(part, month), await (await sign("page", "u1")).GetStringAsync(url));
	}

	[Fact]
	public async Task topic_set_adds_and_edits()
	{
		var client = await sign("set", "u1");
		Assert.Equal("议题名称不能为空，请填写", (string)(await post(client, "set", ("title", "")))["message"]);
		var id = await save(client, "议题");
		var row = (await get(client, "/desktop/topic?method=pager&page=1&size=10&active=1"))["rows"].Single();
		// The participant value a,b, has a trailing comma, yet it counts as 2 because empty parts
		// are dropped.
		Assert.Equal(2, (int)row["participant"]);
		Assert.True((bool)(await post(client, "set", ("id", id), ("title", "改过"), ("duration", "30")))["success"]);
		Assert.Equal(30, (int)(await post(client, "get", ("id", id)))["duration"]);
		Assert.Equal(0, (int)(await get(client, "/desktop/topic?method=pager&page=1&size=10&active=2"))["total"]);
	}

	[Fact]
	public async Task topic_get_stays_in_its_wkey()
	{
		var id = await save(await sign("get", "u1"), "只在本空间");
		// Another user in the same wkey can read the topic, while a different wkey gets the
		// load-failed message and sees no rows.
		Assert.Equal("只在本空间", (string)(await post(await sign("get", "u2"), "get", ("id", id)))["title"]);
		var other = await sign("other", "u1");
		Assert.Equal("数据加载失败", (string)(await post(other, "get", ("id", id)))["message"]);
		Assert.Equal(0, (int)(await get(other, "/desktop/topic?method=pager&page=1&size=10&active=1"))["total"]);
	}

	[Fact]
	public async Task topic_del_removes_only_known_records()
	{
		var client = await sign("del", "u1");
		var id = await save(client, "要删除");
		// A delete from another wkey, or one with an empty id, is refused with the invalid-record
		// message, and the row survives until its owner deletes it.
		Assert.Equal("要删除的记录无效，请重新选择", (string)(await post(await sign("other", "u1"), "del", ("id", id)))["message"]);
		Assert.Equal("要删除的记录无效，请重新选择", (string)(await post(client, "del", ("id", "")))["message"]);
		Assert.True((bool)(await post(client, "del", ("id", id)))["success"]);
		Assert.Equal("数据加载失败", (string)(await post(client, "get", ("id", id)))["message"]);
	}

	[Fact]
	public async Task task_pager_lists_own_rows_in_range_and_by_key()
	{
		var client = await sign("task", "u1");
		// Seeds the user's name so the pager can fill uname.
		using (var db = new MyContext()) { db.User.Add(new User { wkey = "task", id = "u1", name = "张三" }); db.SaveChanges(); }
		apply("task", "u1", "会议 一", unix(1), "[{\"name\":\"报告 1&2.pdf\",\"url\":\"2026/a b.pdf\"}]");
		apply("task", "u1", "会议 早", unix(1, -1));
		apply("task", "u1", "会议 末", unix(10, 86399));
		apply("task", "u1", "会议 晚", unix(11));
		apply("task", "u1", "其它", unix(5));
		apply("task", "u2", "会议 别人", unix(5));
		apply("task2", "u1", "会议 别处", unix(5));
		// start and end are sent in milliseconds, and key is percent-encoded search text.
		var pager = await get(client, $"/desktop/task?method=pager&page=1&size=10&start={unix(1) * 1000}&end={unix(10) * 1000}&key=%E4%BC%9A%E8%AE%AE");
		// Only rows of this uid and wkey whose title matches key remain, from the first day's
		// midnight through the last second of the end day, newest first. The row one second
		// before, the next day's row, other owners and other titles all drop out.
		Assert.Equal(new[] { "会议 末", "会议 一" }, pager["rows"].Select(a => (string)a["title"]));
		var row = pager["rows"][1];
		Assert.Equal("张三", (string)row["uname"]);
		Assert.Equal(3, (int)row["participants"]);
		// The name becomes title and the stored path becomes path, each escaped by
		// Uri.EscapeDataString, so & and / turn into %26 and %2F.
		Assert.Equal("/download?title=%E6%8A%A5%E5%91%8A%201%262.pdf&path=2026%2Fa%20b.pdf", (string)row["files"][0]["url"]);
	}

	[Fact]
	public async Task topic_pager_active_3_lists_the_wkeys_applies()
	{
		var client = await sign("all", "u1");
		apply("all", "u2", "别人的申请", unix(3));
		apply("all2", "u1", "别处的申请", unix(3));
		// active=3 lists applications of any uid in the wkey but none from other wkeys.
		var row = (await get(client, "/desktop/topic?method=pager&page=1&size=10&active=3"))["rows"].Single();
		Assert.Equal("别人的申请", (string)row["title"]);
	}

	[Fact]
	public async Task download_sends_the_stored_file_under_its_title()
	{
		var client = await sign("file", "u1");
		File.WriteAllText(Path.Combine(site.folder, "files", "a b.txt"), "内容");
		apply("file", "u1", "附件", unix(2), "[{\"name\":\"报告.txt\",\"url\":\"a b.txt\"}]");
		// With start equal to end, the range still covers the whole day, so a row stamped at that
		// day's midnight is found.
		var url = (string)(await get(client, $"/desktop/task?method=pager&page=1&size=10&start={unix(2) * 1000}&end={unix(2) * 1000}"))["rows"][0]["files"][0]["url"];
		var reply = await client.GetAsync(url);
		Assert.Equal("内容", await reply.Content.ReadAsStringAsync());
		Assert.Equal("报告.txt", reply.Content.Headers.ContentDisposition.FileNameStar);
		// ..%2Ftest.db resolves to the database in the parent folder, outside the files root, so
		// the download answers 404.
		Assert.Equal(System.Net.HttpStatusCode.NotFound, (await client.GetAsync("/download?title=a&path=..%2Ftest.db")).StatusCode);
	}
}
