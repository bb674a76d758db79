/*
 * Keeps the license valid by checking it against a remote server and caching the result in an
 * encrypted hidden file, whose first decrypted line is the timestamp GetLastCheckedDate measures
 * from. Run loops on that age: if the file is unreadable or more than 30 days old it does a full
 * fetch through FetchLicenseFromServer; on the first pass or after 24 hours it runs
 * CheckLicenseHandshake, whose result code decides between a cache update, locking and a retry
 * delay; otherwise it sleeps until the 24-hour mark. A successful check rewrites the file through
 * ToHiddenFile and then UpdateHiddenFileHandshake. UpdateCache and RefreshLicense take a static
 * lock shared by every instance.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using EurekaLicenseLibrary;
using System.Text;
using System.Threading;

public sealed class LicenseCheckWorker : MonitorBase
{
	#region Constructor

	/// <summary>
	/// Key and IV for the hidden file's first line, used by both ToHiddenFile and FromHiddenFile.
	/// </summary>
	byte[] cacheKey = Encoding.UTF8.GetBytes(StringCrypto.de(-128662568));
	byte[] cacheIV = Encoding.UTF8.GetBytes(StringCrypto.de(-128662597));
	/// <summary>
	/// Holds the reply that CheckLicenseHandshake decrypts until UpdateCache writes it to the file.
	/// </summary>
	string hiddenFileValue = String.Empty;
	/// <summary>
	/// Replaced by the third line of a successful handshake reply; UpdateHiddenFileHandshake writes
	/// it as the file's third line.
	/// </summary>
	string handshakeSequence = EurekaLicenseUtility.GetHandshakeSequence();
	/// <summary>
	/// Parses the cached timestamp the same way regardless of the machine's locale.
	/// </summary>
	CultureInfo culture = CultureInfo.InvariantCulture;		

	public LicenseCheckWorker(LicenseService service, LicenseServer server)
		: base(service, server)
	{
	}

	#endregion

	#region Runnable code

	/// <summary>
	/// Static, so the short-lived workers created by LicenseService.RunLicenseRefresh and the
	/// long-running one share the same lock.
	/// </summary>
	private static Object syncRoot = new Object();

	public override void Run()
	{
		try
		{
			// Forces one handshake check on the first pass even when less than 24 hours have
			// passed.
			bool flag = true;

			monitorThread = System.Threading.Thread.CurrentThread;
		
			LogTimelapse();

			while (true)
			{		
				// A failed read returns Int32.MinValue, so num < 0 covers a missing or
				// undecryptable file, and a timestamp in the future gives a negative age too.
				int num = GetLastCheckedDate(0);

				if (num < 0 || num > 30) // Check if failed check or last checked beyond 30 days
				{
					if (!FetchLicenseFromServer())
					{
						LogEvent("File could not be validated with Eureka License Server.", EventLogEntryType.Error);
						LockLicenses();							
						System.Threading.Thread.Sleep(60000);
					}
					else if (license.Locked)
					{
						UnlockLicenses();							
					}
				}
				else
				{
					if (GetLastCheckedDate(1) >= 24 || flag)
					{
						flag = false;
						// The codes are 1 for accepted, 0 for a server rejection, -1 for a web
						// failure and -2 for any other exception; -1 waits an hour without
						// locking, while 0 and -2 lock and retry after a minute.
						int num2 = CheckLicenseHandshake();

						switch (num2)
						{
							case 1:
								UpdateCache();

								if (license.Locked)
								{
									UnlockLicenses();
								}
								
								break;

							case 0:
								if (!FetchLicenseFromServer())
								{
									LockLicenses();
								}

								System.Threading.Thread.Sleep(60000);
								break;

							case -1:
								System.Threading.Thread.Sleep(3600000);
								break;

							case -2:
								LockLicenses();
								System.Threading.Thread.Sleep(60000);
								break;
						}
					}
					else
					{
						LogInfo("Waiting for nominal check.");
						// Example: 150 minutes and 2 hours since the check give num3 = (60 - 30) %
						// 60 = 30 and num4 = 24 - 2 - 1 = 21, so it sleeps 21 h 35 m, which is the
						// remaining 21 h 30 m plus a 5-minute margin.
						int num3 = (int)((60 - (GetLastCheckedDate(2) - (GetLastCheckedDate(1) * 60))) % 60);
						int num4 = (int)(24 - GetLastCheckedDate(1) - ((num3 > 0)?1:0));

						if (num4 > 1)
						{
							LogInfo("Checking again in " + num4 + " hours and " + num3 + " minutes.");
						}
						else
						{
							LogInfo("Checking again in " + num4 + " hour and " + num3 + " minutes.");
						}

						// Stays within int, because at most 24 hours (86,400,000 ms) is computed.
						int num5 = (int)(num4 * 60 * 60 * 1000) + (num3 + 5) * 60 * 1000;
						System.Threading.Thread.Sleep(num5);
					}
				}
			}
		}
		catch (ThreadAbortException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
		}
	}

	#endregion

	#region MonitorBase methods

	/// <summary>
	/// Returns false when the hidden file is absent, or when it is stale or unreadable and a fresh
	/// fetch fails.
	/// </summary>
	public override bool CheckPrerequisites()
	{
		if (!File.Exists(EurekaLicenseUtility.HiddenFile))
		{
			return false;
		}

		LogTimelapse();

		if (GetLastCheckedDate(0) < 0 || GetLastCheckedDate(0) > 30) // Check if failed check or last checked beyond 30 days
		{
			if (!FetchLicenseFromServer())
			{
				LogEvent("File could not be validated with Eureka License Server.", EventLogEntryType.Error);
				return false;
			}
		}

		return true;
	}

	public bool FetchLicenseFromServer()
	{
		string message = String.Empty;
		string result;
		EventLogEntryType type = EventLogEntryType.Information;
		bool success = false;

		try
		{
			string url = String.Empty;
			url += "/transitional/license/check?";
			url += "license_id=" + license.ID;
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

			// A proxy is set only when it is enabled, the address and port are non-empty and the
			// port parses as an int; credentials are added when either username or password is
			// non-empty.
			if (ServerSettings.Default.UseProxy && !String.IsNullOrEmpty(ServerSettings.Default.ProxyAddress) && !String.IsNullOrEmpty(ServerSettings.Default.ProxyPort))
			{
				string proxyAddress = ServerSettings.Default.ProxyAddress;
				int proxyPort;
				if (Int32.TryParse(ServerSettings.Default.ProxyPort, out proxyPort))
				{
					WebProxy proxy = new WebProxy(proxyAddress, proxyPort);

					if (ServerSettings.Default.ProxyUsername != string.Empty || ServerSettings.Default.ProxyPassword != string.Empty)
					{
						proxy.Credentials = new NetworkCredential(ServerSettings.Default.ProxyUsername, ServerSettings.Default.ProxyPassword);
					}

					proxy.BypassProxyOnLocal = false;
					request.Proxy = proxy;
				}
			}

			request.Timeout = 15000;
			request.AllowAutoRedirect = true;
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			result = ReadResponse(response.GetResponseStream());
			response.Close();

			// Expects "RC_OK" on the first line and at least two more lines; a shorter reply
			// throws IndexOutOfRangeException, which the general catch turns into a failure.
			if (result.Split('\n')[0] == "RC_OK")
			{
				ToHiddenFile(result.Split('\n')[1] + "\n" + result.Split('\n')[2]);
				UpdateHiddenFileHandshake();
				message = "Transitional license check successful.";
				type = EventLogEntryType.Information;
				success = true;
			}
			else
			{
				if (result.Split('\n').Length > 1)
				{
					// Joins the status and detail lines, as in "RC_X. detail".
					message = result.Split('\n')[0] + ". " + result.Split('\n')[1];
				}
				else
				{
					message = "Transitional license check failed.";
				}

				type = EventLogEntryType.Error;
				success = false;
			}
		}
		catch (WebException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			message = "Transitional license check failed.\n" + e.ToString();
			type = EventLogEntryType.Error;
			success = false;
		}
		catch (Exception e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			message = e.Message;
			type = EventLogEntryType.Error;
			success = false;
		}
		finally
		{
			// Logs exactly once per call, whichever branch set the message.
			LogEvent(message, type);
		}

		return success;
	}

	#endregion

	#region Checking methods

	int CheckLicenseHandshake()
	{
		string message = String.Empty;
		EventLogEntryType type = EventLogEntryType.Information;
		string result = string.Empty;
		int returnValue = 0;

		try
		{
			// If the file is missing, this returns an empty string, and splitString[1] then
			// throws, giving -2.
			string handshake = FromHiddenFile();

			string[] splitString = handshake.Split('\n');
			string url = string.Empty;
			url += "/transitional/license/check?";
			url += "license_id=" + license.ID + "&";
			url += "license_serial=" + license.Serial + "&";
			url += "license_handshake=" + EurekaLicenseUtility.GetHandshakeSequence() + "&";
			url += StringCrypto.de(-128663379);
		
			string payload = String.Empty;
			payload += StringCrypto.de(-128663364) + DateTime.Now.ToString(StringCrypto.de(-128663412)) + "&";
			payload += StringCrypto.de(-128663406) + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now) + "&";
			payload += StringCrypto.de(-128661662) + splitString[1];

			// The second line of the cached value is both sent in the payload and used as the key;
			// the same key and this IV later decrypt the reply.
			byte[] key = Encoding.UTF8.GetBytes(splitString[1]);				
			byte[] IV = CryptoUtility.GenerateIV();
			byte[] encryptionResult = CryptoUtility.Encrypt(payload, key, IV);
			// Places the IV bytes before the ciphertext in one buffer before Base64 encoding.
			byte[] finalString = new byte[IV.Length + encryptionResult.Length];
			Buffer.BlockCopy(IV, 0, finalString, 0, IV.Length);
			Buffer.BlockCopy(encryptionResult, 0, finalString, IV.Length, encryptionResult.Length);
			string convertedPayload = Convert.ToBase64String(finalString);
			// URL-encodes because Base64 contains '+', '/' and '=', which have meaning in a query
			// string.
			convertedPayload = System.Web.HttpUtility.UrlEncode(convertedPayload);
			url += convertedPayload;			

			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);

			if (ServerSettings.Default.UseProxy && !String.IsNullOrEmpty(ServerSettings.Default.ProxyAddress) && !String.IsNullOrEmpty(ServerSettings.Default.ProxyPort))
			{
				string proxyAddress = ServerSettings.Default.ProxyAddress;
				int proxyPort;
				if (Int32.TryParse(ServerSettings.Default.ProxyPort, out proxyPort))
				{
					WebProxy proxy = new WebProxy(proxyAddress, proxyPort);

					if (ServerSettings.Default.ProxyUsername != string.Empty || ServerSettings.Default.ProxyPassword != string.Empty)
					{
						proxy.Credentials = new NetworkCredential(ServerSettings.Default.ProxyUsername, ServerSettings.Default.ProxyPassword);
					}

					proxy.BypassProxyOnLocal = false;
					request.Proxy = proxy;
				}
			}

			request.Timeout = 15000;
			request.AllowAutoRedirect = true;
			HttpWebResponse response = (HttpWebResponse)request.GetResponse();
			result = ReadResponse(response.GetResponseStream());
			response.Close();

			if (result.Split('\n')[0] == "RC_OK")
			{
				string convertedIV = result.Split('\n')[1];
				// Decrypts the reply's second line with the request's key and IV; UpdateCache
				// persists it.
				hiddenFileValue = CryptoUtility.DecryptB64(convertedIV, key, IV);
				handshakeSequence = result.Split('\n')[2];
				message = "Transitional license check phase 2 successful.";
				type = EventLogEntryType.Information;
				returnValue = 1;
			}
			else
			{
				if (result.Split('\n').Length > 1)
				{
					message = result.Split('\n')[0] + ". " + result.Split('\n')[1];
				}
				else
				{
					message = "Transitional license check phase 2 failed.";
				}

				type = EventLogEntryType.Error;
				returnValue = 0;
				if (message == "RC_WRONG_HANDSHAKE")
				{
					LogEvent(StringCrypto.de(-128661709), type);
				}
				else
				{
					LogEvent("Transitional license check phase 2 failed. " + message, type);
				}
			}
		}
		catch (WebException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			message = "Transitional license check phase 2 failed.\n" + e.ToString();
			type = EventLogEntryType.Error;
			returnValue = -1;
		}
		catch (Exception e)
		{				
			Logger.Trace("TransitionalClientThread error.", e);
			LogInfo("Transitional license check phase 2 failed.\n" + e.ToString());
			message = e.Message;
			type = EventLogEntryType.Error;
			returnValue = -2;
		}
		finally
		{
			LogEvent(message, type);
		}

		return returnValue;
	}

	/// <summary>
	/// RefreshLicense calls this while already holding syncRoot; lock is reentrant for the same
	/// thread, so this does not deadlock.
	/// </summary>
	void UpdateCache()
	{
		try
		{
			lock (syncRoot)
			{
				ToHiddenFile(hiddenFileValue);
				UpdateHiddenFileHandshake();
			}
		}
		catch (FileNotFoundException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			LogEvent(StringCrypto.de(-128661938) + e.ToString(), EventLogEntryType.Error);
			LockLicenses();
		}
	}

	#endregion

	#region Hidden file methods

	string ReadResponse(Stream stream)
	{
		// Closing the reader also closes the response stream.
		StreamReader sr = new StreamReader(stream, Encoding.UTF8);
		string result = sr.ReadToEnd();
		sr.Close();
		return result;
	}

	/// <summary>
	/// A timeFrame of 0, 1, 2 or 3 gives whole days, hours, minutes or seconds, truncated, so 47.9
	/// hours gives 47; any other value gives 0, and any failure, including an empty decrypted
	/// value, gives Int32.MinValue.
	/// </summary>
	private int GetLastCheckedDate(int timeFrame)
	{
		int time = 0;

		try
		{
			string value = FromHiddenFile();
			string[] splitString = value.Split('\n');
			DateTime utcDate = DateTime.Parse(splitString[0], this.culture);
			DateTime now = DateTime.Now;

			time = 0;
			if (timeFrame == 0)
			{
				time = (int)(now - utcDate).TotalDays;
			}
			else if (timeFrame == 1)
			{
				time = (int)(now - utcDate).TotalHours;
			}
			else if (timeFrame == 2)
			{
				time = (int)(now - utcDate).TotalMinutes;
			}
			else if (timeFrame == 3)
			{
				time = (int)(now - utcDate).TotalSeconds;
			}
		}
		catch (FileNotFoundException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			time = Int32.MinValue;
		}
		catch (Exception e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			time = Int32.MinValue;
		}

		return time;
	}

	/// <summary>
	/// Example: totals of 1 day, 27 hours and 1630 minutes become 1 day, 3 hours and 10 minutes,
	/// logged as "Last check 1 day, 3 hours, 10 minutes, ago."
	/// </summary>
	private void LogTimelapse()
	{
		string timelapse = string.Empty;

		int days = GetLastCheckedDate(0);
		int hours = GetLastCheckedDate(1);
		int minutes = GetLastCheckedDate(2);
		string day = "days";
		string hr = "hours";
		string min = "minutes";
		timelapse = "Last check ";

		hours = hours - (24 * days);
		minutes = minutes - (((24 * days) + hours) * 60);

		if (days > 0)
		{
			if (days == 1)
			{
				day = "day";
			}
			
			timelapse = timelapse + days + " " + day + ", ";
		}

		if (hours > 0)
		{
			if (hours == 1)
			{
				hr = "hour";
			}

			timelapse = timelapse + hours + " " + hr + ", ";
		}

		if (minutes > 0)
		{
			if (minutes == 1)
			{
				min = "minute";
			}

			timelapse = timelapse + minutes + " " + min + ", ";
		}
		else if (days <= 0 && hours <= 0 && minutes <= 0)
		{
			min = "minute";
			timelapse = timelapse + "less than 1 " + min + ", ";
		}

		LogInfo(timelapse + "ago.");
	}

	private void ToHiddenFile(string value)
	{
		try
		{
			// The first line holds the encrypted value, which may itself span two lines; the
			// second holds license.Handshake encrypted with the other EncryptB64 overload.
			string writeString = CryptoUtility.EncryptB64(value, cacheKey, cacheIV);
			writeString = writeString + "\n" + CryptoUtility.EncryptB64(license.Handshake);
			File.WriteAllText(EurekaLicenseUtility.HiddenFile, writeString, Encoding.UTF8);
		}
		catch (FileNotFoundException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			LogEvent("Failed to encrypt cache.\n" + e.ToString(), EventLogEntryType.Error);
			LockLicenses();
		}
		catch (Exception e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			LogEvent("Failed to encrypt cache.\n" + e.ToString(), EventLogEntryType.Error);
			LockLicenses();
		}
	}

	/// <summary>
	/// Only FileNotFoundException is caught; bad Base64 or a decryption error reaches the caller. A
	/// missing file locks the licenses and returns an empty string.
	/// </summary>
	private string FromHiddenFile()
	{
		string decryptString = string.Empty;

		try
		{				
			string readString = File.ReadAllText(EurekaLicenseUtility.HiddenFile, Encoding.UTF8);
			byte[] sourceString = Convert.FromBase64String(readString.Split('\n')[0]);
			decryptString = CryptoUtility.Decrypt(sourceString, cacheKey, cacheIV);
		}
		catch (FileNotFoundException e)
		{
			Logger.Trace("TransitionalClientThread error.", e);
			LogEvent("Failed to decrypt cache.\n" + e.ToString(), EventLogEntryType.Error);
			LockLicenses();
		}

		return decryptString;
	}

	private void UpdateHiddenFileHandshake()
	{
		string[] writeLines = File.ReadAllLines(EurekaLicenseUtility.HiddenFile, Encoding.UTF8);
		// Keeps the first two lines and writes handshakeSequence, trimmed, as the third; a file
		// with fewer than two lines throws here.
		string[] lines = { writeLines[0], writeLines[1], handshakeSequence.Trim('\n', ' ') };
		File.WriteAllLines(EurekaLicenseUtility.HiddenFile, lines);
	}

	public void RefreshLicense()
	{
		// An unreadable file gives Int32.MinValue, which is below 24, so no refresh happens then.
		if (GetLastCheckedDate(1) >= 24)
		{
			bool lockTaken = false;
			
			try
			{
				// lockTaken makes sure Exit runs only if Enter actually acquired the lock.
				Monitor.Enter(syncRoot, ref lockTaken);
				int num2 = CheckLicenseHandshake();

				// Only an accepted check (1) is acted on; any other result leaves the cache and
				// lock state unchanged.
				switch (num2)
				{
					case 1:
						UpdateCache();
						if (license.Locked)
						{
							UnlockLicenses();
						}
						LogInfo("Waiting for nominal check.");
						break;
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(syncRoot);
				}
			}
		}
	}

	#endregion		
}
