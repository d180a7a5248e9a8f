/*
 * Builds, once per process, the single server target the app talks to and hands it out through a
 * static instance. The constructor reads the base address from TORROLIX_BASE_URL or the default.
 * It derives each endpoint URL from that address and selects the target. CurrentTarget then
 * matches the selected name and environment against the list and falls back to the first entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.torrolix.mobile.core
{
	public class AppTargetDefinition
	{
		public string TargetName { get; set; }
		public string TargetEnv { get; set; }
		public string BaseURL { get; set; }
		public string BaseAPIURL { get; set; }
		public string BaseMemberURL { get; set; }
		public string NewLoginURL { get; set; }
		public string OldLoginURL { get; set; }
		public string LogoutURL { get; set; }
	}

	/// <summary>
	/// The server the app talks to. Its address is one setting: the environment variable TORROLIX_BASE_URL,
	/// by default the backend on this machine.
	/// </summary>
	public class AppTargetSelector
	{
		public const string DefaultBaseURL = "http://127.0.0.1:5080";

		public static AppTargetSelector Instance { get; } = new AppTargetSelector();

		private readonly List<AppTargetDefinition> _targets = new List<AppTargetDefinition>();

		private AppTargetSelector()
		{
			var baseUrl = (Environment.GetEnvironmentVariable("TORROLIX_BASE_URL") ?? DefaultBaseURL).TrimEnd('/');
			_targets.Add(new AppTargetDefinition
			{
				TargetName = "Torrolix",
				TargetEnv = "Production",
				BaseURL = baseUrl,
				BaseAPIURL = baseUrl + "/api/json/",
				BaseMemberURL = baseUrl + "/member/",
				NewLoginURL = baseUrl + "/login/",
				OldLoginURL = baseUrl + "/login/",
				LogoutURL = baseUrl + "/logout"
			});
			ResetDefault();
		}

		public string SelectedTargetName { get; set; }

		public string SelectedTargetEnv { get; set; }

		/// <summary>
		/// A selection that matches no entry, such as a name set to an unknown value, yields the
		/// first target rather than null.
		/// </summary>
		public AppTargetDefinition CurrentTarget =>
			_targets.FirstOrDefault(t => t.TargetName == SelectedTargetName && t.TargetEnv == SelectedTargetEnv) ?? _targets[0];

		public List<string> GetTargetNames() => _targets.Select(t => t.TargetName).Distinct().ToList();

		public List<AppTargetDefinition> TargetEnvsForTargetName(string targetName, bool includeCurrentName) =>
			_targets.Where(t => t.TargetName == targetName).ToList();

		public void ResetDefault()
		{
			SelectedTargetName = _targets[0].TargetName;
			SelectedTargetEnv = _targets[0].TargetEnv;
		}
	}
}
