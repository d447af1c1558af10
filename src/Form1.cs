/*
 * Main window that ties the download and upload queues to two grids, to a toolbar with account and
 * upload buttons and throttle selectors, and to the network monitor. On load it reads the account,
 * then the settings, and builds both queues. It then subscribes to their add, refresh and error
 * events, applies the saved throttle values, hands both queues to the network monitor and restores
 * each queue's saved state. Each queue entry keeps its grid row and each row's Tag holds its
 * entry, so context-menu actions map selected rows back to entries. On closing, the queues and
 * settings are saved before killAlleDownload runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Windows.Forms;
using CalreVo.Properties;

namespace CalreVo
{
    /// <summary>
    /// Hauptfenster: Download- und Uploadliste, Account, Upload, Drosselung. Verbindet die Queues mit
    /// ihren Listenreihen, den Einstellungen und der Netzwerküberwachung.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        public const string Programmversion = "1.0";

        /// <summary>
        /// Static, so the flag is shared by every caller of NetzwerkFehler and setNetzwerkFehler.
        /// </summary>
        private static bool netzwerkFehler = false;

        /// <summary>
        /// Stays true until Form1_Load finds at least one stored login or uebernehmeLoginDaten
        /// stores one.
        /// </summary>
        public bool fehlenUserDaten = true;

        private Anwendungsdaten anwendungsdaten = Anwendungsdaten.Instance;
        /// <summary>
        /// Both queues are created only in Form1_Load, so they are null until the form has loaded.
        /// </summary>
        internal DownloadQueue downloadQueue;
        internal UploadQueue uploadQueue;

        /// <summary>
        /// Lets uebernehmeStartParameter re-invoke itself on the UI thread when another thread
        /// calls it.
        /// </summary>
        public delegate void uebernehmeStartParameterDelegate(string[] parameter);

        private System.Windows.Forms.Panel panelOben;
        private System.Windows.Forms.Button buttonAccount;
        private System.Windows.Forms.Button buttonUpload;
        private System.Windows.Forms.Label labelDownloadSpeed;
        private System.Windows.Forms.ComboBox comboBoxDownloadSpeed;
        private System.Windows.Forms.Label labelUploadSpeed;
        private System.Windows.Forms.ComboBox comboBoxUploadSpeed;
        private System.Windows.Forms.SplitContainer splitContainer;
        private System.Windows.Forms.DataGridView dataGridViewDownloads;
        private System.Windows.Forms.DataGridView dataGridViewUploads;
        private System.Windows.Forms.ContextMenuStrip contextMenuDownloads;
        private System.Windows.Forms.ToolStripMenuItem menuDownloadPause;
        private System.Windows.Forms.ToolStripMenuItem menuDownloadWeiter;
        private System.Windows.Forms.ToolStripMenuItem menuDownloadEntfernen;
        private System.Windows.Forms.ContextMenuStrip contextMenuUploads;
        private System.Windows.Forms.ToolStripMenuItem menuUploadPause;
        private System.Windows.Forms.ToolStripMenuItem menuUploadWeiter;
        private System.Windows.Forms.ToolStripMenuItem menuUploadLoeschen;

        #region Vom Windows Form-Designer generierter Code

        /// <summary>
        /// The grid column order set here must match the Cells indices written in the two
        /// AktualisiereView handlers. Both speed combo boxes share one SelectedIndexChanged
        /// handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelOben = new System.Windows.Forms.Panel();
            this.buttonAccount = new System.Windows.Forms.Button();
            this.buttonUpload = new System.Windows.Forms.Button();
            this.labelDownloadSpeed = new System.Windows.Forms.Label();
            this.comboBoxDownloadSpeed = new System.Windows.Forms.ComboBox();
            this.labelUploadSpeed = new System.Windows.Forms.Label();
            this.comboBoxUploadSpeed = new System.Windows.Forms.ComboBox();
            this.splitContainer = new System.Windows.Forms.SplitContainer();
            this.dataGridViewDownloads = new System.Windows.Forms.DataGridView();
            this.dataGridViewUploads = new System.Windows.Forms.DataGridView();
            this.contextMenuDownloads = new System.Windows.Forms.ContextMenuStrip();
            this.menuDownloadPause = new System.Windows.Forms.ToolStripMenuItem();
            this.menuDownloadWeiter = new System.Windows.Forms.ToolStripMenuItem();
            this.menuDownloadEntfernen = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuUploads = new System.Windows.Forms.ContextMenuStrip();
            this.menuUploadPause = new System.Windows.Forms.ToolStripMenuItem();
            this.menuUploadWeiter = new System.Windows.Forms.ToolStripMenuItem();
            this.menuUploadLoeschen = new System.Windows.Forms.ToolStripMenuItem();
            this.panelOben.SuspendLayout();
            this.splitContainer.Panel1.SuspendLayout();
            this.splitContainer.Panel2.SuspendLayout();
            this.splitContainer.SuspendLayout();
            this.SuspendLayout();
            //
            // buttonAccount
            //
            this.buttonAccount.Location = new System.Drawing.Point(8, 8);
            this.buttonAccount.Name = "buttonAccount";
            this.buttonAccount.Size = new System.Drawing.Size(90, 23);
            this.buttonAccount.Text = "Account...";
            this.buttonAccount.Click += this.buttonAccount_Click;
            //
            // buttonUpload
            //
            this.buttonUpload.Location = new System.Drawing.Point(104, 8);
            this.buttonUpload.Name = "buttonUpload";
            this.buttonUpload.Size = new System.Drawing.Size(90, 23);
            this.buttonUpload.Text = "Upload...";
            this.buttonUpload.Click += this.buttonUpload_Click;
            //
            // labelDownloadSpeed
            //
            this.labelDownloadSpeed.Location = new System.Drawing.Point(212, 13);
            this.labelDownloadSpeed.Name = "labelDownloadSpeed";
            this.labelDownloadSpeed.Size = new System.Drawing.Size(70, 17);
            this.labelDownloadSpeed.Text = "Download:";
            //
            // comboBoxDownloadSpeed
            //
            this.comboBoxDownloadSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxDownloadSpeed.Location = new System.Drawing.Point(282, 9);
            this.comboBoxDownloadSpeed.Name = "comboBoxDownloadSpeed";
            this.comboBoxDownloadSpeed.Size = new System.Drawing.Size(100, 21);
            this.comboBoxDownloadSpeed.SelectedIndexChanged += this.comboBoxSpeed_SelectedIndexChanged;
            //
            // labelUploadSpeed
            //
            this.labelUploadSpeed.Location = new System.Drawing.Point(400, 13);
            this.labelUploadSpeed.Name = "labelUploadSpeed";
            this.labelUploadSpeed.Size = new System.Drawing.Size(60, 17);
            this.labelUploadSpeed.Text = "Upload:";
            //
            // comboBoxUploadSpeed
            //
            this.comboBoxUploadSpeed.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.comboBoxUploadSpeed.Location = new System.Drawing.Point(460, 9);
            this.comboBoxUploadSpeed.Name = "comboBoxUploadSpeed";
            this.comboBoxUploadSpeed.Size = new System.Drawing.Size(100, 21);
            this.comboBoxUploadSpeed.SelectedIndexChanged += this.comboBoxSpeed_SelectedIndexChanged;
            //
            // panelOben
            //
            this.panelOben.Controls.Add(this.buttonAccount);
            this.panelOben.Controls.Add(this.buttonUpload);
            this.panelOben.Controls.Add(this.labelDownloadSpeed);
            this.panelOben.Controls.Add(this.comboBoxDownloadSpeed);
            this.panelOben.Controls.Add(this.labelUploadSpeed);
            this.panelOben.Controls.Add(this.comboBoxUploadSpeed);
            this.panelOben.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelOben.Name = "panelOben";
            this.panelOben.Size = new System.Drawing.Size(880, 40);
            //
            // dataGridViewDownloads
            //
            this.dataGridViewDownloads.AllowUserToAddRows = false;
            this.dataGridViewDownloads.AllowUserToDeleteRows = false;
            this.dataGridViewDownloads.ColumnCount = 7;
            this.dataGridViewDownloads.Columns[0].HeaderText = "File";
            this.dataGridViewDownloads.Columns[1].HeaderText = "Size";
            this.dataGridViewDownloads.Columns[2].HeaderText = "Progress";
            this.dataGridViewDownloads.Columns[3].HeaderText = "Speed";
            this.dataGridViewDownloads.Columns[4].HeaderText = "Time left";
            this.dataGridViewDownloads.Columns[5].HeaderText = "Status";
            this.dataGridViewDownloads.Columns[6].HeaderText = "Note";
            this.dataGridViewDownloads.Columns[0].Width = 240;
            this.dataGridViewDownloads.ContextMenuStrip = this.contextMenuDownloads;
            this.dataGridViewDownloads.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewDownloads.Name = "dataGridViewDownloads";
            this.dataGridViewDownloads.ReadOnly = true;
            this.dataGridViewDownloads.RowHeadersVisible = false;
            this.dataGridViewDownloads.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            //
            // dataGridViewUploads
            //
            this.dataGridViewUploads.AllowUserToAddRows = false;
            this.dataGridViewUploads.AllowUserToDeleteRows = false;
            this.dataGridViewUploads.ColumnCount = 7;
            this.dataGridViewUploads.Columns[0].HeaderText = "File";
            this.dataGridViewUploads.Columns[1].HeaderText = "Kind";
            this.dataGridViewUploads.Columns[2].HeaderText = "Status";
            this.dataGridViewUploads.Columns[3].HeaderText = "Progress";
            this.dataGridViewUploads.Columns[4].HeaderText = "Speed";
            this.dataGridViewUploads.Columns[5].HeaderText = "Time left";
            this.dataGridViewUploads.Columns[6].HeaderText = "Download link";
            this.dataGridViewUploads.Columns[0].Width = 200;
            this.dataGridViewUploads.Columns[6].Width = 300;
            this.dataGridViewUploads.ContextMenuStrip = this.contextMenuUploads;
            this.dataGridViewUploads.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridViewUploads.Name = "dataGridViewUploads";
            this.dataGridViewUploads.ReadOnly = true;
            this.dataGridViewUploads.RowHeadersVisible = false;
            this.dataGridViewUploads.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            //
            // splitContainer
            //
            this.splitContainer.Dock = System.Windows.Forms.DockStyle.Fill;
            this.splitContainer.Name = "splitContainer";
            this.splitContainer.Orientation = System.Windows.Forms.Orientation.Horizontal;
            this.splitContainer.Panel1.Controls.Add(this.dataGridViewDownloads);
            this.splitContainer.Panel2.Controls.Add(this.dataGridViewUploads);
            this.splitContainer.Size = new System.Drawing.Size(880, 520);
            this.splitContainer.SplitterDistance = 280;
            //
            // contextMenuDownloads
            //
            this.contextMenuDownloads.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuDownloadPause, this.menuDownloadWeiter, this.menuDownloadEntfernen });
            this.contextMenuDownloads.Name = "contextMenuDownloads";
            this.menuDownloadPause.Text = "Pause";
            this.menuDownloadPause.Click += this.menuDownloadPause_Click;
            this.menuDownloadWeiter.Text = "Continue";
            this.menuDownloadWeiter.Click += this.menuDownloadWeiter_Click;
            this.menuDownloadEntfernen.Text = "Remove";
            this.menuDownloadEntfernen.Click += this.menuDownloadEntfernen_Click;
            //
            // contextMenuUploads
            //
            this.contextMenuUploads.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.menuUploadPause, this.menuUploadWeiter, this.menuUploadLoeschen });
            this.contextMenuUploads.Name = "contextMenuUploads";
            this.menuUploadPause.Text = "Pause";
            this.menuUploadPause.Click += this.menuUploadPause_Click;
            this.menuUploadWeiter.Text = "Continue";
            this.menuUploadWeiter.Click += this.menuUploadWeiter_Click;
            this.menuUploadLoeschen.Text = "Delete from server";
            this.menuUploadLoeschen.Click += this.menuUploadLoeschen_Click;
            //
            // Form1
            //
            this.ClientSize = new System.Drawing.Size(880, 560);
            this.Controls.Add(this.splitContainer);
            this.Controls.Add(this.panelOben);
            this.Name = "Form1";
            this.Text = Resources.Titelleiste;
            this.Load += this.Form1_Load;
            this.FormClosing += this.Form1_FormClosing;
            this.panelOben.ResumeLayout(false);
            this.splitContainer.Panel1.ResumeLayout(false);
            this.splitContainer.Panel2.ResumeLayout(false);
            this.splitContainer.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion

        /// <summary>
        /// Builds only the controls; queues, settings and the network monitor are set up later in
        /// Form1_Load.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
        }

        #region -- statische Hilfen --

        /// <summary>
        /// The setter stores the flag and nothing else; only setNetzwerkFehler(true) also refreshes
        /// rows and starts monitoring.
        /// </summary>
        public static bool NetzwerkFehler
        {
            get { return netzwerkFehler; }
            set { netzwerkFehler = value; }
        }

        /// <summary>
        /// Setzt den Netzwerkfehler; bei true zeigen die Downloads ihn an und die Netzwerküberwachung beginnt
        /// </summary>
        public static void setNetzwerkFehler(bool wert)
        {
            netzwerkFehler = wert;
            // Clearing the flag stops here. Each call with true refreshes the rows and calls
            // starteUeberwachung again.
            if (!wert) return;
            NetzwerkUeberwachung ueberwachung = NetzwerkUeberwachung.Instance;
            // The monitor gets its download queue only in Form1_Load, so before that nothing is
            // refreshed.
            if (ueberwachung.downloadqueue != null) ueberwachung.downloadqueue.aktualisiereAlleView();
            ueberwachung.starteUeberwachung();
        }

        /// <summary>
        /// These parsers never throw: null, empty, non-numeric or out-of-range text gives 0 (for
        /// example "99999999999" as int gives 0).
        /// </summary>
        public static int getIntValue(string text)
        {
            int wert;
            if (int.TryParse(text, out wert)) return wert;
            return 0;
        }

        public static long getLongValue(string text)
        {
            long wert;
            if (long.TryParse(text, out wert)) return wert;
            return 0;
        }

        /// <summary>
        /// Only text that bool.TryParse accepts, such as "true" or "False", counts; anything else
        /// gives false.
        /// </summary>
        public static bool getBoolValue(string text)
        {
            bool wert;
            if (bool.TryParse(text, out wert)) return wert;
            return false;
        }

        /// <summary>
        /// Rechnet Bytes in die größte passende Einheit um: [0] Wert, [1] Einheit
        /// </summary>
        public static object[] ermittelEinheit(long bytes)
        {
            string[] einheiten = { "B", "KB", "MB", "GB", "TB" };
            double wert = bytes;
            int stufe = 0;
            // Divides by 1024 until the value drops below 1024 or TB is reached, e.g. 1536 gives
            // {1.5, "KB"}, 5 gives {5, "B"}, 2^50 gives {1024, "TB"}; negative values stay in B.
            while (wert >= 1024 && stufe < einheiten.Length - 1)
            {
                wert /= 1024;
                stufe++;
            }
            return new object[] { Math.Round(wert, 2), einheiten[stufe] };
        }

        /// <summary>
        /// Trägt den Proxy aus den Einstellungen in den Request ein (Port 3128, wenn keiner gesetzt ist)
        /// </summary>
        public static HttpWebRequest AddProxyInfoToRequest(HttpWebRequest request)
        {
            Anwendungsdaten daten = Anwendungsdaten.Instance;
            string proxyserver = daten.getEinstellungen("proxyserver");
            // The request stays unchanged unless useproxy is set and a proxy server name is
            // present.
            if (daten.getEinstellungenAsBool("useproxy") && "" != proxyserver)
            {
                int proxyport = daten.getEinstellungenAsInt("proxyserverport");
                // A port of zero or below falls back to 3128.
                if (proxyport < 1) proxyport = 3128;
                WebProxy proxy = new WebProxy(proxyserver, proxyport);
                string proxyuser = daten.getEinstellungen("proxyusername");
                // Credentials are attached only with a user name; the password may be empty.
                if (proxyuser != "") proxy.Credentials = new NetworkCredential(proxyuser, daten.getEinstellungen("proxypasswort"));
                request.Proxy = proxy;
            }
            return request;
        }

        public static long holeDateiGroesse(string pfad)
        {
            try
            {
                // Missing files and any exception both give 0, so a return of 0 does not tell an
                // empty file from an unreadable one.
                if (File.Exists(pfad)) return new FileInfo(pfad).Length;
            }
            catch { }
            return 0;
        }

        /// <summary>
        /// Entfernt Zeichen, die in einem Dateinamen nicht stehen dürfen
        /// </summary>
        public static string cleanDateiname(string name)
        {
            // Each invalid character is removed, not replaced, e.g. "a:b?.txt" becomes "ab.txt" on
            // Windows; the result can be empty.
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), "");
            return name;
        }

        #endregion

        #region -- Start und Ende --

        private void Form1_Load(object sender, EventArgs e)
        {
            // Every state file lives in a CalreVo folder under the roaming application data
            // folder.
            string ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalreVo");
            // erst der Account: fehlt seine Datei, setzt das Lesen die Voreinstellungen, die die
            // Einstellungsdatei danach überschreibt
            anwendungsdaten.leseAccountInXMLDatei(Path.Combine(ordner, "account.xml"));
            anwendungsdaten.leseZustandInXMLDatei(Path.Combine(ordner, "einstellungen.xml"));
            // True means no login is stored yet.
            fehlenUserDaten = anwendungsdaten.getLoginDaten().Count == 0;

            downloadQueue = new DownloadQueue(Path.Combine(ordner, "downloadqueue.xml"), this);
            uploadQueue = new UploadQueue(Path.Combine(ordner, "uploadqueue.xml"), this);
            // These handlers are attached before the saved queue state is read, so any entries
            // that reading adds reach the grids.
            downloadQueue.AddEintragListenerListe += downloadQueue_AddEintrag;
            downloadQueue.AktualisiereViewListenerListe += downloadQueue_AktualisiereView;
            downloadQueue.MeldeFehlerListenerListe += downloadQueue_MeldeFehler;
            uploadQueue.AddEintragListenerListe += uploadQueue_AddEintrag;
            uploadQueue.AktualisiereViewListenerListe += uploadQueue_AktualisiereView;

            // -1 is the default and means unlimited, matching index 0 in the speed combo boxes.
            downloadQueue.ThrottleSpeed = anwendungsdaten.getEinstellungenAsInt("throttlevalue", -1);
            uploadQueue.ThrottleSpeed = anwendungsdaten.getEinstellungenAsInt("throttlevalueupload", -1);
            // Setting SelectedIndex fires comboBoxSpeed_SelectedIndexChanged, so the queues must
            // exist here. A stored value not found in Queue.SpeedWerte selects "unlimited", and
            // the handler then overwrites ThrottleSpeed with -1.
            fuelleSpeedAuswahl(comboBoxDownloadSpeed, downloadQueue.ThrottleSpeed);
            fuelleSpeedAuswahl(comboBoxUploadSpeed, uploadQueue.ThrottleSpeed);

            NetzwerkUeberwachung ueberwachung = NetzwerkUeberwachung.Instance;
            ueberwachung.downloadqueue = downloadQueue;
            ueberwachung.uploadqueue = uploadQueue;
            ueberwachung.setzeDelegate(new MeldeNetzwerkWiederDa(netzwerkWiederDa));

            downloadQueue.leseZustandInXMLDatei();
            uploadQueue.leseZustandInXMLDatei();

            // The first argument is the program path; the http/https filter drops it.
            uebernehmeStartParameter(Environment.GetCommandLineArgs());
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The upload queue gets its closing flag before anything is saved.
            uploadQueue.formclosing = true;
            downloadQueue.speicherZustandInXMLDatei();
            uploadQueue.speicherZustandInXMLDatei();
            anwendungsdaten.speicherZustandInXMLDatei();
            // Downloads are killed only after both queues and the settings have been written.
            downloadQueue.killAlleDownload();
        }

        /// <summary>
        /// Übernimmt die http- und https-Links aus den Startparametern in die Downloadqueue
        /// </summary>
        public void uebernehmeStartParameter(string[] parameter)
        {
            // Invoke blocks the calling thread until the UI thread has run the call.
            if (InvokeRequired)
            {
                Invoke(new uebernehmeStartParameterDelegate(uebernehmeStartParameter), new object[] { parameter });
                return;
            }
            List<string> links = new List<string>();
            foreach (string p in parameter)
            {
                if (p.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || p.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                    links.Add(p);
            }
            // Called even when no link matched, with an empty array.
            downloadQueue.setzeRSMLinksInDieDownloadqueue(links.ToArray(), "");
        }

        #endregion

        #region -- Listen --

        private void downloadQueue_AddEintrag(object source, EventArgs e)
        {
            // The queue passes the entry itself as source; row and entry are linked both ways
            // here.
            DownloadQueueEintrag eintrag = (DownloadQueueEintrag)source;
            DataGridViewRow reihe = dataGridViewDownloads.Rows[dataGridViewDownloads.Rows.Add()];
            reihe.Tag = eintrag;
            eintrag.meineViewReihe = reihe;
        }

        private void uploadQueue_AddEintrag(object source, EventArgs e)
        {
            UploadQueueEintrag eintrag = (UploadQueueEintrag)source;
            DataGridViewRow reihe = dataGridViewUploads.Rows[dataGridViewUploads.Rows.Add()];
            reihe.Tag = eintrag;
            eintrag.meineViewReihe = reihe;
        }

        private void downloadQueue_AktualisiereView(object source, EventArgs e)
        {
            if (InvokeRequired)
            {
                // BeginInvoke queues the refresh on the UI thread and returns without waiting.
                BeginInvoke(new DownloadQueue.AktualisiereViewEventHandler(downloadQueue_AktualisiereView), source, e);
                return;
            }
            DownloadQueueEintrag eintrag = (DownloadQueueEintrag)source;
            DataGridViewRow reihe = eintrag.meineViewReihe;
            // Nothing is drawn for an entry without a row or whose row has been removed from the
            // grid.
            if (reihe == null || reihe.DataGridView == null) return;
            eintrag.lastpaint = Environment.TickCount;
            object[] groesse = ermittelEinheit(eintrag.getDateigroesse());
            reihe.Cells[0].Value = eintrag.getDateiname();
            reihe.Cells[1].Value = groesse[0] + " " + groesse[1];
            // der Fortschritt wird nur in 10-%-Schritten neu gezeichnet
            if (eintrag.ProzentWertTemp != eintrag.getProgress() / 10)
            {
                eintrag.ProzentWertTemp = eintrag.getProgress() / 10;
                reihe.Cells[2].Value = eintrag.getProgress() + " %";
            }
            // An inactive entry shows speed 0, while the time left below still uses its raw speed.
            reihe.Cells[3].Value = zeigeSpeed(eintrag.getAktiv() ? eintrag.getSpeed() : 0);
            reihe.Cells[4].Value = downloadQueue.ermittelRemainingTime(eintrag.getSpeed(), eintrag.getDateigroesse(), eintrag.getAktuelleBytes());
            reihe.Cells[5].Value = eintrag.getStatus();
            reihe.Cells[6].Value = eintrag.getNotiz();
        }

        private void uploadQueue_AktualisiereView(object source, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new UploadQueue.AktualisiereViewEventHandler(uploadQueue_AktualisiereView), source, e);
                return;
            }
            UploadQueueEintrag eintrag = (UploadQueueEintrag)source;
            DataGridViewRow reihe = eintrag.meineViewReihe;
            if (reihe == null || reihe.DataGridView == null) return;
            eintrag.lastpaint = Environment.TickCount;
            reihe.Cells[0].Value = eintrag.DateinameOhnePfad;
            reihe.Cells[1].Value = eintrag.UploadartText;
            reihe.Cells[2].Value = eintrag.StatusText;
            // Unlike downloads, upload progress is rewritten on every refresh.
            reihe.Cells[3].Value = eintrag.getProgress() + " %";
            reihe.Cells[4].Value = zeigeSpeed(eintrag.Speed);
            reihe.Cells[5].Value = uploadQueue.ermittelRemainingTime(eintrag.Speed, eintrag.Filesize, eintrag.Gesendetbytes);
            reihe.Cells[6].Value = eintrag.Downloadlink;
        }

        private static string zeigeSpeed(int speed)
        {
            // Example: 2048 bytes per second shows as "2 KB/s".
            object[] einheit = ermittelEinheit(speed);
            return einheit[0] + " " + einheit[1] + "/s";
        }

        private void downloadQueue_MeldeFehler(object source, EventArgs e)
        {
            // The error text is whatever the source's ToString returns.
            zeigeMessage(source.ToString());
        }

        /// <summary>
        /// Das Netzwerk ist wieder da: alle Reihen neu zeichnen
        /// </summary>
        private void netzwerkWiederDa(bool zustand)
        {
            // The zustand argument is not read; both queues are redrawn.
            downloadQueue.aktualisiereAlleView();
            uploadQueue.aktualisiereAlleView();
        }

        public void selektiereReihen(DownloadQueueEintrag[] eintraege)
        {
            // Clearing first leaves only the given entries selected; entries without a row are
            // skipped.
            dataGridViewDownloads.ClearSelection();
            foreach (DownloadQueueEintrag eintrag in eintraege)
            {
                if (eintrag.meineViewReihe != null) eintrag.meineViewReihe.Selected = true;
            }
        }

        /// <summary>
        /// Zeigt eine Meldung; aus einem anderen Thread wird sie in den Hauptthread verlegt
        /// </summary>
        public void zeigeMessage(string text)
        {
            if (InvokeRequired)
            {
                // Returns at once; the message box opens later on the UI thread.
                BeginInvoke(new ZwischenAblageInformiererText(zeigeMessage), text);
                return;
            }
            MessageBox.Show(this, text, Resources.Titelleiste);
        }

        #endregion

        #region -- Account, Upload, Drosselung --

        private void buttonAccount_Click(object sender, EventArgs e)
        {
            LoginDatenEingabe eingabe = new LoginDatenEingabe();
            // Stays empty when no login is stored, which makes uebernehmeLoginDaten save rather
            // than rename.
            string alterLogin = "";
            foreach (DictionaryEntry p in anwendungsdaten.getLoginDaten())
            {
                Hashtable info = (Hashtable)p.Value;
                // Each pass overwrites the dialog fields, so with several logins the last one
                // enumerated fills the dialog and becomes alterLogin.
                alterLogin = p.Key.ToString();
                eingabe.Login = alterLogin;
                if (info.ContainsKey("passwort")) eingabe.Passwort = info["passwort"].ToString();
                if (info.ContainsKey("aktiv")) eingabe.Aktiv = getBoolValue(info["aktiv"].ToString());
            }
            if (eingabe.ShowDialog(this) == DialogResult.OK) uebernehmeLoginDaten(eingabe, alterLogin);
        }

        /// <summary>
        /// Speichert den eingegebenen Account (geänderter Login per changeLoginDaten) und startet
        /// die Downloads neu, die an einer Fehlerseite gescheitert sind
        /// </summary>
        public void uebernehmeLoginDaten(LoginDatenEingabe eingabe, string alterLogin)
        {
            // A rename happens only when a login existed and the entered name differs; otherwise
            // the entry is saved under the entered name.
            if (alterLogin != "" && alterLogin != eingabe.Login)
                anwendungsdaten.changeLoginDaten(alterLogin, eingabe.Login, eingabe.Passwort, eingabe.Aktiv);
            else
                anwendungsdaten.speicherLoginDaten(eingabe.Login, eingabe.Passwort, eingabe.Aktiv);
            fehlenUserDaten = false;
            // Downloads marked with an HTML error are reset before the queue is started again.
            downloadQueue.setzeAlleHTMLErrorDownloadsZurueck();
            downloadQueue.starteDownload();
        }

        private void buttonUpload_Click(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Multiselect = true;
            // Cancelling adds nothing; otherwise every chosen file is queued and uploads start
            // once afterwards.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            foreach (string datei in dialog.FileNames) uploadQueue.addEintrag(datei);
            uploadQueue.starteUploads();
        }

        /// <summary>
        /// Listet "unlimited" (-1) und die Werte aus Queue.SpeedWerte in KB/s und wählt den gespeicherten Wert
        /// </summary>
        private void fuelleSpeedAuswahl(ComboBox auswahl, long wert)
        {
            auswahl.Items.Add("unlimited");
            foreach (long speed in Queue.SpeedWerte) auswahl.Items.Add(speed + " KB/s");
            // Index 0 is "unlimited" and SpeedWerte[i] sits at index i+1, e.g. SpeedWerte[2]
            // selects index 3; -1 or any value not listed gives IndexOf -1, hence index 0.
            auswahl.SelectedIndex = Array.IndexOf(Queue.SpeedWerte, wert) + 1;
        }

        private void comboBoxSpeed_SelectedIndexChanged(object sender, EventArgs e)
        {
            ComboBox auswahl = (ComboBox)sender;
            // Inverse of fuelleSpeedAuswahl: index 0 gives -1, index n gives SpeedWerte[n-1]. Any
            // combo box other than the download one sets the upload queue.
            long wert = auswahl.SelectedIndex > 0 ? Queue.SpeedWerte[auswahl.SelectedIndex - 1] : -1;
            if (auswahl == comboBoxDownloadSpeed)
                downloadQueue.ThrottleSpeed = wert;
            else
                uploadQueue.ThrottleSpeed = wert;
        }

        #endregion

        #region -- Kontextmenüs --

        private List<DownloadQueueEintrag> selektierteDownloads()
        {
            List<DownloadQueueEintrag> eintraege = new List<DownloadQueueEintrag>();
            // Relies on every row's Tag having been set to its entry by downloadQueue_AddEintrag.
            foreach (DataGridViewRow reihe in dataGridViewDownloads.SelectedRows) eintraege.Add((DownloadQueueEintrag)reihe.Tag);
            return eintraege;
        }

        private List<UploadQueueEintrag> selektierteUploads()
        {
            List<UploadQueueEintrag> eintraege = new List<UploadQueueEintrag>();
            foreach (DataGridViewRow reihe in dataGridViewUploads.SelectedRows) eintraege.Add((UploadQueueEintrag)reihe.Tag);
            return eintraege;
        }

        private void menuDownloadPause_Click(object sender, EventArgs e)
        {
            foreach (DownloadQueueEintrag eintrag in selektierteDownloads())
            {
                // The user stop flag is set before the download is stopped.
                eintrag.setUserstop(true);
                eintrag.stopDownload();
            }
            downloadQueue.aktualisiereAlleView();
        }

        private void menuDownloadWeiter_Click(object sender, EventArgs e)
        {
            foreach (DownloadQueueEintrag eintrag in selektierteDownloads())
            {
                eintrag.setUserstop(false);
                // Clears the user stop flag and restarts through starteDownloadMitCheck.
                eintrag.starteDownloadMitCheck();
            }
            downloadQueue.aktualisiereAlleView();
        }

        private void menuDownloadEntfernen_Click(object sender, EventArgs e)
        {
            foreach (DownloadQueueEintrag eintrag in selektierteDownloads())
            {
                // The entry leaves the queue first, then its row leaves the grid.
                downloadQueue.delEintrag(eintrag);
                dataGridViewDownloads.Rows.Remove(eintrag.meineViewReihe);
            }
        }

        private void menuUploadPause_Click(object sender, EventArgs e)
        {
            foreach (UploadQueueEintrag eintrag in selektierteUploads()) eintrag.setUploadStop();
            uploadQueue.aktualisiereAlleView();
        }

        private void menuUploadWeiter_Click(object sender, EventArgs e)
        {
            foreach (UploadQueueEintrag eintrag in selektierteUploads()) eintrag.setUploadWarte();
            uploadQueue.starteUploads();
            uploadQueue.aktualisiereAlleView();
        }

        private void menuUploadLoeschen_Click(object sender, EventArgs e)
        {
            // No view refresh follows the delete requests.
            foreach (UploadQueueEintrag eintrag in selektierteUploads()) eintrag.loescheDateiVomServer();
        }

        #endregion
    }
}
