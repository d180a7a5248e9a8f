using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using com.torrolix.mobile.core;
using com.torrolix.mobile.core.BL;
using Xunit;

namespace Torrolix.Tests
{
	// Travel: mileage, routes, fleet trips, subsistence allowances with deductions, fuel and food benefits, driven through the host.
	// The custom-field scripts (the mileage fields) come with the home screen's Refresh, as on a new device.
	[Collection("App")]
	public class TravelTests : IClassFixture<FreshServer>
	{
		/// <summary>
		/// The Refresh downloads the custom-field scripts the mileage fields need.
		/// </summary>
		static readonly string[] SignIn = { "type webview anna", "menu action_refresh" };
		/// <summary>
		/// Each address takes the first suggestion. This route gives 63 km.
		/// </summary>
		static readonly string[] Route = { "tap EditText#1", "type etOrigin#1 Storgatan", "item etOrigin#1 0", "type etOrigin#2 Uppsala", "item etOrigin#2 0" };

		// Runs the commands on a new device, then gives the screens and the expenses the server holds for the user.
		static (string[] Screens, JsonArray Expenses) Run(params string[] commands)
		{
			var device = DeviceHost.NewDevice();
			var screens = DeviceHost.RunOn(device, commands);
			// The device folder is no longer needed, because the server is queried with its own
			// session.
			Directory.Delete(device, true);
			// The flags add the fuel and food benefit records the benefit tests look for.
			return (screens, (JsonArray)TestSetup.Api("expenses?includeFuelBenefitRecords=true&includeFoodBenefitsRecords=true")["expenseRecords"]);
		}

		static JsonNode Find(JsonArray expenses, string key, string value) =>
			Assert.Single(expenses, e => (string)e["verification"][key] == value)["verification"];

		static string Unique(string text) => text + " " + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>
		/// Hint and value are escaped, so "Distance (km) *" matches literally.
		/// </summary>
		static void Field(string screen, string hint, string value) =>
			Assert.Matches("label \"" + Regex.Escape(hint) + "\"\\s+EditText \"" + Regex.Escape(value) + "\"", screen);

		// A mileage in the own-vehicle category, its fields built again by Accounting: the route gives the distance, the car type's
		// rate (from the organization) times the distance gives the amount; the mileage goes into a new expense report and up to the server.
		[Fact]
		public void MileageAmountIsDistanceTimesTheCarTypesRate()
		{
			var text = Unique("Customer visit");
			var (s, expenses) = Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mileage", "item android:list Mileage, own vehicle", "menu menu_accounting" })
				.Concat(Route).Concat(new[] { "menu action_save", "tap EditText#4", "dialog 1", "dialog positive", "type EditText#10 " + text,
					"tap EditText#2", "dialog 1", "dialog positive", "dialog positive", "menu menu_edit" }).ToArray());

			Assert.Contains("== MileageActivity \"Mileage allowance\"", s[5]);
			// 63 km × 2.5 = 157.5.
			Field(s[12], "Distance (km) *", "63");
			Field(s[12], "Rate per km", "2.5");
			Field(s[12], "Amount *", "157.5");
			// The second vehicle type halves the rate: 63 km × 1.25 = 78.75.
			Field(s[15], "Vehicle type", "Motorcycle over 125 cc");
			Field(s[15], "Amount *", "78.75");
			var v = Find(expenses, "comment", text);
			Assert.Equal(63.0, (double)v["distance"]);
			Assert.Equal("KM", (string)v["distanceUnit"]);
			Assert.Equal(1.25, (double)v["amountPerDistanceUnit"]);
			Assert.Equal(78.75, (double)v["amount"]);
			Assert.Equal("MOTOR_CYCLE_GT_125CC", (string)v["carType"]);
			Assert.NotNull((string)v.Parent["expenseReportId"]);
		}

		// A route with a stop on the way (after a stop field left empty) and back home: the route's length is doubled, and the stops
		// are kept as the way points.
		[Fact]
		public void RouteWithAWayPointAndReturnSetsTheMileagesRoute()
		{
			var text = Unique("Airport run");
			// Two stop fields are added, and the first is left empty. The empty one is dropped, so
			// the way points hold three places.
			var (s, expenses) = Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mileage", "item android:list Mileage, own vehicle" }).Concat(Route)
				.Concat(new[] { "tap FloatingActionButton", "tap FloatingActionButton", "type etOrigin#3 Arlanda", "item etOrigin#3 0", "check CheckBox", "menu action_save",
					"type EditText#10 " + text, "menu menu_edit" }).ToArray());

			Assert.Contains("etOrigin AutoCompleteTextView \"Stockholm Arlanda Airport\"", s[14]);
			Field(s[16], "From - To *", "Storgatan 1, Stockholm -> Stockholm Arlanda Airport -> Uppsala Central Station");
			// Doubled for the return: 128 km × 2.5 = 320. The From - To text lists the way out
			// only.
			Field(s[16], "Distance (km) *", "128");
			Field(s[16], "Amount *", "320");
			var v = Find(expenses, "comment", text);
			Assert.Equal("Storgatan 1, Stockholm|Stockholm Arlanda Airport|Uppsala Central Station", (string)v["wayPoints"]);
			Assert.True((bool)v["roundTrip"]);
			Assert.Equal(128.0, (double)v["distance"]);
		}

		// A logged fleet trip picked into a mileage: its id, distance and car type go with it.
		[Fact]
		public void FleetTripPickedIntoAMileage()
		{
			var text = Unique("Fleet trip");
			var (s, expenses) = Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mileage", "item android:list Mileage", "check tripSelectCheckBox",
				"menu action_done", "type EditText#10 " + text, "menu menu_edit", "dialog positive" }).ToArray());

			Assert.Contains("== FleetManagementTripsActivity \"Select trips\"", s[5]);
			// The distance is read from the screen, so the assertions do not depend on which trip
			// the seed lists.
			var km = int.Parse(Regex.Match(s[6], "tripDistanceText TextView \"(\\d+) km\"").Groups[1].Value);
			Assert.Contains("== MileageActivity", s[7]);
			Assert.Contains("(" + km + " km)", s[7]);
			var v = Find(expenses, "comment", text);
			Assert.Matches("^T-500\\d$", (string)v["fleetManagementTripIds"]);
			Assert.Equal(km, (double)v["distance"]);
			Assert.Equal("COMPANY_CAR_DIESEL", (string)v["carType"]);
		}

		// A domestic allowance over three calendar days: a deduction row a day with the category's defaults (breakfast at the hotel
		// from the second day), home country on both ends; the home screen shows the days.
		[Fact]
		public void DomesticAllowanceCountsItsDaysAndDefaultDeductions()
		{
			var city = Unique("Göteborg");
			var (s, expenses) = Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mealallowance", "item android:list Domestic allowance",
				"tap EditText#4", "type picker 2026-12-01", "dialog positive", "type picker 07:30", "dialog positive",
				"tap EditText#5", "type picker 2026-12-03", "dialog positive", "type picker 18:00", "dialog positive",
				"tap EditText#1", "dialog 0", "dialog positive", "type EditText#2 " + city, "menu action_edit_save" }).ToArray());

			Assert.Contains("== SubsistenceAllowanceActivity \"Domestic subsistence allowance\"", s[5]);
			// Dec 1 07:30 to Dec 3 18:00 spans 3 calendar days.
			Assert.Contains("3 days - " + city, s[20]);
			var v = Find(expenses, "title", city);
			Assert.Equal("HOTEL", (string)v["accommodationType"]);
			Assert.All(v["specifications"].AsArray(), x => Assert.Equal("country-se", (string)x["countryId"]));
			var deductions = v["deductions"].AsArray();
			Assert.Equal(new[] { false, true, true }, deductions.Select(d => (bool)d["breakfast"]));
			Assert.Equal("BREAKFAST_IN_HOTEL", (string)deductions[1]["deductionTypeBreakfast"]);
		}

		// An international allowance (to Germany, back home) in 24-hour periods; a dinner provided on the first and a night's
		// accommodation paid on the second change its deductions and accommodations.
		[Fact]
		public void InternationalAllowanceWithMealDeductionAndAccommodation()
		{
			var text = Unique("Trade fair");
			var (s, expenses) = Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mealallowance", "item android:list International allowance",
				"type EditText#2 " + text, "tap EditText#5", "type picker 2026-11-02", "dialog positive", "type picker 06:00", "dialog positive",
				"tap EditText#6", "dialog 3", "dialog positive", "tap EditText#7", "type picker 2026-11-02", "dialog positive", "type picker 09:30", "dialog positive",
				"tap EditText#8", "type picker 2026-11-05", "dialog positive", "type picker 20:00", "dialog positive",
				"tap Button", "check cbDinner#1", "check CheckBox#2", "menu yes", "menu itemToggleReadonly" }).ToArray());

			// 24-hour periods from Nov 2 06:00 give 4 periods; the last runs from Nov 5 06:00 to
			// the 20:00 return.
			Assert.Contains("title TextView \"Period: 05/11/2026 06:00 - 05/11/2026 20:00\"", s[25]);
			Assert.Equal(4, Regex.Matches(s[25], "title TextView \"Period:").Count);
			var v = Find(expenses, "description", text);
			Assert.Equal(new[] { "country-se", "country-de", "country-se" }, v["specifications"].AsArray().Select(x => (string)x["countryId"]));
			var deductions = v["deductions"].AsArray();
			Assert.Equal(new[] { true, false, false, false }, deductions.Select(d => (bool)d["dinner"]));
			Assert.Equal("FOOD_IN_REPRESENTATION", (string)deductions[0]["deductionTypeDinner"]);
			var night = Assert.Single(v["accommodations"].AsArray());
			// The night ticked in the second period starts on Nov 3.
			Assert.StartsWith("2026-11-03", (string)night["fromDate"]);
		}

		// The month's fuel benefit takes a business trip (a mileage) and the odometer at the end: the distance driven is end minus start.
		[Fact]
		public void FuelBenefitTakesABusinessTripAndTheOdometer()
		{
			var (s, expenses) = Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mileage", "item android:list Mileage, own vehicle" }).Concat(Route)
				.Concat(new[] { "menu action_save", "menu menu_edit", "item android:list Fuel benefit", "tap addRadioButton", "type EditText#3 48460",
					"menu ExpenseRecordMenuItemEdit" }).ToArray());

			Assert.Contains("== FuelBenefitsActivity \"Fuel benefit\"", s[13]);
			Assert.Matches("INCLUDED BUSINESS TRIPS\"\\s+headerButton Button \"Remove all\"\\s+addRadioButton RadioButton \\[x\\]", s[14]);
			Assert.Contains("Fuel benefit, company car", s[16]);
			var fuel = Find(expenses, "voucherDescription", "Fuel benefit, company car");
			Assert.Equal(48460.0, (double)fuel["odometerEnd"]);
			// Distance driven is end minus start, so the odometer start was 48460 − 250 = 48210.
			Assert.Equal(250.0, (double)fuel["odometerTotal"]);
			// The included mileage is marked with the benefit's specification id.
			var trip = (string)Assert.Single(fuel["carSpecificationRecords"].AsArray())["id"];
			Assert.Equal("fuelbenefit-spec-1", (string)expenses.Single(e => (string)e["id"] == trip)["fuelBenefitSpecificationId"]);
		}

		// A food benefit through the server's web form: the meals ticked give its value.
		[Fact]
		public void FoodBenefitFromTheWebForm()
		{
			var text = Unique("Team lunch");
			var (s, expenses) = Run("type webview anna", "tap notificationFab", "menu item_foodbenefit", "type WebView date=2026-12-08 lunch=on dinner=on description=" + text);

			Assert.Contains("== WebViewActivity \"New food benefit\"", s[3]);
			// The form opens with no meal ticked.
			Assert.Contains("breakfast=[ ], lunch=[ ], dinner=[ ]", s[3]);
			Assert.Contains("Food benefit: " + text, s[4]);
			var v = Find(expenses, "voucherDescription", text);
			Assert.False((bool)v["breakfast"]);
			Assert.Equal(232.0, (double)v["amount"]);
		}

		// A return home before the departure is refused with the app's own message.
		[Fact]
		public void AllowanceEndingBeforeItStartsIsRefused()
		{
			var screens = DeviceHost.Run(SignIn.Concat(new[] { "tap notificationFab", "menu item_mealallowance", "item android:list Domestic allowance",
				"tap EditText#4", "type picker 2026-12-03", "dialog positive", "type picker 08:00", "dialog positive",
				"tap EditText#5", "type picker 2026-12-01", "dialog positive", "type picker 18:00", "dialog positive", "menu action_edit_save" }).ToArray());

			// screens[16] follows the save: the app stays on the allowance screen.
			Assert.Contains("== SubsistenceAllowanceActivity", screens[16]);
			Assert.Contains("snackbar: \"The dates you have entered are not valid.\"", screens[16]);
		}

		// The allowance categories as the app reads them from the server: periods and default meal deductions from their settings.
		static ExpenseCategory Category(string id)
		{
			ServerSyncTests.SignIn();
			// Categories arrive with the background sync after sign-in.
			Assert.True(TestSetup.WaitFor(() => CoreFacade.Instance.GetExpenseCategory(id)?.AllowanceSettings != null), "category " + id);
			return CoreFacade.Instance.GetExpenseCategory(id);
		}

		/// <summary>
		/// The start specification holds the departure in Date1, and the end specification holds
		/// the return in Date2.
		/// </summary>
		static TravelExpenseVerification Trip(DateTime start, DateTime end) => new TravelExpenseVerification
		{
			Title = "Trip",
			Deductions = new System.Collections.Generic.List<TravelDeduction>(),
			Specifications = new System.Collections.Generic.List<TravelSpecification> { new TravelSpecification { IsTravelStart = true, Date1 = start }, new TravelSpecification { IsTravelEnd = true, Date2 = end } }
		};

		// Calendar days: a day's deduction row each; breakfast at the hotel ticked on the days after the first.
		[Fact]
		public void CalendarDayAllowanceHasARowADayWithTheDefaults()
		{
			var trip = Trip(new DateTime(2026, 3, 30, 16, 0, 0, DateTimeKind.Utc), new DateTime(2026, 4, 2, 9, 0, 0, DateTimeKind.Utc));

			trip.AddDeductions(Category("cat-allowance-domestic"));

			// Mar 30 16:00 to Apr 2 09:00 crosses the month end and gives 4 rows.
			Assert.Equal(new[] { 30, 31, 1, 2 }, trip.Deductions.Select(d => d.Date.Value.Day));
			Assert.Equal(new[] { false, true, true, true }, trip.Deductions.Select(d => d.Breakfast));
			Assert.Equal("BREAKFAST_IN_HOTEL", trip.Deductions[3].DeductionTypeBreakfast);
			Assert.DoesNotContain(trip.Deductions, d => d.Lunch || d.Dinner);
			Assert.StartsWith("4 days", trip.AmountFormatted);
		}

		// 24-hour periods from the departure: the last one ends at the return home.
		[Fact]
		public void TwentyFourHourAllowanceCountsPeriodsFromTheDeparture()
		{
			var trip = Trip(new DateTime(2026, 11, 2, 6, 0, 0, DateTimeKind.Utc), new DateTime(2026, 11, 4, 7, 0, 0, DateTimeKind.Utc));

			var periods = trip.GetPeriods(Category("cat-allowance-international"));

			Assert.Equal(3, periods.Count);
			// DateTime equality ignores Kind, so unspecified and UTC values compare by ticks
			// alone.
			Assert.Equal(new DateTime(2026, 11, 3, 5, 59, 0), periods[0].Date2);
			Assert.Equal(new DateTime(2026, 11, 4, 6, 0, 0), periods[2].Date1);
			// Nov 2 06:00 to Nov 4 07:00 gives 3 periods: two full ones, then 06:00 to 07:00 on
			// Nov 4.
			Assert.Equal(new DateTime(2026, 11, 4, 7, 0, 0), periods[2].Date2);
		}
	}
}
