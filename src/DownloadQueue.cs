/*
 * Keeps the program's list of download entries and drives them. Entries come in one at a time or
 * in batches; a batch is checked against the file host's checkfiles_v1 interface first, and the
 * answers fill in file name, direct URL and status. starteDownload starts waiting entries until
 * MaxDownloads are active. View changes go out through AktualisiereViewListenerListe, and those
 * calls are throttled unless forced. The whole list can be saved to an XML file and read back, and
 * reading it runs the same batch add and check before restarting downloads.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Xml;
using System.Threading;
using CalreVo.Properties;
using System.Windows.Forms;

namespace CalreVo
{
    /// <summary>
    /// The entries live in downloadListe in insertion order, and every index-based method and the
    /// indexer address that list. URL lookups compare case-insensitively and return the first
    /// match.
    /// </summary>
    public class DownloadQueue : Queue
    {
        #region -- fields -- 

        /// <summary>
        /// Upper limit for concurrently active entries, used by starteDownload; MaxDownloads
        /// accepts only 1 to 5.
        /// </summary>
        private int maxDownloadAnzahl = 5; // max gleichzeitige Downloads

        /// <summary>
        /// Wenn der Check der Links nicht nötig ist, obwohl mehr als 10 übergeben werden, kann dieser Parameter auf TRUE
        /// gesetzt werden.
        /// </summary>
        public bool noLinkCheck = false;

        #endregion

        #region ** Eventhandler **

        /// <summary>
        /// Raised through OnAktualisiereView with the entry as source and empty EventArgs;
        /// aktualisiereView decides whether it fires at all.
        /// </summary>
        public event AktualisiereViewEventHandler AktualisiereViewListenerListe = null;

        public event AddEintragEventHandler AddEintragListenerListe = null;

        /// <summary>
        /// Unlike the other two events, meldeFehler raises this one with the message string as
        /// source, not the entry.
        /// </summary>
        public event MeldeFehlerEventHandler MeldeFehlerListenerListe = null;

        /// <summary>
        /// All three handlers share this shape, so listeners must cast source themselves.
        /// </summary>
        public delegate void AktualisiereViewEventHandler(object source, EventArgs e);
        public delegate void AddEintragEventHandler(object source, EventArgs e);
        public delegate void MeldeFehlerEventHandler(object source, EventArgs e);

        #endregion

        #region ** Fields **

        /// <summary>
        /// Holds DownloadQueueEintrag objects only; the indexer casts each element back on every
        /// access.
        /// </summary>
        private ArrayList downloadListe;
        /// <summary>
        /// Path of the XML state file; an empty value makes speicherZustandInXMLDatei skip saving.
        /// </summary>
        string dateiname;

        #endregion

        /// <summary>
        /// The path is trimmed before it is stored, so a null dateiname throws here.
        /// </summary>
        public DownloadQueue(string dateiname, Form1 form)
        {
            this.dateiname = dateiname.Trim();
            this.form = form;
            downloadListe = new ArrayList();
        }

        /// <summary>
        /// The null check skips raising the event when no listener is attached.
        /// </summary>
        protected void OnAktualisiereView(DownloadQueueEintrag eintrag)
        {
            if (AktualisiereViewListenerListe != null)
            {
                AktualisiereViewListenerListe(eintrag, new EventArgs());
            }
        }

        protected void OnAddEintrag(DownloadQueueEintrag eintrag)
        {
            if (AddEintragListenerListe != null) AddEintragListenerListe(eintrag, new EventArgs());
        }

        #region ** Properties **

        public int MaxDownloads
        {
            get
            {
                return maxDownloadAnzahl;
            }
            set
            {
                // Values outside 1 to 5 are ignored without error: setting 3 stores 3, while 0 or
                // 6 leave the old value.
                if (value > 0 && value < 6) maxDownloadAnzahl = value;
            }
        }

        /// <summary>
        /// Netzwerkfehler der Downloadqeue abfragen
        /// </summary>
        /// <returns>True bei Netzwerkfehler, sonst False</returns>
        public bool getNetzwerkFehler()
        {
            // Reads the static flag that checkLinks sets after a WebException, so it reflects the
            // last failed link check of any queue.
            return Form1.NetzwerkFehler;
        }

        #endregion

        #region -- Mainclass --

        /// <summary>
        /// Alle DownloadThread, die mit einem HTML Fehler abgestorben sind, werden neu gestartet
        /// </summary>
        public void setzeAlleHTMLErrorDownloadsZurueck()
        {
            // Null elements are skipped. An entry still flagged isHTML gets its flag and error
            // code cleared before starteDownloadMitCheck, so it does not count as failed when it
            // restarts.
            for (int x = 0; x < downloadListe.Count; x++)
            {
                DownloadQueueEintrag eintrag = (DownloadQueueEintrag)downloadListe[x];

                if (eintrag != null)
                {
                    if (eintrag.isHTML())
                    { // war vorher fehlerhaft
                        eintrag.setIsHTML(false);
                        eintrag.setHTMLErrorCode(0); // zurücksetzen und neu starten
                        eintrag.starteDownloadMitCheck();
                    }
                }
            }
            // Forced refresh of every row, since the restarted entries changed state.
            aktualisiereAlleView();
        }

        /// <summary>
        /// Stoppt alle Downloads
        /// </summary>
        public void stopAlleDownload()
        {
            // Stops entries by position in list order; Userstop and Fertig flags are not looked
            // at.
            for (int x = 0; x < downloadListe.Count; x++)
            {
                stopDownload(x);
            }
        }

        public void killAlleDownload()
        {
            for (int x = 0; x < downloadListe.Count; x++)
            {
                // Calls killThreadAndWait on each entry in turn, so the loop runs one entry at a
                // time.
                this[x].killThreadAndWait();
            }
        }

        public void stopDownload(int position)
        {
            this[position].stopDownload();
        }

        /// <summary>
        /// Gibt die Anzahl der aktiven Downloads zurück
        /// </summary>
        /// <returns>Anzahl aktive Downloadthreads</returns>
        public override int getAktiveAnzahl()
        {
            // Counts entries whose getAktiv is true at the moment of the scan; starteDownload uses
            // this count to fill free slots.
            int anzahl = 0;
            for (int x = 0; x < downloadListe.Count; x++)
            {
                if (this[x].getAktiv())
                {
                    anzahl++;
                }
            }
            return anzahl;
        }

        public DownloadQueueEintrag[] getAktiveDownloads()
        {
            // Returns a new array, so later changes to the list do not change what the caller
            // holds.
            List<DownloadQueueEintrag> eintraege = new List<DownloadQueueEintrag>();
            for (int x = 0; x < downloadListe.Count; x++)
            {
                if (this[x].getAktiv())
                {
                    eintraege.Add(this[x]);

                }

            }
            return eintraege.ToArray();
        }


        /// <summary>
        /// Neue Downloads starten, aber nur wenn noch nicht max. Downloads aktiv
        /// </summary>
        public void starteDownload()
        {

            // Locks on the queue itself so two callers cannot both see free slots and start more
            // than maxDownloadAnzahl entries. An exception in the block is caught before Exit is
            // reached.
            Monitor.Enter(this);

            try
            {
                int anzahl = getAktiveAnzahl();

                // Überprüfen, ob ein neuer Download gestartet werden kann
                if (maxDownloadAnzahl > anzahl)
                {
                    // Free slots, for example 5 allowed and 2 active gives 3 starts at most.
                    int zuStartendeDownloads = maxDownloadAnzahl - anzahl;

                    for (int x = 0; x < downloadListe.Count; x++)
                    {

                        // Only entries that are not finished, not active and not stopped by the
                        // user qualify. They are taken in list order until the slot count reaches
                        // 0, and the loop keeps scanning without starting anything more.
                        if ((!this[x].getFertig()) && (!this[x].getAktiv()) && (zuStartendeDownloads > 0) && (!this[x].getUserstop()))
                        {
                            // Download starten
                            this[x].starteDownload();

                            zuStartendeDownloads--;
                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Errors while starting are only written to the console; the lock is still
                // released below.
                Console.WriteLine(ex.Message);
            }

            Monitor.Exit(this);


        }

        /// <summary>
        /// Anzahl Elemente im DownloadthreadArray
        /// </summary>
        /// <returns>Länge des Downloadthread-Arrays</returns>
        public int getLength()
        {
            return downloadListe.Count;
        }

        public DownloadQueueEintrag this[int index]
        {
            get
            {
                // An index outside the list throws ArgumentOutOfRangeException from the ArrayList;
                // the setter is private, so callers can only read.
                return (DownloadQueueEintrag)downloadListe[index];
            }
            private set
            {
                this.downloadListe[index] = value;
            }
        }

        /// <summary>
        /// Überprüft ob der Link bereits in der Downloroadqueue ist
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public bool ContainsKey(string url)
        {
            int anzahl = getLength();
            try
            {
                // Any exception in the scan, such as an entry whose getURL returns null, is
                // swallowed and the method reports false.
                for (int x = 0; x < anzahl; x++)
                {
                    //Check ob der Eintrag schon vorhanden ist
                    if (this[x].getURL().ToLower() == url.ToLower())
                    {
                        return true;
                    }
                }

            }
            catch { }

            return false;
        }

        /// <summary>
        /// Neuen VelsaRia-Link der Queue hinzufügen
        /// </summary>
        /// <param name="url">VelsaRia-Link</param>
        public DownloadQueueEintrag addEintrag(string url, string speicherort)
        {

            int anzahl = getLength();

            try
            {
                // Same case-insensitive duplicate check as ContainsKey. If it throws, the
                // exception is swallowed and the entry is added anyway.
                for (int x = 0; x < anzahl; x++)
                {
                    //Check ob der Eintrag schon vorhanden ist
                    if (this[x].getURL().ToLower() == url.ToLower())
                    {
                        // A duplicate URL yields null and nothing is added; batch callers use this
                        // null to leave the URL out of their result.
                        return null;
                    }
                }

            }
            catch { }

            // The entry receives this queue, so it can report back through meldeFehler and
            // aktualisiereView.
            DownloadQueueEintrag newEintrag = new DownloadQueueEintrag(this);
            newEintrag.setURL(url);

            newEintrag.setSpeicherOrt(speicherort);

            this.downloadListe.Add(newEintrag);

            // AddEintrag listeners are told first, so they can attach the view row before the
            // refresh below looks at meineViewReihe.
            OnAddEintrag(newEintrag);

            // Non-forced refresh; it does nothing while the entry has no view row yet.
            aktualisiereView(newEintrag);

            return newEintrag;

        }

        /// <summary>
        /// Prüft ob es sich um einen gültige VelsaRia-Download-Link
        /// und http://velsaria(ende).de/files/123456/irgendwas.rar um
        /// http://rs(nummer).velsaria(ende).de/files/123456/irgendwas.rar.
        /// Sie gibt ein Hashtable zurück mit den Informationen
        /// Key: Dateinummer
        /// Values[0] = Status (0 = ONLINE, 1 = DELETED, 2 = NOT FOUND)
        /// Values[1] = Direkt URL
        /// Values[2] = Dateiname
        /// Values[3] = Dateinummer
        /// </summary>
        /// <param name="url">VelsaRia-Link</param>
        /// <returns>Hashtable mit den Linkinformationen</returns>
        public static System.Collections.Hashtable pruefeLink(String url)
        {

            string[] links = new string[1];
            links[0] = url;

            // Wraps the single URL so it goes through the batch check with all fertig flags false.
            return checkLinks(links);

        }

        /// <summary>
        /// Prüft ob es sich um einen gültige VelsaRia-Download-Link
        /// und http://velsaria(ende).de/files/123456/irgendwas.rar um
        /// http://rs(nummer).velsaria(ende).de/files/123456/irgendwas.rar.
        /// Sie gibt ein Hashtable zurück mit den Informationen
        /// Key: Dateinummer
        /// Values[0] = Status (0 = ONLINE, 1 = DELETED, 2 = NOT FOUND)
        /// Values[1] = Direkt URL
        /// Values[2] = Dateiname
        /// Values[3] = Dateinummer
        /// </summary>
        /// <param name="urls">VelsaRia-Links</param>
        /// <returns>Hashtable mit den Linkinformationen</returns>
        public static System.Collections.Hashtable checkLinks(string[] urls)
        {
            // A new bool array is all false, so every valid link is sent to the server.
            return checkLinks(urls, new bool[urls.Length]);
        }

        /// <summary>
        /// Fragt velsaria.com per checkfiles_v1 nach allen Links, deren fertig-Wert nicht gesetzt ist.
        /// Schlüssel ist der Link, wie er übergeben wurde; Werte wie bei pruefeLink, Status: unter 0 keine
        /// Infos, 0 nicht vorhanden, 1 nur mit Account, 2 frei. Ein Link, der kein velsaria.com-Link
        /// /files/ID/NAME ist, bekommt keinen Eintrag.
        /// </summary>
        public static System.Collections.Hashtable checkLinks(string[] urls, bool[] fertig)
        {
            Hashtable ergebnis = new Hashtable();
            Hashtable zuPruefen = new Hashtable();
            List<string> dateinummern = new List<string>();
            // Requires the path to be exactly /files/ followed by a digit-only number and one name
            // segment; for example /files/123456/a.rar gives nummer 123456 and name a.rar.
            System.Text.RegularExpressions.Regex muster = new System.Text.RegularExpressions.Regex(@"^/files/(?<nummer>\d+)/(?<name>[^/]+)$");

            for (int x = 0; x < urls.Length; x++)
            {
                // Trimmed URLs are used as result keys, which matches the trimming done by the
                // batch addEintrag before its lookup.
                string url = urls[x].Trim();
                Uri adresse;
                // Anything that is not an absolute URI, has another host or has a different path
                // shape is skipped and gets no result entry.
                if (!Uri.TryCreate(url, UriKind.Absolute, out adresse)) continue;
                string host = adresse.Host.ToLower();
                if (host != "velsaria.com" && !host.EndsWith(".velsaria.com")) continue;
                System.Text.RegularExpressions.Match m = muster.Match(adresse.AbsolutePath);
                if (!m.Success) continue;

                string nummer = m.Groups["nummer"].Value;
                // Entries already marked finished are not queried. They get status -1 with an
                // empty direct URL, and setzeEintragWerte reads -1 as no server information.
                if (fertig[x])
                {
                    ergebnis[url] = new string[] { "-1", "", m.Groups["name"].Value, nummer };
                }
                else
                {
                    // Several URLs with the same file number map to one query number, so the
                    // request lists each number once.
                    zuPruefen[url] = nummer;
                    if (!dateinummern.Contains(nummer)) dateinummern.Add(nummer);
                }
            }

            // No request is made when there is nothing left to query, for instance when every link
            // is finished or invalid.
            if (dateinummern.Count == 0) return ergebnis;

            Hashtable antworten = new Hashtable();
            try
            {
                // Sends all numbers comma-separated in one GET request, with proxy settings
                // applied from Form1.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create("http://velsaria.com/cgi-bin/rsapi.cgi?sub=checkfiles_v1&files=" + string.Join(",", dateinummern.ToArray()));
                request.UserAgent = "VELSARIA MANAGER " + Form1.Programmversion;
                request = Form1.AddProxyInfoToRequest(request);
                // Waits at most 30 seconds for the response.
                request.Timeout = 30000;
                using (StreamReader reader = new StreamReader(request.GetResponse().GetResponseStream()))
                {
                    // eine Zeile pro Datei: id,name,status,servernummer
                    string zeile;
                    while ((zeile = reader.ReadLine()) != null)
                    {
                        string[] teile = zeile.Trim().Split(',');
                        // Answers are indexed by their first field, the file number; lines with
                        // fewer than four comma-separated fields are dropped.
                        if (teile.Length >= 4) antworten[teile[0]] = teile;
                    }
                }
            }
            catch (System.Net.WebException)
            {
                // On a network failure the global error flag is set and only the finished entries
                // collected so far are returned. Only WebException is caught, so other exceptions
                // reach the caller.
                Form1.setNetzwerkFehler(true);
                return ergebnis;
            }

            foreach (DictionaryEntry eintrag in zuPruefen)
            {
                // Looks up the server line by the file number stored for this URL; numbers the
                // server did not answer leave the URL without a result.
                string[] teile = (string[])antworten[eintrag.Value];
                if (teile == null) continue;
                string direktUrl = "";
                // A direct URL is only built when the status is above 0. It uses the fourth field
                // as the server number after "rs", then the file number and name from the answer.
                if (Form1.getIntValue(teile[2]) > 0)
                    direktUrl = "http://rs" + teile[3] + ".velsaria.com/files/" + teile[0] + "/" + teile[1];
                // Result order is status, direct URL, name, number, the layout setzeEintragWerte
                // expects.
                ergebnis[eintrag.Key] = new string[] { teile[2], direktUrl, teile[1], teile[0] };
            }
            return ergebnis;
        }

        public static String checkDownloadLink(string url)
        {
            // Throws UriFormatException for a string that is not an absolute URI.
            Uri target = new Uri(url);

            // Case-insensitive prefix test on the host name only.
            if (!target.Host.StartsWith("velsaria", true, null))
            {
                // Drops everything up to the first dot in the whole URL string, so a host with a
                // leading label such as rs12 loses that label. The scheme is then put back in
                // front.
                url = target.Scheme + @"://" + url.Substring(url.IndexOf(".") + 1);
            }
            return url;
        }

        /// <summary>
        /// Neue VelsaRia-Links der Queue hinzufügen
        /// </summary>
        /// <param name="urls">VelsaRia-Links</param>
        public DownloadQueueEintrag[] addEintrag(string[] urls, string[] speicherorte, System.Collections.Hashtable gecheckteLinks)
        {
            // Set for the whole batch and cleared afterwards, so entries can tell a batch insert
            // from a single add.
            this.noLinkCheck = true;
            ArrayList addedEintraege = new ArrayList();

            DownloadQueueEintrag eintrag;


            for (int x = 0; x < urls.Length; x++)
            {
                // Lets the UI process messages every third URL during long batches.
                if (x % 3 == 0) Application.DoEvents();
                string url = urls[x].Trim();

                // speicherorte must be at least as long as urls; the storage location is matched
                // by index.
                eintrag = addEintrag(url, speicherorte[x]);
                if (eintrag != null)
                {
                    // Only newly added entries take check results. Duplicates return null and
                    // appear neither here nor in the returned array.
                    if (gecheckteLinks.ContainsKey(url))
                    {
                        string[] daten = (string[])gecheckteLinks[url];


                        setzeEintragWerte(eintrag, daten);

                    }

                    // In die Liste der hinzugefügten Eintrage kommt Eintrag, der grad eingefügt wurde
                    addedEintraege.Add(eintrag);
                }

            }

            // Reset before the refresh below, so later single adds see the flag as false again.
            this.noLinkCheck = false;

            DownloadQueueEintrag[] downloadQueueEintraege = (DownloadQueueEintrag[])addedEintraege.ToArray(typeof(DownloadQueueEintrag));


            // Selects the rows of every URL passed in, including ones that already existed.
            selektiereReihen(urls);

            // Forced refresh, so every row is redrawn even if throttled or off screen.
            aktualisiereAlleView(); // zwingend notwendig

            return downloadQueueEintraege;
        }

        public void selektiereReihen(string[] urls)
        {
            List<DownloadQueueEintrag> eintraege = new List<DownloadQueueEintrag>();
            int anzahl = getLength();

            foreach (string url in urls)
            {

                try
                {
                    // For each input URL, every case-insensitive match is collected, and an
                    // exception for one URL only ends the scan for that URL.
                    for (int x = 0; x < anzahl; x++)
                    {
                        if (this[x].getURL().ToLower() == url.ToLower())
                            eintraege.Add(this[x]);
                    }

                }
                catch { }
            }

            // Hands the collected entries to the form, which owns the grid selection.
            form.selektiereReihen(eintraege.ToArray());

        }

        public void setzeEintragWerte(DownloadQueueEintrag eintrag, string[] daten)
        {

            // daten follows the checkLinks layout: status, direct URL, name, number.
            eintrag.setDateinummer(daten[3]);

            // int.Parse throws on a status that is not a number. Negative values, such as the -1
            // given to finished entries, mark the file as not on the server.
            if (int.Parse(daten[0]) < 0)
            { // Keine Infos zur Datei zurückbekommen
                eintrag.setAufservervorhanden(false);
            }
            else if (Form1.getIntValue(daten[0]) == 0)
            {
                // Status 0 changes availability only when the server returned "-" as the name;
                // otherwise the entry keeps its old availability.
                if (daten[2] == "-")
                    eintrag.setAufservervorhanden(false);

            }
            else
            {
                // Any positive status stores the server's file name and direct URL.
                eintrag.setDateiname(daten[2]);
                eintrag.setDirektURL(daten[1]);
                eintrag.setAufservervorhanden(true);
            }
            // Rebuilt after the fields above are set; FileStatus then keeps the raw status for
            // every branch.
            eintrag.rebuildURL();
            eintrag.FileStatus = Form1.getIntValue(daten[0]);
        }

        public DownloadQueueEintrag[] addEintrag(string[] urls, string[] speicherorte, bool[] fertig)
        {
            // The fertig flags keep finished entries from being queried again; see checkLinks.
            System.Collections.Hashtable gecheckteLinks = checkLinks(urls, fertig);

            return addEintrag(urls, speicherorte, gecheckteLinks);
        }

        public DownloadQueueEintrag[] addEintrag(string[] urls, string[] speicherorte)
        {
            // Every valid link is queried here.
            System.Collections.Hashtable gecheckteLinks = checkLinks(urls);

            return addEintrag(urls, speicherorte, gecheckteLinks);
        }

        public DownloadQueueEintrag getDownloadQueueEintragByDateinummer(string dateinummer)
        {
            for (int i = 0; i < downloadListe.Count; i++)
            {
                // Exact, case-sensitive string comparison; the first matching entry wins and null
                // means none matched.
                if (this[i].getDateinummer() == dateinummer)
                    return this[i];
            }
            return null;
        }

        /// <summary>
        /// Holt alle fertigen Downloads
        /// </summary>
        /// <returns></returns>
        public DownloadQueueEintrag[] holeFertigeDownloads()
        {

            ArrayList fertigeDownloads = new ArrayList();

            for (int i = 0; i < downloadListe.Count; i++)
            {
                if (this[i].getFertig())
                    fertigeDownloads.Add(this[i]);
            }

            return (DownloadQueueEintrag[])fertigeDownloads.ToArray(typeof(DownloadQueueEintrag));
        }

        /// <summary>
        /// Methode gibt immer False zurück !
        /// </summary>
        /// <returns></returns>
        public bool returnFalse()
        {
            return false;
        }

        /// <summary>
        /// Sendet ein Aktualisieren-Event für alle Einträge
        /// </summary>
        public void aktualisiereAlleView()
        {
            for (int x = 0; x < downloadListe.Count; x++)
            {
                // Resetting lastpaint clears the throttle timestamp before the forced refresh.
                this[x].lastpaint = 0;
                aktualisiereView(this[x], true);
            }
        }

        public void aktualisiereView(DownloadQueueEintrag eintrag)
        {
            aktualisiereView(eintrag, false);
        }

        public void aktualisiereView(DownloadQueueEintrag eintrag, bool force)
        {
            try
            {
                // Non-forced calls stop while the queue's dontpaint flag is set.
                if (!force)
                    if (this.dontpaint) return;

                // Entries without a view row are never refreshed, even when forced.
                if (eintrag.meineViewReihe == null)
                    return;

                // Non-forced calls skip rows that are not currently displayed.
                if (!force)
                    if (!eintrag.meineViewReihe.Displayed) return;

                // Throttles running downloads to one refresh per second. With TickCount 5000 and
                // lastpaint 4500 the 500 ms gap is too small and the call returns; finished or
                // inactive entries always go through.
                if (!force)
                    if (Environment.TickCount - eintrag.lastpaint < 1000 && eintrag.getAktiv() && !eintrag.getFertig())
                        return;



                // A forced refresh sets ProzentWertTemp to -1 before listeners run.
                if (force) eintrag.ProzentWertTemp = -1;
                OnAktualisiereView(eintrag);
            }
            catch { }
        }

        /// <summary>
        /// Sendet ein Fehlerevent an den Hauptreiter
        /// </summary>
        /// <param name="eintrag">Download-Queueeintrag</param>
        /// <param name="fehlermeldung">Fehlermeldung</param>
        public void meldeFehler(DownloadQueueEintrag eintrag, string fehlermeldung)
        {
            string nachricht = "";

            // Any message containing "401" is replaced by the credentials text and stops every
            // download, not just this one.
            if (fehlermeldung.Contains("401"))
            {
                nachricht = "Username/Password wrong";
                stopAlleDownload(); // wer mit einem falschen Pasword ranmarschiert, muss später geblockt werden. Daher Alle Downloads stoppen.
            }
            else
            {
                nachricht = fehlermeldung;
            }
            // The failing entry is marked user-stopped and inactive, so starteDownload will not
            // pick it again until that flag is cleared.
            eintrag.setUserstop(true);
            eintrag.setAktiv(false);
            aktualisiereView(eintrag);
            // Listeners receive the message string as source, not the entry.
            if (MeldeFehlerListenerListe != null) MeldeFehlerListenerListe(nachricht, new EventArgs());
        }

        /// <summary>
        /// Ermittelt einen Eintrag anhand einer URL
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        public DownloadQueueEintrag getEintrag(string url)
        {
            try
            {
                int anzahl = getLength();
                // First case-insensitive URL match; an exception during the scan is swallowed and
                // gives null.
                for (int x = 0; x < anzahl; x++)
                {
                    //Check ob der Eintrag schon vorhanden ist
                    if (this[x].getURL().ToLower() == url.ToLower())
                    {
                        return this[x];
                    }
                }

            }
            catch { }

            return null;
        }


        /// <summary>
        /// Löscht ein Eintrag aus der Queue
        /// </summary>
        /// <param name="eintrag">Downlodqueue-Eintrag</param>
        public void delEintrag(DownloadQueueEintrag eintrag)
        {
            // The entry is stopped first; Remove uses Equals and does nothing if the entry is not
            // in the list.
            eintrag.stopDownload();
            this.downloadListe.Remove(eintrag);
        }

        /// <summary>
        /// Speichert derzeitigen Zustand der Download-Queue in eine XML-Datei
        /// </summary>
        public void speicherZustandInXMLDatei()
        {

            // An empty path, possible after trimming in the constructor, disables saving.
            if (this.dateiname == "")
                return;

            string ordnerpfad = Directory.GetParent(this.dateiname).ToString();
            try
            {
                // Creates the parent folder if needed. Only a denied access is caught and reported
                // through the form; other IO errors reach the caller.
                if (!Directory.Exists(ordnerpfad)) Directory.CreateDirectory(ordnerpfad);
            }
            catch (UnauthorizedAccessException)
            {
                form.zeigeMessage(Resources.Zugriffverweigert + " " + ordnerpfad);
                return;
            }
            string ns = "velsaria.com";

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.IndentChars = "    ";
            // Written as ISO-8859-1, so characters outside that set cannot be stored as
            // themselves.
            settings.Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");
            XmlWriter writer = XmlWriter.Create(this.dateiname, settings);
            writer.WriteStartDocument();
            // The "rs" prefix matters: leseZustandInXMLDatei finds entries by the qualified name
            // rs:Eintrag.
            writer.WriteStartElement("rs", "Queue", ns);

            int anzahl = getLength();
            for (int x = 0; x < anzahl; x++)
            {
                if (x % 3 == 0) Application.DoEvents();
                // Only entries whose view row is visible are saved, so every entry must have a
                // view row when this runs.
                if (this[x].meineViewReihe.Visible)
                {
                    writer.WriteStartElement("Eintrag", ns);
                    writer.WriteElementString("Url", ns, this[x].getURL());
                    writer.WriteElementString("Speicherort", ns, this[x].getSpeicherOrt());
                    writer.WriteElementString("Dateiname", ns, this[x].getDateiname());
                    // Values are stored as their ToString text, for example True/False for flags;
                    // reading back parses them again.
                    writer.WriteElementString("Dateigroesse", ns, this[x].getDateigroesse().ToString());


                    writer.WriteElementString("Userstop", ns, this[x].getUserstop().ToString());

                    writer.WriteElementString("Aktiv", ns, this[x].getAktiv().ToString());
                    writer.WriteElementString("Fertig", ns, this[x].getFertig().ToString());

                    writer.WriteElementString("SplitParent", ns, this[x].SplitParent);

                    writer.WriteElementString("HasSplit", ns, this[x].HasSplit.ToString());

                    // Element order is free on reading, since elements are collected by name into
                    // a hashtable.
                    writer.WriteElementString("Notiz", ns, this[x].getNotiz());

                    writer.WriteEndElement();
                }

            }

            writer.WriteEndElement();
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// Liest Downloadliste aus.
        /// </summary>
        public void leseZustandInXMLDatei()
        {

            if (!File.Exists(dateiname))
                return;

            XmlDocument doc = new XmlDocument();
            // With no resolver set, external entities and DTDs referenced by the file are not
            // fetched.
            doc.XmlResolver = null;
            try
            {
                // A file that cannot be parsed is ignored, leaving an empty document and an empty
                // queue.
                doc.Load(dateiname);
            }
            catch { }

            // Matches by qualified name, so entries saved under another prefix are not found.
            XmlNodeList downloadQ = doc.GetElementsByTagName("rs:Eintrag");

            Anwendungsdaten anw = Anwendungsdaten.Instance;

            // Read once and used for every entry below; it changes both the user-stop and the
            // restart rules.
            bool pause = anw.getEinstellungenAsBool("pauseautostart");

            Hashtable htCollect;

            string[] requiredKeys = new string[] { "rs:Fertig", "rs:Speicherort",
                   "rs:Userstop", "rs:Url", "rs:Dateiname","rs:Dateigroesse", "rs:Aktiv", "rs:Notiz",
                   "rs:SplitParent", "rs:HasSplit"};

            ArrayList htArrayCollect = new ArrayList();

            foreach (XmlNode node in downloadQ)
            {
                Application.DoEvents();

                htCollect = new Hashtable();

                foreach (XmlNode node2 in node.ChildNodes)
                    htCollect[node2.Name] = node2.InnerText;

                // Missing elements default to empty strings so later lookups do not return null.
                foreach (string val in requiredKeys)
                {
                    if (!htCollect.ContainsKey(val))
                        htCollect[val] = "";
                }

                bool fertig = bool.Parse(htCollect["rs:Fertig"].ToString());
                bool hinzufuegen = true;
                if (fertig)
                {
                    // Builds the local path from the saved folder and name joined with a forward
                    // slash.
                    string lokalerPfad = htCollect["rs:Speicherort"].ToString() + "/" + htCollect["rs:Dateiname"].ToString();

                    if (!File.Exists(lokalerPfad))
                    {
                        // Setting 1 drops the entry, 2 keeps it silently, and any other value asks
                        // the user.
                        int zeigeMeldung = anw.getEinstellungenAsInt("zeigemissinglocalfilewarnung");

                        if (zeigeMeldung == 1)  // nie zeigen
                        {
                            hinzufuegen = false;

                        }
                        else if (zeigeMeldung != 2) // 2 = immer behalten
                        {
                            // Modal dialog over the main form; Zustand decides whether to keep the
                            // entry.
                            LokaleDateiWegFrage frage = new LokaleDateiWegFrage();

                            frage.Dateiname = htCollect["rs:Dateiname"].ToString();
                            frage.ShowDialog(form);

                            if (!frage.Zustand)
                            {
                                hinzufuegen = false;
                            }
                            // When the user turns the question off, the answer is stored: 2 if the
                            // entry was kept, otherwise 1.
                            if (!frage.Zeigen)
                            {
                                zeigeMeldung = 1; // nie zeigen
                                if (frage.Zustand) zeigeMeldung = 2;
                                anw.setEinstellungen("zeigemissinglocalfilewarnung", zeigeMeldung.ToString());
                            }
                        }
                        // A kept entry whose file is gone is reset as unfinished, active and with
                        // size 0, so it downloads again from the start.
                        if (hinzufuegen)
                        {
                            htCollect["rs:Userstop"] = "False";
                            htCollect["rs:Aktiv"] = "True";
                            htCollect["rs:Fertig"] = "False";
                            htCollect["rs:Dateigroesse"] = 0;
                        }
                    }
                }

                // Entries without a URL are dropped.
                if (hinzufuegen)
                    if (htCollect["rs:Url"].ToString() != "")
                    {
                        htArrayCollect.Add(htCollect);
                    }

            }

            // Entries only go through the batch add when at least one survived the filters above.
            if (htArrayCollect.Count > 0)
            {
                string[] urlsRapid = new string[htArrayCollect.Count];
                string[] speicherOrt = new string[htArrayCollect.Count];
                bool[] fertig = new bool[htArrayCollect.Count];


                for (int x = 0; x < htArrayCollect.Count; x++)
                {
                    htCollect = (Hashtable)htArrayCollect[x];
                    urlsRapid[x] = htCollect["rs:Url"].ToString();
                    speicherOrt[x] = htCollect["rs:Speicherort"].ToString();
                    fertig[x] = bool.Parse(htCollect["rs:Fertig"].ToString());
                }


                // Runs the normal batch add with link check; finished entries skip the server
                // query, and URLs already in the queue are not added twice.
                DownloadQueueEintrag[] eintraege = this.addEintrag(urlsRapid, speicherOrt, fertig);

                //Rest der Eintragswerte einfügen

                for (int x = 0; x < htArrayCollect.Count; x++)
                {
                    if (x % 3 == 0) Application.DoEvents();
                    htCollect = (Hashtable)htArrayCollect[x];
                    // Looks entries up by URL again, so this also updates entries that already
                    // existed before loading.
                    DownloadQueueEintrag eintrag = this.getEintrag(htCollect["rs:Url"].ToString());
                    if (eintrag == null)
                    {
                        continue;
                    }

                    eintrag.SplitParent = htCollect["rs:SplitParent"].ToString();

                    eintrag.HasSplit = Form1.getBoolValue(htCollect["rs:HasSplit"].ToString());


                    eintrag.setNotiz(htCollect["rs:Notiz"].ToString());
                    eintrag.setDateiname(htCollect["rs:Dateiname"].ToString());

                    // long.Parse throws when the saved size is empty or not a number.
                    long dateigroesse = long.Parse(htCollect["rs:Dateigroesse"].ToString());

                    eintrag.setDateigroesse(dateigroesse);

                    // Saved user stops are kept only when pause is off, and finished entries are
                    // always user-stopped so starteDownload skips them.
                    if ((htCollect["rs:Userstop"].ToString() == "True" && !pause) || htCollect["rs:Fertig"].ToString() == "True") eintrag.setUserstop(true);

                    // With a known size, the progress is taken from the bytes already on disk.
                    if (dateigroesse > 0)
                        eintrag.setAktuelleBytes(eintrag.holeLokaleDateiGroesse());

                    try
                    {
                        // Restarts unfinished entries that were active when saved, and restarts
                        // every entry when pause is set. Errors from the restart are swallowed per
                        // entry.
                        if ((htCollect["rs:Fertig"].ToString() != "True" && htCollect["rs:Aktiv"].ToString() == "True") || pause)
                            eintrag.starteDownloadMitCheck();
                    }
                    catch { }

                }

                // Forced refresh of all rows, then free slots are filled with waiting entries.
                aktualisiereAlleView();
                starteDownload();
            }
        }

        /// <summary>
        /// Überprüft Links und fügt sie der Downloadqueue hinzu.
        /// </summary>
        /// <param name="urls"></param>
        /// <returns>False, wenn nicht alle Links geprüft werden konnten, sonst True</returns>
        public bool setzeRSMLinksInDieDownloadqueue(String[] urls, string kommentar)
        {

            // An empty list counts as success.
            if (urls.Length < 1) return true;

            Hashtable gecheckteLinks = checkLinks(urls);
            bool pauseDownload = false;

            // All or nothing: if any URL lacks a check result, nothing is added. This includes
            // invalid links, a network error or a duplicate URL, which collapses into one key. For
            // example, 3 URLs with only 2 results returns false.
            if (gecheckteLinks.Count != urls.Length)
            {
                return false;
            }

            Anwendungsdaten anw = Anwendungsdaten.Instance;
            string[] defSpeicherort = new string[urls.Length];


            // Every link goes to the default storage folder from the settings.
            for (int i = 0; i < urls.Length; i++) defSpeicherort[i] = anw.getEinstellungen("defaultspeicherort");

            this.addEintrag(urls, defSpeicherort, gecheckteLinks);


            // Looks up each URL even if it was a duplicate, so the note and user-stop are also set
            // on entries that were already queued.
            for (int i = 0; i < urls.Length; i++)
            {
                DownloadQueueEintrag eintrag = this.getEintrag(urls[i]);
                if (eintrag != null)
                {
                    if (kommentar != "") eintrag.setNotiz(kommentar);

                    // pauseDownload is set to false above, so each found entry has its user stop
                    // cleared and can be started.
                    if (pauseDownload)
                    {
                        eintrag.setUserstop(true);
                    }
                    else
                    {
                        eintrag.setUserstop(false);
                    }
                }
            }

            // Saved before starting, so the XML holds the new entries even if a start fails.
            this.speicherZustandInXMLDatei();
            this.starteDownload();
            this.aktualisiereAlleView();

            // The comment is shown to the user only when one was supplied.
            if (kommentar != "")
                form.zeigeMessage(Resources.RSMKommentar + Environment.NewLine + Environment.NewLine + kommentar);

            return true;
        }

        #endregion
    }
}
