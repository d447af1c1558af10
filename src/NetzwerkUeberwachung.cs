/*
 * Polls whether the host in domain is reachable and, after a recorded network error, brings
 * transfers back. starteUeberwachung shows a message, then starts a timer whose callback runs at
 * once and every 5 seconds on a thread-pool thread. Each tick pings the host; if it answers and
 * Form1.NetzwerkFehler is unset, polling stops. If the flag is set, an HTTP request must also
 * succeed; then the delegate gets false, the flag is cleared, polling stops, downloads restart and
 * uploads lose their network errors. The queues may stay null, but the delegate must be set first,
 * or recovery ends in the catch and repeats each tick.
 */
using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace CalreVo
{
    /// <summary>
    /// überwacht den Zustand einer Netzwerkverbindung
    /// </summary>
    public class NetzwerkUeberwachung
    {
        private static NetzwerkUeberwachung instance = new NetzwerkUeberwachung();
        public static NetzwerkUeberwachung Instance
        {
            get
            {
                return instance;
            }
        }

        private bool gestartet = false;
        private bool vorhanden = false;
        public string domain = "velsaria.com";

        private System.Threading.Timer myTimer;
        private Ping ping = new Ping();
        private MeldeNetzwerkWiederDa meinDelegate;
        private PingReply reply;

        public DownloadQueue downloadqueue;
        public UploadQueue uploadqueue;

        public void starteUeberwachung()
        {
            // A repeated call while monitoring runs returns here, so the message appears once per
            // run; MessageBox.Show blocks, so the timer starts only after the user closes it.
            if (gestartet)
                return;

            System.Windows.Forms.MessageBox.Show(CalreVo.Properties.Resources.Netzwerkfehler, CalreVo.Properties.Resources.Titelleiste);

            gestartet = true;

            // Erzeuge ein System.Threading.Timer, der sofort und danach
            // alle 5 Sekunden ein Tick wirft.
            // Diese Funktionalität ist manuell abschaltbar.
            lock (this)
            {
                try
                {
                    // The lock, shared with stopUeberwachung, keeps the timer from being created
                    // twice or replaced while it is disposed.
                    if (myTimer == null)
                    {
                        myTimer = new System.Threading.Timer(new TimerCallback(ueberwacheNetzwerkVerbindung));
                        // Beginn: 0ms (sofort starten)
                        // alle 5 Sekunden erfolgt ein Tick
                        myTimer.Change(0, 5000);
                    }
                }
                catch
                {

                }
            }
        }

        public void setzeDelegate(MeldeNetzwerkWiederDa funktion)
        {
            meinDelegate = funktion;
        }

        /// <summary>
        /// Callbacks may overlap when a ping and the HTTP request together outlast the period; the
        /// lock in istNetzwerkVerfuegbar lets only one ping run at a time.
        /// </summary>
        private void ueberwacheNetzwerkVerbindung(object sender)
        {
            // versucht, die Domain anzupingen
            if (istNetzwerkVerfuegbar())
            {   // Netzwerk ist soweit OK, Überwachung wird gestoppt, wenn kein Netzwerkfehler vorliegt
                if (!Form1.NetzwerkFehler)
                {
                    this.stopUeberwachung();
                }
                else
                {   //versucht, die Domain per HTTP anzusprechen
                    //wenn geht, ist das Netzwerk OK, sind wieder alle Downloadstatus OK und gibt es mindestens einen ungültigen Download --> Download wird gestartet
                    Uri url = new Uri("http://" + domain);
                    HttpWebRequest request = (HttpWebRequest)HttpWebRequest.Create(url);
                    request = Form1.AddProxyInfoToRequest(request);

                    try
                    {
                        // A timeout after 4 seconds or any other failure leaves the error flag
                        // set, so the next tick tries again.
                        request.Timeout = 4000;
                        WebResponse wr = request.GetResponse();
                        wr.Close();
                        meinDelegate.Invoke(false);
                        Form1.NetzwerkFehler = false;
                        this.stopUeberwachung();
                        if (downloadqueue != null)
                            downloadqueue.starteDownload();
                        if (uploadqueue != null)
                            uploadqueue.setzeAlleNetzwerkErrorZurueck();
                    }
                    catch
                    {
                        vorhanden = false;
                    }
                }
            }
        }

        /// <summary>
        /// Also called from inside the timer callback, where disposing lets the current run finish;
        /// clearing gestartet lets a later starteUeberwachung begin anew.
        /// </summary>
        public void stopUeberwachung()
        {
            lock (this)
            {
                if (this.myTimer != null)
                {
                    this.myTimer.Dispose();
                    this.myTimer = null;
                }
            }
            gestartet = false;
        }

        public bool istNetzwerkVerfuegbar()
        {
            lock (this)
            {
                try
                {
                    // Send throws for failures such as an unknown host; those count as
                    // unreachable, like any status other than Success.
                    reply = ping.Send(domain);
                }
                catch
                {
                    reply = null;
                }
                if (reply != null && reply.Status == IPStatus.Success)
                    vorhanden = true;
                else
                    vorhanden = false;
                return vorhanden;
            }
        }
    }
}
