using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;


[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrolix.Tests
{
	static class TestSetup
	{
		// The core keeps its database under the user's home folder: give each test run a fresh one.
		[ModuleInitializer]
		internal static void Init()
		{
			var home = Path.Combine(Path.GetTempPath(), "torrolix-tests-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(home);
			Environment.SetEnvironmentVariable("HOME", home);
			// As the app does at its start: the core's Utilities first, then CoreFacade.
			com.torrolix.mobile.core.Utilities.SetAndroidContext(null);
		}
	}
}
