/*
 * Checks how NetzwerkUeberwachung decides whether the network is there, and what happens after a
 * network failure. For downloads, setting the static Form1.NetzwerkFehler stops a running transfer
 * with NETWORK FAILURE. A later queue.starteDownload then finishes the file. For uploads, an entry
 * with status 5 is not started until setzeAlleNetzwerkErrorZurueck is called, and a saved entry
 * with that status carries on after a restart.
 */
using System;
using System.IO;
using Xunit;

namespace CalreVo.Tests
{
    /// <summary>
    /// Die Netzwerküberwachung und was nach einem Netzwerkfehler weitergeht.
    /// </summary>
    public class NetzwerkTests
    {
        [Fact]
        public void NetzwerkIstDaWennDerNameAntwortet()
        {
            NetzwerkUeberwachung ueberwachung = NetzwerkUeberwachung.Instance;
            // NetzwerkUeberwachung.Instance is shared by every test, so the domain is put back in
            // finally even if an assertion fails.
            string domain = ueberwachung.domain;
            try
            {
                ueberwachung.domain = "localhost";
                Assert.True(ueberwachung.istNetzwerkVerfuegbar());
                // Names under the reserved .invalid top-level domain never resolve, so the check
                // must report no network.
                ueberwachung.domain = "keiner.invalid";
                Assert.False(ueberwachung.istNetzwerkVerfuegbar());
            }
            finally
            {
                ueberwachung.domain = domain;
            }
        }

        [Fact]
        public void DownloadHaeltBeimNetzwerkfehlerUndSetztDanachFort()
        {
            byte[] inhalt = Umgebung.zufallsBytes(300000);
            string link = Umgebung.legeDateiAn("netz.bin", inhalt, true);
            string speicherort = Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            DownloadQueue queue = form.downloadQueue;
            // Throttling keeps the download running long enough for the error to arrive
            // mid-transfer.
            queue.ThrottleSpeed = 64;
            form.uebernehmeStartParameter(new[] { link });
            DownloadQueueEintrag eintrag = queue[0];
            Assert.True(Umgebung.warte(() => eintrag.getAktuelleBytes() > 30000));

            // wie ein anderer Transfer, der den Fehler meldet; ohne die Überwachung und ihre Meldung
            Form1.NetzwerkFehler = true;
            try
            {
                // allDone is released once the running transfer has stopped.
                Assert.True(eintrag.allDone.WaitOne(10000));
                Assert.False(eintrag.getAktiv());
                Assert.Equal("NETWORK FAILURE", eintrag.getStatus());
            }
            finally
            {
                // The flag is static, so it is cleared in finally; a leftover error would
                // otherwise block the resume and later tests.
                Form1.NetzwerkFehler = false;
            }

            // wie die Überwachung, wenn velsaria.com wieder antwortet
            queue.ThrottleSpeed = -1;
            // starteDownload is called on every poll until the entry runs again or is already
            // finished.
            Assert.True(Umgebung.warte(() => { queue.starteDownload(); return eintrag.getAktiv() || eintrag.getFertig(); }));
            Assert.True(Umgebung.warte(() => Umgebung.ganzGeladen(eintrag, Path.Combine(speicherort, "netz.bin"), inhalt.Length)));
            Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(speicherort, "netz.bin")));
            form.Close();
        }

        [Fact]
        public void UploadsMitNetzwerkfehlerGehenWeiter()
        {
            string pfad = Path.Combine(Umgebung.neuerOrdner(), "weiter.bin");
            File.WriteAllBytes(pfad, Umgebung.zufallsBytes(4000));
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            UploadQueueEintrag eintrag = form.uploadQueue.addEintrag(pfad);
            // Status 5 is shown as NETWORK FAILURE.
            eintrag.Status = 5;
            Assert.Equal("NETWORK FAILURE", eintrag.StatusText);
            form.uploadQueue.starteUploads();
            // starteUploads does not create a thread for an entry in this state.
            Assert.Null(eintrag.meinThread);

            form.uploadQueue.setzeAlleNetzwerkErrorZurueck();

            Assert.True(Umgebung.warte(() => eintrag.StatusText == "DONE"));

            // mit NETWORK FAILURE gespeichert, geht er nach dem nächsten Start weiter
            form.uploadQueue.addEintrag(pfad).Status = 5;
            form.Close();
            form = Umgebung.starteProgramm();
            Assert.True(Umgebung.warte(() => form.uploadQueue[1].StatusText == "DONE"));
            form.Close();
        }
    }
}
