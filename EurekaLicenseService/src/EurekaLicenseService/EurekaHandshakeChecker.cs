using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.IO;
using EurekaLicenseLibrary;
using System.Web;
using System.Diagnostics;

namespace EurekaLicenseService
{
	public class EurekaHandshakeChecker : EurekaChecker
	{		
		//URI of license server
		private const string REQUEST_URI = "http://support2.dorlerex.example/license/";

		//Indexes for last update
		private const int DAYS = 0;
		private const int HOURS = 1;
		private const int MINUTES = 2;
		private const int SECONDS = 3;
		private const int BLOCK_SIZE = 128;
		private const int KEY_SIZE = 128;

		//constants based on server response codes
		private const int HS_OK = 1;
		private const int HS_FAIL = 0;
		private const int HS_ERR_CONN = -1;
		private const int HS_ERR_GEN = -2;

		//KEY AND IV to encode-decode the hidden file
		private byte[] Key = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER_KEY_24_BYTES");
		private byte[] IV = System.Text.Encoding.UTF8.GetBytes("PLACEHOLDER_IV16");

		//variable containing the last
		private string mLastResponse = "";
		private string mHandshakeSequence = EurekaLicenseUtility.GetHandshakeSequence();

		private System.Globalization.CultureInfo mCultureProvider = System.Globalization.CultureInfo.InvariantCulture;

        //lock object to write hidden file
        private static object lockFileHidden = new object();

		public EurekaHandshakeChecker(EurekaLicenseService els, EurekaServerListener serverListener) : base(els, serverListener)
		{

		}

		//Thread checking the validity of the license
		public override void DoCheck()
		{
			
			try
			{
				//static check
				Boolean isFirst = true;

				mThread = Thread.CurrentThread;
				LogLastUpdate();
				while (true)
				{
					//if last handshake error or expired
					if (LastHandshakeDate(DAYS) < 0 || LastHandshakeDate(DAYS) > 30)
					{
						if (CheckRemoteActivation())
						{
							if( mLicense.Locked )
								UnlockLicense();
							
						}
						else
						{
							LogMessage("License validity out of date! It needs to be reactivated!", EventLogEntryType.Error);
							LockLicense();
							Thread.Sleep(60 * 1000); //wait a minute
						}
					}
					else
					{
						//if last update is ok recently updated or the service is starting now
						if (LastHandshakeDate(HOURS) < 24 && !isFirst)
						{
							LogMessage("License validity ok");
                            // compute remaining time before next handshake

                            int lastUpdateMin = LastHandshakeDate(MINUTES) - LastHandshakeDate(HOURS) * 60;

                            // The modulo gives 0 rather than 60 when lastUpdateMin is 0. nextHours
                            // subtracts the borrowed hour only when nextMin is nonzero.
                            int nextMin = (60 - lastUpdateMin) % 60;
                            int nextHours = 24 - LastHandshakeDate(HOURS) - (nextMin > 0 ? 1 : 0);
                            if (nextHours > 1)
                                LogMessage("Next check will be done in " + nextHours + " hours and " + nextMin + " minutes");
                            else
                                LogMessage("Next check will be done in " + nextHours + " hour and " + nextMin + " minutes");

                            // The extra 5 minutes make sure the truncated hour count has reached
                            // 24 on waking, so the next pass handshakes instead of sleeping again.
                            // Example: last handshake 5h20m ago gives lastUpdateMin 20, nextMin 40
                            // and nextHours 18, so the thread sleeps 18h45m and wakes at 24h05m.
                            int sleepMsec = nextHours * 60 * 60 * 1000 + (nextMin + 5) * 60 * 1000;

                            //sleep for the remaining time before next handshake (converted in msec)
                            Thread.Sleep(sleepMsec);
                        }
						else
						{
							isFirst = false;
							// Only a connection error leaves the license untouched, with a retry
							// after an hour. A refused license gets one reactivation attempt
							// before locking, and any other failure locks at once.
							switch (DoHandshake())
							{
								case HS_OK:
									// DoHandshake only keeps the new reply and sequence in memory;
									// this call writes them to the file, so it must follow HS_OK
									// only.
									UpdateHiddenFile();
									if( mLicense.Locked )
										UnlockLicense();
									break;
								case HS_FAIL:
									if (!CheckRemoteActivation())
									{
										LockLicense();
									}
									Thread.Sleep(60 * 1000); //wait a minute
									break;
								case HS_ERR_CONN:
									Thread.Sleep(60 * 60 * 1000); //wait your hour
									break;
								case HS_ERR_GEN:
									LockLicense();
									Thread.Sleep(60 * 1000); //wait a minute
									break;
							}
						}
					}
				}
			}
			catch (ThreadAbortException e)
			{
				// The loop has no exit, so it ends only when the thread is aborted.
				Logger.Trace("try-catch docheck", e);
			}
		}

		public override bool StartingCheck()
		{
			// Without the hidden file there is no handshake date to check, so startup fails
			// without contacting the server.
			if (!File.Exists(EurekaLicenseUtility.HiddenFile))
				return false;
			LogLastUpdate();
			if (LastHandshakeDate(DAYS) < 0 || LastHandshakeDate(DAYS) > 30)
			{
				if (!CheckRemoteActivation())
				{
					LogMessage("License validity out of date! It needs to be reactivated!", EventLogEntryType.Error);
					return false;
				}
			}
			return true;
		}
		//This function is called when the handshake fails, then try & reactivate the license ID
		public Boolean CheckRemoteActivation()
		{
			string msg = "";
			EventLogEntryType type = EventLogEntryType.Information;
			Boolean ret = false;

			try
			{
				string requestURI = "";
				requestURI += REQUEST_URI + "reactivation.php?";
				requestURI += "id=" + mLicense.ID;

				//creating the request and setting parameters
				HttpWebRequest request = (HttpWebRequest)WebRequest.Create(requestURI);

				//setting the proxy if available
				if (ServerSettings.Default.UseProxy &&
					!String.IsNullOrEmpty(ServerSettings.Default.ProxyAddress) &&
					!String.IsNullOrEmpty(ServerSettings.Default.ProxyPort))
				{
					string address = ServerSettings.Default.ProxyAddress;
					int port;
					if (int.TryParse(ServerSettings.Default.ProxyPort, out port))
					{
						WebProxy wp = new WebProxy(address, port);
						if (ServerSettings.Default.ProxyUsername != "" || ServerSettings.Default.ProxyPassword != "")
							wp.Credentials = new NetworkCredential
							(ServerSettings.Default.ProxyUsername, ServerSettings.Default.ProxyPassword);
						//bypass the proxy on local address
						wp.BypassProxyOnLocal = false;
						request.Proxy = wp;
					}
				}

				// When the timeout expires, GetResponse throws a WebException, which is logged as
				// a connection failure.
				request.Timeout = 15000;    //15sec max
				request.AllowAutoRedirect = true;
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();

				//read response
				string webResponse = ReadResponse(response.GetResponseStream());
				response.Close();

				//get the response code
				string respCode = webResponse.Split('\n')[0];

				//code is OK when the license has been re-activated
				if (respCode == "OK")
				{
					//set the sequence to request the license
					string lastResponse = webResponse.Split('\n')[1];
					// On success the reply is "OK" followed by two lines, which are stored
					// together as the encrypted first line of the hidden file. A shorter reply
					// throws and is reported by the general catch.
					string hiddenFileText = lastResponse + "\n" + webResponse.Split('\n')[2];
					// EncryptWrite rewrites the file with two lines. AppendHandshakeSequence must
					// follow to add the third, and it writes the sequence held in memory, not one
					// from this reply.
					EncryptWrite(hiddenFileText);

					//Append remote activation on file
					AppendHandshakeSequence();

					msg = "License successfully reactivated";
					type = EventLogEntryType.Information;
					ret = true;
				}
				//there is an error
				else
				{
					if (webResponse.Split('\n').Length > 1)
					{
						string respMsg = webResponse.Split('\n')[0];
						msg = respMsg + " : " + webResponse.Split('\n')[1];
					}
					else msg = "Error";

					type = EventLogEntryType.Error;
					ret = false;
				}
			}
			catch (WebException wex)
			{
				Logger.Trace("service", wex);
				msg = "Connection timeout expired. Cannot connect to Dorlerex Server" + wex.ToString();
				type = EventLogEntryType.Error;
				ret = false;
			}
			catch (Exception e)
			{
				Logger.Trace("try-catch checkremoteapp", e);
				msg = e.Message;
				type = EventLogEntryType.Error;
				ret = false;
			}

			finally
			{
				// Runs on every path, so each attempt logs exactly one outcome entry.
				LogMessage(msg, type);
			}
			return ret;
		}

		//Print last license update on logs
		private void LogLastUpdate()
		{
			// All three values are totals, so hours and minutes are reduced below to the remainder
			// after whole days and hours. Example: 50h30m gives 2 days, 2 hours, 30 minutes.
			int elapsedDays = LastHandshakeDate(DAYS);
			int elapsedHours = LastHandshakeDate(HOURS);
			int elapsedMins = LastHandshakeDate(MINUTES);
			string day = "days", hour = "hours", minute = "minutes";

			String updateString = "Last License update ";

			//correct the precision of hours
			elapsedHours -= (24 * elapsedDays);

			//correct the precision of minutes
			elapsedMins -= (24 * elapsedDays + elapsedHours) * 60;

			if (elapsedDays > 0)
			{
				if (elapsedDays == 1)
					day = "day";
				updateString += elapsedDays + " " + day + " ";
			}
			if (elapsedHours > 0)
			{
				if (elapsedHours == 1)
					hour = "hour";
				updateString += elapsedHours + " " + hour + " ";
			}
			if (elapsedMins > 0)
			{
				if (elapsedMins == 1)
					minute = "minute";
				updateString += elapsedMins + " " + minute + " ";
			}
			else if (elapsedDays <= 0 && elapsedHours <= 0 && elapsedMins <= 0)
			{
				// Reached only when every part is zero or negative, meaning the last handshake was
				// under a minute ago.
				minute = "minute";
				updateString += " less than 1 " + minute + " ";
			}

			LogMessage(updateString + " ago");
		}

		//Read object stream and return to string
		private string ReadResponse(Stream stream)
		{
			StreamReader reader = new StreamReader(stream, System.Text.Encoding.UTF8);
			string str = reader.ReadToEnd();
			reader.Close();
			return str;
		}

		//Return time elapsed from the first line of hidden file date
		private int LastHandshakeDate(int type)
		{
			try
			{
				string[] lines = DecryptRead().Split('\n');
				// The first decrypted line must be a date that parses with the invariant culture.
				// Any failure, including empty plaintext, returns Int32.MinValue.
				DateTime date = DateTime.Parse(lines[0], mCultureProvider);
				DateTime now = DateTime.Now;

				//Calculate the difference between the two dates using the total milliseconds
				// and the class TimeSpan defined in DateTime.
				int sinceLast = 0;
				// The casts truncate, so 23h59m counts as 23 hours; the sleep margin in DoCheck
				// relies on this.
				if (type == DAYS)
					sinceLast = (int)(now - date).TotalDays;
				else if (type == HOURS)
					sinceLast = (int)(now - date).TotalHours;
				else if (type == MINUTES)
					sinceLast = (int)(now - date).TotalMinutes;
				else if (type == SECONDS)
					sinceLast = (int)(now - date).TotalSeconds;


				return sinceLast;
			}
			catch (System.IO.FileNotFoundException e)
			{
				Logger.Trace("try-catch lasthands1", e);
				return Int32.MinValue;
			}
			catch (Exception e)
			{
				Logger.Trace("try-catch lasthands2", e);
				return Int32.MinValue;
			}
		}

		//Make an handshake with the license server
		//Return 1 if it's ok, 0 if license is not valid, -1 if there is a connection problem, -2 if something is wrong
		private int DoHandshake()
		{
			string msg = "";
			EventLogEntryType type = EventLogEntryType.Information;
			int ret = HS_FAIL;

			try
			{
				//Reading License ID and Serial from hidden file
				string[] lines = DecryptRead().Split('\n');

                string requestURI = "";
                //adding http header to the server
                requestURI += REQUEST_URI + "index2.php?";
                //adding id to the request
                requestURI = requestURI + "id=" + mLicense.ID + "&";
				//adding serial to the request
				requestURI = requestURI + "serial=" + mLicense.Serial + "&";
				//adding sequence to the request
                requestURI = requestURI + "sequence=" + EurekaLicenseUtility.GetHandshakeSequence() + "&";
				//adding request code to the request
				requestURI += "request=";

				string request = "";
				//add current datetime
				request += "datetime=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "&";
                //add current timezone difference from GMT
                request += "timezone=" + TimeZone.CurrentTimeZone.GetUtcOffset(DateTime.Now) + "&";
                //add request data
                request = request + "hscode=" + lines[1];

                //convert request string into byte array
                byte[] rawKey = Encoding.UTF8.GetBytes(lines[1]);
                //produce a random 128 bits initialization vector
                byte[] initVector = CryptoUtility.GenerateIV();
                //encrypt request string using AES
                byte[] cipher = CryptoUtility.Encrypt(request, rawKey, initVector);
                //create a new array containing initialization vector followed by encrypted data
                byte[] dataPacket = new byte[initVector.Length + cipher.Length];

                //copy initialization vector in data packet
                Buffer.BlockCopy(initVector, 0, dataPacket, 0, initVector.Length);
                //copy ecrypted data in data packet
                Buffer.BlockCopy(cipher, 0, dataPacket, initVector.Length, cipher.Length);
                //convert data packet into b64 string
                string dataB64 = Convert.ToBase64String(dataPacket);
                //encode b64 encoded data for url usage
                dataB64 = HttpUtility.UrlEncode(dataB64);

                //add b64 encoded request to uri
                requestURI += dataB64;

                // The packet is the IV followed by the ciphertext, Base64-encoded and then
                // URL-encoded, because Base64 uses '+', '/' and '=', which a query string would
                // alter.
                HttpWebRequest request1 = (HttpWebRequest)WebRequest.Create(requestURI);

				//setting the proxy if available
				if (ServerSettings.Default.UseProxy &&
					!String.IsNullOrEmpty(ServerSettings.Default.ProxyAddress) &&
					!String.IsNullOrEmpty(ServerSettings.Default.ProxyPort))
				{
					string address = ServerSettings.Default.ProxyAddress;
					int port;
					if (int.TryParse(ServerSettings.Default.ProxyPort, out port))
					{
						WebProxy wp = new WebProxy(address, port);
						if (ServerSettings.Default.ProxyUsername != "" || ServerSettings.Default.ProxyPassword != "")
							wp.Credentials = new NetworkCredential
							(ServerSettings.Default.ProxyUsername, ServerSettings.Default.ProxyPassword);
						//bypass the proxy on local address
						wp.BypassProxyOnLocal = false;
						request1.Proxy = wp;
					}
				}
                //timeout for the job is 15 sec
                request1.Timeout = 15000;
                request1.AllowAutoRedirect = true;
				HttpWebResponse response = (HttpWebResponse)request1.GetResponse();

				//read response
				string webResponse = ReadResponse(response.GetResponseStream());
				response.Close();

				//get the response code
				string respCode = webResponse.Split('\n')[0];

                //exctract license status code
				//code is OK when the license is active
				if (respCode == "OK")
				{
					//set the license string
					string lastResponse = webResponse.Split('\n')[1];

                    // The reply payload is decrypted with the same key and IV that were sent in
                    // the request.
                    mLastResponse = CryptoUtility.DecryptB64(lastResponse, rawKey, initVector);

                    // set next sequence value

                    mHandshakeSequence = webResponse.Split('\n')[2];


                    // The new sequence is held only in memory at this point; UpdateHiddenFile
                    // persists it.
                    msg = "License successfully updated";
					type = EventLogEntryType.Information;
					ret = HS_OK;
				}
				//there is an error
				else
				{
					if (webResponse.Split('\n').Length > 1)
					{
						string respMsg = webResponse.Split('\n')[0];
						msg = respMsg + " : " + webResponse.Split('\n')[1];
					}
					else
						msg = "Error";
					type = EventLogEntryType.Error;
					ret = HS_FAIL;
					LogMessage("HS_FAIL msg code: " + msg);

				}
			}
			catch (WebException wex)
			{
				// GetResponse also throws WebException for HTTP error statuses, so those count as
				// connection problems too: the loop waits an hour instead of locking.
				Logger.Trace("service", wex);
				msg = "Connection timeout expired. Cannot connect to Dorlerex Server";
				type = EventLogEntryType.Error;
				ret = HS_ERR_CONN;
			}
			catch (Exception e)
			{
				// Other failures, such as a malformed hidden file or reply, become HS_ERR_GEN, and
				// the loop locks the license.
				Logger.Trace("service", e);
				LogMessage("try-catch dohand" + e.ToString());

				msg = e.Message;
				type = EventLogEntryType.Error;
				ret = HS_ERR_GEN;
			}
			finally
			{
				LogMessage(msg, type);
			}

			return ret;
		}

		//Update hidden file with encoded license
		private void UpdateHiddenFile()
		{
            try
            {
                // The static lock is shared by every instance and spans both writes, so another
                // writer cannot interleave between the rewrite and the appended sequence.
                lock (lockFileHidden)
                {
                    EncryptWrite(mLastResponse);

                    //Append Current License Date on file
                    AppendHandshakeSequence();
                }
            }
            catch (FileNotFoundException e)
            {
                Logger.Trace("service", e);
                LogMessage("Service error updhid!" + e.ToString(), EventLogEntryType.Error);
                LockLicense();
            }
		}

		//Append current evaluated sequence into hidden file
		private void AppendHandshakeSequence()
		{
			string[] hiddenFile = File.ReadAllLines(EurekaLicenseUtility.HiddenFile, System.Text.Encoding.UTF8);
			// Keeps the first two lines written by EncryptWrite and replaces any third. Trim drops
			// a trailing newline or space from the server reply. Throws if the file has fewer than
			// two lines.
			string[] textToWrite ={hiddenFile[0], hiddenFile[1], mHandshakeSequence.Trim('\n', ' ') };
    		File.WriteAllLines(EurekaLicenseUtility.HiddenFile, textToWrite);
		}

		//Encrypt and write a given text in hidden file
		private void EncryptWrite(string plaintext)
		{
			try
			{
				string hiddenFile = CryptoUtility.EncryptB64(plaintext, Key, IV);

                // The second line holds mLicense.Handshake, encrypted without passing Key and IV,
                // unlike the first line.
                hiddenFile += "\n" + CryptoUtility.EncryptB64(mLicense.Handshake);

                // WriteAllText replaces the whole file, so the sequence line is gone until
                // AppendHandshakeSequence runs.
                File.WriteAllText(EurekaLicenseUtility.HiddenFile, hiddenFile, System.Text.Encoding.UTF8);
			}
			catch (FileNotFoundException e)
			{
				Logger.Trace("service", e);
				LogMessage("Service error! encwr" + e.ToString(), EventLogEntryType.Error);
				LockLicense();
			}
			catch (Exception e)
			{
				Logger.Trace("service", e);
				LogMessage("Service error! gen encwr" + e.ToString(), EventLogEntryType.Error);
				LockLicense();
			}
		}

		//Decrypt and read the encrypted text in hidden file
		private string DecryptRead()
		{
			string plaintext = "";
			try
			{

				// Only the first line is decrypted. A missing file yields an empty string, while
				// other errors reach the caller.
				string[] hiddenFile = File.ReadAllText(EurekaLicenseUtility.HiddenFile, System.Text.Encoding.UTF8).Split('\n');

                byte[] encryptedB64 = Convert.FromBase64String(hiddenFile[0]);

                plaintext = CryptoUtility.Decrypt(encryptedB64, Key, IV);
			}
			catch (FileNotFoundException e)
			{
				Logger.Trace("service", e);
				LogMessage("Service error! decre" + e.ToString(), EventLogEntryType.Error);
				LockLicense();
			}
			return plaintext;
		}

		public void CallDoHandshake()
		{
            // Int32.MinValue from an unreadable file is below 24, so no handshake is attempted in
            // that case.
            if (LastHandshakeDate(HOURS) >= 24)
            {
                // UpdateHiddenFile takes the same lock again. Monitor locks are reentrant, so this
                // thread does not block on itself.
                lock (lockFileHidden)
                {
                        int hsResult = DoHandshake();

                        if (hsResult == HS_OK)
                        {
                            UpdateHiddenFile();
                            if( mLicense.Locked )
								UnlockLicense();

                            LogMessage("License validity ok");
                        }
                    
                }
            }
		}
	}
}
