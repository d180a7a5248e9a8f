// Stands in for the app's backend storage and business rules: in-memory state seeded from seed.json.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Torrolix.Server
{
	static class Js
	{
		public static readonly JsonSerializerOptions Options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
		public static string Now() => Iso(DateTime.UtcNow);
		public static string Iso(DateTime d) => d.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
		public static string NewId() => Guid.NewGuid().ToString("N");
		public static DateTime? Date(string s) => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d) ? d : null;
		public static string S(this JsonObject o, string k)
		{
			var v = o?[k] as JsonValue;
			return v == null ? null : v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : v.ToJsonString();
		}
		public static double? D(this JsonObject o, string k) => double.TryParse(o.S(k), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;
		public static bool B(this JsonObject o, string k) => o?[k] is JsonValue v && v.GetValueKind() == JsonValueKind.True;
		public static DateTime? T(this JsonObject o, string k) => Date(o.S(k));
		public static JsonObject O(this JsonObject o, string k) => o?[k] as JsonObject;
		public static IEnumerable<JsonObject> A(this JsonObject o, string k) => (o?[k] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
		public static JsonObject Copy(this JsonObject o) => (JsonObject)o.DeepClone();
		public static JsonArray Arr(IEnumerable<JsonNode> items) => new JsonArray(items.Select(i => i?.Parent == null ? i : i.DeepClone()).ToArray());
		public static bool Has(string text, string part) => !string.IsNullOrEmpty(part) && (text ?? "").Contains(part, StringComparison.OrdinalIgnoreCase);
		public static string Num(double d) => d.ToString("0.00", CultureInfo.InvariantCulture);
	}

	class State
	{
		public readonly object Lock = new object();
		public readonly string Base;
		readonly string dir;
		public JsonObject Seed, Person, ClientApp, Licenses;
		public Dictionary<string, List<JsonObject>> C;
		public Dictionary<string, (byte[] Data, string Type)> Files;
		public readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();
		readonly Dictionary<string, string> phoneCodes = new Dictionary<string, string>();
		public string Script, Checksum;
		static readonly string[] Collections = { "organizations", "countries", "tagGroups", "tags", "stores", "offers", "notifications", "cardTransactions",
			"fleetManagementTrips", "customFieldLists", "receipts", "expenses", "expenseReports", "ocr" };
		static readonly string[] Locked = { "SEND", "SENT", "APPROVAL", "APPROVED", "ACCEPTED", "PAID" };
		public const string ReceiptVerification = "com.torrolix.economy.accounting.travel.ReceiptVerification";

		public State(string dir, string baseUrl)
		{
			this.dir = dir;
			Base = baseUrl;
			Reset();
		}

		public void Reset()
		{
			Seed = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "seed.json")).Replace("{base}", Base)).AsObject();
			Relative(Seed);
			Person = Seed.O("person").Copy();
			ClientApp = Seed.O("clientApplication").Copy();
			Licenses = Seed.O("optionalServicesLicenses").Copy();
			C = Collections.ToDictionary(n => n, n => Seed.A(n).Select(o => o.Copy()).ToList());
			C["customFieldLists"].Add(new JsonObject { ["id"] = "CURRENCY_LIST", ["listKey"] = "CURRENCY_LIST",
				["values"] = Js.Arr(Seed.A("currencies").Select((c, i) => new JsonObject { ["id"] = c.S("code"), ["value"] = c.S("name"), ["sortOrder"] = i })) });
			C["customFieldLists"].Add(new JsonObject { ["id"] = "PAYMENT_TYPES", ["listKey"] = "PAYMENT_TYPES",
				["values"] = Js.Arr(C["organizations"].SelectMany(Services).SelectMany(s => s.A("paymentTypes")).Select((p, i) => new JsonObject { ["id"] = p.S("id"), ["value"] = p.S("name"), ["sortOrder"] = i })) });
			foreach (var o in C.Values.SelectMany(l => l).Append(Person).Append(ClientApp).Append(Licenses))
				o["lastUpdated"] ??= Js.Now();
			Files = new Dictionary<string, (byte[], string)>();
			var defs = Js.Arr(C["organizations"].SelectMany(o => o.A("customFieldDefinitions").Select(d => { var c = d.Copy(); c["organizationId"] = o.S("id"); return c; })));
			Script = "var CUSTOM_FIELD_DEFINITIONS = " + defs.ToJsonString(Js.Options) + ";\n" + File.ReadAllText(Path.Combine(dir, "customfields.js"));
			Checksum = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(Script))).ToLowerInvariant();
		}

		// Seed values such as "-3d" or "+30d" are dates relative to the start of the server.
		static void Relative(JsonNode n)
		{
			if (n is JsonObject o)
				foreach (var kv in o.ToList())
				{
					if (kv.Value is JsonValue v && v.GetValueKind() == JsonValueKind.String && Regex.Match(v.GetValue<string>(), @"^([+-]\d+(\.\d+)?)d$") is { Success: true } m)
						o[kv.Key] = Js.Iso(DateTime.UtcNow.AddDays(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)));
					else Relative(kv.Value);
				}
			else if (n is JsonArray a)
				foreach (var i in a) Relative(i);
		}

		public string User(string token) => token != null && Tokens.TryGetValue(token, out var u) ? u : null;
		public string NewToken(string user) { var t = Js.NewId() + Js.NewId(); Tokens[t] = user; return t; }

		public JsonObject Find(string coll, string id) => id == null ? null : C[coll].FirstOrDefault(o => o.S("id") == id);
		public List<JsonObject> Live(string coll) => C[coll].Where(o => o.S("status") != "DELETED").ToList();
		public JsonObject DefaultOrg => C["organizations"].FirstOrDefault(o => o.B("isDefault")) ?? C["organizations"].FirstOrDefault();
		public JsonObject Org(string id) => Find("organizations", id) ?? DefaultOrg;
		public IEnumerable<JsonObject> Services(JsonObject org) => org.A("services");
		public IEnumerable<JsonObject> Categories(JsonObject org) => Services(org).SelectMany(s => s.A("categories"));
		public JsonObject Category(string id) => C["organizations"].SelectMany(Categories).FirstOrDefault(c => c.S("id") == id);
		public string ContentUrl(string id) => Base + "/api/json/content/" + id;

		// Creates (id unknown and create) or updates an object of a collection with the fields the client sent.
		public JsonObject Upsert(string coll, JsonObject b, string id, bool create)
		{
			id ??= b.S("id");
			var o = Find(coll, id);
			if (o == null)
			{
				if (!create) return null;
				o = new JsonObject { ["id"] = string.IsNullOrEmpty(id) ? Js.NewId() : id, ["dateCreated"] = Js.Now() };
				C[coll].Add(o);
			}
			foreach (var k in new[] { "id", "lastUpdated", "dateCreated" })
				if (k != "dateCreated" || (b.T(k) ?? DateTime.MinValue).Year < 1900) b.Remove(k);
			foreach (var kv in b.ToList())
			{
				b.Remove(kv.Key);
				o[kv.Key] = kv.Value;
			}
			o["lastUpdated"] = Js.Now();
			if (o.B("delete")) o["status"] = "DELETED";
			o.Remove("delete");
			return o;
		}

		// Receipt, person and verification contents arrive with their file as base64 "data": keep the file, hand back its URL.
		public void TakeContent(JsonNode n)
		{
			if (n is JsonArray arr)
				foreach (var i in arr) TakeContent(i);
			if (n is not JsonObject o) return;
			foreach (var kv in o.ToList())
				if (kv.Key == "content" && kv.Value is JsonArray items)
				{
					var kept = new JsonArray();
					foreach (var c in items.OfType<JsonObject>().ToList())
					{
						items.Remove(c);
						if (c.B("delete")) continue;
						var id = c.S("id") ?? Js.NewId();
						c["id"] = id;
						byte[] data = null;
						try { data = c.S("data") is string s ? Convert.FromBase64String(s) : null; } catch (FormatException) { }
						if (data == null && c.S("url") == null && Find("ocr", c.S("ocrResultId")) is JsonObject ocr && Files.TryGetValue(ocr.S("fileId"), out var f)) data = f.Data;
						if (data != null)
						{
							Files[id] = (data, c.S("contentType") ?? "image/jpeg");
							c["url"] = ContentUrl(id);
							c["thumbnailUrl"] = ContentUrl(id) + "?thumbnail=true";
						}
						c.Remove("data");
						c.Remove("delete");
						kept.Add(c);
					}
					o[kv.Key] = kept;
				}
				else TakeContent(kv.Value);
		}

		// Tag groups of receipts and stores: tags without id (or unknown) are created, deleted ones dropped.
		public void TagGroups(JsonObject owner, string key)
		{
			if (owner[key] is not JsonArray groups) return;
			var result = new JsonArray();
			var defaultGroup = C["tagGroups"].FirstOrDefault(g => g.B("isDefault")) ?? C["tagGroups"].First();
			foreach (var g in groups.OfType<JsonObject>())
			{
				var group = Find("tagGroups", g.S("id")) ?? defaultGroup;
				var gid = group.S("id");
				var tags = new JsonArray();
				foreach (var t in g.A("tags"))
				{
					if (t.B("delete")) continue;
					var tag = Find("tags", t.S("id")) ?? Live("tags").FirstOrDefault(x => x.S("groupId") == gid && string.Equals(x.S("name"), t.S("name"), StringComparison.OrdinalIgnoreCase));
					if (tag == null && string.IsNullOrEmpty(t.S("name"))) continue;
					tag ??= AddTag(t.S("name"), gid);
					tag["lastUpdated"] = Js.Now();
					tags.Add(new JsonObject { ["id"] = tag.S("id"), ["name"] = tag.S("name"), ["qualifiedName"] = tag.S("qualifiedName"), ["groupId"] = gid, ["status"] = "NORMAL" });
				}
				if (tags.Count > 0 && !result.OfType<JsonObject>().Any(x => x.S("id") == gid))
					result.Add(new JsonObject { ["id"] = gid, ["name"] = group.S("name"), ["isMultipleTagsAllowed"] = group.B("isMultipleTagsAllowed"), ["isDefault"] = group.B("isDefault"), ["status"] = "NORMAL", ["tags"] = tags });
			}
			owner[key] = result;
		}

		public JsonObject AddTag(string name, string groupId)
		{
			var group = Find("tagGroups", groupId) ?? C["tagGroups"].FirstOrDefault(g => g.B("isDefault")) ?? C["tagGroups"].First();
			var tag = new JsonObject { ["id"] = Js.NewId(), ["name"] = name, ["qualifiedName"] = group.S("name") + "/" + name, ["groupId"] = group.S("id"),
				["status"] = "NORMAL", ["dateCreated"] = Js.Now(), ["lastUpdated"] = Js.Now() };
			C["tags"].Add(tag);
			return tag;
		}

		// A renamed or deleted tag changes on the receipts and stores that carry it.
		public JsonObject TagChanged(JsonObject t)
		{
			if (Find("tagGroups", t.S("groupId")) is JsonObject g) t["qualifiedName"] = g.S("name") + "/" + t.S("name");
			foreach (var (o, key) in C["receipts"].Select(r => (r, "tagGroups")).Concat(C["stores"].Select(s => (s, "defaultGroups"))))
				foreach (var grp in o.A(key))
					foreach (var x in grp.A("tags").Where(x => x.S("id") == t.S("id")))
					{
						if (t.S("status") == "DELETED") ((JsonArray)grp["tags"]).Remove(x);
						else x["name"] = t.S("name");
						o["lastUpdated"] = Js.Now();
					}
			return t;
		}

		public JsonObject TagOut(JsonObject t)
		{
			var o = t.Copy();
			o["receiptCount"] = Live("receipts").Count(r => r.A("tagGroups").SelectMany(g => g.A("tags")).Any(x => x.S("id") == t.S("id")));
			return o;
		}

		public JsonObject SaveReceipt(JsonObject b, string id, bool create)
		{
			var r = Upsert("receipts", b, id, create);
			if (r == null) return null;
			r["type"] ??= "CUSTOMER_CREATED";
			r["uploaded"] = true;
			// A hand-over puts the receipt in transfer to the recipient until it is taken back.
			var transfer = r.O("transfer")?.S("action");
			if (transfer == "HAND_OVER") r["status"] = "TRANSFER";
			if (transfer == "TAKE_BACK") { r["status"] = "NORMAL"; r["transfer"] = null; }
			TakeContent(r);
			TagGroups(r, "tagGroups");
			return r.Copy();
		}

		public JsonObject SaveStore(JsonObject b, string id, bool create)
		{
			var s = Upsert("stores", b, id, create);
			if (s == null) return null;
			s["type"] ??= "CUSTOMER_CREATED";
			s["status"] ??= "NORMAL";
			s["uploaded"] = true;
			TagGroups(s, "defaultGroups");
			return s.Copy();
		}

		public JsonObject StoreOut(JsonObject s, double? lat, double? lng)
		{
			var o = s.Copy();
			var p = s.O("position");
			if (lat != null && lng != null && p?.D("lat") is double a && p.D("lng") is double b)
				o["currentDistance"] = (int)Math.Round(Km(lat.Value, lng.Value, a, b) * 1000);
			return o;
		}

		public static double Km(double lat1, double lng1, double lat2, double lng2)
		{
			double r(double x) => x * Math.PI / 180;
			var h = Math.Pow(Math.Sin(r(lat2 - lat1) / 2), 2) + Math.Cos(r(lat1)) * Math.Cos(r(lat2)) * Math.Pow(Math.Sin(r(lng2 - lng1) / 2), 2);
			return 6371 * 2 * Math.Asin(Math.Sqrt(h));
		}

		public JsonObject PersonOut()
		{
			var p = Person.Copy();
			var receipts = Live("receipts");
			var offers = Live("offers");
			var notes = Live("notifications");
			p["receiptCount"] = receipts.Count;
			p["newReceiptCount"] = receipts.Count(o => o.S("status") == "NEW");
			p["storeCount"] = Live("stores").Count;
			p["offerCount"] = offers.Count;
			p["newOfferCount"] = offers.Count(o => o.S("status") == "NEW");
			p["notificationCount"] = notes.Count;
			p["newNotificationCount"] = notes.Count(o => o.S("status") == "NEW");
			p["todosCount"] = Todos().Count;
			p["serviceIdRenderUrl"] = Base + "/api/json/me/serviceid";
			p["organizations"] = Js.Arr(C["organizations"].Select(o => new JsonObject { ["id"] = o.S("id"), ["name"] = o.S("name"), ["isDefault"] = o.B("isDefault"),
				["status"] = o.S("status"), ["lastUpdated"] = o.S("lastUpdated"), ["employee"] = o.O("employee")?.DeepClone() }));
			return p;
		}

		public JsonObject UpdatePerson(JsonObject b)
		{
			if (b.S("password") is string pw && pw != b.S("confirmPassword"))
				return new JsonObject { ["result"] = "failed", ["description"] = "The passwords do not match" };
			foreach (var k in new[] { "id", "password", "confirmPassword", "organizations", "devices", "lastUpdated" }) b.Remove(k);
			foreach (var kv in b.ToList().Where(kv => !kv.Key.EndsWith("Count")))
			{
				b.Remove(kv.Key);
				Person[kv.Key] = kv.Value;
			}
			TakeContent(Person);
			Person["lastUpdated"] = Js.Now();
			return PersonOut();
		}

		public void SaveDevice(JsonObject d)
		{
			var devices = Person["devices"] as JsonArray ?? new JsonArray();
			Person["devices"] = devices;
			var old = devices.OfType<JsonObject>().FirstOrDefault(x => x.S("deviceId") == d.S("deviceId"));
			d["id"] = old?.S("id") ?? Js.NewId();
			if (old != null) devices.Remove(old);
			devices.Add(d);
		}

		public string PhoneNumber(JsonObject b)
		{
			if (b.S("phoneNumber") is string number)
			{
				var code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
				phoneCodes.Clear();
				phoneCodes[code] = number.Replace(" ", "");
				Console.WriteLine("SMS to {0}: your Torrolix verification code is {1}", number, code);
				return null;
			}
			if (b.S("verificationCode") is string c && phoneCodes.Remove(c, out var n))
			{
				Person["mobilePhone"] = n;
				Person["mobilePhoneVerified"] = true;
				Person["lastUpdated"] = Js.Now();
				return n;
			}
			return "";
		}

		// To-dos: unread messages and rejected expenses.
		public List<(string Title, string Text, string Url)> Todos()
		{
			var list = Live("notifications").Where(n => n.S("status") == "NEW")
				.Select(n => (n.S("header"), n.S("text"), Base + "/api/json/notifications/" + n.S("id"))).ToList();
			list.AddRange(Live("expenses").Where(e => e.S("status") == "REJECTED").Select(e => ("Expense rejected: " + Describe(e), e.S("approvalComment"),
				e.S("expenseReportId") == null ? null : Base + "/api/json/expensereports/" + e.S("expenseReportId"))));
			return list;
		}

		public JsonObject Counters()
		{
			JsonObject counter(List<JsonObject> l) => new JsonObject { ["total"] = l.Count, ["new"] = l.Count(o => o.S("status") == "NEW"), ["organizationCounters"] = new JsonArray() };
			var todos = counter(new List<JsonObject>());
			todos["total"] = Todos().Count;
			todos["new"] = Todos().Count;
			todos["organizationCounters"] = Js.Arr(C["organizations"].Select(o => new JsonObject { ["id"] = o.S("id"), ["organizationId"] = o.S("id"),
				["counter"] = Live("expenses").Count(e => e.S("organizationId") == o.S("id") && e.S("status") == "REJECTED") }));
			return new JsonObject { ["id"] = Person.S("id"), ["Receipts"] = counter(Live("receipts")), ["Offers"] = counter(Live("offers")),
				["Notifications"] = counter(Live("notifications")), ["Todos"] = todos, ["Stores"] = counter(Live("stores")) };
		}

		public JsonArray PersonalFeed()
		{
			var items = Live("receipts").Select(r => new JsonObject { ["id"] = "feed-" + r.S("id"), ["title"] = r.S("storeName") ?? r.S("description"), ["description"] = Describe(r),
				["objectId"] = r.S("id"), ["type"] = "RECEIPT", ["date"] = r.S("purchaseDate") ?? r.S("dateCreated") })
				.Concat(Live("notifications").Select(n => new JsonObject { ["id"] = "feed-" + n.S("id"), ["title"] = n.S("header"), ["description"] = n.S("text"),
					["objectId"] = n.S("id"), ["type"] = "NOTIFICATION", ["image"] = n.S("iconUrl"), ["link"] = Base + "/api/json/notifications/" + n.S("id"), ["date"] = n.S("dateCreated") }))
				.Concat(Live("offers").Select(o => new JsonObject { ["id"] = "feed-" + o.S("id"), ["title"] = o.S("header"), ["description"] = o.S("text"),
					["objectId"] = o.S("id"), ["type"] = "OFFER", ["image"] = o.S("storeLogoUrl"), ["link"] = Base + "/api/json/offers/" + o.S("id"), ["date"] = o.S("dateCreated") }))
				.OrderByDescending(i => i.T("date")).Take(20);
			return Js.Arr(items);
		}

		// Organization as the client asks for it: categories of the benefit classes only when asked for.
		public JsonObject OrgOut(JsonObject org, Func<string, string> q)
		{
			var o = org.Copy();
			var excluded = new[] { ("includeCongestionBenefitCategories", "CongestionBenefit"), ("includeFoodBenefitsCategories", "FoodBenefits"), ("includeFuelBenefitCategories", "FuelBenefits") }
				.Where(x => q(x.Item1) != "true").Select(x => x.Item2).ToList();
			foreach (var s in o.A("services"))
				if (s["categories"] is JsonArray cats)
					foreach (var c in cats.OfType<JsonObject>().Where(c => excluded.Any(x => Js.Has(c.S("classType"), x))).ToList()) cats.Remove(c);
			return o;
		}

		public static string Describe(JsonObject e)
		{
			var v = e.O("verification") ?? e;
			return v.S("description") ?? v.S("voucherDescription") ?? v.S("title") ?? v.S("destination") ?? v.S("storeName") ?? "";
		}

		// The amount in the organization's currency.
		public static double? Amount(JsonObject e) => (e.O("verification") ?? e) is var v && v.D("amount") is double a ? a * (v.D("exchangeRate") ?? 1) : null;

		public JsonObject SaveRecord(JsonObject b, string id, bool create)
		{
			var r = Upsert("expenses", b, id, create);
			if (r == null) return null;
			r["organizationId"] ??= DefaultOrg.S("id");
			r["status"] ??= "NEW";
			if (r.O("verification") is JsonObject v)
			{
				v["id"] ??= Js.NewId();
				TakeContent(v);
				var cls = v.S("classType") ?? "";
				if (v.D("amount") == null && cls.EndsWith("CarSpecification"))
				{
					var cat = Category(r.S("categoryId"));
					var car = cat.A("carTypes").FirstOrDefault(t => t.S("type") == v.S("carType")) ?? cat.A("carTypes").FirstOrDefault(t => t.B("isDefault"));
					if (v.D("distance") is double d && (v.D("amountPerDistanceUnit") ?? car?.D("remuneration")) is double rate)
						v["amount"] = Math.Round(d * rate * (v.B("roundTrip") ? 2 : 1), 2);
				}
				if (v.D("amount") == null && cls.EndsWith("FoodBenefitsSpecification"))
				{
					var f = Seed.O("foodBenefitValues");
					v["amount"] = new[] { "breakfast", "lunch", "dinner" }.Where(v.B).Sum(k => f.D(k) ?? 0);
				}
				// A fuel benefit's business trips (references by expense id, removed with delete) carry the benefit's id.
				foreach (var t in v.A("carSpecificationRecords"))
				{
					var link = t.B("delete") ? null : v.S("id");
					if (Find("expenses", t.S("id")) is JsonObject trip && trip.S("fuelBenefitSpecificationId") != link)
					{
						trip["fuelBenefitSpecificationId"] = link;
						trip["lastUpdated"] = Js.Now();
					}
					if (link == null) (v["carSpecificationRecords"] as JsonArray).Remove(t);
				}
				if (Find("cardTransactions", v.O("cardTransaction")?.S("id")) is JsonObject t2)
				{
					t2["status"] = "USED_AS_EXPENSE";
					t2["voucherId"] = r.S("id");
					t2["lastUpdated"] = Js.Now();
				}
			}
			if (Find("expenseReports", r.S("expenseReportId")) is JsonObject rep) rep["lastUpdated"] = Js.Now();
			return r;
		}

		public List<JsonObject> Records(string reportId) => Live("expenses").Where(e => e.S("expenseReportId") == reportId).ToList();

		public JsonObject ReportOut(JsonObject r)
		{
			var o = r.Copy();
			o.Remove("messages");
			if (r.A("messages").LastOrDefault() is JsonObject m) o["message"] = m.Copy();
			var records = Records(r.S("id"));
			o["totalAmount"] = Math.Round(records.Sum(e => Amount(e) ?? 0), 2);
			o["hasRejectedExpenseRecords"] = records.Any(e => e.S("status") == "REJECTED");
			return o;
		}

		public JsonObject SaveReport(JsonObject b, string id, bool create)
		{
			var records = b["expenseRecords"] as JsonArray;
			b.Remove("expenseRecords");
			// A report the client made carries no status yet (NONE): a new one starts open for editing (NORMAL).
			if (b.S("status") == "NONE") b.Remove("status");
			b.Remove("message");
			var before = Find("expenseReports", id ?? b.S("id"))?.S("status");
			var r = Upsert("expenseReports", b, id, create);
			if (r == null) return null;
			r["organizationId"] ??= DefaultOrg.S("id");
			r["owner"] ??= Person.S("email");
			r["status"] ??= "NORMAL";
			foreach (var rec in records?.OfType<JsonObject>().ToList() ?? new List<JsonObject>())
			{
				records.Remove(rec);
				rec["expenseReportId"] = r.S("id");
				SaveRecord(rec, null, true);
			}
			if (r.S("status") == "SEND") Send(r);
			else if (!Locked.Contains(r.S("status")))
			{
				if (Locked.Contains(before)) AddMessage(r, $"Taken back by {Person.S("firstName")} {Person.S("lastName")}");
				foreach (var e in Records(r.S("id")).Where(e => e.B("isLocked")))
				{
					e["isLocked"] = false;
					e["lastUpdated"] = Js.Now();
				}
			}
			return ReportOut(r);
		}

		// A report's message history; the latest message goes out with the report, its page (renderUrl) shows them all.
		void AddMessage(JsonObject r, string text)
		{
			var list = r["messages"] as JsonArray ?? new JsonArray();
			r["messages"] = list;
			list.Add(new JsonObject { ["id"] = Js.NewId(), ["expenseReportId"] = r.S("id"), ["text"] = text, ["date"] = Js.Now(),
				["renderUrl"] = Base + "/api/json/expensereports/" + r.S("id") });
		}

		// Sending locks the report's expenses; expenses without an amount give warnings (HTML text, as the client decodes it).
		public List<string> Send(JsonObject r)
		{
			var warnings = new List<string>();
			foreach (var e in Records(r.S("id")))
			{
				if ((Amount(e) ?? 0) == 0) warnings.Add(System.Net.WebUtility.HtmlEncode($"The expense \"{Describe(e)}\" has no amount."));
				e["isLocked"] = true;
				e["lastUpdated"] = Js.Now();
			}
			r["status"] = "SENT";
			AddMessage(r, $"Sent by {Person.S("firstName")} {Person.S("lastName")} to {r.S("recipients")}" + (string.IsNullOrEmpty(r.S("comment")) ? "" : ": " + r.S("comment")));
			r["sent"] = Js.Now();
			r["lastUpdated"] = Js.Now();
			return warnings;
		}

		// A transaction given a voucher (the verification of an expense) becomes that expense's card transaction.
		public JsonObject Connect(JsonObject t)
		{
			var e = Live("expenses").FirstOrDefault(x => t.S("voucherId") != null && x.O("verification")?.S("id") == t.S("voucherId"));
			if (e == null) return t;
			t["status"] = "USED_AS_EXPENSE";
			e.O("verification")["cardTransaction"] = t.Copy();
			e["lastUpdated"] = Js.Now();
			return t;
		}

		public bool Swap(string transactionId, string fromId, string toId)
		{
			var from = Find("expenses", fromId)?.O("verification");
			var to = Find("expenses", toId);
			var t = from?.O("cardTransaction");
			if (t == null || to == null || t.S("id") != transactionId) return false;
			from.Remove("cardTransaction");
			to["verification"] ??= new JsonObject { ["classType"] = ReceiptVerification };
			to.O("verification")["cardTransaction"] = t;
			Find("expenses", fromId)["lastUpdated"] = Js.Now();
			to["lastUpdated"] = Js.Now();
			return true;
		}

		public JsonObject ExchangeRate(string src, string dst, string date)
		{
			var when = Js.Date(date) ?? DateTime.UtcNow;
			var sets = Seed.A("exchangeRates").OrderBy(s => s.T("date")).ToList();
			var set = sets.LastOrDefault(s => s.T("date") <= when) ?? sets.First();
			double? rate(string c) => c == set.S("base") ? 1 : set.O("rates").D(c ?? "");
			if (rate(src) is not double a || rate(dst) is not double b) return null;
			return new JsonObject { ["sourceCurrency"] = src, ["destinationCurrency"] = dst, ["exchangeRate"] = Math.Round(a / b, 6), ["date"] = Js.Iso(when) };
		}

		// OCR stand-in: reads the text runs the image file carries (e.g. a JPEG comment) and picks amount, VAT, date, currency, store and categories from them.
		public JsonObject Ocr(byte[] data, Func<string, string> q)
		{
			var prev = Find("ocr", q("id"));
			if (data == null && prev != null && Files.TryGetValue(prev.S("fileId"), out var pf)) data = pf.Data;
			var receiptContent = Find("receipts", q("receiptId"))?.A("content").FirstOrDefault(c => Files.ContainsKey(c.S("id") ?? ""));
			if (data == null && receiptContent != null) data = Files[receiptContent.S("id")].Data;
			if (data == null) return null;
			var text = new string(data.Select(b => b >= 32 && b < 127 || b == '\n' ? (char)b : '\n').ToArray());
			text = string.Join("\n", text.Split('\n').Where(l => l.Trim().Length >= 3));
			var fileId = Js.NewId();
			Files[fileId] = (data, "image/jpeg");
			var org = Org(q("organizationId"));
			var id = prev?.S("id") ?? Js.NewId();
			C["ocr"].RemoveAll(o => o.S("id") == id);
			C["ocr"].Add(new JsonObject { ["id"] = id, ["fileId"] = fileId, ["text"] = text, ["organizationId"] = org.S("id") });
			double? money(string pattern) => Regex.Match(text, pattern, RegexOptions.IgnoreCase | RegexOptions.Multiline) is { Success: true } m
				? double.Parse(m.Groups[2].Value.Replace(',', '.'), CultureInfo.InvariantCulture) : null;
			var s = new JsonObject { ["id"] = Js.NewId() };
			var all = Regex.Matches(text, @"\b\d{1,6}[.,]\d{2}\b").Select(m => double.Parse(m.Value.Replace(',', '.'), CultureInfo.InvariantCulture)).ToList();
			var amount = money(@"(total|totalt|summa|att betala|to pay)\D{0,15}(\d{1,6}[.,]\d{2})") ?? (all.Count > 0 ? all.Max() : null);
			if (amount != null) s["amount"] = amount;
			if (money(@"(moms|vat|tax)\D{0,15}(\d{1,6}[.,]\d{2})") is double tax) s["taxAmount"] = tax;
			var dm = Regex.Match(text, @"(20\d\d)[-./](\d\d)[-./](\d\d)");
			if (dm.Success && Js.Date($"{dm.Groups[1]}-{dm.Groups[2]}-{dm.Groups[3]}T12:00:00Z") is DateTime pd) s["purchaseDate"] = Js.Iso(pd);
			s["currency"] = Seed.A("currencies").Select(c => c.S("code")).FirstOrDefault(c => Regex.IsMatch(text, $@"\b{c}\b"))
				?? (Regex.IsMatch(text, @"\bkr\b", RegexOptions.IgnoreCase) ? "SEK" : Person.S("homeCurrency"));
			if (Live("stores").FirstOrDefault(st => Js.Has(text, st.S("name"))) is JsonObject store) s["store"] = store.Copy();
			if (Services(org).SelectMany(x => x.A("paymentTypes")).FirstOrDefault(p => Js.Has(text, p.S("name"))) is JsonObject pt) s["paymentTypeId"] = pt.S("id");
			var cats = Categories(org).Where(c => Js.Has(text, c.S("name"))).Select((c, i) => new JsonObject { ["id"] = c.S("id"), ["sortOrder"] = i }).ToList();
			s["categories"] = Js.Arr(cats);
			if ((cats.FirstOrDefault()?.S("id") ?? q("categoryId")) is string cid) s["categoryId"] = cid;
			return new JsonObject { ["id"] = id, ["renderUrl"] = ContentUrl(fileId), ["suggestions"] = s };
		}

		public JsonObject Categorize(string ocrId, string orgId)
		{
			var text = Find("ocr", ocrId)?.S("text") ?? "";
			var cats = Categories(Org(orgId)).Where(c => c.S("verificationClassType") == ReceiptVerification)
				.OrderBy(c => Js.Has(text, c.S("name")) ? 0 : 1).ThenBy(c => c.D("sortOrder"))
				.Select((c, i) => new JsonObject { ["id"] = c.S("id"), ["sortOrder"] = i });
			return new JsonObject { ["categories"] = Js.Arr(cats) };
		}

		// Map look-ups: places are the seeded ones or "lat,lng" text.
		public (string Name, string Type, double Lat, double Lng)? Place(string text)
		{
			var m = Regex.Match(text ?? "", @"^\s*(-?\d+(\.\d+)?)\s*,\s*(-?\d+(\.\d+)?)\s*$");
			if (m.Success)
				return (text.Trim(), "geocode", double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture));
			var p = Seed.A("places").FirstOrDefault(x => string.Equals(x.S("name"), text?.Trim(), StringComparison.OrdinalIgnoreCase))
				?? Seed.A("places").FirstOrDefault(x => Js.Has(x.S("name"), text?.Trim()) || Js.Has(text, x.S("name")));
			return p == null ? null : (p.S("name"), p.S("type"), p.D("lat").Value, p.D("lng").Value);
		}

		public JsonObject Route(IEnumerable<string> stops)
		{
			var points = stops.Where(s => !string.IsNullOrWhiteSpace(s)).Select(Place).ToList();
			if (points.Count < 2 || points.Any(p => p == null)) return new JsonObject();
			var km = points.Zip(points.Skip(1), (a, b) => Km(a.Value.Lat, a.Value.Lng, b.Value.Lat, b.Value.Lng)).Sum();
			string c(double d) => d.ToString("0.######", CultureInfo.InvariantCulture);
			JsonObject at((string, string, double Lat, double Lng)? p) => new JsonObject { ["lat"] = c(p.Value.Lat), ["lng"] = c(p.Value.Lng) };
			return new JsonObject { ["points"] = string.Join("|", points.Select(p => c(p.Value.Lat) + "," + c(p.Value.Lng))), ["distance"] = ((int)Math.Round(km)).ToString(),
				["duration"] = ((int)(km / 80 * 3600)).ToString(), ["start_location"] = at(points[0]), ["end_location"] = at(points[^1]) };
		}
	}
}
