/*
 * Keeps every upload entry in its own list, starts at most maxUploadAnzahl upload threads at a
 * time, and saves the queue to an XML file or rebuilds it from one. addEintrag and
 * leseZustandInXMLDatei add entries and raise AddEintragListenerListe for each one. Redraws go
 * through aktualisiereView, which throttles them before raising AktualisiereViewListenerListe.
 * Both events fire while entries are being added, so handlers should be attached before
 * leseZustandInXMLDatei runs. Adding an entry does not start it; uploads begin only when
 * starteUploads runs.
 */
using System;
using System.Collections;
using System.IO;
using System.Xml;
using System.Threading;
using CalreVo.Properties;

namespace CalreVo
{
    public class UploadQueue : Queue
    {
        #region -- fields --

        /// <summary>
        /// starteUploads checks this limit against live threads, not against Status. With 2 and one
        /// other thread still alive, one more upload starts.
        /// </summary>
        private int maxUploadAnzahl = 2; // max gleichzeitige Uploads

        /// <summary>
        /// Wird beim Schließen des Hauptfensters gesetzt, damit laufende Uploads nach dem aktuellen Chunk aufhören.
        /// </summary>
        public bool formclosing = false;

        #endregion

        #region ** Eventhandler **

        /// <summary>
        /// Both events pass the entry as the source and an empty EventArgs; with no handler
        /// attached, nothing happens.
        /// </summary>
        public event AktualisiereViewEventHandler AktualisiereViewListenerListe = null;

        public event AddEintragEventHandler AddEintragListenerListe = null;

        public delegate void AktualisiereViewEventHandler(object source, EventArgs e);
        public delegate void AddEintragEventHandler(object source, EventArgs e);

        #endregion

        #region ** Fields **

        /// <summary>
        /// Holds every entry in the order it was added, whatever its state. starteUploads takes
        /// waiting entries in this order, and the XML file lists them in it.
        /// </summary>
        private ArrayList uploadListe;
        /// <summary>
        /// The constructor trims it, so it must not be null. An empty name turns off saving.
        /// </summary>
        string dateiname;

        #endregion

        public UploadQueue(string dateiname, Form1 form)
        {
            this.dateiname = dateiname.Trim();
            this.form = form;
            uploadListe = new ArrayList();
        }

        protected void OnAktualisiereView(UploadQueueEintrag eintrag)
        {
            if (AktualisiereViewListenerListe != null)
            {
                AktualisiereViewListenerListe(eintrag, new EventArgs());
            }
        }

        protected void OnAddEintrag(UploadQueueEintrag eintrag)
        {
            if (AddEintragListenerListe != null) AddEintragListenerListe(eintrag, new EventArgs());
        }

        public UploadQueueEintrag this[int index]
        {
            get
            {
                return (UploadQueueEintrag)uploadListe[index];
            }
        }

        public int getLength()
        {
            return uploadListe.Count;
        }

        /// <summary>
        /// Neue Datei der Uploadqueue hinzufügen; mit einem aktiven Account wird sie als Premium-Upload gesendet
        /// </summary>
        public UploadQueueEintrag addEintrag(string pfad)
        {
            // Starts as a free upload (0) and becomes a premium upload (1) if any stored login is
            // marked aktiv.
            UploadQueueEintrag eintrag = new UploadQueueEintrag(pfad, this);
            eintrag.Uploadart = 0;
            foreach (DictionaryEntry p in Anwendungsdaten.Instance.getLoginDaten())
            {
                Hashtable info = (Hashtable)p.Value;
                if (info.ContainsKey("aktiv") && Form1.getBoolValue(info["aktiv"].ToString()))
                {
                    eintrag.Uploadart = 1;
                    eintrag.Login = p.Key.ToString();
                }
            }
            uploadListe.Add(eintrag);
            OnAddEintrag(eintrag);
            aktualisiereView(eintrag);
            return eintrag;
        }

        /// <summary>
        /// Gibt die Anzahl der aktiven Uploads zurück
        /// </summary>
        public override int getAktiveAnzahl()
        {
            // An entry whose thread has started but has not yet set Status to 1 is not counted
            // here, unlike in starteUploads.
            int anzahl = 0;
            for (int x = 0; x < uploadListe.Count; x++)
            {
                if (this[x].Status == 1) anzahl++;
            }
            return anzahl;
        }

        /// <summary>
        /// Wartende Uploads starten, aber nur wenn noch nicht max. Uploads aktiv
        /// </summary>
        public void starteUploads()
        {
            // Serializes calls coming from the UI and from upload threads that call this as they
            // finish. Because the exception is caught, Exit is still reached.
            Monitor.Enter(this);
            try
            {
                // laufende Threads zählen, auch solche, die ihren Status noch nicht gesetzt haben,
                // aber nicht den eigenen, der gleich endet
                int zuStartendeUploads = maxUploadAnzahl;
                // Example: with a limit of 2, another live thread and the calling thread about to
                // end, one new upload may start.
                for (int x = 0; x < uploadListe.Count; x++)
                {
                    Thread t = this[x].meinThread;
                    if (t != null && t.IsAlive && t != Thread.CurrentThread) zuStartendeUploads--;
                }
                for (int x = 0; x < uploadListe.Count && zuStartendeUploads > 0; x++)
                {
                    UploadQueueEintrag eintrag = this[x];
                    // Skips entries that are not waiting and entries whose thread is still
                    // running, so no entry gets two threads.
                    if (eintrag.Status != 0 || (eintrag.meinThread != null && eintrag.meinThread.IsAlive)) continue;
                    eintrag.meinThread = new Thread(new ThreadStart(eintrag.starteUpload));
                    // Background threads do not keep the process alive once the main window is
                    // gone.
                    eintrag.meinThread.IsBackground = true;
                    eintrag.meinThread.Start();
                    zuStartendeUploads--;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            Monitor.Exit(this);
        }

        /// <summary>
        /// Alle Uploads mit Netzwerkfehler wieder auf wartend setzen und starten
        /// </summary>
        public void setzeAlleNetzwerkErrorZurueck()
        {
            for (int x = 0; x < uploadListe.Count; x++)
            {
                if (this[x].Status == 5) this[x].setUploadWarte();
            }
            // Only as many of the reset entries start as the limit allows; the rest stay waiting.
            starteUploads();
            aktualisiereAlleView();
        }

        public void aktualisiereAlleView()
        {
            for (int x = 0; x < uploadListe.Count; x++)
            {
                // Resetting lastpaint lets the next unforced update of an active entry pass the
                // one-second throttle.
                this[x].lastpaint = 0;
                aktualisiereView(this[x], true);
            }
        }

        public void aktualisiereView(UploadQueueEintrag eintrag)
        {
            aktualisiereView(eintrag, false);
        }

        /// <summary>
        /// force skips the dontpaint, Displayed and throttle checks, but an entry without a view
        /// row is never redrawn. Active entries redraw at most once a second: with lastpaint 5000
        /// and TickCount 5600, the update is dropped. Exceptions from the handlers are swallowed.
        /// </summary>
        public void aktualisiereView(UploadQueueEintrag eintrag, bool force)
        {
            try
            {
                if (!force)
                    if (this.dontpaint) return;

                if (eintrag.meineViewReihe == null)
                    return;

                if (!force)
                    if (!eintrag.meineViewReihe.Displayed) return;

                if (!force)
                    if (Environment.TickCount - eintrag.lastpaint < 1000 && eintrag.Status == 1)
                        return;

                OnAktualisiereView(eintrag);
            }
            catch { }
        }

        /// <summary>
        /// Speichert derzeitigen Zustand der Upload-Queue in eine XML-Datei; wird nach jedem Chunk aufgerufen
        /// </summary>
        public void speicherZustandInXMLDatei()
        {
            if (this.dateiname == "")
                return;

            // Upload threads call this after every chunk, and the lock keeps two saves from
            // writing the file at once. Reading and adding entries do not take this lock.
            lock (this.uploadListe)
            {
                string ordnerpfad = Directory.GetParent(this.dateiname).ToString();
                try
                {
                    if (!Directory.Exists(ordnerpfad)) Directory.CreateDirectory(ordnerpfad);
                }
                catch (UnauthorizedAccessException)
                {
                    // If the folder cannot be created, the user sees a message and nothing is
                    // written.
                    form.zeigeMessage(Resources.Zugriffverweigert + " " + ordnerpfad);
                    return;
                }
                string ns = "velsaria.com";

                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "    ";
                // The XML declaration names this encoding, so XmlDocument.Load reads it back the
                // same way.
                settings.Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");
                XmlWriter writer = XmlWriter.Create(this.dateiname, settings);
                writer.WriteStartDocument();
                // leseZustandInXMLDatei looks for "rs:Upload" by its prefixed name, so the prefix
                // must stay "rs".
                writer.WriteStartElement("rs", "Queue", ns);

                for (int x = 0; x < getLength(); x++)
                {
                    UploadQueueEintrag eintrag = this[x];
                    // mitten im Chunk zählen nur die Bytes, die der Server schon bestätigt hat
                    long gesendet = eintrag.Verbindungunterbrochen ? eintrag.vorherGesendeteBytes : eintrag.Gesendetbytes;
                    writer.WriteStartElement("Upload", ns);
                    writer.WriteElementString("Dateiname", ns, eintrag.Dateiname);
                    writer.WriteElementString("Filesize", ns, eintrag.Filesize.ToString());
                    writer.WriteElementString("Gesendetbytes", ns, gesendet.ToString());
                    writer.WriteElementString("Fileid", ns, eintrag.Fileid.ToString());
                    writer.WriteElementString("Servernummer", ns, eintrag.Servernummer.ToString());
                    writer.WriteElementString("Uploadart", ns, eintrag.Uploadart.ToString());
                    writer.WriteElementString("Login", ns, eintrag.Login);
                    writer.WriteElementString("Passwort", ns, eintrag.Passwort);
                    writer.WriteElementString("Downloadlink", ns, eintrag.Downloadlink);
                    // The link is written from OrigDellink but read back into Dellink.
                    writer.WriteElementString("Dellink", ns, eintrag.OrigDellink);
                    // The raw status is written; loading turns 1 and 5 back into 0.
                    writer.WriteElementString("Status", ns, eintrag.Status.ToString());
                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.Flush();
                writer.Close();
            }
        }

        /// <summary>
        /// Liest Uploadliste aus; aktive Uploads und solche mit Netzwerkfehler warten wieder und werden fortgesetzt.
        /// </summary>
        public void leseZustandInXMLDatei()
        {
            // Without a file, the queue stays empty and no uploads start.
            if (!File.Exists(dateiname))
                return;

            XmlDocument doc = new XmlDocument();
            // With no resolver, no external DTDs or entities are fetched while loading.
            doc.XmlResolver = null;
            try
            {
                // If loading fails, the document stays empty: no entries are added, but the view
                // refresh and starteUploads below still run.
                doc.Load(dateiname);
            }
            catch { }

            // The match is on the prefixed name, so an Upload element with another prefix is not
            // found.
            foreach (XmlNode node in doc.GetElementsByTagName("rs:Upload"))
            {
                Hashtable htCollect = new Hashtable();
                foreach (XmlNode node2 in node.ChildNodes)
                    htCollect[node2.LocalName] = node2.InnerText;
                if (!htCollect.ContainsKey("Dateiname")) continue;

                UploadQueueEintrag eintrag = new UploadQueueEintrag(htCollect["Dateiname"].ToString(), this);
                // Concatenating with "" turns a missing value (null) into an empty string before
                // it is converted.
                eintrag.Filesize = Form1.getLongValue("" + htCollect["Filesize"]);
                eintrag.Gesendetbytes = Form1.getLongValue("" + htCollect["Gesendetbytes"]);
                eintrag.Fileid = Form1.getIntValue("" + htCollect["Fileid"]);
                eintrag.Servernummer = Form1.getIntValue("" + htCollect["Servernummer"]);
                eintrag.Uploadart = Form1.getIntValue("" + htCollect["Uploadart"]);
                eintrag.Login = "" + htCollect["Login"];
                eintrag.Passwort = "" + htCollect["Passwort"];
                eintrag.Downloadlink = "" + htCollect["Downloadlink"];
                eintrag.Dellink = "" + htCollect["Dellink"];
                int status = Form1.getIntValue("" + htCollect["Status"]);
                // Entries that were active or had a network error wait again, so starteUploads
                // resumes them. Example: 1 becomes 0, while 3 stays 3.
                eintrag.Status = (status == 1 || status == 5) ? 0 : status;

                uploadListe.Add(eintrag);
                // Only the add event fires here; every entry is redrawn once after the loop.
                OnAddEintrag(eintrag);
            }
            aktualisiereAlleView();
            // Restored entries start in file order, up to the limit.
            starteUploads();
        }
    }
}
