// Stands in for the backend's web pages (sign-in form, web UI, previews): plain HTML whose links call the app's JavaScript bridges.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.Json.Nodes;

namespace Torrolix.Server
{
	static class Pages
	{
		static string E(string s) => WebUtility.HtmlEncode(s ?? "");
		static string A(string href, string text) => $"<a href=\"{E(href)}\">{E(text)}</a>";
		static string Bridge(string call, string text) => $"<a href=\"javascript:{call}\">{E(text)}</a>";
		static string Day(DateTime? d) => d?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "";
		static string Items(IEnumerable<string> items, string empty) => items.Any() ? "<ul>\n" + string.Concat(items.Select(i => $"<li>{i}</li>\n")) + "</ul>" : $"<p>{E(empty)}</p>";

		public static string Page(string title, string body) =>
			$"<!DOCTYPE html>\n<html><head><meta charset=\"utf-8\"><title>{E(title)}</title></head><body>\n<h1>{E(title)}</h1>\n{body}\n</body></html>";

		public static string Login(string baseUrl, string user, string error) => Page("Sign in",
			(error == null ? "" : $"<p class=\"error\">{E(error)}</p>\n") +
			$"<form method=\"get\" action=\"{baseUrl}/login/submit\">\n<label for=\"username\">User name</label>\n" +
			$"<input type=\"text\" id=\"username\" name=\"username\" value=\"{E(user)}\">\n<button type=\"submit\">Sign in</button>\n</form>");

		static string Currency(State s, JsonObject e) => (e.O("verification") ?? e).S("currency")
			?? s.Services(s.Org(e.S("organizationId"))).Select(x => x.S("expenseBaseCurrency")).FirstOrDefault(x => x != null) ?? s.Person.S("homeCurrency");

		// An expense report with its expenses and their total, for the preview and the report's own page.
		public static string Report(State s, JsonObject r, List<JsonObject> records)
		{
			DateTime? dateOf(JsonObject e) { var v = e.O("verification") ?? e; return v.T("purchaseDate") ?? v.T("travelDate") ?? v.T("voucherDate") ?? e.T("dateCreated"); }
			// The period the client leaves unset (year 1) is the span of the expenses' dates.
			DateTime? period(string k, Func<IEnumerable<DateTime>, DateTime> pick) => r.T(k) is DateTime d && d.Year > 1 ? d
				: records.Select(dateOf).OfType<DateTime>().ToList() is { Count: > 0 } l ? pick(l) : null;
			var rows = records.Select(e =>
			{
				var v = e.O("verification") ?? e;
				var date = dateOf(e);
				return $"<tr><td>{Day(date)}</td><td>{E(s.Category(e.S("categoryId"))?.S("name"))}</td><td>{E(State.Describe(e))}</td>" +
					$"<td>{Js.Num(v.D("amount") ?? 0)} {E(Currency(s, e))}</td><td>{E(e.S("status"))}</td></tr>\n";
			});
			var total = records.Sum(e => State.Amount(e) ?? 0);
			return Page("Expense report: " + r.S("name"),
				$"<p>Status: {E(r.S("status"))}</p>\n<p>Period: {Day(period("periodStart", Enumerable.Min))} – {Day(period("periodEnd", Enumerable.Max))}</p>\n" +
				(r.S("comment") is string c ? $"<p>Comment: {E(c)}</p>\n" : "") + (r.S("recipients") is string to ? $"<p>Recipients: {E(to)}</p>\n" : "") +
				"<table>\n<tr><th>Date</th><th>Category</th><th>Description</th><th>Amount</th><th>Status</th></tr>\n" + string.Concat(rows) + "</table>\n" +
				$"<p>Total: {Js.Num(total)} {E(s.Services(s.Org(r.S("organizationId"))).Select(x => x.S("expenseBaseCurrency")).FirstOrDefault(x => x != null) ?? s.Person.S("homeCurrency"))}</p>\n" +
				(r.A("messages").Any() ? "<h2>Messages</h2>\n" + Items(r.A("messages").Select(m => $"{Day(m.T("date"))} {E(m.S("text"))}"), "") + "\n" : "") +
				$"<p>{Bridge("window.goBack()", "Back")}</p>");
		}

		public static string Offer(State s, JsonObject o)
		{
			o["viewDate"] ??= Js.Now();
			if (o.S("status") == "NEW") o["status"] = "NORMAL";
			o["lastUpdated"] = Js.Now();
			return Page(o.S("header"), $"<p>{E(o.S("storeName"))}</p>\n<p>{E(o.S("text"))}</p>\n<p>Valid {Day(o.T("validFrom"))} – {Day(o.T("validTo"))}</p>\n" +
				(o.S("redemption") != null ? $"<p>Redeemed {Day(o.T("redemption"))}</p>\n" : "") + $"<p>{Bridge("window.goBack()", "Back")}</p>");
		}

		public static string Notification(State s, JsonObject n)
		{
			if (n.S("status") == "NEW")
			{
				n["status"] = "NORMAL";
				n["lastUpdated"] = Js.Now();
			}
			return Page(n.S("header"), $"<p>{Day(n.T("dateCreated"))}</p>\n<p>{E(n.S("text"))}</p>\n" +
				$"<p>{Bridge("window.todoHandled()", "Mark as handled")}</p>\n<p>{Bridge("window.goBack()", "Back")}</p>");
		}

		public static string Todos(State s) => Page("To-dos", Items(s.Todos().Select(t => (t.Url == null ? E(t.Title) : A(t.Url, t.Title)) + (t.Text == null ? "" : " – " + E(t.Text))), "Nothing to do."));

		public static string UiLight(State s)
		{
			var support = s.ClientApp.O("settings")?.O("support");
			return Page(s.ClientApp.S("name"),
				$"<h2 id=\"/consumer/support\">Support</h2>\n<p>{E(support?.S("title"))}: {A("mailto:" + support?.S("email"), support?.S("email"))}</p>\n" +
				$"<h2 id=\"/consumer/submit\">Mail your receipts</h2>\n<p>Send receipts by e-mail to {E(s.ClientApp.O("settings")?.O("mail")?.S("receiptAddress"))}; they show up among your receipts.</p>\n" +
				"<h2 id=\"/consumer/messages\">Messages</h2>\n" + Items(s.Live("notifications").Select(n => A(s.Base + "/api/json/notifications/" + n.S("id"), n.S("header"))), "No messages.") +
				$"\n<h2 id=\"/consumer/organization\">Organizations</h2>\n" + Items(s.C["organizations"].Select(o => A(s.Base + "/ui/consumer/organization", o.S("name"))), "No organizations.") +
				$"\n<h2 id=\"/consumer/subscriptions\">Subscriptions</h2>\n" + Items((s.Licenses["activeOptionalServicesCategories"] as JsonArray ?? new JsonArray()).Select(x => E(x?.ToString())), "No active services."));
		}

		public static string Organization(State s) => Page("Organizations", Items(s.C["organizations"].Select(o => E(o.S("name"))), "No organizations.") + "\n<p>Your changes are saved.</p>");

		public static string Congestion(State s) => Page("Congestion tax", Items(s.Live("expenses").Where(e => Js.Has(e.O("verification")?.S("classType"), "CongestionSpecification"))
			.Select(e => $"{Day(e.O("verification").T("voucherDate"))} {E(State.Describe(e))} {Js.Num(State.Amount(e) ?? 0)}"), "No congestion tax passages."));

		static bool Active(State s, JsonObject application) => (s.Licenses["activeOptionalServicesCategories"] as JsonArray)?.Any(x => x?.ToString() == application.S("category")) == true;

		// A licensed service's page asked for without its licence: the licence page that "Turn on" shows (null with the licence).
		static string Unlicensed(State s, string category) => s.Seed.A("applications").FirstOrDefault(a => a.S("category") == category) is JsonObject a && !Active(s, a)
			? Page(a.S("name") + " needs a licence", $"<p>{A(s.Base + "/ui/consumer/organization", "Back to the app")}</p>") : null;

		public static string AdditionalServices(State s) => Page("Additional services", Items(s.Seed.A("applications").Select(a =>
			$"{E(a.S("name"))} – {E(a.S("description"))} ({(Active(s, a) ? "active" : "not active")}) " +
			A($"{s.Base}/api/json/applications/callback?applicationId={a.S("id")}&action={(Active(s, a) ? "deactivate" : "activate")}", Active(s, a) ? "Turn off" : "Turn on")), "No services."));

		public static string ApplicationCallback(State s, string id, string action)
		{
			var application = s.Seed.A("applications").FirstOrDefault(a => a.S("id") == id);
			if (application == null) return Page("Unknown service", $"<p>{A(s.Base + "/ui/consumer/additional-services", "Back")}</p>");
			var list = s.Licenses["activeOptionalServicesCategories"] as JsonArray ?? new JsonArray();
			s.Licenses["activeOptionalServicesCategories"] = list;
			foreach (var x in list.Where(x => x?.ToString() == application.S("category")).ToList()) list.Remove(x);
			s.Licenses["lastUpdated"] = Js.Now();
			// Turning a service on needs its licence, which this stand-in of the licence service never grants.
			return Page(application.S("name") + (action != "deactivate" ? " needs a licence" : " is off"), $"<p>{A(s.Base + "/ui/consumer/organization", "Back to the app")}</p>");
		}

		// Food benefit form: a food benefit expense for a day.
		public static string FoodBenefit(State s, Func<string, string> q, string error = null)
		{
			var record = s.Find("expenses", q("id"));
			var v = record?.O("verification") ?? new JsonObject();
			string box(string k) => $"<label><input type=\"checkbox\" name=\"{k}\"{(v.B(k) ? " checked" : "")}> {char.ToUpper(k[0]) + k[1..]}</label>\n";
			return Page("Food benefit", (error == null ? "" : $"<p class=\"error\">{E(error)}</p>\n") +
				$"<form method=\"get\" action=\"{s.Base}/ui/consumer/foodbenefit/save\">\n" +
				$"<input type=\"hidden\" name=\"id\" value=\"{E(record?.S("id") ?? "new")}\">\n<input type=\"hidden\" name=\"organizationId\" value=\"{E(record?.S("organizationId") ?? q("organizationId"))}\">\n" +
				$"<input type=\"hidden\" name=\"categoryId\" value=\"{E(record?.S("categoryId") ?? q("categoryId"))}\">\n" +
				$"<input type=\"hidden\" name=\"expenseReportId\" value=\"{E(record?.S("expenseReportId") ?? q("expenseReportId"))}\">\n" +
				$"<label>Date <input type=\"date\" name=\"date\" value=\"{Day(v.T("voucherDate") ?? DateTime.UtcNow)}\"></label>\n" + box("breakfast") + box("lunch") + box("dinner") +
				$"<label>Description <input type=\"text\" name=\"description\" value=\"{E(v.S("voucherDescription"))}\"></label>\n<button type=\"submit\">Save</button>\n</form>\n" +
				$"<p>{Bridge("window.foodBenefitAction()", "Cancel")}</p>");
		}

		public static string SaveFoodBenefit(State s, Func<string, string> q)
		{
			if (Js.Date(q("date")) is not DateTime date) return null;
			var org = s.Org(q("organizationId"));
			var cat = s.Category(q("categoryId")) ?? s.Categories(org).FirstOrDefault(c => Js.Has(c.S("classType"), "FoodBenefits"));
			var b = new JsonObject { ["organizationId"] = org.S("id"), ["categoryId"] = cat?.S("id"), ["status"] = "NEW", ["verification"] = new JsonObject {
				["classType"] = "com.torrolix.economy.accounting.travel.FoodBenefitsSpecification", ["voucherDate"] = Js.Iso(date.Date.AddHours(12)),
				["voucherDescription"] = q("description") ?? "", ["breakfast"] = q("breakfast") != null, ["lunch"] = q("lunch") != null, ["dinner"] = q("dinner") != null } };
			if (!string.IsNullOrEmpty(q("expenseReportId"))) b["expenseReportId"] = q("expenseReportId");
			return (s.SaveRecord(b, q("id") == "new" ? null : q("id"), true)).S("id");
		}

		static JsonObject RecordOf(State s, string transactionId) => s.Live("expenses").FirstOrDefault(e => e.O("verification")?.O("cardTransaction")?.S("id") == transactionId);

		// My purchases (open banking): the card transactions, turned into expenses on request.
		public static string MyPurchases(State s, string orgId)
		{
			if (Unlicensed(s, "MY_PURCHASES") is string refused) return refused;
			var org = s.Org(orgId);
			return Page("My purchases", Items(s.Live("cardTransactions").Where(t => t.S("organizationId") == org.S("id") && !t.B("isPrivate")).Select(t =>
				$"{Day(t.T("dateCreated"))} {E(t.S("description") ?? t.S("posName"))} {Js.Num(t.D("billingAmount") ?? t.D("transAmount") ?? 0)} {E(t.S("billingCurrencyCode") ?? t.S("currencyCode"))} " +
				(RecordOf(s, t.S("id")) is JsonObject e ? Bridge($"window.openExpense('{e.S("id")}')", "Open expense")
					: A($"{s.Base}/ui/consumer/mypurchases/create?transactionId={t.S("id")}&organizationId={org.S("id")}", "Create expense"))), "No purchases."));
		}

		public static string CreateFromPurchase(State s, string transactionId, string orgId)
		{
			if (Unlicensed(s, "MY_PURCHASES") is string refused) return refused;
			if (s.Find("cardTransactions", transactionId) is not JsonObject t) return Page("Unknown purchase", $"<p>{A(s.Base + "/ui/consumer/mypurchases?organizationId=" + orgId, "Back")}</p>");
			var record = RecordOf(s, transactionId);
			if (record == null)
			{
				var org = s.Org(orgId ?? t.S("organizationId"));
				var cat = s.Categories(org).Where(c => c.S("verificationClassType") == State.ReceiptVerification).OrderBy(c => c.D("sortOrder")).FirstOrDefault();
				record = s.SaveRecord(new JsonObject { ["organizationId"] = org.S("id"), ["categoryId"] = cat?.S("id"), ["status"] = "NEW", ["verification"] = new JsonObject {
					["classType"] = State.ReceiptVerification, ["amount"] = t.D("billingAmount") ?? t.D("transAmount"), ["currency"] = t.S("billingCurrencyCode") ?? t.S("currencyCode"),
					["taxAmount"] = t.D("vatAmount"), ["purchaseDate"] = t.S("dateCreated"), ["description"] = t.S("description") ?? t.S("posName"), ["storeName"] = t.S("posName"),
					["cardTransaction"] = t.Copy() } }, null, true);
			}
			var id = record.S("id");
			return Page("Expense created", $"<p>{E(State.Describe(record))} {Js.Num(State.Amount(record) ?? 0)}</p>\n" +
				$"<p>{Bridge($"window.expenseCreated('{id}')", "Edit the expense")}</p>\n<p>{Bridge($"window.openBankingEvent('EXPENSE_CREATED', '{id}')", "Done")}</p>");
		}

		// A route drawn from "lat,lng|lat,lng" points.
		public static string RouteSvg(string points, int width, int height)
		{
			width = width > 0 ? width : 480;
			height = height > 0 ? height : 480;
			var pts = (points ?? "").Split('|').Select(p => p.Split(',')).Where(p => p.Length == 2)
				.Select(p => (Lat: double.Parse(p[0], CultureInfo.InvariantCulture), Lng: double.Parse(p[1], CultureInfo.InvariantCulture))).ToList();
			var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{width}\" height=\"{height}\"><title>Route</title>";
			if (pts.Count > 0)
			{
				double minLat = pts.Min(p => p.Lat), minLng = pts.Min(p => p.Lng);
				var scale = Math.Min((width - 20) / Math.Max(pts.Max(p => p.Lng) - minLng, 1e-6), (height - 20) / Math.Max(pts.Max(p => p.Lat) - minLat, 1e-6));
				var xy = pts.Select(p => FormattableString.Invariant($"{10 + (p.Lng - minLng) * scale:0.#},{height - 10 - (p.Lat - minLat) * scale:0.#}")).ToList();
				svg += $"<polyline fill=\"none\" stroke=\"#1565c0\" stroke-width=\"4\" points=\"{string.Join(" ", xy)}\"/>";
				foreach (var end in new[] { xy[0], xy[^1] })
					svg += $"<circle cx=\"{end.Split(',')[0]}\" cy=\"{end.Split(',')[1]}\" r=\"6\" fill=\"#c62828\"/>";
			}
			return svg + "</svg>";
		}

		// A barcode of the code as a grey PNG picture: each character's eight bits as bars (wide for 1, narrow for 0) between quiet zones.
		public static byte[] BarcodePng(string code)
		{
			var bars = new List<byte>(Enumerable.Repeat((byte)255, 10));
			foreach (var c in System.Text.Encoding.ASCII.GetBytes(code))
				for (int i = 7; i >= 0; i--) bars.AddRange(Enumerable.Repeat((byte)0, (c >> i & 1) == 1 ? 3 : 1).Concat(new byte[] { 255, 255 }));
			bars.AddRange(Enumerable.Repeat((byte)255, 8));
			int width = bars.Count, height = 60;
			var pixels = new System.IO.MemoryStream();
			using (var z = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionLevel.Optimal, true))
				for (int y = 0; y < height; y++) { z.WriteByte(0); z.Write(bars.ToArray()); }
			byte[] Be(int n) => new[] { (byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n };
			var png = new System.IO.MemoryStream();
			png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 });
			void Chunk(string type, byte[] data)
			{
				var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
				uint crc = 0xFFFFFFFF;
				foreach (var b in body) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1; }
				png.Write(Be(data.Length)); png.Write(body); png.Write(Be((int)~crc));
			}
			Chunk("IHDR", Be(width).Concat(Be(height)).Concat(new byte[] { 8, 0, 0, 0, 0 }).ToArray());
			Chunk("IDAT", pixels.ToArray());
			Chunk("IEND", new byte[0]);
			return png.ToArray();
		}
	}
}
