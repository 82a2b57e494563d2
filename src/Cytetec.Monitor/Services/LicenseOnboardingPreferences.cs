using System;
using System.IO;
using Cytetec.Licensing;

namespace Cytetec.Monitor.Services;

/// <summary>Remembers explicit first-run dismissal without storing, sending, or exposing any license entitlement.</summary>
public sealed class LicenseOnboardingPreferences
{
	private readonly string _path;

	public LicenseOnboardingPreferences(string path = null)
	{
		_path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
		"Cytetec", "Monitor", "welcome-v1.dismissed");
	}

	/// <summary>Shows the welcome only when no license is present and it has not been dismissed before.</summary>
	public bool ShouldShow(LicenseStatus status)
	{
		// Any license state other than Missing suppresses the welcome, whether or not it was
		// dismissed before.
		if (status != LicenseStatus.Missing) return false;
		// If the marker file cannot be checked, the welcome is hidden rather than shown again on
		// every start.
		try { return !File.Exists(_path); }
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}

	public bool RememberDismissal()
	{
		try
		{
			Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
			// Only the marker file's existence matters. OpenOrCreate leaves an existing marker in
			// place, so calling this again still succeeds.
			using (new FileStream(_path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read)) { return true; }
		}
		catch (IOException) { return false; }
		catch (UnauthorizedAccessException) { return false; }
	}
}
