/*
 * Checks that a download stopped with ACCOUNT NOT FOUND starts again once the main window is given
 * new login data. The new login and password must replace the old account in account.xml, and the
 * old login name must no longer appear there.
 */
using System;
using System.IO;
using Xunit;

namespace CalreVo.Tests
{
    public class AccountTests
    {
        [Fact]
        public void GeaenderterAccountAusDemDialogWirdGespeichertUndDerDownloadLaeuftWieder()
        {
            // The file is created with frei set to false, so fetching it needs an account. The
            // stub server knows only the login "kunde" with password "geheim".
            byte[] inhalt = Umgebung.zufallsBytes(5000);
            string link = Umgebung.legeDateiAn("konto.bin", inhalt, false);
            // "niemand" is not known to the stub, so the first attempt has to fail with ACCOUNT
            // NOT FOUND.
            string speicherort = Umgebung.richteProgrammEin("niemand", "x");
            Form1 form = Umgebung.starteProgramm();
            form.uebernehmeStartParameter(new[] { link });
            DownloadQueueEintrag eintrag = form.downloadQueue[0];
            // The second argument puts the actual status into the failure message.
            Assert.True(Umgebung.warte(() => eintrag.getStatus() == "ACCOUNT NOT FOUND"), eintrag.getStatus());

            LoginDatenEingabe eingabe = new LoginDatenEingabe();
            eingabe.Login = Umgebung.Login;
            eingabe.Passwort = Umgebung.Passwort;
            // The second argument names the stored account whose data the dialog values replace.
            form.uebernehmeLoginDaten(eingabe, "niemand");

            Assert.True(Umgebung.warte(() => Umgebung.ganzGeladen(eintrag, Path.Combine(speicherort, "konto.bin"), inhalt.Length)));
            Assert.Equal(inhalt, File.ReadAllBytes(Path.Combine(speicherort, "konto.bin")));
            // On .NET under Linux, ApplicationData resolves through the XDG_CONFIG_HOME folder
            // that richteProgrammEin set for this test.
            string konto = File.ReadAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalreVo", "account.xml"));
            Assert.Contains("<login>kunde</login>", konto);
            Assert.Contains("<passwort>geheim</passwort>", konto);
            Assert.DoesNotContain("niemand", konto);
            form.Close();
        }
    }
}
