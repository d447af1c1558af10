/*
 * Turning off xUnit parallel runs for the whole assembly keeps tests apart, since they share
 * Anwendungsdaten.Instance, NetzwerkUeberwachung.Instance, the static Form1.NetzwerkFehler and the
 * XDG_CONFIG_HOME variable. This class checks the rules the other tests rely on: reading and
 * writing settings and accounts as XML, formatting remaining time, reading codes from error pages,
 * splitting the upload speed limit, and filtering links.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreVo.Tests
{
    /// <summary>
    /// Die Regeln, auf denen Downloads und Uploads stehen: Einstellungen und Account, Queue, Linkprüfung.
    /// </summary>
    public class RegelnTests
    {
        private static string neueDatei()
        {
            // Neither the folder nor the file exists yet, so the first read finds nothing.
            return Path.Combine(Path.GetTempPath(), "calrevo-" + Guid.NewGuid().ToString("N"), "datei.xml");
        }

        [Fact]
        public void EinstellungenFehlenUndWerdenAlsXmlGelesenUndGeschrieben()
        {
            Anwendungsdaten a = Anwendungsdaten.Instance;
            string datei = neueDatei();
            a.setEinstellungen("autonextstart", "false");
            // Reading a missing file resets the settings to their defaults. That turns
            // autonextstart back to "true" and sets zeigemissinglocalfilewarnung to 0.
            a.leseZustandInXMLDatei(datei);
            Assert.Equal("true", a.getEinstellungen("autonextstart"));
            Assert.Equal(0, a.getEinstellungenAsInt("zeigemissinglocalfilewarnung"));

            a.setEinstellungen("throttlevalue", 64);
            // Saving writes to the file last passed to leseZustandInXMLDatei, which is why reading
            // it again gives 64.
            a.speicherZustandInXMLDatei();
            a.setEinstellungen("throttlevalue", "1");
            a.leseZustandInXMLDatei(datei);
            Assert.Equal(64, a.getEinstellungenAsInt("throttlevalue"));
            Assert.Contains("<rs:einstellungen>", File.ReadAllText(datei));
        }

        [Fact]
        public void AccountWirdGespeichertGeaendertUndGelesen()
        {
            Anwendungsdaten a = Anwendungsdaten.Instance;
            string datei = neueDatei();
            a.loescheLoginDaten();
            // Reading a missing file starts an empty account list tied to that path. The later
            // changes are written there, since they survive the next loescheLoginDaten and reread.
            a.leseAccountInXMLDatei(datei);
            a.speicherLoginDaten("alt", "pw1", true);
            // Renaming alt to neu replaces the account rather than adding one, so one entry
            // remains.
            a.changeLoginDaten("alt", "neu", "pw2", false);

            a.loescheLoginDaten();
            a.leseAccountInXMLDatei(datei);
            Hashtable konten = a.getLoginDaten();
            Assert.Single(konten);
            Hashtable konto = a.getLoginDaten("neu");
            Assert.Equal("pw2", konto["passwort"]);
            // The active flag is stored as the text of the boolean.
            Assert.Equal("False", konto["aktiv"]);
            a.loescheLoginDaten();
        }

        [Fact]
        public void RestzeitZeigtSekundenUndMinuten()
        {
            Queue q = new DownloadQueue("", null);
            // (600 - 100) / 100 gives 5 seconds, shown as "00:05". Further cases: 600 / 10 gives
            // 60 seconds, "1:00"; 1000000 / 10000 gives 100 seconds, "1:40"; 7205 at 1 per second
            // gives "120:05", as minutes do not roll over into hours. A speed of 0 gives "00:00".
            Assert.Equal("00:05", q.ermittelRemainingTime(100, 600, 100));
            Assert.Equal("1:00", q.ermittelRemainingTime(10, 600, 0));
            Assert.Equal("1:40", q.ermittelRemainingTime(10000, 1000000, 0));
            Assert.Equal("120:05", q.ermittelRemainingTime(1, 7205, 0));
            Assert.Equal("00:00", q.ermittelRemainingTime(0, 7205, 0));
        }

        [Fact]
        public void FehlerseitenGebenCodeUndText()
        {
            Queue q = new DownloadQueue("", null);
            // Only codes inside the comment marker count, and with two markers the test expects 4.
            // A bare E#4 gives -1.
            Assert.Equal(4, q.getHtmlErrorCode("<html><!-- E#1 --> <!-- E#4 --></html>"));
            Assert.Equal(-1, q.getHtmlErrorCode("<html>E#4</html>"));
            Assert.Equal(-1, q.getHtmlErrorCode("x"));
            Assert.Equal(10, q.getHtmlErrorCode("<html><!-- E#10 --></html>"));
            Assert.Equal("ACCOUNT NOT FOUND", q.getHtmlErrorCodeText(1));
            Assert.Equal("NOT AVAILABLE", q.getHtmlErrorCodeText(4));
            // Code 3 has no text. 403 means the traffic limit, 404 a client error, and both 500
            // and 503 a server error.
            Assert.Equal("", q.getHtmlErrorCodeText(3));
            Assert.Equal("TRAFFICLIMIT REACHED", q.getHtmlErrorCodeText(403));
            Assert.Equal("CLIENT ERROR", q.getHtmlErrorCodeText(404));
            Assert.Equal("SERVER ERROR", q.getHtmlErrorCodeText(503));
            Assert.Equal("SERVER ERROR", q.getHtmlErrorCodeText(500));
        }

        [Fact]
        public void HoechstgeschwindigkeitWirdUnterAktivenGeteiltUndGespeichert()
        {
            UploadQueue q = new UploadQueue("", null);
            // -1 means no limit.
            Assert.Equal(-1, q.holeMaxSpeed());
            q.ThrottleSpeed = 64;
            // The setter also stores the value in the shared settings as throttlevalueupload.
            Assert.Equal("64", Anwendungsdaten.Instance.getEinstellungen("throttlevalueupload"));
            // 64 becomes 64000, and with four entries at status 1, 64000 / 4 gives 16000 per
            // upload.
            Assert.Equal(64000, q.holeMaxSpeed());
            string datei = Path.GetTempFileName();
            for (int i = 0; i < 4; i++) q.addEintrag(datei).Status = 1;
            Assert.Equal(16000, q.holeMaxSpeed());
            q.ThrottleSpeed = -1;
        }

        [Fact]
        public void LinkpruefungLaesstFremdeLinksAusUndFragtFertigeNicht()
        {
            // The example.org link and the velsaria.com link outside /files/ are left out. The
            // third link is flagged true and is kept with "-1", an empty field, and the name and
            // number taken from its path.
            Hashtable ergebnis = DownloadQueue.checkLinks(
                new[] { "http://example.org/files/1/a.bin", "http://velsaria.com/other/1", "http://rs3.velsaria.com/files/77/b.zip" },
                new[] { false, false, true });
            Assert.Single(ergebnis);
            Assert.Equal(new[] { "-1", "", "b.zip", "77" }, (string[])ergebnis["http://rs3.velsaria.com/files/77/b.zip"]);
        }
    }
}
