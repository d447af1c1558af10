using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalreVo.Tests
{
    /// <summary>
    /// DownloadDatei.holeDatei holt eine URL in eine Datei und setzt bei den Bytes auf der Platte fort.
    /// </summary>
    public class DownloadDateiTests
    {
        [Fact]
        public void HoltDieDateiUndSetztEineTeildateiFort()
        {
            byte[] inhalt = Umgebung.zufallsBytes(100000);
            string link = Umgebung.legeDateiAn("einzeln.bin", inhalt, true).Replace("://", "://rs1.");
            string speicherort = Umgebung.richteProgrammEin(null, null);

            string ganz = Path.Combine(speicherort, "ganz.bin");
            DownloadDatei datei = new DownloadDatei(ganz, link, 0, inhalt.Length);
            datei.holeDatei();
            Assert.Equal(DownloadDatei.StatusCode.OK, datei.Status);
            Assert.Equal(inhalt, File.ReadAllBytes(ganz));

            // fortgesetzt bis vor das Ende des Bereichs: mitten in der Datei und ein Byte vor ihrem Ende
            foreach (int[] teilUndEnde in new[] { new[] { 30000, 60000 }, new[] { inhalt.Length - 1, inhalt.Length } })
            {
                string teil = Path.Combine(speicherort, "teil" + teilUndEnde[0] + ".bin");
                File.WriteAllBytes(teil, inhalt.Take(teilUndEnde[0]).ToArray());
                new DownloadDatei(teil, link, 0, teilUndEnde[1]).holeDatei();
                Assert.Equal(inhalt.Take(teilUndEnde[1]).ToArray(), File.ReadAllBytes(teil));
            }

            // ein Bereich mitten in der Datei, noch nichts auf der Platte
            string bereich = Path.Combine(speicherort, "bereich.bin");
            new DownloadDatei(bereich, link, 30000, 60000).holeDatei();
            Assert.Equal(inhalt.Skip(30000).Take(30000).ToArray(), File.ReadAllBytes(bereich));
        }

        [Fact]
        public void UnbekannteDateiIstHtml()
        {
            string speicherort = Umgebung.richteProgrammEin(null, null);
            DownloadDatei datei = new DownloadDatei(Path.Combine(speicherort, "nix.bin"), "http://rs1.velsaria.com/files/999999/nix.bin", 0, 0);
            datei.holeDatei();
            Assert.Equal(DownloadDatei.StatusCode.istHTML, datei.Status);
        }
    }
}
