// Stands in for the app's backend server: the REST API under /api/json/, the member URL, the sign-in service and the web pages the app opens.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Torrolix.Server;

var port = 5080;
for (int i = 0; i < args.Length - 1; i++)
	if (args[i] == "--port") port = int.Parse(args[i + 1]);
var baseUrl = $"http://127.0.0.1:{port}";
var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.UseUrls(baseUrl);
builder.WebHost.ConfigureKestrel(o => o.AllowSynchronousIO = true);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var S = new State(AppContext.BaseDirectory, baseUrl);

string Q(HttpContext c, string k) => c.Request.Query[k].Count == 0 ? null : c.Request.Query[k].ToString();
string Id(HttpContext c) => c.Request.RouteValues["id"] as string;
int Int(HttpContext c, string k) => int.TryParse(Q(c, k), out var n) ? n : 0;
double? Dbl(string s) => double.TryParse(s?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
DateTime? Since(HttpContext c) => Js.Date(Q(c, "changedSince")) is DateTime d && d.Year > 1900 ? d : null;
bool WantsJson(HttpContext c) => c.Request.Headers.Accept.ToString().Contains("json");
JsonObject Body(HttpContext c)
{
	var text = new StreamReader(c.Request.Body).ReadToEnd();
	return string.IsNullOrWhiteSpace(text) ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
}
IResult Json(JsonNode n, int status = 200) => Results.Text(n.ToJsonString(Js.Options), "application/json; charset=utf-8", Encoding.UTF8, status);
IResult Fail(int status, string text) => Json(new JsonObject { ["result"] = "failed", ["description"] = text, ["message"] = text }, status);
IResult Ok() => Json(new JsonObject { ["result"] = "success" });
IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");
IResult Run(HttpContext c, Func<HttpContext, IResult> f) { lock (S.Lock) return f(c); }
string Token(HttpContext c) => new[] { c.Request.Headers["X-Torrolix-AuthenticationToken"].ToString(), Q(c, "authenticationToken"), c.Request.Cookies["torrolix_token"] }
	.FirstOrDefault(t => S.User(t) != null);

static int Cmp(JsonObject a, JsonObject b, string k) =>
	(a.D(k), b.D(k)) is (double x, double y) ? x.CompareTo(y)
	: (a.T(k), b.T(k)) is (DateTime p, DateTime q) ? p.CompareTo(q)
	: string.Compare(a.S(k), b.S(k), StringComparison.OrdinalIgnoreCase);
Comparison<JsonObject> Sort(HttpContext c, Dictionary<string, string> keys, string key)
{
	key = keys.GetValueOrDefault(Q(c, "sort") ?? "", key);
	var sign = Q(c, "order") == "asc" ? 1 : -1;
	return (a, b) => sign * Cmp(a, b, key);
}

// A list answer: changes since changedSince (deleted ones included) or the live objects; search, sort, then max/offset paging.
JsonObject List(HttpContext c, string name, IEnumerable<JsonObject> items, Func<JsonObject, bool> match = null, Comparison<JsonObject> sort = null, Func<JsonObject, JsonObject> map = null)
{
	var all = items.ToList();
	var live = all.Where(o => o.S("status") != "DELETED").ToList();
	var since = Since(c);
	var found = (since == null ? live : all.Where(o => o.T("lastUpdated") > since)).Where(match ?? (_ => true)).ToList();
	if (sort != null) found.Sort(sort);
	var max = Int(c, "max");
	var page = found.Skip(Int(c, "offset")).Take(max > 0 ? max : int.MaxValue).Select(map ?? (o => o.Copy()));
	return new JsonObject { [name] = Js.Arr(page), ["searchCount"] = found.Count, ["totalCount"] = live.Count,
		["newCount"] = live.Count(o => o.S("status") == "NEW"), ["serverTime"] = Js.Now() };
}
IResult Unchanged(HttpContext c, JsonObject o, Func<JsonObject> full) => Since(c) is DateTime d && !(o.T("lastUpdated") > d) ? Json(new JsonObject()) : Json(full());

// Every page but the sign-in service needs a valid token (header, authenticationToken query value or the sign-in cookie).
app.Use(async (c, next) =>
{
	var path = c.Request.Path.Value ?? "/";
	if (path.Length > 1 && path.EndsWith("/")) c.Request.Path = path = path.TrimEnd('/');
	if (!path.StartsWith("/login") && path != "/logout")
	{
		string token;
		lock (S.Lock) token = Token(c);
		if (token == null)
		{
			c.Response.StatusCode = 401;
			if (path.StartsWith("/api") || path.StartsWith("/member"))
			{
				c.Response.ContentType = "application/json; charset=utf-8";
				await c.Response.WriteAsync("{\"result\":\"failed\",\"description\":\"Not signed in\",\"message\":\"Not signed in\"}");
			}
			else
			{
				c.Response.ContentType = "text/html; charset=utf-8";
				await c.Response.WriteAsync(Pages.Page("Not signed in", $"<p><a href=\"{baseUrl}/login\">Sign in</a></p>"));
			}
			return;
		}
		// A page opened with the token in its address starts the browser's session, as the sign-in does.
		if (!path.StartsWith("/api") && token == Q(c, "authenticationToken")) c.Response.Cookies.Append("torrolix_token", token);
	}
	await next();
});
app.UseRouting();

var api = app.MapGroup("/api/json");
void Get(string p, Func<HttpContext, IResult> f) => api.MapGet(p, (HttpContext c) => Run(c, f));
void Post(string p, Func<HttpContext, IResult> f) => api.MapPost(p, (HttpContext c) => Run(c, f));
void Put(string p, Func<HttpContext, IResult> f) => api.MapPut(p, (HttpContext c) => Run(c, f));
void Page(string p, Func<HttpContext, string> f) => app.MapGet(p, (HttpContext c) => Run(c, x => Html(f(x))));

// Person
Get("me", c => Unchanged(c, S.Person, S.PersonOut));
Put("me", c => S.UpdatePerson(Body(c)) is var p && p.S("result") == "failed" ? Json(p, 400) : Json(p));
api.MapDelete("me", (HttpContext c) => Run(c, _ => { S.Reset(); S.Tokens.Clear(); return Ok(); }));
Get("me/counters", c => Json(S.Counters()));
Get("me/serviceid", c => Results.Bytes(Pages.BarcodePng(S.Person.S("id")), "image/png"));
Get("me/feeds", c => Json(S.PersonalFeed()));
Post("me/devices", c => { S.SaveDevice(Body(c)); return Ok(); });
Post("me/phoneNumber", c => S.PhoneNumber(Body(c)) switch
{
	null => Ok(),
	"" => Json(new JsonObject { ["result"] = "failed", ["message"] = "The verification code is not valid" }),
	var n => Json(new JsonObject { ["result"] = "success", ["newPhoneNumber"] = n }),
});
// The licence service: it grants no optional service (the app's licence check stays in force).
Get("me/optionalserviceslicenses", c => Unchanged(c, S.Licenses, S.Licenses.Copy));
Get("me/customfields/scripts", c => Json(Q(c, "updateChecksum") == S.Checksum ? new JsonObject { ["updateChecksum"] = S.Checksum }
	: new JsonObject { ["scriptPackage"] = S.Script, ["updateChecksum"] = S.Checksum }));
Get("me/customfields/lists", c => Json(new JsonObject { ["lists"] = Js.Arr(S.C["customFieldLists"].Where(l => !(Since(c) is DateTime d) || l.T("lastUpdated") > d)),
	["presets"] = new JsonArray(), ["history"] = new JsonArray(), ["serverTime"] = Js.Now() }));
Get("clientapplication", c => Unchanged(c, S.ClientApp, S.ClientApp.Copy));

// Organizations, countries, tags
Get("organizations", c => Json(List(c, "organizations", S.C["organizations"], map: o => S.OrgOut(o, k => Q(c, k)))));
Get("organizations/{id}", c => S.Find("organizations", Id(c)) is JsonObject o ? Json(S.OrgOut(o, k => Q(c, k))) : Fail(404, "Unknown organization"));
Get("organizations/{id}/feeds", c => Json(Js.Arr(S.Seed.A("feeds").Where(f => f.S("organizationId") == Id(c)))));
Get("countries", c => Json(List(c, "countries", S.C["countries"])));
Get("countries/destinations", c => Json(new JsonObject { ["destinations"] = Js.Arr(S.C["countries"].Where(x => !(Since(c) is DateTime d) || x.T("lastUpdated") > d)
	.Select(x => new JsonObject { ["id"] = x.S("id"), ["name"] = x.S("name"), ["isocode"] = x.S("iso2") })), ["serverTime"] = Js.Now() }));
Get("tags", c =>
{
	var list = List(c, "tags", S.C["tags"], map: S.TagOut);
	list["groups"] = Js.Arr(S.C["tagGroups"].Select(g => { var o = g.Copy(); o["tags"] = Js.Arr(S.Live("tags").Where(t => t.S("groupId") == g.S("id")).Select(S.TagOut)); return o; }));
	return Json(list);
});
Post("tags", c => Body(c) is var b && string.IsNullOrWhiteSpace(b.S("name")) ? Fail(400, "A tag needs a name") : Json(S.TagOut(S.AddTag(b.S("name"), b.S("groupId")))));
Put("tags/{id}", c => S.Upsert("tags", Body(c), Id(c), false) is JsonObject t ? Json(S.TagOut(S.TagChanged(t))) : Fail(404, "Unknown tag"));

// Receipts, OCR
var receiptSort = new Dictionary<string, string> { ["purchase_date"] = "purchaseDate", ["store_address_city"] = "location", ["total_amount"] = "amount", ["store_name"] = "storeName" };
Get("receipts", c => Json(List(c, "receipts", S.C["receipts"], Q(c, "freeText") is string q && q != "" ? r => new[] { "storeName", "description", "comment", "location", "verificationNumber", "amount" }
	.Select(r.S).Concat(r.A("tagGroups").SelectMany(g => g.A("tags")).Select(t => t.S("name"))).Any(x => Js.Has(x, q)) : null, Sort(c, receiptSort, "purchaseDate"))));
Get("receipts/{id}", c => S.Find("receipts", Id(c)) is JsonObject r ? Json(r.Copy()) : Fail(404, "Unknown receipt"));
Post("receipts", c => Json(S.SaveReceipt(Body(c), null, true)));
Put("receipts/{id}", c => S.SaveReceipt(Body(c), Id(c), true) is JsonObject r ? Json(r) : Fail(404, "Unknown receipt"));
app.MapGet("/member/mobileReceipt/connectReceipt", (HttpContext c) => Run(c, _ =>
{
	var entry = S.Seed.A("storeReceipts").FirstOrDefault(x => x.S("code") == Q(c, "receiptCode"));
	if (entry == null) return Fail(404, "Unknown receipt code");
	var receipt = entry.O("receipt");
	if (S.Find("receipts", receipt.S("id")) != null) return Fail(409, "The receipt is already in your receipts");
	var amount = Dbl(Q(c, "amount"));
	if (amount == null && entry.B("amountNeeded"))
		return Json(new JsonObject { ["amountNeeded"] = true, ["result"] = "failed", ["description"] = "Enter the amount of the receipt" }, 400);
	if (amount != null && Math.Abs(amount.Value - (receipt.D("amount") ?? 0)) > 0.005) return Fail(400, "The amount does not match the receipt");
	return Json(S.SaveReceipt(receipt.Copy(), null, true));
}));
Post("ocr/scan", c =>
{
	byte[] data = null;
	Func<string, string> q;
	if (c.Request.HasFormContentType)
	{
		var form = c.Request.Form;
		if (form.Files["uploadedFile"] is IFormFile f) { var ms = new MemoryStream(); f.CopyTo(ms); data = ms.ToArray(); }
		q = k => Q(c, k) ?? (form[k].Count > 0 ? form[k].ToString() : null);
	}
	else
	{
		var b = Body(c);
		try { data = b.S("data") is string s ? Convert.FromBase64String(s) : null; }
		catch (FormatException) { data = Encoding.UTF8.GetBytes(b.S("data")); }
		q = b.S;
	}
	return S.Ocr(data, q) is JsonObject r ? Json(r) : Fail(400, "There is no image to scan");
});
Post("ocr/categorize", c => { var b = Body(c); return Json(S.Categorize(b.S("ocrResultId"), b.S("organizationId"))); });
Get("content/{id}", c => S.Files.TryGetValue(Id(c), out var f) ? Results.Bytes(f.Data, f.Type) : Fail(404, "Unknown content"));

// Stores
Get("stores", c =>
{
	var q = Q(c, "q") ?? "";
	var near = Q(c, "near");
	var users = Q(c, "includeUserStores") != "false";
	double? lat = Dbl(Q(c, "latitude")), lng = Dbl(Q(c, "longitude"));
	if (lat == 0 && lng == 0) lat = lng = null;
	var visits = S.Live("receipts").GroupBy(r => r.S("storeId") ?? "").ToDictionary(g => g.Key, g => g.Count());
	Comparison<JsonObject> sort = Q(c, "sort") switch
	{
		"name" => (a, b) => Cmp(a, b, "name"),
		"frequency" => (a, b) => visits.GetValueOrDefault(b.S("id") ?? "").CompareTo(visits.GetValueOrDefault(a.S("id") ?? "")),
		_ when lat != null => (a, b) => (S.StoreOut(a, lat, lng).D("currentDistance") ?? double.MaxValue).CompareTo(S.StoreOut(b, lat, lng).D("currentDistance") ?? double.MaxValue),
		_ => null,
	};
	return Json(List(c, "stores", S.C["stores"], s => (users || s.S("type") != "CUSTOMER_CREATED")
		&& (q == "" || Js.Has(s.S("name"), q) || Js.Has(s.O("address")?.S("city"), q))
		&& (near == null || Js.Has(s.O("address")?.S("city"), near) || Js.Has(s.S("storeLocation"), near)), sort, s => S.StoreOut(s, lat, lng)));
});
Post("stores", c => Json(S.SaveStore(Body(c), null, true)));
Put("stores/{id}", c => S.SaveStore(Body(c), Id(c), true) is JsonObject s ? Json(s) : Fail(404, "Unknown store"));
Post("stores/triggerBeacon", c => Body(c) is var b && S.Live("stores").Any(s => s.O("beacon") is JsonObject x
	&& string.Equals(x.S("uuid"), b.S("uuid"), StringComparison.OrdinalIgnoreCase) && x.S("major") == b.S("major") && x.S("minor") == b.S("minor")) ? Ok() : Fail(404, "Unknown beacon"));

// Expenses and expense reports
Get("expenses", c =>
{
	var excluded = new[] { ("includeCongestionBenefitRecords", "CongestionSpecification"), ("includeFoodBenefitsRecords", "FoodBenefitsSpecification"), ("includeFuelBenefitRecords", "FuelBenefitsSpecification") }
		.Where(x => Q(c, x.Item1) != "true").Select(x => x.Item2).ToList();
	var transferred = Q(c, "exludeFromTransferredReports") == "true"
		? S.C["expenseReports"].Where(r => r.S("status") is "SENT" or "APPROVED" or "PAID").Select(r => r.S("id")).ToHashSet() : new HashSet<string>();
	return Json(List(c, "expenseRecords", S.C["expenses"], e => !excluded.Any(x => Js.Has(e.O("verification")?.S("classType"), x))
		&& !transferred.Contains(e.S("expenseReportId") ?? ""), (a, b) => Cmp(b, a, "dateCreated")));
});
Get("expenses/{id}", c => S.Find("expenses", Id(c)) is JsonObject e ? Json(e.Copy()) : Fail(404, "Unknown expense"));
Put("expenses/{id}", c => S.SaveRecord(Body(c), Id(c), true) is JsonObject e ? Json(e.Copy()) : Fail(404, "Unknown expense"));
Get("expenses/fleetmanagementtrips", c =>
{
	var used = string.Join(",", S.Live("expenses").Select(e => e.O("verification")?.S("fleetManagementTripIds")));
	return Json(new JsonObject { ["trips"] = Js.Arr(S.C["fleetManagementTrips"].Where(t => t.S("categoryId") == Q(c, "expenseCategoryId") && !Js.Has(used, t.S("tripId")))) });
});
Get("expenses/fleetmanagementtripoverviewurl", c => S.Category(Q(c, "expenseCategoryId")) is JsonObject cat && cat.B("hasFleetManagement") && S.C["fleetManagementTrips"].FirstOrDefault(x => x.S("tripId") == Q(c, "tripId")) is JsonObject t
	? Json(new JsonObject { ["url"] = $"{baseUrl}/api/json/maps/googleapis/routeimage?points={Uri.EscapeDataString(t.S("points"))}&width=480&height=480&scale=1" }) : Json(new JsonObject()));
Get("expenses/representation/guests", c => Json(Js.Arr(S.Live("expenses").Where(e => Q(c, "organizationId") == null || e.S("organizationId") == Q(c, "organizationId"))
	.SelectMany(e => e.O("representation").A("guests")).Where(g => !g.B("delete") && (Js.Has(g.S("name"), Q(c, "q")) || Js.Has(g.S("company"), Q(c, "q")) || string.IsNullOrEmpty(Q(c, "q"))))
	.GroupBy(g => (g.S("name"), g.S("company"))).Select(g => new JsonObject { ["name"] = g.Key.Item1, ["company"] = g.Key.Item2 }))));
Post("expenses/swap", c => S.Swap(Q(c, "transactionId"), Q(c, "expenseFromId"), Q(c, "expenseToId")) ? Ok() : Fail(404, "The card transaction is not on that expense"));
Get("expensereports", c => Json(List(c, "expenseReports", S.C["expenseReports"], null, (a, b) => Cmp(b, a, "dateCreated"), S.ReportOut)));
Get("expensereports/{id}", c => S.Find("expenseReports", Id(c)) is not JsonObject r ? Fail(404, "Unknown expense report")
	: WantsJson(c) ? Json(S.ReportOut(r)) : Html(Pages.Report(S, r, S.Records(r.S("id")))));
Post("expensereports", c => Body(c) is var b && (b.ContainsKey("verification") || b.ContainsKey("categoryId")) ? Json(S.SaveRecord(b, null, true).Copy()) : Json(S.SaveReport(b, null, true)));
Put("expensereports/{id}", c => S.SaveReport(Body(c), Id(c), true) is JsonObject r ? Json(r) : Fail(404, "Unknown expense report"));
Put("expensereports/{id}/send", c =>
{
	if (S.Find("expenseReports", Id(c)) is not JsonObject r) return Fail(404, "Unknown expense report");
	var warnings = S.Send(r);
	return Json(new JsonObject { ["result"] = warnings.Count > 0 ? "warnings" : "success", ["warnings"] = Js.Arr(warnings.Select(w => (JsonNode)w)) });
});
Post("expensereports/preview", c =>
{
	var b = Body(c);
	var records = b.A("expenseRecords").ToList();
	return Html(Pages.Report(S, b, records.Count > 0 || b.S("id") == null ? records : S.Records(b.S("id"))));
});

// Card transactions, offers, notifications
Get("cardtransactions", c => Json(List(c, "cardTransactions", S.C["cardTransactions"], null, (a, b) => Cmp(b, a, "dateCreated"))));
Put("cardtransactions/{id}", c => S.Upsert("cardTransactions", Body(c), Id(c), false) is JsonObject t ? Json(S.Connect(t).Copy()) : Fail(404, "Unknown card transaction"));
var offerSort = new Dictionary<string, string> { ["created"] = "dateCreated", ["name"] = "header", ["validTo"] = "validTo", ["validFrom"] = "validFrom", ["lastUpdated"] = "lastUpdated" };
Get("offers", c => Json(List(c, "offers", S.C["offers"], null, Sort(c, offerSort, "dateCreated"))));
Get("offers/{id}", c => S.Find("offers", Id(c)) is not JsonObject o ? Fail(404, "Unknown offer") : WantsJson(c) ? Json(o.Copy()) : Html(Pages.Offer(S, o)));
Put("offers/{id}", c => S.Upsert("offers", Body(c), Id(c), false) is JsonObject o ? Json(o.Copy()) : Fail(404, "Unknown offer"));
Post("offers/redeemCoupon", c =>
{
	if (S.Find("offers", Q(c, "couponId")) is not JsonObject o) return Fail(404, "Unknown coupon");
	if (o.S("redemption") != null) return Fail(409, "The coupon has already been redeemed");
	o["redemption"] = Js.Now();
	o["lastUpdated"] = Js.Now();
	return Ok();
});
Get("notifications", c => Json(List(c, "notifications", S.C["notifications"], null, Sort(c, new Dictionary<string, string> { ["created"] = "dateCreated" }, "dateCreated"))));
Get("notifications/{id}", c => S.Find("notifications", Id(c)) is not JsonObject n ? Fail(404, "Unknown notification") : WantsJson(c) ? Json(n.Copy()) : Html(Pages.Notification(S, n)));
Put("notifications/{id}", c => S.Upsert("notifications", Body(c), Id(c), false) is JsonObject n ? Json(n.Copy()) : Fail(404, "Unknown notification"));

// Exchange rates and maps
Get("mobile/data/exchangeRate", c => S.ExchangeRate(Q(c, "sourceCurrency"), Q(c, "destinationCurrency"), Q(c, "date")) is JsonObject r ? Json(r) : Fail(404, "Unknown currency"));
Get("maps/googleapis/autocomplete", c =>
{
	var text = Q(c, "location") ?? "";
	var found = S.Seed.A("places").Where(p => Js.Has(p.S("name"), text)).Take(5).Select(p => new JsonObject { ["description"] = p.S("name"), ["id"] = p.S("id"), ["type"] = p.S("type") }).ToList();
	if (found.Count == 0 && S.Place(text) is { } place) found.Add(new JsonObject { ["description"] = place.Name, ["id"] = place.Name, ["type"] = place.Type });
	return Json(new JsonObject { ["predictions"] = Js.Arr(found) });
});
Get("maps/googleapis/routepoints", c => Json(S.Route(new[] { Q(c, "from") }.Concat((Q(c, "waypoints") ?? "").Split('|')).Append(Q(c, "destination")))));
Get("maps/googleapis/routeimage", c => Results.Text(Pages.RouteSvg(Q(c, "points"), Int(c, "width"), Int(c, "height")), "image/svg+xml"));
Get("applications/callback", c => Html(Pages.ApplicationCallback(S, Q(c, "applicationId"), Q(c, "action"))));

// Sign-in service
app.MapGet("/login", (HttpContext c) => Html(Pages.Login(baseUrl, Q(c, "username"), null)));
app.MapGet("/login/submit", (HttpContext c) =>
{
	var user = Q(c, "username")?.Trim();
	if (string.IsNullOrEmpty(user)) return Html(Pages.Login(baseUrl, "", "Enter your user name."));
	lock (S.Lock) return Results.Redirect($"{baseUrl}/login/done?authenticationToken={Uri.EscapeDataString(S.NewToken(user))}");
});
app.MapGet("/login/done", (HttpContext c) => Run(c, _ =>
{
	var token = Q(c, "authenticationToken");
	if (S.User(token) is not string user) return Html(Pages.Login(baseUrl, "", "The sign-in has expired, sign in again."));
	c.Response.Cookies.Append("torrolix_token", token);
	return Json(new JsonObject { ["authenticationToken"] = token, ["username"] = user, ["personId"] = S.Person.S("id"), ["clientApplication"] = S.ClientApp.Copy() });
}));
app.MapGet("/logout", (HttpContext c) => Run(c, _ =>
{
	if (Token(c) is string token) S.Tokens.Remove(token);
	c.Response.Cookies.Delete("torrolix_token");
	return Html(Pages.Page("Signed out", $"<p><a href=\"{baseUrl}/login\">Sign in</a></p>"));
}));

// Web pages
Page("/ui-light", c => Pages.UiLight(S));
Page("/ui/consumer/todos", c => Pages.Todos(S));
Page("/ui/consumer/organization", c => Pages.Organization(S));
Page("/ui/consumer/congestion", c => Pages.Congestion(S));
Page("/ui/consumer/additional-services", c => Pages.AdditionalServices(S));
Page("/ui/consumer/foodbenefit", c => Pages.FoodBenefit(S, k => Q(c, k)));
Page("/ui/consumer/mypurchases", c => Pages.MyPurchases(S, Q(c, "organizationId")));
Page("/ui/consumer/mypurchases/create", c => Pages.CreateFromPurchase(S, Q(c, "transactionId"), Q(c, "organizationId")));
app.MapGet("/ui/consumer/foodbenefit/save", (HttpContext c) => Run(c, _ => Pages.SaveFoodBenefit(S, k => Q(c, k)) is string id
	? Results.Redirect($"{baseUrl}/ui/consumer/organization?expenseId={id}") : Html(Pages.FoodBenefit(S, k => Q(c, k), "Enter a valid date."))));

Console.WriteLine($"Torrolix server stand-in listening on {baseUrl}");
app.Run();
