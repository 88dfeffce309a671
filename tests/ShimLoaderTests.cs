/*
 * Runs the example program as a child process from a temporary folder tree, then checks its exit
 * code and its combined output.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Ralvotor.QuotesMgr.Tests
{
	/// <summary>
	/// ShimLoader runs once in a process, so these tests run the example in a child process: a copy
	/// of the program with no shim beside it, started in a folder whose quotesmgr2_net.config names
	/// the folder of the shim.
	/// </summary>
	public class ShimLoaderTests
	{
		private static (int exitCode, string output) runExample(string shimFolder)
		{
			// Each run gets a unique folder, which the finally block deletes whatever the outcome.
			string root = Path.Combine(Path.GetTempPath(), "quotesmgr-" + Guid.NewGuid().ToString("N"));
			string program = Path.Combine(root, "program"), current = Path.Combine(root, "current"), server = Path.Combine(root, "server");
			try
			{
				foreach (string folder in new[] { program, current, server })
					Directory.CreateDirectory(folder);
				// The copied files leave out the shim itself, so the native library can only come
				// from the folder the config names.
				foreach (string file in new[] { "QuotesMgrExample.dll", "QuotesMgrExample.runtimeconfig.json", "Ralvotor.QuotesMgr.dll", "libkernel32.so" })
					File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(program, file));
				File.WriteAllText(Path.Combine(server, "instruments.csv"), Host.Instruments);
				File.WriteAllText(Path.Combine(server, "quotes.csv"), Host.Minutes("EUR/USD", ManagerTests.Monday, 60));
				File.WriteAllText(Path.Combine(current, "quotesmgr2_net.config"),
					"<properties xmlns=\"http://www.quotes-vendor.example/quotesmanager\">" +
					$"<property name=\"x64-folder-path\" value=\"{shimFolder}\"/></properties>");

				// DOTNET_HOST_PATH is used when set; otherwise dotnet is found on the path.
				var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
				{
					WorkingDirectory = current,
					RedirectStandardOutput = true,
					RedirectStandardError = true,
				};
				// H1 from 10:00 to 11:00 over 60 minutes of quotes gives one bar, and a last
				// minute of 10:59 with volume 60.
				foreach (string argument in new[] { Path.Combine(program, "QuotesMgrExample.dll"), server, "EUR/USD", "H1", "2024-01-08 10:00", "2024-01-08 11:00" })
					start.ArgumentList.Add(argument);
				using Process process = Process.Start(start);
				// Standard error drains on its own task while standard output is read here, so
				// neither pipe can fill up and stall the child.
				var error = process.StandardError.ReadToEndAsync();
				string output = process.StandardOutput.ReadToEnd();
				// Waits up to 60 seconds before failing the test.
				Assert.True(process.WaitForExit(60000), "the example did not end");
				return (process.ExitCode, output + error.Result);
			}
			finally
			{
				Directory.Delete(root, true);
			}
		}

		[Fact]
		public void callsGoToTheShimOfTheConfiguredFolder()
		{
			var (exitCode, output) = runExample(Path.Combine(AppContext.BaseDirectory, "shim"));
			Assert.Equal(0, exitCode);
			Assert.Contains("2024-01-08 10:00 bid 1.1 ", output);
			Assert.Contains("completed: last minute 2024-01-08 10:59, volume 60", output);
		}

		[Fact]
		public void aConfigNamingAMissingFolderGivesAQuotesManagerError()
		{
			// A folder that does not exist makes loading fail. The example catches the
			// QuotesManagerError and exits with 1.
			var (exitCode, output) = runExample(Path.Combine(Path.GetTempPath(), "missing-" + Guid.NewGuid().ToString("N")));
			Assert.Equal(1, exitCode);
			Assert.Contains("QuotesManagerError OtherError: \"x64-folder-path\" not exists.", output);
		}
	}
}
