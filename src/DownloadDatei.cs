/*
 * Downloads one URL into a file on disk, continuing after bytes already saved and optionally
 * limited to a byte range, and reports the result through Status. holeDatei picks stored
 * credentials when Free is set, adds a Range header, starts an asynchronous response request and
 * then blocks on allDone. RespCallback opens the response and either gathers a text reply in the
 * request state or opens the target file; ReadCallBack then chains reads until the stream ends or
 * fails. beenden closes the streams and sets allDone, which releases holeDatei. A thread-pool wait
 * aborts the request if no response arrives within DefaultTimeout.
 */
using Microsoft.VisualBasic;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web;
using System.Net.NetworkInformation;

namespace CalreVo
{
    class DownloadDatei
    {
        /// <summary>
        /// Milliseconds, four minutes, the response may take before TimeoutCallback aborts the
        /// request; it covers only the wait for the response, not the later reads.
        /// </summary>
        private const int DefaultTimeout = 240000;
        /// <summary>
        /// Result codes read through Status; each step may overwrite the value, so the last write
        /// wins.
        /// </summary>
        public enum StatusCode
        {
            OK = 0,
            LoginDatenFehlen = 1,
            DateiNichtLoeschbar = 2,
            NetzwerkFehler = 3,
            istHTML = 4,
            FileError = 5,
        };

        /// <summary>
        /// pfad is the full target path on disk, dateiname only its file name part.
        /// </summary>
        private string dateiname, pfad, url;
        /// <summary>
        /// Expected server file name: dateiname with a trailing .html removed, e.g. "a.zip.html"
        /// gives "a.zip", while "a.zip" stays unchanged.
        /// </summary>
        private string SollDateinameVomServer;
        /// <summary>
        /// Starts as the size of the file already at pfad and grows by each chunk read; a value
        /// above zero makes RespCallback append instead of create.
        /// </summary>
        private long empfangeneBytes = 0;
        /// <summary>
        /// Byte range of the remote resource; HTTPRangeEnde is exclusive, as the AddRange call
        /// shows.
        /// </summary>
        private long HTTPRangeStart = 0;
        private long HTTPRangeEnde = 0;
        /// <summary>
        /// When true, holeDatei sends Basic credentials taken from the first usable stored login.
        /// </summary>
        private bool free = false;
        private StatusCode status = StatusCode.OK;
        private Anwendungsdaten anwendungsdaten = Anwendungsdaten.Instance;
        /// <summary>
        /// Set by beenden; holeDatei blocks on it until the transfer ends. Nothing in this class
        /// resets it.
        /// </summary>
        public ManualResetEvent allDone = new ManualResetEvent(false);
        /// <summary>
        /// Set by meldeNetzwerkFehler or through the property; nothing here clears it.
        /// </summary>
        private bool netzwerkfehler = false;

        /// <summary>
        /// start and ende bound the requested range, ende exclusive; a pfad ending in .html, in any
        /// letter case, yields a server file name without that extension.
        /// </summary>
        public DownloadDatei(string pfad, string url, long start, long ende)
        {
            this.HTTPRangeEnde = ende;
            this.HTTPRangeStart = start;
            this.dateiname = Path.GetFileName(pfad);
            if (Path.GetExtension(this.dateiname).ToLower() == ".html")
            {
                this.SollDateinameVomServer = Path.GetFileNameWithoutExtension(this.dateiname);
            }
            else
            {
                this.SollDateinameVomServer = this.dateiname;
            }
            this.pfad = pfad;
            this.url = url;
        }

        public bool Netzwerkfehler
        {
            get { return netzwerkfehler; }
            set { netzwerkfehler = value; }
        }

        public bool Free
        {
            get { return free; }
            set { free = value; }
        }

        /// <summary>
        /// Synchronous for the caller: it returns after beenden signals allDone, or early with
        /// LoginDatenFehlen or DateiNichtLoeschbar before any request is sent. An exception while
        /// building or starting the request sets NetzwerkFehler.
        /// </summary>
        public void holeDatei()
        {
            // Size of any partial file at pfad, used both to offset the range and to choose append
            // mode later.
            this.empfangeneBytes = Form1.holeDateiGroesse(this.pfad);
            // Create a web request object.

            try
            {
                HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(this.url);

                RequestState rs = new RequestState();

                request.UserAgent = "VELSARIA MANAGER " + Form1.Programmversion;

                request.AllowAutoRedirect = true;

                request = Form1.AddProxyInfoToRequest(request);

                string login = "";
                string passwort = "";

                if (this.Free)
                {
                    // Walks the stored logins in hashtable order, skipping entries whose aktiv
                    // value is missing, unparseable or false and entries with a non-empty
                    // statustext; the first entry with both name and password non-empty wins.
                    Hashtable loginDaten = anwendungsdaten.getLoginDaten();
                    bool aktiv = false;
                    foreach (DictionaryEntry eintrag in loginDaten)
                    {
                        Hashtable infos = (Hashtable)eintrag.Value;
                        // Reset per entry so a skipped entry leaves no credentials for the check
                        // after the loop.
                        login = "";
                        passwort = "";
                        try
                        {
                            aktiv = bool.Parse(infos["aktiv"].ToString());
                        }
                        catch
                        {
                            aktiv = false;
                        }
                        if (aktiv == false)
                        {
                            continue;
                        }
                        else
                        {
                            if (infos.ContainsKey("statustext") && infos["statustext"].ToString() != "")
                            {
                                continue;
                            }
                            else
                            {
                                login = eintrag.Key.ToString();
                                passwort = "";
                                if (infos.ContainsKey("passwort"))
                                    passwort = infos["passwort"].ToString();
                                if ("" != login && "" != passwort)
                                {
                                    break;
                                }
                            }
                        }
                    }

                    // Also reached when the table is empty or the last examined entry has no
                    // password.
                    if ("" == login || "" == passwort)
                    {
                        this.status = StatusCode.LoginDatenFehlen;
                        return;
                    }

                    string loginPasswort = login + ":" + passwort;

                    // Basic scheme: "user:pass" as ASCII bytes, Base64-encoded, e.g. "a:b" becomes
                    // "YTpi".
                    request.Headers.Add("Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(loginPasswort)));
                }

                try
                {
                    // Absolute position of the next wanted byte. Example: range 1000 to 2000 with
                    // 300 bytes on disk gives 1300, so bytes 1300 to 1999 are requested.
                    long nextbyte = this.empfangeneBytes + this.HTTPRangeStart;
                    // A range is only requested when something is already on disk or the range
                    // starts after the first byte, and the position lies before the range end.
                    if ((this.empfangeneBytes > 0 || this.HTTPRangeStart > 0) && nextbyte < this.HTTPRangeEnde)
                    {
                        // HTTPRangeEnde lies one past the last byte; AddRange takes the last byte's position.
                        request.AddRange(nextbyte, this.HTTPRangeEnde - 1);
                    }

                }
                catch
                {
                    // If adding the range throws, the partial file is deleted and the request goes
                    // on without a Range header; a failed delete ends the call with
                    // DateiNichtLoeschbar.
                    try
                    {
                        File.Delete(this.pfad);
                    }
                    catch
                    {
                        this.status = StatusCode.DateiNichtLoeschbar;
                        return;
                    }
                }

                rs.request = request;
                if (this.Free)
                    rs.login = login;

                // Start the asynchronous call for the response; the timer aborts it after DefaultTimeout.
                IAsyncResult r = request.BeginGetResponse(new AsyncCallback(RespCallback), rs);
                // executeOnlyOnce is true, so TimeoutCallback runs once: on completion with
                // timedOut false, which it ignores, or after DefaultTimeout.
                ThreadPool.RegisterWaitForSingleObject(r.AsyncWaitHandle, new WaitOrTimerCallback(TimeoutCallback), request, DefaultTimeout, true);

                // wait until the pipe is being filled
                try
                {
                    // Blocks the calling thread until beenden sets allDone from whichever callback
                    // ends the transfer.
                    this.allDone.WaitOne();
                }
                catch
                {
                }
            }
            catch
            {
                this.status = StatusCode.NetzwerkFehler;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread; aborting makes EndGetResponse in RespCallback throw, which
        /// records a network error and releases the waiting holeDatei.
        /// </summary>
        private void TimeoutCallback(object state, bool timedOut)
        {
            if (timedOut)
            {
                HttpWebRequest request = state as System.Net.HttpWebRequest;
                if (request != null)
                {
                    request.Abort();
                }
            }
        }

        /// <summary>
        /// A text answer is read as HTML; anything else is written to pfad, appended when bytes are on disk.
        /// </summary>
        private void RespCallback(IAsyncResult asynchronousResult)
        {
            RequestState rs = (RequestState)asynchronousResult.AsyncState;
            try
            {
                rs.response = (HttpWebResponse)rs.request.EndGetResponse(asynchronousResult);
                rs.streamResponse = rs.response.GetResponseStream();
                // Any Content-Type starting with "text", such as text/html, sets istHTML before a
                // byte is read, and its body is gathered in memory instead of written to pfad.
                if (rs.response.ContentType.StartsWith("text", StringComparison.CurrentCultureIgnoreCase))
                {
                    rs.responseIsHTML = true;
                    this.status = StatusCode.istHTML;
                }
                else
                {
                    try
                    {
                        // Append continues a partial file after the requested range start; Create
                        // truncates any existing file.
                        rs.fileStream = new FileStream(this.pfad, this.empfangeneBytes > 0 ? FileMode.Append : FileMode.Create);
                    }
                    catch
                    {
                        this.status = StatusCode.FileError;
                        beenden(rs);
                        return;
                    }
                }
                // The first read starts the chain that ReadCallBack continues.
                rs.streamResponse.BeginRead(rs.BufferRead, 0, rs.BufferRead.Length, new AsyncCallback(ReadCallBack), rs);
            }
            catch
            {
                meldeNetzwerkFehler();
                beenden(rs);
            }
        }

        /// <summary>
        /// Each completed read either stores the chunk and queues the next read or ends the
        /// transfer; a zero-byte read means end of stream and ends with the status unchanged.
        /// </summary>
        private void ReadCallBack(IAsyncResult asyncResult)
        {
            RequestState rs = (RequestState)asyncResult.AsyncState;
            int read;
            try
            {
                read = rs.streamResponse.EndRead(asyncResult);
            }
            catch
            {
                meldeNetzwerkFehler();
                beenden(rs);
                return;
            }
            if (read > 0)
            {
                try
                {
                    // ASCII maps each byte to one character, so chunk borders cannot split a
                    // character; bytes above 127 become '?'.
                    if (rs.responseIsHTML)
                        rs.requestData.Append(Encoding.ASCII.GetString(rs.BufferRead, 0, read));
                    else
                        rs.fileStream.Write(rs.BufferRead, 0, read);
                    // Counted for both file writes and text replies.
                    this.empfangeneBytes += read;
                    rs.streamResponse.BeginRead(rs.BufferRead, 0, rs.BufferRead.Length, new AsyncCallback(ReadCallBack), rs);
                    return;
                }
                catch
                {
                    // A failed write, or a next BeginRead that throws, ends the transfer as
                    // FileError.
                    this.status = StatusCode.FileError;
                }
            }
            beenden(rs);
        }

        private void meldeNetzwerkFehler()
        {
            this.status = StatusCode.NetzwerkFehler;
            this.Netzwerkfehler = true;
        }

        /// <summary>
        /// Closes the file and the response and releases holeDatei.
        /// </summary>
        private void beenden(RequestState rs)
        {
            // Close errors are swallowed so that allDone is always set; otherwise holeDatei would
            // stay blocked.
            try
            {
                if (rs.fileStream != null) rs.fileStream.Close();
                if (rs.streamResponse != null) rs.streamResponse.Close();
            }
            catch { }
            this.allDone.Set();
        }

        /// <summary>
        /// Meaningful after holeDatei returns, since the callbacks write it on other threads until
        /// then.
        /// </summary>
        public StatusCode Status
        {
            get { return this.status; }
        }
    }
}
