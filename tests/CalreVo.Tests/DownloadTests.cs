/*
 * Drives downloads through Form1 and its DownloadQueue against the stub server. It covers free and
 * account files, pause and resume, local files that have gone missing, error statuses, file names
 * from Content-Disposition, and failed logins. Most tests first get a fresh program folder from
 * Umgebung.richteProgrammEin. They then open the window and feed links in through
 * uebernehmeStartParameter. Results are awaited with Umgebung.warte, which keeps pumping window
 * messages so the queue's work can go on meanwhile. Settings live in the shared
 * Anwendungsdaten.Instance, so a value set there still holds when the test opens a second window.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace CalreVo.Tests
{
    /// <summary>
    /// Die Downloads gegen die Attrappe, durch das Hauptfenster, wie es die Queue verbindet.
    /// </summary>
    public class DownloadTests
    {
        [Fact]
        public void FreieUndAccountDateiWerdenGanzGeladenUndDerNaechsteStartet()
        {
            // The two files get different sizes, so each saved file can only match its own
            // content.
            byte[] frei = Umgebung.zufallsBytes(300000), konto = Umgebung.zufallsBytes(200001);
            string linkFrei = Umgebung.legeDateiAn("frei.bin", frei, true);
            string linkKonto = Umgebung.legeDateiAn("konto.bin", konto, false);
            string speicherort = Umgebung.richteProgrammEin(Umgebung.Login, Umgebung.Passwort);
            Form1 form = Umgebung.starteProgramm();
            DownloadQueue queue = form.downloadQueue;
            // With only one download at a time, the account file can start only after the free
            // file has finished.
            queue.MaxDownloads = 1;

            // The first element is a program name. The queue still gets only the two links, and
            // both rows end up selected.
            form.uebernehmeStartParameter(new[] { "CalreVo.exe", linkFrei, linkKonto });

            Assert.Equal(2, queue.getLength());
            Assert.True(queue[0].meineViewReihe.Selected && queue[1].meineViewReihe.Selected);
            // Waiting on the second entry is enough, because with MaxDownloads at 1 it runs only
            // after the first is done.
            Assert.True(Umgebung.warte(() => Umgebung.ganzGeladen(queue[1], Path.Combine(speicherort, "konto.bin"), konto.Length)));
            Assert.Equal("DONE", queue[0].getStatus());
            Assert.Equal(frei, File.ReadAllBytes(Path.Combine(speicherort, "frei.bin")));
            Assert.Equal(konto, File.ReadAllBytes(Path.Combine(speicherort, "konto.bin")));
            form.Close();
        }

        [Fact]
        public void PauseSchliessenUndWeiterLaedtDenRestPerRange()
        {
            byte[] inhalt = Umgebung.zufallsBytes(400000);
            string link = Umgebung.legeDateiAn("teil.bin", inhalt, true);
            string speicherort = Umgebung.richteProgrammEin(null, null);
            string pfad = Path.Combine(speicherort, "teil.bin");
            Form1 form = Umgebung.starteProgramm();
            // Throttling slows the transfer so the pause lands in the middle of the file.
            form.downloadQueue.ThrottleSpeed = 64;
            form.uebernehmeStartParameter(new[] { link });
            DownloadQueueEintrag eintrag = form.downloadQueue[0];
            // At least 50000 bytes must be on disk before the pause.
            Assert.True(Umgebung.warte(() => Form1.holeDateiGroesse(pfad) > 50000));

            // The user stop is set before stopping, and the test then expects the status PAUSE.
            eintrag.setUserstop(true);
            eintrag.stopDownload();
            // der letzte Lese-Callback schließt die Datei und gibt allDone frei
            Assert.True(eintrag.allDone.WaitOne(10000));
            Assert.Equal("PAUSE", eintrag.getStatus());

            // weiter im selben Fenster: solange er läuft, startet ihn kein zweiter Aufruf noch einmal
            eintrag.setUserstop(false);
            // starteDownloadMitCheck is called again on every poll until the entry reports itself
            // active.
            Assert.True(Umgebung.warte(() => { eintrag.starteDownloadMitCheck(); return eintrag.getAktiv(); }));
            // This condition never holds, so the call is a one-second wait that keeps pumping
            // messages; its result is ignored.
            Umgebung.warte(() => false, 1);
            // A second start request on an entry that is already running returns false.
            Assert.False(eintrag.starteDownloadMitCheck());
            eintrag.setUserstop(true);
            eintrag.stopDownload();
            Assert.True(eintrag.allDone.WaitOne(10000));
            form.Close();
            long teil = Form1.holeDateiGroesse(pfad);
            // The partial file after closing must be neither below the pause point nor complete.
            // For a 400000-byte file, that is 50000 to 399999 bytes.
            Assert.InRange(teil, 50000, 399999);

            // Lifting the throttle in the shared settings lets the reopened window fetch the rest
            // without delay.
            Anwendungsdaten.Instance.setEinstellungen("throttlevalue", -1);
            form = Umgebung.starteProgramm();
            eintrag = form.downloadQueue[0];
            // The reopened window restores the entry from the saved queue, still paused.
            Assert.Equal("PAUSE", eintrag.getStatus());
            eintrag.setUserstop(false);
            Assert.True(eintrag.starteDownloadMitCheck());
            // The full length plus the byte-for-byte match below show that the rest was appended
            // to the partial file without gaps or repeats.
            Assert.True(Umgebung.warte(() => Umgebung.ganzGeladen(eintrag, pfad, inhalt.Length)));
            Assert.Equal(inhalt, File.ReadAllBytes(pfad));

            // Deleting the only entry must leave the queue empty.
            form.downloadQueue.delEintrag(eintrag);
            Assert.Equal(0, form.downloadQueue.getLength());
            form.Close();
        }

        [Fact]
        public void FertigerEintragOhneDateiWirdNachEinstellungVerworfenOderNeuGeladen()
        {
            byte[] inhalt = Umgebung.zufallsBytes(1000);
            string link = Umgebung.legeDateiAn("weg.bin", inhalt, true);
            string speicherort = Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            form.uebernehmeStartParameter(new[] { link });
            // The entry must be DONE before closing, so it is saved as a finished download.
            Assert.True(Umgebung.warte(() => form.downloadQueue[0].getStatus() == "DONE"));
            form.Close();

            File.Delete(Path.Combine(speicherort, "weg.bin"));
            // Setting 2 makes a finished entry whose file is gone load again when the program
            // starts.
            Anwendungsdaten.Instance.setEinstellungen("zeigemissinglocalfilewarnung", "2");
            // Saving writes the setting to the XML file that the next window reads at startup.
            Anwendungsdaten.Instance.speicherZustandInXMLDatei();
            form = Umgebung.starteProgramm();
            Assert.True(Umgebung.warte(() => form.downloadQueue.getLength() == 1
                && Umgebung.ganzGeladen(form.downloadQueue[0], Path.Combine(speicherort, "weg.bin"), inhalt.Length)));
            Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(speicherort, "weg.bin")));
            form.Close();

            File.Delete(Path.Combine(speicherort, "weg.bin"));
            // Setting 1 drops such an entry instead, so the reopened queue is empty.
            Anwendungsdaten.Instance.setEinstellungen("zeigemissinglocalfilewarnung", "1");
            Anwendungsdaten.Instance.speicherZustandInXMLDatei();
            form = Umgebung.starteProgramm();
            Assert.Equal(0, form.downloadQueue.getLength());
            form.Close();
        }

        [Fact]
        public void UnbekannteDateiUndFehlenderAccountUndFremderLink()
        {
            string link = Umgebung.legeDateiAn("konto.bin", new byte[10], false);
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            DownloadQueue queue = form.downloadQueue;

            // File 999999 does not exist at the stub. The second link is an account file, but this
            // test has no account stored.
            form.uebernehmeStartParameter(new[] { "http://velsaria.com/files/999999/nix.bin", link });
            // A link that is not on velsaria.com is not added, so the queue stays at two entries.
            form.uebernehmeStartParameter(new[] { "http://example.org/files/1/a.bin" });

            Assert.Equal(2, queue.getLength());
            Assert.True(Umgebung.warte(() => queue[0].getStatus() == "NOT AVAILABLE"));
            Assert.Equal("ACCOUNT MISSING", queue[1].getStatus());

            // ein Speicherort, der sich nicht anlegen lässt
            string datei = Path.Combine(Umgebung.neuerOrdner(), "datei");
            // A plain file used as the parent folder makes the save location impossible to create.
            File.WriteAllText(datei, "");
            Anwendungsdaten.Instance.setEinstellungen("defaultspeicherort", Path.Combine(datei, "unter"));
            form.uebernehmeStartParameter(new[] { Umgebung.legeDateiAn("frei.bin", new byte[10], true) });
            // The third entry must fail with FILE ERROR and end up neither active nor restarted.
            Assert.True(Umgebung.warte(() => queue[2].getStatus() == "FILE ERROR"));
            Assert.False(queue[2].getAktiv());
            // gestoppt: die Queue startet ihn nicht gleich wieder
            Assert.True(queue[2].getUserstop());
            form.Close();
        }

        [Fact]
        public void DateinameKommtAusContentDispositionMitAnfuehrungszeichen()
        {
            byte[] inhalt = Umgebung.zufallsBytes(1000);
            string speicherort = Umgebung.richteProgrammEin(null, null);
            Anwendungsdaten.Instance.speicherLoginDaten(Umgebung.Login, Umgebung.Passwort, true);
            // Without the proxy, the request goes straight to the local listener instead of the
            // stub.
            Anwendungsdaten.Instance.setEinstellungen("useproxy", "false");
            // ein fremder Server, der den Namen in Anführungszeichen und danach einen weiteren Parameter sendet
            TcpListener frei = new TcpListener(IPAddress.Loopback, 0);
            // Port 0 lets the system pick a free port, which is released again before HttpListener
            // binds to it.
            frei.Start();
            int port = ((IPEndPoint)frei.LocalEndpoint).Port;
            frei.Stop();
            HttpListener server = new HttpListener();
            server.Prefixes.Add("http://127.0.0.1:" + port + "/");
            server.Start();
            // Only one BeginGetContext is issued, so the listener answers exactly one request.
            server.BeginGetContext(delegate (IAsyncResult ergebnis)
            {
                HttpListenerResponse antwort = server.EndGetContext(ergebnis).Response;
                antwort.ContentType = "application/octet-stream";
                // The quoted name contains a space and is followed by another parameter. The saved
                // file must be named "mit name.bin", without quotes or the size part.
                antwort.AddHeader("Content-Disposition", "attachment; filename=\"mit name.bin\"; size=1000");
                antwort.ContentLength64 = inhalt.Length;
                antwort.OutputStream.Write(inhalt, 0, inhalt.Length);
                antwort.Close();
            }, null);

            // This queue has no window, and the test starts its single entry directly with
            // starteDownload.
            DownloadQueue queue = new DownloadQueue("", null);
            DownloadQueueEintrag eintrag = queue.addEintrag("http://127.0.0.1:" + port + "/datei", speicherort);
            eintrag.starteDownload();

            Assert.True(Umgebung.warte(() => Umgebung.ganzGeladen(eintrag, Path.Combine(speicherort, "mit name.bin"), inhalt.Length)));
            Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(speicherort, "mit name.bin")));
            server.Close();
        }

        [Fact]
        public void UnbekannterLoginMarkiertDenAccount()
        {
            string link = Umgebung.legeDateiAn("konto.bin", new byte[10], false);
            Umgebung.richteProgrammEin("niemand", "x");
            Form1 form = Umgebung.starteProgramm();
            form.uebernehmeStartParameter(new[] { link });

            // The failure must show both on the entry and as the statustext of the "niemand"
            // account in the stored login data.
            Assert.True(Umgebung.warte(() => form.downloadQueue[0].getStatus() == "ACCOUNT NOT FOUND"
                && "ACCOUNT NOT FOUND".Equals(Anwendungsdaten.Instance.getLoginDaten("niemand")["statustext"])));
            form.Close();
        }

        [Fact]
        public void FalschesPasswortMeldetUndStopptAlleDownloads()
        {
            string link = Umgebung.legeDateiAn("konto.bin", Umgebung.zufallsBytes(100), false);
            string frei = Umgebung.legeDateiAn("frei.bin", Umgebung.zufallsBytes(300000), true);
            Umgebung.richteProgrammEin(null, null);
            // The login is known to the stub but is saved with the wrong password.
            Anwendungsdaten.Instance.speicherLoginDaten(Umgebung.Login, "falsch", true);
            // eine eigene Queue ohne Fenster, damit die Meldung bei diesem Test ankommt statt in einer MessageBox
            Form1 form = new Form1();
            form.fehlenUserDaten = false;
            DownloadQueue queue = new DownloadQueue("", form);
            // The slow throttle keeps the free download running when the login error comes in.
            queue.ThrottleSpeed = 16;
            string meldung = null;
            // The error text arrives as the event's source object.
            queue.MeldeFehlerListenerListe += delegate (object source, EventArgs e) { meldung = source.ToString(); };

            // The free link comes first, so the test can check that the login error stops it too.
            queue.setzeRSMLinksInDieDownloadqueue(new[] { frei, link }, "");

            Assert.True(Umgebung.warte(() => meldung != null));
            Assert.Equal("Username/Password wrong", meldung);
            // No download may stay active after the error, including the free one.
            Assert.Equal(0, queue.getAktiveAnzahl());
            // The throttle is set back to unthrottled at the end.
            queue.ThrottleSpeed = -1;
        }
    }
}
