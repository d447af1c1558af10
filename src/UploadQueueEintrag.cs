/*
 * Keeps one queued file and sends it to an HTTP upload service in chunks, storing all persisted
 * state as values in a Hashtable keyed by the felder enum. starteUpload sets the status to active
 * and calls Upload repeatedly. Upload gets a server number when no file id exists, then
 * sendeWebRequest opens the local file at the already-sent offset, writes a hand-built multipart
 * POST over a TcpClient in throttled blocks, and parses the plain-text reply into file id, sent
 * byte count, links and status. Files over 1024000 bytes go in chunks of that size: the first is a
 * new upload, later ones are resumes carrying file id and kill code, and the last is checked
 * against an MD5 of the whole file. The queue saves its state after each pass, and the loop ends
 * once the status leaves 1, the byte count reaches the file size, or the form closes.
 * sendeHttpWebRequest with generierePostData builds the same body as one string and sends it
 * through HttpWebRequest instead.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Windows.Forms;
using System.Media;
using System.Text.RegularExpressions;
using CalreVo.Properties;
using System.Threading;

namespace CalreVo
{
	public class UploadQueueEintrag
	{
		/// <summary>
		/// The owning queue supplies the speed limit, view refreshes, XML saving and error-code
		/// texts; it is assigned last in the constructor, so nothing that uses it may run before
		/// then.
		/// </summary>
		private UploadQueue meineQueue;
		public int zeitmesser;
		public Thread meinThread;
		/// <summary>
		/// The typed properties store ints, longs and bools here and read them back by parsing
		/// their ToString() form through Form1 helpers, so each key must hold a non-null value.
		/// </summary>
		private Hashtable daten = new Hashtable();
		public DataGridViewRow meineViewReihe = null;
		public long lastpaint = 0;
		public int alterspeed = 0;
		/// <summary>
		/// Maps a second (TickCount / 1000) to the bytes written in it; the send loops clear it
		/// whenever a new second starts, so it never holds more than one entry.
		/// </summary>
		private Hashtable speedprosekunde = new Hashtable();

		/// <summary>
		/// Set just before a TCP transfer starts and cleared after its reply is accepted; if it is
		/// still set when Upload runs again, Gesendetbytes is rolled back so bytes counted during a
		/// broken transfer are not treated as stored.
		/// </summary>
		private bool verbindungunterbrochen = false;

		/// <summary>
		/// Snapshot of Gesendetbytes taken at the start of each attempt, used as the restore point
		/// on pause, error or hash mismatch.
		/// </summary>
		public long vorherGesendeteBytes = 0;


		/// <summary>
		/// Der md5 Hash aus den Daten des aktuellen Chunks, welche an den Upload Server gesendet werden.
		/// </summary>
		private string chunkbuffermd5 = "";
		

		/// <summary>
		/// Wird der POST Request gesendet wird der Boundary in der Message verwendet.
		/// </summary>
		private string boundary = "---------------------632865735RS4EVER5675865";



		/// <summary>
		/// Enthaelt unter anderem den Dateinamen der Datei, die hochgeladen werden soll.
		/// </summary>
		/// <param name="pfadname"></param>
		/// <param name="q"></param>
		public UploadQueueEintrag(string pfadname, UploadQueue q)
		{

			// Filling every felder key with "" lets the getters call ToString() without a null
			// check, even for fields never set.
			felder[] alleFelder = (felder[])Enum.GetValues(typeof(felder));
			for (int i = 0; i < alleFelder.Length; i++) daten[alleFelder[i]] = "";

			// Status is set before Filesize because holeLokaleDateiGroesse sets it to 4 when the
			// file is missing, so a missing file leaves the entry in FILE ERROR rather than
			// WAITING.
			Status = 0;
			Dateiname = pfadname;
			Filesize = holeLokaleDateiGroesse();
			
			meineQueue = q;
		}

		/// <summary>
		/// Status 2 is polled by the starteUpload loop and by the block loops, which restore the
		/// byte count and return before writing their next block.
		/// </summary>
		public void setUploadStop()
		{
			Status = 2;
		}

		/// <summary>
		/// Status 0 shows as WAITING and, like 2, ends running loops, since they continue only
		/// while the status is 1.
		/// </summary>
		public void setUploadWarte() {
			Status = 0;
		}

		/// <summary>
		/// Blocks the calling thread for the whole upload. It returns at once when a network error
		/// is flagged globally or the file is already complete; getFertig also sets Status 3 in
		/// that case.
		/// </summary>
		public void starteUpload()
		{
			if (Form1.NetzwerkFehler) return;
			if (getFertig()) return;

			Status = 1;
			// Each pass sends at most one 1024000-byte chunk, so a 2,500,000-byte file needs three
			// successful passes; getFertig sets Status 3 once the counts match, and that is how
			// the loop leaves with DONE.
			while (1 == Status && !getFertig() && !meineQueue.formclosing)
			{
				Upload();
				// Saving after each pass keeps file id, server number and byte count on disk, so a
				// later run can resume instead of starting over.
				meineQueue.speicherZustandInXMLDatei();
			}

		    meineQueue.aktualisiereView(this, true);
	        Anwendungsdaten a = Anwendungsdaten.Instance;
            // Status 3 is only set by getFertig, so the beep plays only after a complete upload.
            if (3 == Status && a.getEinstellungenAsBool("spielesoundfinishedupload"))
                SystemSounds.Beep.Play();
            // When the setting is on, the queue is asked to start further uploads after this one
            // ends for any reason, errors included, unless the form is closing.
            if (a.getEinstellungenAsBool("autonextstartupload")  && !meineQueue.formclosing)
                meineQueue.starteUploads();
		}

		/// <summary>
		/// The global flag is checked by starteUpload and Upload of every entry, so one failure
		/// stops further entries from starting until it is cleared elsewhere.
		/// </summary>
		private void setzeNetzwerkfehler()
		{
			Form1.setNetzwerkFehler(true);
			Status = 5;
		}

		/// <summary>
		/// Asks the service for a server number with a 4-second timeout and parses the trimmed body
		/// as an int; on WebException it flags a network failure and returns 0, which Upload treats
		/// as failure.
		/// </summary>
		private int holeNextUploadServerNummer()
		{
			int retval = 0;

			string url = "http://www.velsaria.com/cgi-bin/rsapi.cgi?sub=nextuploadserver_v1";
			HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			myHttpWebRequest = Form1.AddProxyInfoToRequest(myHttpWebRequest);
			try
			{
				myHttpWebRequest.Timeout = 4000;
				WebResponse myWebResponse = myHttpWebRequest.GetResponse();
				StreamReader myStreamReader = new StreamReader(myWebResponse.GetResponseStream());
				string ret = myStreamReader.ReadToEnd().Trim();

				myStreamReader.Close();

				retval = Form1.getIntValue(ret);
			}
			catch (WebException) {
				setzeNetzwerkfehler();
			}

			return retval;
		}

		/// <summary>
		/// Asks the service for the stored byte count of the incomplete upload with this Fileid; it
		/// returns 0 without a request when there is no file id, and returns 0 after flagging a
		/// network failure on WebException.
		/// </summary>
		private long pruefeObResumeGeht()
		{
			long retval = 0;
			if (Fileid < 1 ) return retval;

			string url = "http://www.velsaria.com/cgi-bin/rsapi.cgi?sub=checkincomplete_v1&fileid=" + Fileid;
			HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(url);
			myHttpWebRequest = Form1.AddProxyInfoToRequest(myHttpWebRequest);
			try
			{
				myHttpWebRequest.Timeout = 4000;
				WebResponse myWebResponse = myHttpWebRequest.GetResponse();
				StreamReader myStreamReader = new StreamReader(myWebResponse.GetResponseStream());
				string ret = myStreamReader.ReadToEnd().Trim();

				myStreamReader.Close();

				retval = Form1.getLongValue(ret);
			}
			catch (WebException) {
				setzeNetzwerkfehler();
			}

			return retval;
		}

		/// <summary>
		/// a) wenn Servernummer kleiner 0
		/// a) neuer Upload, d.h. nummer im RS netztwerk besorgen damit uploadurl ermittelt werden kann
		/// b) gesendetbytes auf 0 setzen falls kleiner  als 0
		/// 
		/// b) es wird ein resume versucht
		/// 	die Datei wird mit "http://rs(xx).velsaria.com/cgi-bin/uploadresume.cgi" gepostet,
		/// 	sonst wird "http://rs(xx).velsaria.com/cgi-bin/upload.cgi" verwendet
		/// 
		/// </summary>
		private void Upload()
		{
			// Without a file id there is nothing to resume, so the server number is cleared and
			// the block below starts over at byte 0 on a newly requested server.
			if(Fileid < 1)	Servernummer = -1;

			if ( Servernummer < 0  )
			{
				Gesendetbytes = 0;
				
				int ns = holeNextUploadServerNummer();

				if (ns < 1) {
					setzeNetzwerkfehler();
					return;
				}
				Servernummer = ns;
			}

			// Example: 1,024,000 bytes were confirmed, then a transfer broke after 300,000 more
			// were counted; Gesendetbytes goes from 1,324,000 back to 1,024,000 before the new
			// snapshot is taken.
			if (verbindungunterbrochen) Gesendetbytes = vorherGesendeteBytes;
			vorherGesendeteBytes = Gesendetbytes;

			// A count beyond the file size, such as 3,000,000 for a 2,500,000-byte file, is no
			// valid offset, so the upload starts again from zero.
			if (Gesendetbytes > 0) {
				if (Filesize - Gesendetbytes < 0)
					Gesendetbytes = 0;
			}

			// wenn die maximale speed 0 ist warte bis app geschlossen wird oder max upload speed erneut einstellt
			while (meineQueue.holeMaxSpeed() == 0 && 1 == Status) Thread.Sleep(500);
			// A status other than 1 here means the entry was paused or reset while waiting; the
			// global flag catches a network failure raised by another entry in the meantime.
			if (1 != Status) return;
			if (Form1.NetzwerkFehler) {
				Status = 5;
				return;
			}

			// The bool result is not used; the outcome reaches starteUpload through Status and
			// Gesendetbytes.
			sendeWebRequest();

		}

		/// <summary>
		/// Sends the body from generierePostData through HttpWebRequest to upload.cgi, or to
		/// uploadresume.cgi when bytes were already sent, and parses the reply the way
		/// sendeWebRequest does. It returns false on any failure; exceptions are only written to
		/// the console and leave Status unchanged.
		/// </summary>
		private bool sendeHttpWebRequest()
		{
			string servername = "rs" + this.Servernummer + ".velsaria.com";
			string uploadurl = "http://" + servername + "/cgi-bin/";

			bool resume = false;
			if (Gesendetbytes > 0) {
				resume = true;
				uploadurl += "uploadresume.cgi";
			}
			else {
				uploadurl += "upload.cgi";
			}

			// hole die POST Daten als String
			string postData = generierePostData();
			// An empty body means the local file could not be opened, and generierePostData has
			// already set Status 4.
			if (postData == "") return false;
			
			HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(uploadurl);
			myHttpWebRequest = Form1.AddProxyInfoToRequest(myHttpWebRequest);
			myHttpWebRequest.UserAgent = "VELSARIA MANAGER " + Form1.Programmversion;
			myHttpWebRequest.ContentType = "multipart/form-data; boundary=" + boundary;
			myHttpWebRequest.ContentLength = postData.Length;
			myHttpWebRequest.Method = "POST";
			myHttpWebRequest.Timeout = 4000;

			try {
				using (Stream requestStream = myHttpWebRequest.GetRequestStream())
				 {
					int offset = 0;
					int zuSchreiben = 0;
					int stdblock = 512;


					bool gedrosselt = false;


					byte[] arrBytesPostData = System.Text.Encoding.Default.GetBytes(postData);
			  		while (arrBytesPostData.Length > offset)
					{
						if (1 != Status)
						{
							Gesendetbytes = vorherGesendeteBytes;
							return false;
						}

						gedrosselt = false;
						// The block size and per-second throttle follow the same rules as the
						// block loop in sendeWebRequest.
						long maxSpeed = meineQueue.holeMaxSpeed();
						if (maxSpeed < 0) {
							zuSchreiben = stdblock;
						}
						else if (0 == maxSpeed) {
							zuSchreiben = 0;
						}
						else {
							gedrosselt = true;

							if (maxSpeed > stdblock)
								zuSchreiben = stdblock;
							else
								zuSchreiben = (int)maxSpeed;
						}

						if (zuSchreiben > arrBytesPostData.Length - offset)
							zuSchreiben = arrBytesPostData.Length - offset;

						requestStream.Write(arrBytesPostData, offset, zuSchreiben);
						offset += zuSchreiben;
						Gesendetbytes += zuSchreiben;


						int aktuelleSekunde = Environment.TickCount / 1000; 

						if (speedprosekunde.ContainsKey(aktuelleSekunde)) {
							speedprosekunde[aktuelleSekunde] = (int)speedprosekunde[aktuelleSekunde] + zuSchreiben;
						}
						else
						{
							// speed berechnen
							alterspeed = Speed;
							try {
								if (speedprosekunde.Count > 0) {
									int zahl = 0;
									foreach (DictionaryEntry od in speedprosekunde) {
										zahl += (int)od.Value;
									}
									Speed = zahl / speedprosekunde.Count;
								}
							}
							catch {
								Speed = alterspeed;
							}

							// anderung zur aktuellen sekunde
							speedprosekunde.Clear();
							speedprosekunde[aktuelleSekunde] = zuSchreiben;
						}


						// wenn limitiert wird stumpf eine sekunde gewartet
						if (gedrosselt && maxSpeed <= (int)speedprosekunde[aktuelleSekunde])
						{
							Thread.Sleep(1000);
						}


						meineQueue.aktualisiereView(this);
					}
				}

				using (HttpWebResponse myHttpWebResponse = (HttpWebResponse)myHttpWebRequest.GetResponse())
				{
					StreamReader myStreamReader = new StreamReader(myHttpWebResponse.GetResponseStream());
					string ret = myStreamReader.ReadToEnd();
					myStreamReader.Close();

					// True when the counted bytes reach the file size, meaning this request
					// carried the last chunk.
					bool fileinOrdnung = true;
					if (Filesize > Gesendetbytes) fileinOrdnung = false;

					if (resume)
					{
						if (fileinOrdnung) {
							// The last chunk of a resume must answer COMPLETE with the whole-file
							// hash; since fileinOrdnung holds here, berechneMD5() hashes the local
							// file and, through getFertig, also sets Status 3.
							string reg = @"COMPLETE,(?<md5hash>\w+)";
							Regex r = new Regex(reg, RegexOptions.IgnoreCase);
							Match m = r.Match(ret);
							if (!m.Success) {
								Status = 7;
								Errormessage = ret;
								return false;
							}

							if ( m.Groups["md5hash"].Value.ToUpper() !=  berechneMD5().ToUpper() ) {
								MD5Error = true;
								Errormessage = "ERROR: MD5 HASH is wrong";

								return false;
							}
						}
						else {


							// A middle chunk must answer CHUNK,<before>,<hash>; the hash is
							// compared with chunkbuffermd5, which generierePostData computed from
							// the same chunk bytes.
							string reg = @"CHUNK,(?<before>\d+),(?<md5hash>\w+)";
							Regex r = new Regex(reg, RegexOptions.IgnoreCase);
							Match m = r.Match(ret);
							if (!m.Success) {
								Status = 7;
								Errormessage = ret;
								return false;
							}

							if ( m.Groups["md5hash"].Value.ToUpper() !=  chunkbuffermd5.ToUpper() ) {
								MD5Error = true;
								Errormessage = "ERROR: MD5 HASH is wrong";

								return false;
							}

							Gesendetbytes = Form1.getLongValue(m.Groups["before"].Value) + Form1.getLongValue(m.Groups["newchunk"].Value);
						}
					} else
					{
						// FILEID holen
						string reg = @"files/(?<zahl>\d+)/";
						// A new upload's reply must contain the file id, the server's byte
						// position, the download link, the delete link and a hash; a missing one
						// sets Status 7 with the raw reply as message.
						Regex r = new Regex(reg, RegexOptions.IgnoreCase);
						Match m = r.Match(ret);
						if (!m.Success) {
							Status = 7;
							Errormessage = ret;
							return false;
						}
						Fileid  = Form1.getIntValue(m.Groups["zahl"].Value);

						// Position Data
						reg = @"File1\.3=(?<zahl>\d+)";
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(ret);
						if (!m.Success) {
							Status = 7;
							Errormessage = ret;
							return false;
						}
						Gesendetbytes = Form1.getLongValue(m.Groups["zahl"].Value);

						// Downloadlink
						reg = @"File1\.1=(?<zahl>.+)";
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(ret);
						if (!m.Success) {
							Status = 7;
							Errormessage = ret;
							return false;
						}
						Downloadlink = m.Groups["zahl"].Value;


						// KILLCODE
						reg = @"File1\.2=(?<zahl>.+)";
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(ret);
						if (!m.Success) {
							Status = 7;
							Errormessage = ret;
							return false;
						}
						Dellink = m.Groups["zahl"].Value;

						// wenns keine killcode gibt muss upload fehlschlagen da man sonst die Datei irgendwann
						// loeschen kann ohne Killcode, und auch keinen neuen uploaden kann, weil ja dann die Datei
						// bereits existiert.
						if ("" == getKillCode()) {
							Status = 7;
							Errormessage = ret;
							return false;
						}

						// MD5CHECK
						reg = @"File1\.4=(?<zahl>\w+)";
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(ret);
						if (!m.Success) {
							Status = 7;
							Errormessage = ret;
							return false;
						}
						if ( fileinOrdnung && m.Groups["zahl"].Value.ToUpper() !=  berechneMD5().ToUpper() ) {
								Status = 7;
								Errormessage = "ERROR: MD5 HASH is wrong";
								return false;
						}
					}

					// Only a fully accepted reply clears the flag, so any earlier return leaves
					// the rollback in Upload armed.
					verbindungunterbrochen = false;
					meineQueue.aktualisiereView(this);
				}
			}
			catch (Exception e) {
				System.Console.WriteLine(e.Message);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Main transfer path. It returns true only after the reply is parsed and accepted;
		/// otherwise Status, Errormessage and the restored Gesendetbytes describe the failure.
		/// </summary>
		private bool sendeWebRequest()
		{
			bool retVal = false;



			FileInfo myFileInfo = null;
			FileStream myFileStream = null;
			try {
				// A file that cannot be opened sets Status 4 and ends the attempt, while a failed
				// seek only falls back to sending from byte 0.
				myFileInfo = new FileInfo(Dateiname);
				myFileStream = myFileInfo.OpenRead();

				if (Gesendetbytes > 0) {
					try {
						myFileStream.Seek(Gesendetbytes, SeekOrigin.Begin);
					}
					catch {
						Gesendetbytes = 0;
					}
				}

			}
			catch
			{
				Status = 4;
				return retVal;
			}



			try {

				// Example: for 2,500,000 bytes, the first request sends 1,024,000, the second
				// 1,024,000 from offset 1,024,000, and the third the remaining 452,000, which is
				// the only one marked as last.
				int maxchunksize = 1024000;

				bool chunkupload;
				long chunksize;
				bool letztebytesgleich = false;

				string servername = "rs" + this.Servernummer + ".velsaria.com";
				int port = 80;


				StringBuilder sb = new StringBuilder(700);
				
				string header;

				bool resume = false;

				// Files up to 1024000 bytes go in one request that counts as last; larger ones
				// count as last once the remainder fits in one chunk.
				if ( Filesize > maxchunksize ) {
					chunkupload = true;
					chunksize = Filesize - Gesendetbytes;
					if (chunksize > maxchunksize) {
						chunksize = maxchunksize;
					}
					else {
						letztebytesgleich = true;	// if complete=1 is set then lastbytes must equal filesize
					}
				}
				else {
					chunkupload = false;
					chunksize = Filesize;
					letztebytesgleich = true;	// if complete=1 is set then lastbytes must equal filesize
				}

				// After the first chunk the server's reported position makes Gesendetbytes
				// positive, so every following request goes to the resume script.
				string uploadurl = "/cgi-bin/";
				if (Gesendetbytes > 0 ) {
					resume = true;
					uploadurl += "uploadresume.cgi";
				}
				else {
					uploadurl += "upload.cgi";
				}

				// Each form field is the boundary line, a Content-Disposition line, a blank line
				// and the value, all joined with CRLF.
				sb.Append(boundary);
				sb.Append("\r\nContent-Disposition: form-data; name=\"rsapi_v1\"\r\n\r\n1\r\n");
				
					// Only BOD values 1 and 2 add a bodtype field; any other value leaves it out.
					if (this.BOD == 1 || this.BOD == 2) {
						sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"bodtype\"\r\n\r\n" + this.BOD.ToString() + "\r\n");
					}
				

				// After a hash mismatch the byte count was restored to its value before the failed
				// chunk, and that count goes along as the truncate field; clearing the flag right
				// after means it is sent with one request only.
				if (MD5Error) {
						sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"truncate\"\r\n\r\n" + Gesendetbytes + "\r\n");
				}
				// after trying to upload the truncat value from server will directly be send on repost
				MD5Error = false;

				Anwendungsdaten meineVariablen;
				Hashtable logindaten;
				// A resume names the stored file by fileid and by the kill code taken from the
				// stored delete link; complete=1 goes along only with the last chunk.
				if (resume)
				{
					sb.Append(boundary);
					sb.Append("\r\nContent-Disposition: form-data; name=\"fileid\"\r\n\r\n" + Fileid + "\r\n");

					sb.Append(boundary);
					sb.Append("\r\nContent-Disposition: form-data; name=\"killcode\"\r\n\r\n" + getKillCode() + "\r\n");

					if (letztebytesgleich) {
	  					sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"complete\"\r\n\r\n1\r\n");
					}

				}
				else
				{
					// Uploadart 1 takes the password from the application's login data, and only
					// when that entry has passwort and aktiv set and aktiv parses as true;
					// otherwise no login fields are sent.
					if (1 == Uploadart) {
						meineVariablen = Anwendungsdaten.Instance;
						logindaten = meineVariablen.getLoginDaten(Login);
						if (logindaten != null && 
							logindaten.ContainsKey("passwort") && logindaten.ContainsKey("aktiv") && 
							Form1.getBoolValue(logindaten["aktiv"].ToString())) {

							sb.Append(boundary);
							sb.Append("\r\nContent-Disposition: form-data; name=\"login\"\r\n\r\n" + Login + "\r\n");
							sb.Append(boundary);
							sb.Append("\r\nContent-Disposition: form-data; name=\"password\"\r\n\r\n" + logindaten["passwort"].ToString() + "\r\n");
						}
					}

					// Uploadart 2 sends the entry's own Login and Passwort as freeaccountid and
					// password, and only when both are non-empty.
					if ( 2 == Uploadart) {
						if ( Login != "" && Passwort != "") {
							sb.Append(boundary);
							sb.Append("\r\nContent-Disposition: form-data; name=\"freeaccountid\"\r\n\r\n" + Login + "\r\n");
							
							sb.Append(boundary);
							sb.Append("\r\nContent-Disposition: form-data; name=\"password\"\r\n\r\n" + Passwort + "\r\n");

						}
					}



					// Marks the first request of a file larger than 1024000 bytes, since only new
					// uploads reach this branch.
					if (chunkupload) {
	  					sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"incomplete\"\r\n\r\n1\r\n");
					}
				}

				// warum zum henker filecontent name muss in anfuehrungszeichen stehen verstehe ich nicht, aber ist so



				sb.Append(boundary);
				string filecontentname;
				if (resume) {
					// On resume the name comes from the download link. Example: a link ending in
					// report.zip.html for a local report.zip gives report.zip, while a local
					// page.html keeps page.html.
					if (Path.GetExtension(Downloadlink).ToLower() == ".html" && Path.GetExtension(Dateiname).ToLower() != ".html")
						filecontentname = Path.GetFileNameWithoutExtension(Downloadlink);
					else
						filecontentname = Path.GetFileName(Downloadlink);
				} else {
					// Slashes and backslashes are removed from the local file name before it goes
					// into the quoted filename parameter.
					filecontentname = Path.GetFileName(Dateiname);
					filecontentname = filecontentname.Replace("/", "");
					filecontentname = filecontentname.Replace("\\", "");
				}

				sb.Append("\r\nContent-Disposition: form-data; name=\"filecontent\"; filename=\"" + filecontentname + "\"\r\n\r\n");


				// The closing delimiter ends the body after the file bytes.
				string tail = "\r\n" + boundary + "--\r\n";

				long bodydatalaenge = sb.Length;
				// Content-Length counts the preamble characters, the chunk bytes and the tail; the
				// preamble and tail are written as ASCII, one byte per character. Example: a
				// 420-character preamble and a 1,024,000-byte chunk give 1,024,420 plus the tail
				// length.
				long contentlength = (bodydatalaenge +  chunksize) + tail.Length;
				
				Anwendungsdaten variablen;
				string proxyserver;
				int proxyport;
				try {
					variablen = Anwendungsdaten.Instance;
					proxyserver = variablen.getEinstellungen("proxyserver");
					proxyport = variablen.getEinstellungenAsInt("proxyserverport");
					// With a proxy, the request line carries the absolute URL and the connection
					// goes to the proxy, on port 3128 when the setting is below 1; an exception
					// while reading settings falls back to a direct request.
					if (variablen.getEinstellungenAsBool("useproxy") && "" != proxyserver) {
						if (proxyport < 1) proxyport = 3128;

						header = "POST http://" + servername + uploadurl + " HTTP/1.1\r\n";
						header = header + "Host: " + servername + "\r\n";
						

						// Proxy Authentication not working

						servername = proxyserver;
						port = proxyport;
					} else {
						header = "POST " + uploadurl + " HTTP/1.1\r\n";
						header = header + "Host: " + servername + "\r\n";
					}
				}
				catch {
					header = "POST " + uploadurl + " HTTP/1.1\r\n";
					header = header + "Host: " + servername + "\r\n";
				}

				header = header + "Content-Type: multipart/form-data; boundary=" + boundary + "\r\n";
				header = header + "Content-Length: " + contentlength + "\r\n";
				header = header + "User-Agent: VELSARIA MANAGER " + Form1.Programmversion + "\r\n";


				// The empty line ends the headers, so the body written next starts right after it.
				header += "\r\n";

				// erstelle den byte array mit den zu sendenden bytes vom file bzw. chunkupload
				byte[] chunkbuffer = new byte[chunksize];
				// The buffer is filled from the offset the file was seeked to, so it holds the
				// bytes that follow the already-sent part.
				myFileStream.Read(chunkbuffer, 0, chunkbuffer.Length);

				// Set before connecting, so any exception from here on leaves the flag set and
				// Upload rolls the byte count back on its next pass.
				verbindungunterbrochen = true;

				// The constructor resolves the name and connects at once; failure raises
				// SocketException, which is reported below as a network failure.
				TcpClient myTcpClient = new TcpClient(servername, port);

				try {

					NetworkStream myNetworkStream = myTcpClient.GetStream();

					byte[] b = System.Text.Encoding.ASCII.GetBytes(header);

					myNetworkStream.Write(b, 0, b.Length);

					// senden des requestbody - kann durch den einfluss von der maxupload geschwindigkeit
					// bzw hausgemachter geschwindigkeit nicht in einem rutsch gehen

					b = System.Text.Encoding.ASCII.GetBytes(sb.ToString());

					myNetworkStream.Write(b, 0, b.Length);


					int stdblock = 512;

					int zuSchreiben = stdblock;
					int offset = 0;

					bool gedrosselt = false;


					// Records the start tick of the block loop; nothing in this class reads it.
					zeitmesser = Environment.TickCount; 

					// Sendet das Chunk blockweise zum Server
					while (chunkbuffer.Length > offset) {
						// A pause or stop is noticed between blocks; the count goes back to the
						// snapshot and the partly sent request is dropped.
						if (1 != Status)
						{
							Gesendetbytes = vorherGesendeteBytes;
							return retVal;
						}

						gedrosselt = false;
						// A negative limit means unlimited 512-byte blocks, and a positive limit
						// uses blocks of at most that size. Example: a limit of 300 writes
						// 300-byte blocks, and a limit of 1000 writes 512-byte blocks.
						long maxSpeed = meineQueue.holeMaxSpeed();

						if (maxSpeed < 0) {
							zuSchreiben = stdblock;
						}
						else if (0 == maxSpeed) {
							zuSchreiben = 0;
						}
						else {
							gedrosselt = true;

							if (maxSpeed > stdblock)
								zuSchreiben = stdblock;
							else
								zuSchreiben = (int)maxSpeed;
						}

						if (zuSchreiben > chunkbuffer.Length - offset)
							zuSchreiben = chunkbuffer.Length - offset;

						myNetworkStream.Write(chunkbuffer, offset, zuSchreiben);
						offset += zuSchreiben;
						Gesendetbytes += zuSchreiben;


						// When a new second begins, Speed becomes the byte total of the one bucket
						// held, which is the most recent earlier second with writes, and the
						// bucket restarts with this block's size.
						int aktuelleSekunde = Environment.TickCount / 1000; 

						if (speedprosekunde.ContainsKey(aktuelleSekunde)) {
							speedprosekunde[aktuelleSekunde] = (int)speedprosekunde[aktuelleSekunde] + zuSchreiben;
						}
						else
						{
							// speed berechnen
							alterspeed = Speed;
							try {
								if (speedprosekunde.Count > 0) {
									int zahl = 0;
									foreach (DictionaryEntry od in speedprosekunde) {
										zahl += (int)od.Value;
									}
									Speed = zahl / speedprosekunde.Count;
								}
							}
							catch {
								Speed = alterspeed;
							}

							// anderung zur aktuellen sekunde
							speedprosekunde.Clear();
							speedprosekunde[aktuelleSekunde] = zuSchreiben;
						}


						// wenn limitiert wird stumpf eine sekunde gewartet
						if (gedrosselt && maxSpeed <= (int)speedprosekunde[aktuelleSekunde])
						{
							// Example: with a limit of 1000, two 512-byte blocks bring the
							// second's total to 1024, which is at least 1000, so the loop sleeps
							// one second before the next block.
							Thread.Sleep(1000);
						}


						// The view is refreshed after each block so progress and speed update
						// during the transfer.
						meineQueue.aktualisiereView(this);
					}



					b = System.Text.Encoding.ASCII.GetBytes(tail);
					myNetworkStream.Write(b, 0, b.Length);
				

					StreamReader myStreamReader = new StreamReader(myNetworkStream);
					// ReadToEnd returns only when the server closes the connection; the text
					// includes the raw status line and headers, and the patterns below search all
					// of it.
					string serverresponse = myStreamReader.ReadToEnd().Trim();
					myStreamReader.Close();
					myNetworkStream.Close();
					myFileStream.Close();

					if ( resume )
					{
						// Gesendetbytes now equals the file size, so berechneMD5() can hash the
						// whole local file and compare it with the hash in the COMPLETE reply.
						if (letztebytesgleich) {
							string reg = @"COMPLETE,(?<md5hash>\w+)";
							Regex r = new Regex(reg, RegexOptions.IgnoreCase);
							Match m = r.Match(serverresponse);
							if (!m.Success) {

								Status = 7;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = serverresponse;
								HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
								return retVal;
							}

							if ( m.Groups["md5hash"].Value.ToUpper() !=  berechneMD5().ToUpper() ) {
								// MD5Error makes the next request carry the truncate field, and
								// the restored count makes it send the same bytes again.
								MD5Error = true;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = "ERROR: MD5 HASH is wrong";
								// berechneMD5 went through getFertig, which set DONE; the chunk is sent again
								Status = 1;
								return retVal;
							}
						}
						else { // chunkupload
							// A middle chunk is checked against the MD5 of the exact buffer sent
							// in this request.
							string reg = @"CHUNK,(?<before>\d+),(?<md5hash>\w+)";
							Regex r = new Regex(reg, RegexOptions.IgnoreCase);
							Match m = r.Match(serverresponse);
							if (!m.Success) {
								Status = 7;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = serverresponse;
								HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
								return retVal;
							}

							if ( m.Groups["md5hash"].Value.ToUpper() !=  berechneMD5(chunkbuffer).ToUpper() ) {
								MD5Error = true;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = "ERROR: MD5 HASH is wrong";
								return retVal;
							}

							Gesendetbytes = Form1.getLongValue(m.Groups["before"].Value)  + Form1.getLongValue(m.Groups["newchunk"].Value);
						}
					} else
					{
						// ENFORCE LOGIN
						string reg = @"savedfiles=(?<zahl>\d+)";
						Regex r = new Regex(reg, RegexOptions.IgnoreCase);
						Match m = r.Match(serverresponse);
						// A savedfiles value other than 1 ends the upload with Status 7 and an
						// empty message.
						if (m.Success) {
							int sf = Form1.getIntValue(m.Groups["zahl"].Value);
							if (!(1 == sf)) {
								Status = 7;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = "";
								return retVal;
							}
						}

						// Blocked Files
						reg = @"forbiddenfiles=(?<zahl>\d+)";
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						// A forbiddenfiles value of 1 ends the upload with a fixed block-list
						// message.
						if (m.Success) {
							int sf = Form1.getIntValue(m.Groups["zahl"].Value);
							if (sf == 1) {
								Status = 7;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = "FILE IS ON BLOCKLIST";
								return retVal;
							}
						}

						// Global Account Uploaden
						reg = @"freeowner=(?<zahl>\d+)";
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						// For Uploadart 2 with credentials, freeowner=0 turns the entry into
						// Uploadart 0, so Dellink then returns the stored link and
						// loescheDateiVomServer acts on it.
						if (m.Success) {
							if ( 2 == Uploadart) {
								if ( Login != "" && Passwort != "") {
									if ( "0" == m.Groups["zahl"].Value  ) {
										Uploadart = 0;
									}
								}
							}
						}

						// FILEID holen
						reg = @"files/(?<zahl>\d+)/";
						// The file id is required because every later resume request sends it.
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						if (!m.Success) {
							Status = 7;
							Gesendetbytes = vorherGesendeteBytes;
							Errormessage = serverresponse;
							HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
							return retVal;
						}
						Fileid  = Form1.getIntValue(m.Groups["zahl"].Value);

						// Position Data
						reg = @"File1\.3=(?<zahl>\d+)";
						// The server's byte position replaces the local count, so the next pass
						// resumes from what the server reports; for the first chunk of a
						// 2,500,000-byte file that is 1,024,000.
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						if (!m.Success) {
							Status = 7;
							Gesendetbytes = vorherGesendeteBytes;
							Errormessage = serverresponse;
							HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
							return retVal;
						}
						Gesendetbytes = Form1.getLongValue(m.Groups["zahl"].Value);

						// Downloadlink
						reg = @"File1\.1=(?<zahl>.+)";
						// The .+ pattern takes the rest of the line after File1.1=, so the link
						// ends at the first line break.
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						if (!m.Success) {
							Status = 7;
							Gesendetbytes = vorherGesendeteBytes;
							Errormessage = serverresponse;
							HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
							return retVal;
						}
						Downloadlink = m.Groups["zahl"].Value;


						// KILLCODE
						reg = @"File1\.2=(?<zahl>.+)";
						// The delete link is stored raw; getKillCode later takes the text after
						// its last '='.
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						if (!m.Success) {
							Status = 7;
							Gesendetbytes = vorherGesendeteBytes;
							Errormessage = serverresponse;
							HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
							return retVal;
						}
						Dellink = m.Groups["zahl"].Value;

						// wenns keine killcode gibt muss upload fehlschlagen da man sonst die Datei irgendwann
						// loeschen kann ohne Killcode, und auch keinen neuen uploaden kann, weil ja dann die Datei
						// bereits existiert.
						if ("" == getKillCode()) {
							Status = 7;
							Gesendetbytes = vorherGesendeteBytes;
							Errormessage = serverresponse;
							HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
							return retVal;
						}

						// MD5CHECK
						reg = @"File1\.4=(?<zahl>\w+)";
						// The hash is compared only when this request carried the whole file; for
						// a first chunk, berechneMD5() could not hash yet because the counts do
						// not match.
						r = new Regex(reg, RegexOptions.IgnoreCase);
						m = r.Match(serverresponse);
						if (!m.Success) {
							Status = 7;
							Gesendetbytes = vorherGesendeteBytes;
							Errormessage = serverresponse;
							HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
							return retVal;
						}
						if ( letztebytesgleich && m.Groups["zahl"].Value.ToUpper() !=  berechneMD5().ToUpper() ) {
								Status = 7;
								Gesendetbytes = vorherGesendeteBytes;
								Errormessage = "ERROR: MD5 HASH is wrong";
								HtmlErrorcode = meineQueue.getHtmlErrorCode(serverresponse);
								return retVal;
						}

					}

					// The reply was accepted, so the rollback flag is cleared and the result
					// returns true.
					verbindungunterbrochen = false;
					meineQueue.aktualisiereView(this);
					retVal = true;
				}
				finally {
					myTcpClient.Close();
				}
			}
			catch (IOException)
			{
				// The byte count is not restored here, but verbindungunterbrochen is still set, so
				// the next Upload rolls it back.
				setzeNetzwerkfehler();
			}
			catch (SocketException)
			{
				setzeNetzwerkfehler();
			}
			catch (Exception e)
			{
				// Any other failure ends the upload with Status 7, restores the count and keeps
				// the exception message.
				Status = 7;
				Gesendetbytes = vorherGesendeteBytes;
				Errormessage = e.Message;
			}
			finally {
				myFileStream.Close();
			}

			return retVal;
		}

		/// <summary>
		/// Builds the complete multipart body as one string, with the same fields and chunk rules
		/// as sendeWebRequest and the chunk bytes placed inline. It stores the chunk hash for the
		/// reply check and returns "" when the file cannot be opened.
		/// </summary>
		private string generierePostData()
		{

			bool chunkupload;
			long chunksize;
			bool letztebytesgleich = false;

			StringBuilder sb = new StringBuilder(700);
			bool resume = false;
			

			FileInfo fi;
			FileStream filestream;
			try {
				fi = new FileInfo(Dateiname);
				filestream = fi.OpenRead();

				if (Gesendetbytes > 0) {
					try {
						filestream.Seek(Gesendetbytes, SeekOrigin.Begin);
					}
					catch {
						Gesendetbytes = 0;
					}
				}
			} catch {
				Status = 4;
				return "";
			}

			if (Gesendetbytes > 0) resume = true;

			int maxchunksize = 1024000;

			if ( Filesize > maxchunksize ) {
				chunkupload = true;
				chunksize = Filesize - Gesendetbytes;
				if (chunksize > maxchunksize) {
					chunksize = maxchunksize;
				}
				else {
					letztebytesgleich = true;
				}
			} else {
				chunkupload = false;
				chunksize = Filesize;
				letztebytesgleich = true;
			}

			// erstelle den byte array mit den zu sendenden bytes vom file bzw. chunkupload
			byte[] chunkbuffer = new byte[chunksize];
			filestream.Read(chunkbuffer, 0, chunkbuffer.Length);
			filestream.Close();

			// sendeHttpWebRequest compares this value with the hash in a CHUNK reply.
			chunkbuffermd5 = berechneMD5(chunkbuffer);


			sb.Append(boundary);
			sb.Append("\r\nContent-Disposition: form-data; name=\"rsapi_v1\"\r\n\r\n1\r\n");


			if (this.BOD == 1 || this.BOD == 2) {
				sb.Append(boundary);
				sb.Append("\r\nContent-Disposition: form-data; name=\"bodtype\"\r\n\r\n" + this.BOD.ToString() + "\r\n");
			}
				

			if (MD5Error) {
					sb.Append(boundary);
					sb.Append("\r\nContent-Disposition: form-data; name=\"truncate\"\r\n\r\n" + Gesendetbytes + "\r\n");
			}

			// after trying to upload the truncat value from server will directly be send on repost
			MD5Error = false;

			Anwendungsdaten meineVariablen;
			Hashtable logindaten;
			if (resume)
			{
				sb.Append(boundary);
				sb.Append("\r\nContent-Disposition: form-data; name=\"fileid\"\r\n\r\n" + Fileid + "\r\n");

				sb.Append(boundary);
				sb.Append("\r\nContent-Disposition: form-data; name=\"killcode\"\r\n\r\n" + getKillCode() + "\r\n");

				if (letztebytesgleich) {
  					sb.Append(boundary);
					sb.Append("\r\nContent-Disposition: form-data; name=\"complete\"\r\n\r\n1\r\n");
				}

			}
			else
			{
				if (1 == Uploadart) {
					meineVariablen = Anwendungsdaten.Instance;
					logindaten = meineVariablen.getLoginDaten(Login);
					if (logindaten != null && 
						logindaten.ContainsKey("passwort") && logindaten.ContainsKey("aktiv") && 
						Form1.getBoolValue(logindaten["aktiv"].ToString())) {

						sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"login\"\r\n\r\n" + Login + "\r\n");
						sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"password\"\r\n\r\n" + logindaten["passwort"].ToString() + "\r\n");

					}
				}

				if ( 2 == Uploadart) {
					if ( Login != "" && Passwort != "") {
						sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"freeaccountid\"\r\n\r\n" + Login + "\r\n");
						
						sb.Append(boundary);
						sb.Append("\r\nContent-Disposition: form-data; name=\"password\"\r\n\r\n" + Passwort + "\r\n");
					}

				}



				if (chunkupload) {
  					sb.Append(boundary);
					sb.Append("\r\nContent-Disposition: form-data; name=\"incomplete\"\r\n\r\n1\r\n");
				}

			}

			// warum zum henker filecontent name muss in anfuehrungszeichen stehen verstehe ich nicht, aber ist so
			sb.Append(boundary);
			string filecontentname;
			if (resume) {
				if (Path.GetExtension(Downloadlink).ToLower() == ".html" && Path.GetExtension(Dateiname).ToLower() != ".html")
					filecontentname = Path.GetFileNameWithoutExtension(Downloadlink);
				else
					filecontentname = Path.GetFileName(Downloadlink);
			} else {
				filecontentname = Path.GetFileName(Dateiname);

				// This is to prevent a 500 internal server error when a file is uploaded with slashes within the filename
				filecontentname = filecontentname.Replace("/", "");
				filecontentname = filecontentname.Replace("\\", "");
			}

			sb.Append("\r\nContent-Disposition: form-data; name=\"filecontent\"; filename=\"" + filecontentname + "\"\r\n\r\n");

			sb.Append(System.Text.Encoding.ASCII.GetString(chunkbuffer));

			sb.Append("\r\n");

			sb.Append(boundary + "--\r\n");

			return sb.ToString();
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="text"></param>
		/// <returns></returns>
		public string berechneMD5(string text)
		{
			// The text is turned into bytes with the system default encoding before hashing, so
			// the result depends on that encoding.
			return berechneMD5(System.Text.Encoding.Default.GetBytes(text));
		}

		/// <summary>
		/// 
		/// </summary>
		/// <param name="buffer"></param>
		/// <returns></returns>
		public string berechneMD5(byte[] buffer)
		{
			// Returns 32 uppercase hex digits: BitConverter gives pairs such as "0A-FF", and
			// removing the dashes leaves "0AFF"; any exception returns "".
			string retVal = "";
			try
			{
				MD5CryptoServiceProvider md5CSP = new MD5CryptoServiceProvider();
				byte[] bytearray = md5CSP.ComputeHash(buffer);
				retVal = System.BitConverter.ToString(bytearray);
				retVal = retVal.Replace("-", "");
			}
			catch { }

			return retVal;
		}

		public string berechneMD5()
		{
			// The whole file is hashed only when the upload counts as complete; getFertig sets
			// Status 3 here as a side effect, so a caller that goes on after a mismatch has to set
			// the status again.
			if (!getFertig()) return "";
			
			string retVal = "";
			
			try
			{
				// Streaming the file into ComputeHash keeps memory use flat for large files.
				FileStream stream = new FileStream(Dateiname, FileMode.Open, FileAccess.Read);
				MD5CryptoServiceProvider md5CSP = new MD5CryptoServiceProvider();
				byte[] bytearray = md5CSP.ComputeHash(stream);
				stream.Close();

				retVal = System.BitConverter.ToString(bytearray);
				retVal = retVal.Replace("-", "");
			}
			catch { }

			return retVal;
		}

		/// <summary>
		/// In der dellink variablen ist der DeleteLink gespeichert, wobei nach dem "=" der eindeutiger Code für die hochgeladene
		/// Datei steht.
		/// </summary>
		/// <returns></returns>
		public string getKillCode()
		{
			// Example: "x=123" gives "123", and a link without '=' gives the whole string. It
			// reads OrigDellink, so Premium and Collectors entries still yield their code.
			string retVal;
			if ("" == OrigDellink)
				retVal = "";
			else {
				try {
					retVal = OrigDellink.Substring(OrigDellink.LastIndexOf('=') + 1);
				}
				catch {
					retVal = "";
				}
			}

			return retVal;
		}

		public bool getFertig()
		{
			// A file of size 0 never counts as complete, and a matching count sets Status 3 as a
			// side effect of this check.
			if (Filesize > 0 && Filesize == Gesendetbytes) {
				Status = 3;
				return true;
			} else 
				return false;
		}

		#region aufm Datenbanktraeger - wird via XML serialisiert
		/// <summary>
		/// Keys of daten; the field values are held as strings and parsed back by the typed
		/// properties.
		/// </summary>
		enum felder		// zieht alle typecasting auf sich :-)
		{
			md5error,
			htmlerrorcode,
			errormessage,
			dateiname,
			filesize,
			gesendetbytes,
			speed,
			uploadart,			// 0=freeupload;1=premiumupload;2=collectorsupload
			fileid,
			servernummer,
			downloadlink,
			dellink,
			status,
			login,
			passwort,
			bod,
		}
		#endregion

		public string DateinameOhnePfad
		{
			get
			{
				return Path.GetFileName(Dateiname);
			}
		}

		public string Dateiname
		{
			get
			{
				return daten[felder.dateiname].ToString();
			}
			set
			{
				daten[felder.dateiname] = value;
			}
		}

		public long Filesize
		{
			get
			{
				// The value is parsed from its string form, so an unset field reads as whatever
				// Form1.getLongValue returns for "".
				return Form1.getLongValue(daten[felder.filesize].ToString());
			}
			set
			{
				daten[felder.filesize] = value;
			}
		}

		public string Errormessage
		{
			get
			{
				return daten[felder.errormessage].ToString();
			}
			set
			{
				daten[felder.errormessage] = value;
			}
		}

		public int HtmlErrorcode
		{
			get
			{
				return Form1.getIntValue(daten[felder.htmlerrorcode].ToString());
			}
			set
			{
				daten[felder.htmlerrorcode] = value;
			}
		}

		public long Gesendetbytes
		{
			get
			{
				return Form1.getLongValue(daten[felder.gesendetbytes].ToString());
			}
			set
			{
				daten[felder.gesendetbytes] = value;
			}
		}

		public int Servernummer
		{
			get
			{
				return Form1.getIntValue(daten[felder.servernummer].ToString());
			}
			set
			{
				daten[felder.servernummer] = value;
			}
		}

		public int Uploadart
		{
			get
			{
				return Form1.getIntValue(daten[felder.uploadart].ToString());
			}
			set
			{
				daten[felder.uploadart] = value;
			}
		}

		public string UploadartText
		{
			get
			{
				// Uploadart must be 0 to 2, or the array index throws IndexOutOfRangeException.
				string[] a = { "Free", "Premium", "Collectors" };
				return a[this.Uploadart];
			}
		}

		public string Login 
		{
			get
			{
				return daten[felder.login].ToString();
			}
			set
			{
				daten[felder.login] = value;
			}
		}

		public string Passwort 
		{
			get
			{
				return daten[felder.passwort].ToString();
			}
			set
			{
				daten[felder.passwort] = value;
			}
		}

		public int Fileid {
			get {
				return Form1.getIntValue(daten[felder.fileid].ToString());
			}
			set {
				daten[felder.fileid] = value;
			}
		}

		public int Status
		{
			get
			{
				return Form1.getIntValue(daten[felder.status].ToString());
			}
			set
			{
				daten[felder.status] = value;
			}
		}

		public string StatusText
		{
			get
			{
				string retVal = "";
				// Codes 1 to 8 map to fixed texts or, for 7, the queue's error text; any other
				// value, including 0, is rewritten to 0 and shown as WAITING, so reading the text
				// can change Status.
				switch (Status) {
					case 1:
						retVal = "ACTIVE"; break;
					case 2:
						retVal = "PAUSE"; break;
					case 3:
						retVal = "DONE"; break;
					case 4:
						retVal = "FILE ERROR"; break;
					case 5:
						retVal = "NETWORK FAILURE"; break;
					case 6:
						retVal = "ACCOUNT ERROR"; break;
					case 7:
						
						// A positive HtmlErrorcode takes the queue's text, and an empty result
						// falls back to the generic upload error.
						if ( HtmlErrorcode > 0 )
							retVal = meineQueue.getHtmlErrorCodeText(HtmlErrorcode);

						// falls der html error code kein error gibt, also statt >0 nur 0 enthaelt, oder so ist die variable leer
						if ( "" == retVal)
							retVal = "UPLOAD ERROR";

						break;
					case 8:
						retVal = "LOCAL FILE MISSING"; break;
					default:
						Status = 0;
						retVal = "WAITING";
						break;
				}

				return retVal;
			}
		}

		/// <summary>
		/// Teilt in Statustext die bekannten Html Errorcodes einen Fehlerstatus zu
		/// </summary>
		/// <returns></returns>
		public string HtmlErrorCodeText
		{
			get {
				return meineQueue.getHtmlErrorCodeText(HtmlErrorcode);
			}
		}

		/// <summary>
		/// In der Upload Liste wird, um mit dem Eintraege zu erhalten, der Progress bzw. Fortschritt in Prozent
		/// angezeigt. Die Berechnung des Prozentzahl ist hier hinterlegt.
		/// </summary>
		/// <returns></returns>
		public int getProgress()
		{

			// Example: 512,000 of 1,024,000 bytes gives 51,200,000 / 1,024,000 = 50; the result is
			// capped at 100 and is 0 for an empty or unknown size.
			long groesse = Filesize;
			if (groesse < 1)
				return 0;
			
			long bytes = Gesendetbytes;
			long prozent = bytes * 100 / groesse;
			if (prozent > 100) prozent = 100;
			
			return (int)prozent;
		}

		/// <summary>
		/// Im Gegensatz zu Dellink wird direkt der Delink gezogen, nicht danach der Killcode gezogen.
		/// </summary>
		public string OrigDellink
		{
			get
			{
				// Returns the stored delete link whatever Uploadart is, unlike the Dellink getter.
				return daten[felder.dellink].ToString();
			}
		}

		/// <summary>
		/// Delink oder wenn premium der DeleteLink
		/// </summary>
		public string Dellink
		{
			get
			{
				// Uploadart 0 gets the stored link, while other types get a resource text; the
				// setter always stores the raw link.
				if (0 == Uploadart)
					return daten[felder.dellink].ToString();
				else
					return Properties.Resources.PremiumDeleteLink;
			}
			set
			{
				daten[felder.dellink] = value;
			}
		}

		public bool Verbindungunterbrochen
		{
			get
			{
				return verbindungunterbrochen;
			}
		}

		public bool MD5Error
		{
			get
			{
				return Form1.getBoolValue(daten[felder.md5error].ToString());
			}
			set
			{

				daten[felder.md5error] = value;
			}
		}

		public int BOD
		{
			get
			{
				return Form1.getIntValue(daten[felder.bod].ToString());
			}
			set
			{
				daten[felder.bod] = value;
			}
		}

		public string Downloadlink
		{
			get
			{
				return daten[felder.downloadlink].ToString();
			}
			set
			{
				daten[felder.downloadlink] = value;
			}
		}

		public string SecureDownloadlink
		{
			get
			{
				Anwendungsdaten v = Anwendungsdaten.Instance;
				// The link expires secondssecurelink seconds from now, 60 when the setting is
				// unset.
				int contime = v.getEinstellungenAsInt("secondssecurelink", 60);

				string cosid = Login;
		        string fileid = Fileid.ToString();
		        string filename = DateinameOhnePfad;
		        string killcode = getKillCode();
		        TimeSpan span = DateTime.UtcNow - new DateTime(1970, 1, 1);
		        long t = (long)span.TotalSeconds + contime;
		        // The signed text is login, file id, kill code and expiry time joined by commas;
		        // its MD5 in lowercase goes into the link next to the expiry.
		        string k = cosid + "," + fileid + "," + killcode + "," + t;

		        String securemd5 = berechneMD5(System.Text.Encoding.Default.GetBytes(k)).ToLower();

		        return "http://velsaria.com/files/" + fileid + "/t" + t + "-" + securemd5 + "/" + filename;
			}
		}

		public int Speed
		{
			get
			{
				// Reports 0 unless the entry is active; the stored value is the byte total of the
				// most recent finished second.
				if ( 1 != Status) return 0;
				return Form1.getIntValue(daten[felder.speed].ToString());

			}
			set
			{
				daten[felder.speed] = value;
			}
		}

		public long holeLokaleDateiGroesse()
		{
			long retval = 0;
			
			try {
				// A missing or unreadable file yields size 0 and Status 4.
				if ( File.Exists(Dateiname) ) {
					FileInfo fi = new FileInfo(Dateiname);
					retval = fi.Length;
				} else {
					Status = 4;
				}
			}
			catch { 
				Status = 4;
			}


			return retval;
		}

		public void loescheDateiVomServer()
		{
			// Deletion runs only for Uploadart 0 entries with a stored link, using a GET whose
			// body is read and discarded.
			if ( 0 != Uploadart)
				return;

			if (Dellink == "" )
				return;

			try
			{
				HttpWebRequest myHttpWebRequest = (HttpWebRequest)WebRequest.Create(Dellink);
				myHttpWebRequest = Form1.AddProxyInfoToRequest(myHttpWebRequest);

				myHttpWebRequest.Timeout = 4000;
				WebResponse myWebResponse = myHttpWebRequest.GetResponse();
				StreamReader myStreamReader = new StreamReader(myWebResponse.GetResponseStream());
				myStreamReader.ReadToEnd();

				myStreamReader.Close();
			}
			catch (Exception e) {
				// Errors are shown in a message box on the calling thread instead of being
				// returned.
				MessageBox.Show(e.Message);
			}
		}
	}
}
