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
            string domain = ueberwachung.domain;
            try
            {
                ueberwachung.domain = "localhost";
                Assert.True(ueberwachung.istNetzwerkVerfuegbar());
                ueberwachung.domain = "keiner.invalid";
                Assert.False(ueberwachung.istNetzwerkVerfuegbar());
            }
            finally
            {
                ueberwachung.domain = domain;
            }
        }

        [Fact]
        public void UploadsMitNetzwerkfehlerGehenWeiter()
        {
            string pfad = Path.Combine(Umgebung.neuerOrdner(), "weiter.bin");
            File.WriteAllBytes(pfad, Umgebung.zufallsBytes(4000));
            Umgebung.richteProgrammEin(null, null);
            Form1 form = Umgebung.starteProgramm();
            UploadQueueEintrag eintrag = form.uploadQueue.addEintrag(pfad);
            eintrag.Status = 5;
            Assert.Equal("NETWORK FAILURE", eintrag.StatusText);
            form.uploadQueue.starteUploads();
            Assert.Null(eintrag.meinThread);

            form.uploadQueue.setzeAlleNetzwerkErrorZurueck();

            Assert.True(Umgebung.warte(() => eintrag.StatusText == "DONE"));
            form.Close();
        }
    }
}
