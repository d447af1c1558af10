/*
 * Keeps one download's state as entries in a Hashtable keyed by the private enum felder, and runs
 * the transfer on a thread of its own. starteDownloadMitCheck checks the entry's status and the
 * queue's limit on active downloads, then calls starteDownload. starteDownload refreshes the link
 * data and starts a thread that runs initDownload. initDownload builds the HTTP request, adds
 * Basic credentials from an active account and a Range header for resume, begins the asynchronous
 * response and blocks on allDone. RespCallback decides between file and text, opens the target
 * file and starts ReadCallBack, which chains 512-byte reads, applies the speed limit and closes
 * everything through stopDownload.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace CalreVo
{
    /// <summary>
    /// Accessors read and write entries of this table under felder keys; most getters return a
    /// default when the key is absent, e.g. getAktiv gives false, getAufservervorhanden true and
    /// FileStatus -1.
    /// </summary>
    public class DownloadQueueEintrag : Hashtable
    {
        #region eigenes
        /// <summary>
        /// Byte count each asynchronous read asks for; it matches the 512-byte BufferRead that
        /// RequestState allocates, and BeginRead rejects a count larger than the buffer.
        /// </summary>
        const int BUFFER_SIZE = 512;
        /// <summary>
        /// Used once, in initDownload, as the wait on the response handle; if no response arrives
        /// in that time, TimeoutCallback aborts the request.
        /// </summary>
        const int DefaultTimeout = 240000;   // 4 Mins = 4 * 60 * 1000ms

        /// <summary>
        /// Owning queue, which supplies the active count and limit, the network fault flag, the
        /// speed limit, error reporting and view refreshes.
        /// </summary>
        private DownloadQueue meineQueue;
        /// <summary>
        /// Last error text for this entry; it is set when the file is not on the server, or to
        /// "401" after an authorization failure.
        /// </summary>
        public string fehlermeldung = "";
        /// <summary>
        /// Thread running initDownload; while it is alive, starteDownload will not start a second
        /// transfer for the same entry.
        /// </summary>
        private System.Threading.Thread meinThread;
        public DataGridViewRow meineViewReihe = null;



        public long lastpaint = 0;
        public float alterspeed = 0;
        /// <summary>
        /// Maps a whole-second tick value to the bytes read in that second; ReadCallBack keeps one
        /// entry and clears the table when a new second starts.
        /// </summary>
        private Hashtable speedprosekunde = new Hashtable();
        /// <summary>
        /// Reset before each new thread starts; initDownload blocks on it until a callback sets it.
        /// </summary>
        public System.Threading.ManualResetEvent allDone = new System.Threading.ManualResetEvent(false);
        /// <summary>
        /// While set, getStatus reports FILE ERROR; it is set when the target file cannot be opened
        /// or response handling fails, and cleared by initDownload and stopDownload.
        /// </summary>
        private bool ErrorFile = false;
        /// <summary>
        /// When true, starteDownload does not retry an entry whose text response stored a positive
        /// error code.
        /// </summary>
        public bool isVelsaRiaDownload = true;

        // 0 = 0%, 1 = 10%, ...
        public int ProzentWertTemp = -1;

        /// <summary>
        /// Binds the entry to its queue; no keys exist yet, so the getters return their defaults
        /// until setters run.
        /// </summary>
        public DownloadQueueEintrag(DownloadQueue d)
        {
            meineQueue = d;
        }


        /// <returns>true = started</returns>
        public bool starteDownloadMitCheck()
        {
            // Blockers are checked in turn: paused, done, already running, then FileStatus.
            if (getUserstop()) return false;
            // An entry whose last response was text is not blocked by getFertig alone.
            if (getFertig() && !isHTML()) return false;
            if (getAktiv() && meinThread != null && meinThread.IsAlive) return false;
            // FileStatus is also -1 when none was stored, so such an entry never starts here.
            if (FileStatus < 0) return false;
            if (FileStatus == 0) return false;
            // Status 1 entries need account data, so they wait while the form reports it missing.
            if (FileStatus == 1 && meineQueue.form.fehlenUserDaten) return false;

            // Only the number of active entries limits starting; e.g. with MaxDownloads 3 and 3
            // active, false is returned and the entry keeps waiting.
            int akt = meineQueue.getAktiveAnzahl();
            if (akt < meineQueue.MaxDownloads)
            {
                starteDownload();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Performs no check of the queue limit; callers that must respect MaxDownloads go through
        /// starteDownloadMitCheck.
        /// </summary>
        public void starteDownload()
        {

            if (isVelsaRiaDownload && isHTML() && (int)this[felder.htmlerrorcode] > 0) return;   // HTML download auf Error

            // Nothing starts during a network fault; initDownload and both callbacks check the
            // same flag.
            if (meineQueue.getNetzwerkFehler()) return;

            if (getUserstop()) return;


            // Hotfix für Datei 400 bei Documentup ?
            string link = getURL();
            // Refreshes this entry from the queue's link check; the values are applied only when
            // the result holds exactly one key, and that key is this link.
            Hashtable newitems = DownloadQueue.pruefeLink(link);
            if (newitems.Count == 1)
            {
                if (newitems.ContainsKey(link))
                {
                    string[] werte = (string[])newitems[link];
                    meineQueue.setzeEintragWerte(this, werte);
                }
            }

           
            // setzeEintragWerte may have changed FileStatus, so the status gates run again here.
            if (FileStatus == 0) return;
            if (FileStatus == 1 && meineQueue.form.fehlenUserDaten) return;
            // A file marked absent on the server, or one without a direct URL, is paused with a
            // message so the queue stops picking it up.
            if (!getAufservervorhanden() || getDirektURL() == "")
            {
                setAktiv(false);
                setUserstop(true);
                fehlermeldung = Properties.Resources.Datei + " " + getDateiname() + Properties.Resources.Datei2;
                return;
            }

            // Finished entries and a running thread stop here, after the link refresh has already
            // run.
            if (getFertig()) return;
            if (meinThread != null && meinThread.IsAlive) return;
           

            // Set before the thread starts; ReadCallBack keeps reading only while this flag stays
            // true.
            setAktiv(true);
           
            try
            {
                // Any earlier thread is no longer alive at this point (checked above); errors from
                // Abort are swallowed.
                if (meinThread != null) meinThread.Abort();
            }
            catch { }
            // Cleared so getStatus stops reporting FILE ERROR for a missing local file.
            this[felder.localfilemissing] = false;
            // Reset before the new thread starts, so its WaitOne blocks until this transfer's
            // callbacks set the event again.
            allDone.Reset();
            meinThread = new System.Threading.Thread(new System.Threading.ThreadStart(initDownload));
            meinThread.Start();
        }

        /// <summary>
        /// Killt thread und wartet bis zu 1 Sek auf ergebnis
        /// </summary>
        /// <returns></returns>
        public bool killThreadAndWait()
        {
            return killThreadAndWait(1000);
        }

        public bool killThreadAndWait(int milliseconds)
        {
            killThread(milliseconds);
            // True when there is no thread or it has ended within the wait; false means it was
            // still alive afterwards.
            if (meinThread == null || !meinThread.IsAlive || meinThread.ThreadState == System.Threading.ThreadState.Aborted || meinThread.ThreadState == System.Threading.ThreadState.Stopped) return true;

            return false;
        }
        /// <summary>
        /// Killt thread und wartet bis zu 15 Sekunden auf die Beendigung
        /// </summary>
        public void killThread()
        {
            killThread(15000);
        }
        /// <summary>
        /// Killt thread und wartet milliseconds auf die Beendigung
        /// </summary>
        public void killThread(int milliseconds)
        {
            // Nothing to stop before the first start.
            if (meinThread == null)
            {
                return;
            }

            try
            {
                // Abort raises ThreadAbortException in the thread, which initDownload catches
                // silently; Join then waits up to the given time.
                meinThread.Abort();
                meinThread.Join(milliseconds);
            }
            catch { }
        }
        

        /// <summary>
        /// Runs on meinThread and stays alive for the whole transfer by blocking on allDone, while
        /// the response and read callbacks run on pool threads.
        /// </summary>
        private void initDownload()
        {
            if (meineQueue.getNetzwerkFehler())
            {
                // not started; the network watch starts the download again
                setAktiv(false);
                return;
            }

            
            Anwendungsdaten meinedaten = Anwendungsdaten.Instance;


            try
            {
                // Cleared for each attempt, so an earlier file error does not outlast a new start.
                ErrorFile = false;

                // Create a HttpWebrequest object to the desired URL. 
                System.Net.HttpWebRequest myReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(getDirektURL());

                // AddProxyInfoToRequest returns the request to use, so its result replaces myReq.
                myReq.UserAgent = "VELSARIA MANAGER " + Form1.Programmversion;
                myReq.AllowAutoRedirect = true;
                myReq = Form1.AddProxyInfoToRequest(myReq);

                // Einklinken
                string unm = "";
                string pwd = "";
                // Credentials are sent only when FileStatus is below 2; from 2 upward the request
                // has no Authorization header.
                if (FileStatus < 2)
                {
                    // Login data maps each account name to a Hashtable of that account's settings.
                    Hashtable logindaten = meinedaten.getLoginDaten();
                    bool aktiv = false;

                    // als Kunde den jeweiligen aktiven Account holen
                    foreach (DictionaryEntry p in logindaten)
                    {
                        Hashtable info = (Hashtable)p.Value ;

                        // Cleared for each account, so a skipped account leaves no values behind
                        // if the loop ends without a match.
                        unm = "";
                        pwd = "";
                        try
                        {
                            // A missing or malformed aktiv value counts as inactive.
                            aktiv = bool.Parse(info["aktiv"].ToString());
                        }
                        catch
                        {
                            aktiv = false;
                        }
                        if (!aktiv) continue;
                        if (info.ContainsKey("statustext"))
                        {
                            // Account hat eine Störung
                            if (info["statustext"].ToString() != "")
                            {
                                continue;
                            }

                        }
                        // The first active account that has no status text and has both a name and
                        // a password wins, and the loop breaks there.
                        unm = p.Key.ToString();
                        pwd = "";
                        if (info.ContainsKey("passwort"))  pwd = info["passwort"].ToString();
                        if ("" != unm && "" != pwd)
                        {
                            break;
                        }
                    }

                    // Without usable credentials the entry is paused, and killThread aborts this
                    // very thread; the ThreadAbortException handler below catches that.
                    if ("" == unm || "" == pwd)
                    {
                        setAktiv(false);
                        setUserstop(true);
                        killThread();
                        return;
                    }

                    // encode the username and password
                    String credentials = unm + ":" + pwd;

                    // add it to authorization header
                    myReq.Headers.Add ("Authorization: Basic " + System.Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(credentials))) ;
                }
                // Resume
	            

                long localfilesize = holeLokaleDateiGroesse();
                try
                {
                    // A partly written local file leads to a Range request that starts at its
                    // length, so only the rest is requested.
                    if (localfilesize > 0)
                    {
                        // E.g. a size of 1000 with 300 bytes local gives a remainder of 700, which
                        // exceeds 300, so the range is 300-999; with 600 bytes local the remainder
                        // of 400 does not, so the range is open-ended from 600.
                        long remainSize  = this.getDateigroesse() - localfilesize;
	                    if (remainSize > localfilesize && remainSize > 0)
                        {
                            myReq.AddRange(localfilesize, this.getDateigroesse() - 1);
	                    }
                        else
                        {
                            myReq.AddRange(localfilesize);
	                    }
                    }

                    // aktbytes starts at the local length, so progress and getFertig count bytes
                    // already on disk; ReadCallBack adds to it.
                    this[felder.aktbytes] = localfilesize;
                }
                catch
                {
                    // If setting up the resume fails, the local file is deleted; if that fails
                    // too, a message box is shown.
                    try
                    {
                        System.IO.File.Delete(getSpeicherPfad());
                    }
                    catch
                    {
                        MessageBox.Show(Properties.Resources.NoEntfernt);
                    }
                }
                // Create an instance of Class RequestState and assign 
                // myHttpWebRequest to its Velsaria Enty  
                RequestState myRequestState = new RequestState();
                // The request, and for account downloads the login name, travel with the state so
                // ReadCallBack can mark that account after an error page.
                myRequestState.request = myReq;
                if (FileStatus < 2)
                    myRequestState.login = unm;

                // Start the Asynchronous call for Response.
                IAsyncResult r = myReq.BeginGetResponse(new AsyncCallback(RespCallback), myRequestState);
                // Waits once on the response handle from the thread pool; if DefaultTimeout passes
                // first, TimeoutCallback aborts the request, and EndGetResponse in RespCallback
                // then throws a WebException.
                ThreadPool.RegisterWaitForSingleObject(r.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), myReq, DefaultTimeout, true);

                
                // Wait until the ManualResetEvent is set so that the application 
                // does not exit until after the callback is called.
                
                try
                {    
                    // After the callbacks release the thread, the view is refreshed, and if the
                    // autonextstart setting is on, the queue starts its next download.
                    allDone.WaitOne();
                    meineQueue.aktualisiereView(this, true);
                    if (meinedaten.getEinstellungenAsBool("autonextstart")) meineQueue.starteDownload();
                }
                catch { }
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch
            {
                // Any other failure while building or sending the request is treated as a network
                // fault.
                erkanntNetzwerkFehler();
            }
        }



        public long holeLokaleDateiGroesse()
        {
            // Current size of the target file; initDownload uses it as the resume offset.
            return Form1.holeDateiGroesse(this.getSpeicherPfad());
        }

        /// <summary>
        /// Keeps only the part after the last slash or backslash, so the stored name has no folder
        /// part; it returns empty for names of only dots and spaces or names containing a colon,
        /// e.g. "..\a.rar" gives "a.rar" and "c:x" gives "".
        /// </summary>
        private static string nurDateiname(string name)
        {
            name = name.Substring(name.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            if (name.Trim('.', ' ') == "" || name.Contains(":")) return "";
            return name;
        }

        // Abort the request if the timer fires.
        private void TimeoutCallback(object state, bool timedOut)
        {
            // timedOut is false when the response came in time, and then nothing is done.
            if (timedOut)
            {
                System.Net.HttpWebRequest request = state as System.Net.HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// Runs on a pool thread when the response arrives or the request fails; it classifies the
        /// response, prepares the target file and starts the first read, after which ReadCallBack
        /// takes over.
        /// </summary>
        private void RespCallback(IAsyncResult asynchronousResult)
        {

            

            if (meineQueue.getNetzwerkFehler())
            {
                // stopped here; the network watch starts the download again
                stopDownload((RequestState)asynchronousResult.AsyncState);
                allDone.Set();
                return;
            }
            // State of request is asynchronous.

            try
            {
                
                RequestState myRequestState = (RequestState)asynchronousResult.AsyncState;
                System.Net.HttpWebRequest myHttpWebRequest = myRequestState.request;
                // EndGetResponse throws WebException on timeouts, aborts and error status codes;
                // the handler below deals with it.
                myRequestState.response = (System.Net.HttpWebResponse)myHttpWebRequest.EndGetResponse(asynchronousResult);
                int status = (int)myRequestState.response.StatusCode;


                // A text content type or a status above 400 is handled as a page: its body is
                // collected as text instead of written to disk.
                if (myRequestState.response.ContentType.StartsWith("text", StringComparison.CurrentCultureIgnoreCase) || status > 400)
                {
                    myRequestState.responseIsHTML = true;
                    this[felder.ishtml] = true;
                    if (status > 400)
                    {
                        // The status is stored as the error code, and no read is started.
                        this[felder.htmlerrorcode] = status;
                        return;
                    }
                }
                else
                {
                    

                    this[felder.ishtml] = false;
                    
                    // The save folder is created on demand; if that fails, the general catch at
                    // the end pauses the entry with a file error.
                    if (!(System.IO.Directory.Exists(this.getSpeicherOrt()))) System.IO.Directory.CreateDirectory( this.getSpeicherOrt());

                    // versuchen content-disposition zu holen
                    // in der Art : attachment; filename=04_03.rar; expires=Sat, 08 Dec 2007 01:03:11 GMT
                    try
                    {
                        bool gefunden = false;

                        // Header names are compared case-insensitively by hand before the value is
                        // read.
                        foreach (string header in myRequestState.response.Headers.AllKeys)
                        {
                            if (header.ToLower() == "content-disposition") gefunden = true;
                        }

                        if (gefunden)
                        {
                            string hinweis = myRequestState.response.Headers["Content-Disposition"].ToString();
                            // Takes the text after the first '=', up to the next ';', without
                            // quotes, then drops any folder part; e.g. attachment;
                            // filename="04_03.rar"; expires=... gives 04_03.rar.
                            hinweis = nurDateiname(hinweis.Substring(hinweis.IndexOf("=") + 1).Split(';')[0].Trim().Trim('"'));

                            if (this.getDateiname() != hinweis && hinweis != "")
                            {

                                // When the server names the file differently, an existing partial
                                // file is moved to the new name so the resume data is kept.
                                string oldname = this.getSpeicherPfad();
                                this.setDateiname(hinweis);
                                if (System.IO.File.Exists(oldname))
                                {
                                    System.IO.File.Move(oldname, this.getSpeicherPfad());
                                }
                            }
                        }
                        else
                        {
                            // Without the header, a stored name ending in .html loses that
                            // extension, e.g. a.rar.html becomes a.rar.
                            string hinweis = this.getDateiname();
                            if (System.IO.Path.GetExtension(hinweis).ToLower() == ".html")
                            {
                                hinweis = System.IO.Path.GetFileNameWithoutExtension(hinweis);
                                this.setDateiname(hinweis);
                            }
                        }
                    }
                    catch { }
                   
                    // Datei als append oder create öffnen
                    try
                    {
                        System.IO.FileStream fs;
                        // A known file size opens the file for append; otherwise the file is
                        // created or truncated.
                        if (this.getDateigroesse() > 0)
                        {
                            fs = new System.IO.FileStream(getSpeicherPfad(), System.IO.FileMode.Append);
                        }
                        else
                        {
                            fs = new System.IO.FileStream(getSpeicherPfad(), System.IO.FileMode.Create);
                        }
                        myRequestState.fileStream = fs;
                        // Writes go through a BufferedStream; stopDownload flushes and closes it
                        // before closing the file stream.
                        myRequestState.bufferStream = new System.IO.BufferedStream(fs);
                    }
                    catch (NotSupportedException )
                    {
                        // NotSupportedException comes from paths the file system rejects, such as
                        // a name with a colon in the middle.
                        ErrorFile = true;
                        meineQueue.meldeFehler(this, "Problem : Filename error");
   
                    }
                    catch (Exception e)
                    {
                        meineQueue.meldeFehler(this, "Problem : " + e.Message);
                    }
                }

                
                Stream responseStream = myRequestState.response.GetResponseStream();
                myRequestState.streamResponse = responseStream;
                // The size is read from the headers for every file response, but for a page only
                // when no size is known yet.
                if (getDateigroesse() < 1 || !myRequestState.responseIsHTML)
                {
                    // Größze
                    long size = 0;
                    try
                    {
                        bool gefunden = false;
                        foreach (string header in myRequestState.response.Headers.AllKeys)
                        {
                            if (header.ToLower() == "content-range") gefunden = true;
                        }
                        
                        if (gefunden)
                        {
                            string length = myRequestState.response.Headers[System.Net.HttpResponseHeader.ContentRange].ToString();
                            // Content-Range holds the full size after the last '/', e.g. bytes
                            // 300-999/1000 gives 1000.
                            size = long.Parse(length.Substring(length.LastIndexOf("/") + 1));
                        }
                        else
                        {
                            foreach (string header in myRequestState.response.Headers.AllKeys)
                            {
                                if (header.ToLower() == "content-length") gefunden = true;
                            }
                            
                            if (gefunden)
                            {
                                string length = myRequestState.response.Headers[System.Net.HttpResponseHeader.ContentLength].ToString();
                                // Content-Length has no '/', so LastIndexOf gives -1 and the whole
                                // value is parsed, e.g. 700 gives 700.
                                size = long.Parse(length.Substring(length.LastIndexOf("/") + 1));
                            }
                        }
                    }
                    catch
                    {
                        // If parsing fails, the response's ContentLength is used instead; it is -1
                        // when unknown.
                        size = myRequestState.response.ContentLength;
                    }

                    this[felder.dateigroesse] = size;

                }

                try
                {
                    // Starts the read chain; each ReadCallBack issues the next BeginRead of up to
                    // BUFFER_SIZE bytes.
                    responseStream.BeginRead(myRequestState.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), myRequestState);
                }
                catch
                {
                    stopDownload(myRequestState);
                    allDone.Set();
                }
            }
            catch (System.Net.WebException e)
            {
                Console.WriteLine("\nRespCallback Exception raised!");

                Console.WriteLine("\nMessage:{0}", e.Message);

                Console.WriteLine("\nStatus:{0}", e.Status);               

                // A 401 protocol error is reported to the queue under that code; other web errors
                // only release the waiting thread.
                if (e.Status == System.Net.WebExceptionStatus.ProtocolError && e.Message.Contains("401"))
                {
                    fehlermeldung = "401";
                    meineQueue.meldeFehler(this, fehlermeldung);
                }
                
                allDone.Set();
            }
            catch
            {
                // e.g. the save folder can't be created: the download stops with a file error and is not started again
                stopDownload((RequestState)asynchronousResult.AsyncState);
                // Set after stopDownload, because stopDownload clears ErrorFile.
                ErrorFile = true;
                setUserstop(true);
                allDone.Set();
            }
        }

        /// <summary>
        /// Handles one finished read and schedules the next, so the transfer is a chain of these
        /// callbacks; a read of 0 bytes marks the end of the body.
        /// </summary>
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            if (meineQueue.getNetzwerkFehler())
            {
                // stopped here; the network watch starts the download again
                stopDownload((RequestState)asyncResult.AsyncState);
                allDone.Set();
                return;
            }

            // The view is refreshed on every chunk of up to 512 bytes.
            meineQueue.aktualisiereView(this);

            RequestState myRequestState = (RequestState)asyncResult.AsyncState;
            try
            {
                Stream responseStream = myRequestState.streamResponse;
                int read = responseStream.EndRead(asyncResult);
                if (read > 0)
                {

                    if (myRequestState.responseIsHTML)
                    {
                        // A page body is decoded as ASCII and kept in memory; aktbytes counts only
                        // bytes written to the file.
                        myRequestState.requestData.Append(Encoding.ASCII.GetString(myRequestState.BufferRead, 0, read));
                    }
                    else
                    {
                        myRequestState.bufferStream.Write(myRequestState.BufferRead, 0, read);
                        this[felder.aktbytes] = read + (long)this[felder.aktbytes];
                    }

                    // Bandbreitenmessung
                    bool weiterlesen = false;

                    // Bytes are grouped by whole seconds of TickCount; when a new second starts,
                    // the previous second's total becomes the shown speed, e.g. 40 reads of 512
                    // bytes show as 20480.
                    int zeit = Environment.TickCount / 1000;
                    if (speedprosekunde.ContainsKey(zeit))
                    {
                        speedprosekunde[zeit] =  (int)speedprosekunde[zeit] + read;
                    }
                    else
                    {
                        try
                        {
                            int maxspeed = 0;
                            if (speedprosekunde.Count > 0)
                            {
                                foreach (DictionaryEntry p in speedprosekunde) maxspeed = (int)p.Value;
                                this[felder.speed] = maxspeed;

                            }
                        }
                        catch
                        {
                            this[felder.speed] = read;
                        }
                        speedprosekunde.Clear();
                        speedprosekunde[zeit] = read;
                    }

                    // A negative limit means unlimited; a positive limit is compared with the
                    // bytes counted this second; 0 holds the transfer.
                    long maxkb = meineQueue.holeMaxSpeed();

                    if (maxkb < 0)
                    {
                        weiterlesen = true;
                    }
                    else if (maxkb > 0)
                    {
                        int istbytes = Form1.getIntValue(speedprosekunde[zeit].ToString());
                        // E.g. with a limit of 10240 and 10240 bytes already read this second,
                        // weiterlesen stays false and the read waits a second below.
                        if (istbytes < maxkb) weiterlesen = true;
                    }
                    else
                    {
                        this[felder.speed] = 0;

                        // A limit of 0 holds the read here, polling every 500 ms, until the limit
                        // changes or the entry is paused or deactivated.
                        while (!weiterlesen && !this.getUserstop() && this.getAktiv())
                        {
                            meineQueue.aktualisiereView(this);
                            System.Threading.Thread.Sleep(500);
                            if (meineQueue.holeMaxSpeed() != 0) weiterlesen = true;
                        }
                    }

                    meineQueue.aktualisiereView(this);
                    if (!weiterlesen) System.Threading.Thread.Sleep(1000);

                    // The next read is issued only while the entry is active and not paused;
                    // otherwise the streams are closed and the partial file stays for a resume.
                    if (!this.getUserstop() && this.getAktiv())
                    {
                        // weiterlesen
                        try
                        {
                            responseStream.BeginRead(myRequestState.BufferRead, 0, BUFFER_SIZE, new AsyncCallback(ReadCallBack), myRequestState);
                        }
                        catch
                        {
                            stopDownload(myRequestState);
                            allDone.Set();
                        }
                        return;
                    }
                    stopDownload(myRequestState);
                }
                else
                {
                    // At the end of a page, the queue derives an error code from its text, and
                    // both are stored for getStatus and getHTMLText.
                    if (myRequestState.responseIsHTML)
                    {
                        string neueUrl = "";


                        this[felder.htmlerrorcode] = meineQueue.getHtmlErrorCode(myRequestState.requestData.ToString());

                        this[felder.htmltext] = myRequestState.requestData.ToString();


                        
                        if (neueUrl != "")
                        {
                            // erstmal die url setze
                            setURL(neueUrl);
                            // Direkt download starten
                            starteDownload();
                        }
                        else
                        {
                            stopDownload(myRequestState); // download ist nun zu sende
                            string errorcode = "";
                            // For codes 1, 2, 7, 8 and 9, the status text is stored on the account
                            // that was used; initDownload skips accounts whose statustext is not
                            // empty.
                            switch (Form1.getIntValue(this[felder.htmlerrorcode].ToString()))
                            {
                                case 1: errorcode = getHTMLErrorCode();
                                    break;
                                case 2: errorcode = getHTMLErrorCode();
                                    break;
                                case 7: errorcode = getHTMLErrorCode();
                                    break;
                                case 8: errorcode = getHTMLErrorCode();
                                    break;
                                case 9: errorcode = getHTMLErrorCode();
                                    break;
                            }

                            if ("" != errorcode)
                            {
                                // account markieren als unbenutzbar
                                if (FileStatus < 2)
                                {
                                    Anwendungsdaten meinedaten = Anwendungsdaten.Instance;
                                    meinedaten.setStatusZuAccount(myRequestState.login, errorcode);
                                }
                            }
                        }
                    }
                    else
                    {
                        // Download ist nun tatsächlich zu ende, da nichts mehr reinkommt
                        stopDownload(myRequestState); // download ist nun zu sende
                        Anwendungsdaten meinedaten = Anwendungsdaten.Instance;
                            // The sound plays only when getFertig holds, i.e. aktbytes has reached
                            // the file size.
                            if (getFertig() && meinedaten.getEinstellungenAsBool("spielesoundfinisheddownload"))
                        {
                            System.Media.SystemSounds.Beep.Play();
                        }
                    }
                }
            }
            catch (System.Net.WebException )
            {
                // Network error
                stopDownload(myRequestState);
                erkanntNetzwerkFehler();
            }
            catch
            {
                stopDownload(myRequestState); // download ist nun zu sende
            }
            // Reached on each path that did not return above, which releases initDownload.
            allDone.Set();
        }


        public void setIsHTML(bool wert)
        {
            this[felder.ishtml] = wert;
        }

        public void setHTMLErrorCode(int wert)
        {
            this[felder.htmlerrorcode] = wert;
        }
        /// <summary>
        /// stops the download progress
        /// soll vor dem Ende des Threads aufgerufen werden, wenn man von außenstehend stopt
        /// </summary>
        public void stopDownload()
        {
            // Only clears aktiv; ReadCallBack sees this at its next chunk and closes the streams
            // itself.
            setAktiv(false);
        }


        /// <summary>
        /// stops the download progress
        /// </summary>
        private void stopDownload(RequestState myRequestState)
        {
            // Closes in order: flushes the buffer into the file, then closes the file, the
            // response and its stream; an exception ends the closing early, but the view is still
            // refreshed.
            try
            {
                setAktiv(false);
                // Clears ErrorFile, so a caller that wants FILE ERROR sets it afterwards.
                ErrorFile = false;
                if (myRequestState.bufferStream != null)
                {
                    myRequestState.bufferStream.Flush();
                    myRequestState.bufferStream.Close();
                }

                if (myRequestState.fileStream != null) myRequestState.fileStream.Close();
                if (myRequestState.response != null) myRequestState.response.Close();
                myRequestState.streamResponse.Close();
            }
            catch { }
            meineQueue.aktualisiereView(this);
        }

        private void erkanntNetzwerkFehler()
        {
            // Raises the fault through Form1 rather than on this entry, then refreshes the row.
            Form1.setNetzwerkFehler(true);
            meineQueue.aktualisiereView(this);
        }
        #endregion

        public string getHTMLText()
        {
            if (ContainsKey(felder.htmltext)) return this[felder.htmltext].ToString();
            return "";
        }

        public void setAufservervorhanden(bool wert)
        {
            this[felder.aufservervorhanden] = wert;
        }

        public bool getAufservervorhanden()
        {
            // An absent key means available, so entries that were never checked count as being on
            // the server.
            if (ContainsKey(felder.aufservervorhanden)) return (bool)this[felder.aufservervorhanden];
            return true;
        }

        public void rebuildURL()
        {
            // Rebuilds url from the file number and the current file name; without a file number,
            // url stays as it is.
            if (!ContainsKey(felder.dateinummer)) return;
            string neueUrl = "http://velsaria.com/files/" + this[felder.dateinummer];
            neueUrl = neueUrl + "/" + getDateiname();
            this[felder.url] = neueUrl;
        }

        public void setDateinummer(string wert)
        {
            this[felder.dateinummer] = wert;
        }

        public string getDateinummer()
        {
            return this[felder.dateinummer].ToString();
        }

        public void setURL(string text)
        {
            while (text.EndsWith("/")) text = text.Substring(0, text.Length - 1);

            this[felder.url] = text;
            // The Uri supplies the host and scheme for the check below.
            Uri adresse = new Uri(text);
            // A name is derived only when none is set: the last path segment without its query,
            // cleaned by Form1.cleanDateiname, e.g. .../x/a.rar?t=1 gives a.rar.
            if (getDateiname() == "")
            {
                string name = System.IO.Path.GetFileName(text);
                if (name.Length < 1) return;
                if (name.IndexOf("?") > 0) name = name.Substring(0, name.IndexOf("?"));
                if (name.Substring(0, 1) == "/") name = name.Substring(1);
                name = Form1.cleanDateiname(name);
                if (name != "") setDateiname(name);
            }
            // Any new URL resets the byte count to 0.
            this[felder.aktbytes] = 0;

            // fremde Hoster direkt laden
            if (!adresse.Host.StartsWith("velsaria", StringComparison.CurrentCultureIgnoreCase))
            {
                this[felder.direkturl] = text;
                this[felder.url] = adresse.Scheme + "://" + text.Substring(text.IndexOf(".") + 1);
            }
        }

        public string getURL()
        {
            if (ContainsKey(felder.url)) return this[felder.url].ToString();
            return "";
        }

        public void setDirektURL(string url)
        {
            this[felder.direkturl] = url;
        }

        public string getDirektURL()
        {
            if (ContainsKey(felder.direkturl)) return this[felder.direkturl].ToString();
            return "";
        }

        public void setAktuelleBytes(long wert)
        {
            this[felder.aktbytes] = wert;
            getFertig();
        }

        public long getAktuelleBytes()
        {
            // ToString then Parse accepts both boxed int and boxed long; setURL stores an int 0.
            if (ContainsKey(felder.aktbytes)) return long.Parse(this[felder.aktbytes].ToString());
            return 0;
        }

        public long getDateigroesse()
        {
            if (ContainsKey(felder.dateigroesse)) return long.Parse(this[felder.dateigroesse].ToString());
            return 0;
        }

        public void setDateigroesse(long wert)
        {
            this[felder.dateigroesse] = wert;
        }

        public bool getFertig()
        {
            // Done means aktbytes has reached a positive file size; with a size of 0 an entry is
            // never done, while e.g. 1000 of 1000 is.
            if (long.Parse(this[felder.aktbytes].ToString()) >= getDateigroesse() && getDateigroesse() > 0) return true;
            return false;
        }

        public void setSpeicherOrt(string text)
        {
            // An empty folder falls back to the defaultspeicherort setting.
            if (text == "")
            {
                Anwendungsdaten meinedaten = Anwendungsdaten.Instance;
                text = meinedaten.getEinstellungen("defaultspeicherort");
            }
            this[felder.speicherort] = text;
        }

        public string getSpeicherOrt()
        {
            if (ContainsKey(felder.speicherort)) return this[felder.speicherort].ToString();
            return "";
        }

        public void setDateiname(string text)
        {
            this[felder.dateiname] = text;
        }

        public string getDateiname()
        {
            if (ContainsKey(felder.dateiname)) return this[felder.dateiname].ToString();
            return "";
        }

        public string getSpeicherPfad()
        {
            // Encoded spaces in the stored name become real spaces in the local path, e.g.
            // my%20file.rar becomes my file.rar.
            return System.IO.Path.Combine(getSpeicherOrt(), getDateiname().Replace("%20", " "));
        }

        public void setAktiv(bool wert)
        {
            this[felder.aktiv] = wert;
        }

        public bool getAktiv()
        {
            if (ContainsKey(felder.aktiv)) return (bool)this[felder.aktiv];
            return false;
        }

        public int getSpeed()
        {
            if (ContainsKey(felder.speed)) return int.Parse(this[felder.speed].ToString());
            return 0;
        }

        public void setNotiz(string text)
        {
            this[felder.notiz] = text;
        }

        public string getNotiz()
        {
            if (ContainsKey(felder.notiz)) return this[felder.notiz].ToString();
            return "";
        }

        /// <summary>
        /// Integer percent, e.g. 333 of 1000 bytes gives 33; an unknown size gives 0, and values
        /// above 100 are capped.
        /// </summary>
        public int getProgress()
        {
            long groesse = getDateigroesse();
            if (groesse < 1) return 0;

            long bytes = long.Parse(this[felder.aktbytes].ToString());
            long prozent = bytes * 100 / groesse;
            if (prozent > 100) prozent = 100;
            return (int)prozent;
        }

        public bool isHTML()
        {
            if (ContainsKey(felder.ishtml)) return (bool)this[felder.ishtml];
            return false;
        }

        public bool isLocalFileMissing()
        {
            if (ContainsKey(felder.localfilemissing)) return (bool)this[felder.localfilemissing];
            return false;
        }

        private string getHTMLErrorCode()
        {
            if (ContainsKey(felder.htmlerrorcode))
            {
                int code = (int)this[felder.htmlerrorcode];
                // Code 4 also marks the file as absent from the server, as a side effect of
                // reading the text.
                if (code == 4) setAufservervorhanden(false);
                return meineQueue.getHtmlErrorCodeText(code);
            }
            return "";
        }

        /// <summary>
        /// The first matching state wins in this order; e.g. a paused entry during a network fault
        /// shows NETWORK FAILURE, not PAUSE.
        /// </summary>
        public string getStatus()
        {
            if (isLocalFileMissing()) return "FILE ERROR";
            if (isHTML()) return getHTMLErrorCode();
            if (getFertig() && getProgress() >= 100) return "DONE";
            if (ErrorFile) return "FILE ERROR";
            if (meineQueue.getNetzwerkFehler()) return "NETWORK FAILURE";
            if (FileStatus < 0 || !getAufservervorhanden()) return "NOT AVAILABLE";
            if (FileStatus == 0) return "SERVER PROBLEM";
            if (FileStatus == 1 && meineQueue.form.fehlenUserDaten) return "ACCOUNT MISSING";
            if (getUserstop()) return "PAUSE";
            if (getAktiv()) return "ACTIVE";
            return "WAITING";
        }

        public void setServername(string wert)
        {
            this[felder.servername] = wert;
        }

        public string getServername()
        {
            if (ContainsKey(felder.servername)) return this[felder.servername].ToString();
            return "";
        }

        public int FileStatus
        {
            get
            {
                // The value is read through Form1.getIntValue; -1 when absent, which
                // starteDownloadMitCheck treats as not startable and getStatus as NOT AVAILABLE.
                if (ContainsKey(felder.filestatus)) return Form1.getIntValue(this[felder.filestatus].ToString());
                return -1;
            }
            set
            {
                this[felder.filestatus] = value;
            }
        }

        public void setUserstop(bool wert)
        {
            this[felder.userstop] = wert;
        }

        public bool getUserstop()
        {
            if (ContainsKey(felder.userstop)) return (bool)this[felder.userstop];
            return false;
        }

        public bool HasSplit
        {
            get
            {
                if (ContainsKey(felder.hassplit)) return (bool)this[felder.hassplit];
                return false;
            }
            set
            {
                this[felder.hassplit] = value;
            }
        }

        public string SplitParent
        {
            get
            {
                if (ContainsKey(felder.splitparent)) return this[felder.splitparent].ToString();
                return "";
            }
            set
            {
                this[felder.splitparent] = value;
            }
        }

        /// <summary>
        /// Keys of the underlying Hashtable; each accessor above reads or writes one of them.
        /// </summary>
        private enum felder
        {
            splitparent,
            hassplit,
            filestatus,
            accountmissing,
            url,
            direkturl,
            servername,
            aufservervorhanden,
            speicherort,
            dateinummer,
            dateiname,
            aktiv,
            userstop,
            dateigroesse,
            aktbytes,
            listviewitem,
            ishtml,
            htmltext,
            htmlerrorcode,
            speed,
            localfilemissing,
            notiz
        }
    }
}
