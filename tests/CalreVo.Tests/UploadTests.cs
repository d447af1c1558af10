/*
 * Tests for the main window's upload queue, run against the server whose stored files lie under
 * Umgebung.Daten. Each test writes a local file of random bytes, sets up the program with or
 * without a login, starts Form1 and queues the file through ladeHoch. It then waits on the entry's
 * status or byte count and compares the server's copy with the local bytes. The tests cover free
 * and premium uploads, chunked sending with a checksum, a resent chunk after a bad checksum, pause
 * and resume across a restart, deletion and throttling.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Xunit;

namespace CalreVo.Tests
{
    /// <summary>
    /// Die Uploads gegen die Attrappe, durch das Hauptfenster und seine Uploadqueue.
    /// </summary>
    public class UploadTests
    {
        /// <summary>
        /// Writes groesse random bytes into a fresh folder from Umgebung, so each test has its own
        /// source path.
        /// </summary>
        private static string legeLokaleDateiAn(string name, int groesse)
        {
            string pfad = Path.Combine(Umgebung.neuerOrdner(), name);
            File.WriteAllBytes(pfad, Umgebung.zufallsBytes(groesse));
            return pfad;
        }

        /// <summary>
        /// Wie "Upload...": die Datei in die Uploadqueue und die Uploads starten.
        /// </summary>
        private static UploadQueueEintrag ladeHoch(Form1 form, string pfad)
        {
            // addEintrag only queues the file, and starteUploads is what sets the upload going.
            UploadQueueEintrag eintrag = form.uploadQueue.addEintrag(pfad);
            form.uploadQueue.starteUploads();
            return eintrag;
        }

        /// <summary>
        /// Die Bytes, die die Attrappe zum Downloadlink des Eintrags hält.
        /// </summary>
        private static byte[] aufDemServer(UploadQueueEintrag eintrag)
        {
            // The server copy lies at Daten/Fileid/file name without path, so this path resolves
            // only once the server has assigned a Fileid.
            return File.ReadAllBytes(Path.Combine(Umgebung.Daten, eintrag.Fileid.ToString(), eintrag.DateinameOhnePfad));
        }

        [Fact]
        public void FreierUploadEndetMitLinkUndDerLinkLaedtDieDatei()
        {
            string pfad = legeLokaleDateiAn("klein.bin", 5000);
            // With a null login and password the program runs without an account, and the returned
            // folder is where downloads land, as used at 54.
            string speicherort = Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);

            // die Reihe zeigt den Stand, sobald das Fenster sie neu gezeichnet hat
            Assert.True(Umgebung.warte(() => "DONE".Equals(eintrag.meineViewReihe.Cells[2].Value)));
            Assert.Equal("Free", eintrag.UploadartText);
            Assert.Equal(File.ReadAllBytes(pfad), aufDemServer(eintrag));
            // Column 6 of the entry's row shows the same download link.
            Assert.Equal(eintrag.Downloadlink, eintrag.meineViewReihe.Cells[6].Value);

            // The link is handed in as a start parameter, which queues it as a download, so
            // downloadQueue[0] is that entry.
            form.uebernehmeStartParameter(new[] { eintrag.Downloadlink });
            // ganzGeladen is asked whether the entry has brought all 5000 bytes to the target
            // path.
            Assert.True(Umgebung.warte(() => Umgebung.ganzGeladen(form.downloadQueue[0], Path.Combine(speicherort, "klein.bin"), 5000)));
            Assert.Equal(File.ReadAllBytes(pfad), File.ReadAllBytes(Path.Combine(speicherort, "klein.bin")));
            form.Close();
        }

        [Fact]
        public void GrosseDateiGehtInChunksMitPruefsumme()
        {
            string pfad = legeLokaleDateiAn("gross.bin", 2500000);
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);

            Assert.True(Umgebung.warte(() => eintrag.StatusText == "DONE"));
            // All 2,500,000 bytes must be counted as sent and both sides must give the same MD5
            // through the entry's own berechneMD5.
            Assert.Equal(2500000, eintrag.Gesendetbytes);
            Assert.Equal(eintrag.berechneMD5(File.ReadAllBytes(pfad)), eintrag.berechneMD5(aufDemServer(eintrag)));
            form.Close();
        }

        [Fact]
        public void FalschePruefsummeSchneidetAbUndSendetDenChunkNeu()
        {
            string pfad = legeLokaleDateiAn("md5.bin", 1624000);
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            // A low ThrottleSpeed keeps the upload running long enough for the server file to be
            // changed below.
            form.uploadQueue.ThrottleSpeed = 512;
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);
            // A Fileid above 0 means the server has created the file, so the path opened below
            // exists.
            Assert.True(Umgebung.warte(() => eintrag.Fileid > 0));

            // Bytes, die nicht zur Datei gehören, hinter dem ersten Chunk: die Prüfsumme am Ende stimmt nicht
            using (FileStream server = new FileStream(Path.Combine(Umgebung.Daten, eintrag.Fileid.ToString(), "md5.bin"), FileMode.Append))
                server.Write(new byte[100], 0, 100);

            // The thread gets 30000 ms, and the byte compare at 89 shows the extra 100 bytes were
            // cut off and the chunk was sent again.
            Assert.True(eintrag.meinThread.Join(30000));
            Assert.Equal("DONE", eintrag.StatusText);
            Assert.Equal(File.ReadAllBytes(pfad), aufDemServer(eintrag));
            form.Close();
        }

        [Fact]
        public void MitAktivemAccountPremiumUndFalschesPasswortGibtUploadError()
        {
            string pfad = legeLokaleDateiAn("premium.bin", 3000);
            Umgebung.richteProgrammEin(Umgebung.Login, Umgebung.Passwort);
            Form1 form = Umgebung.starteProgramm();
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);
            Assert.True(Umgebung.warte(() => eintrag.StatusText == "DONE"));
            Assert.Equal("Premium", eintrag.UploadartText);
            // pruefeLink maps each link to a string array, and element 0 is "1" here for the
            // stored file, against "0" after the deletion at 150.
            Assert.Equal("1", ((string[])DownloadQueue.pruefeLink(eintrag.Downloadlink)[eintrag.Downloadlink])[0]);

            Anwendungsdaten.Instance.speicherLoginDaten(Umgebung.Login, "falsch", true);
            UploadQueueEintrag falsch = ladeHoch(form, pfad);
            Assert.True(Umgebung.warte(() => falsch.StatusText == "UPLOAD ERROR"));
            // A rejected login leaves Fileid at 0, so no server file is made.
            Assert.Equal(0, falsch.Fileid);
            form.Close();
        }

        [Fact]
        public void PauseUndNeustartSetzenDenUploadFort()
        {
            string pfad = legeLokaleDateiAn("resume.bin", 2100000);
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            form.uploadQueue.ThrottleSpeed = 1024;
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);
            // Pausing is only tried once at least 1,024,000 bytes are sent and
            // Verbindungunterbrochen is set.
            Assert.True(Umgebung.warte(() => eintrag.Gesendetbytes >= 1024000 && eintrag.Verbindungunterbrochen));

            eintrag.setUploadStop();
            Assert.True(eintrag.meinThread.Join(10000));
            Assert.Equal("PAUSE", eintrag.StatusText);
            // After the stop the count sits at exactly 1,024,000 bytes.
            Assert.Equal(1024000, eintrag.Gesendetbytes);
            // setUploadWarte puts the entry back to waiting, so starteUploads picks it up again.
            eintrag.setUploadWarte();
            form.uploadQueue.starteUploads();
            Assert.True(Umgebung.warte(() => eintrag.Gesendetbytes > 1024000 + 100000));
            form.Close();
            // Closing the form while sending must end the upload thread within 10000 ms.
            Assert.True(eintrag.meinThread.Join(10000));

            // The restarted program reloads the queue, and entry 0 keeps the old Fileid, so it
            // finishes into the same server file.
            form = Umgebung.starteProgramm();
            UploadQueueEintrag fortgesetzt = form.uploadQueue[0];
            Assert.Equal(eintrag.Fileid, fortgesetzt.Fileid);
            Assert.True(Umgebung.warte(() => fortgesetzt.StatusText == "DONE"));
            Assert.Equal(File.ReadAllBytes(pfad), aufDemServer(fortgesetzt));
            form.Close();
        }

        [Fact]
        public void FreierUploadWirdVomServerGeloescht()
        {
            string pfad = legeLokaleDateiAn("loeschen.bin", 2000);
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);
            Assert.True(Umgebung.warte(() => eintrag.StatusText == "DONE"));

            eintrag.loescheDateiVomServer();

            Assert.Equal("0", ((string[])DownloadQueue.pruefeLink(eintrag.Downloadlink)[eintrag.Downloadlink])[0]);
            form.Close();
        }

        [Fact]
        public void DrosselungBegrenztDasSenden()
        {
            string pfad = legeLokaleDateiAn("langsam.bin", 600000);
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            form.uploadQueue.ThrottleSpeed = 64;
            UploadQueueEintrag eintrag = ladeHoch(form, pfad);
            // A condition that never holds makes warte just let its limit of 3 pass.
            Umgebung.warte(() => false, 3);
            // At throttle 64 the count must lie between 64,000 and 4 × 64,000 bytes.
            Assert.InRange(eintrag.Gesendetbytes, 64000, 4 * 64000);

            // ThrottleSpeed -1 lifts the limit, so the rest of the 600,000 bytes finishes within
            // the limit of 5.
            form.uploadQueue.ThrottleSpeed = -1;
            Assert.True(Umgebung.warte(() => eintrag.StatusText == "DONE", 5));
            form.Close();
        }
    }
}
