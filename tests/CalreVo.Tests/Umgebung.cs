using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using VelsariaStub;

namespace CalreVo.Tests
{
    /// <summary>
    /// Startet die velsaria.com-Attrappe aus stubs/ einmal für alle Tests auf einem freien Port und gibt
    /// jedem Test einen frischen Datenordner des Programms, dessen Einstellungen auf sie zeigen.
    /// </summary>
    static class Umgebung
    {
        public const string Login = "kunde";
        public const string Passwort = "geheim";
        public static readonly string Daten = neuerOrdner();
        public static readonly VelsariaServer Server = starteServer();

        private static VelsariaServer starteServer()
        {
            VelsariaServer server = new VelsariaServer(0, Daten, new Dictionary<string, string> { { Login, Passwort } });
            server.Start();
            return server;
        }

        public static string neuerOrdner()
        {
            string ordner = Path.Combine(Path.GetTempPath(), "calrevo-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(ordner);
            return ordner;
        }

        /// <summary>
        /// Legt eine Datei bei der Attrappe ab, von Hand (braucht den Account) oder als freien Upload;
        /// gibt den Link zurück.
        /// </summary>
        public static string legeDateiAn(string name, byte[] inhalt, bool frei)
        {
            // die nächste Nummer nach allen vergebenen, wie sie die Attrappe auch für Uploads nimmt
            long hoechste = 0, nummer;
            string meta = Path.Combine(Daten, ".meta");
            Directory.CreateDirectory(meta);
            foreach (string pfad in Directory.GetDirectories(Daten).Concat(Directory.GetFiles(meta)))
            {
                if (long.TryParse(Path.GetFileName(pfad), out nummer)) hoechste = Math.Max(hoechste, nummer);
            }
            string id = (hoechste + 1).ToString();
            Directory.CreateDirectory(Path.Combine(Daten, id));
            File.WriteAllBytes(Path.Combine(Daten, id, name), inhalt);
            if (frei) File.WriteAllText(Path.Combine(meta, id), "killcode=\nfree=1\n");
            return "http://velsaria.com/files/" + id + "/" + name;
        }

        public static byte[] zufallsBytes(int anzahl)
        {
            byte[] bytes = new byte[anzahl];
            new Random(anzahl).NextBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Ein neuer Datenordner des Programms (XDG_CONFIG_HOME) mit einer Einstellungsdatei, die über den
        /// Proxy auf die Attrappe zeigt, und, wenn login gesetzt ist, einer Accountdatei.
        /// </summary>
        public static string richteProgrammEin(string login, string passwort)
        {
            // wie ein frischer Start: einen Netzwerkfehler, den der beim Schließen abgebrochene Thread eines
            // früheren Fensters gemeldet hat, gibt es in diesem Programm nicht
            Form1.NetzwerkFehler = false;
            string config = neuerOrdner();
            string speicherort = neuerOrdner();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
            string ordner = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CalreVo");

            Anwendungsdaten a = Anwendungsdaten.Instance;
            a.loescheLoginDaten();
            a.leseAccountInXMLDatei(Path.Combine(ordner, "account.xml"));
            if (login != null) a.speicherLoginDaten(login, passwort, true);
            a.leseZustandInXMLDatei(Path.Combine(ordner, "einstellungen.xml"));
            a.setEinstellungen("useproxy", "true");
            a.setEinstellungen("proxyserver", "127.0.0.1");
            a.setEinstellungen("proxyserverport", Server.Port);
            a.setEinstellungen("defaultspeicherort", speicherort);
            a.setEinstellungen("throttlevalue", -1);
            a.setEinstellungen("throttlevalueupload", -1);
            a.speicherZustandInXMLDatei();
            a.loescheLoginDaten();
            return speicherort;
        }

        /// <summary>
        /// Öffnet das Hauptfenster wie beim Start: es liest Einstellungen, Account und beide Queues.
        /// </summary>
        public static Form1 starteProgramm()
        {
            Form1 form = new Form1();
            form.Show();
            return form;
        }

        /// <summary>
        /// DONE zählt die Bytes schon im Schreibpuffer; die Datei ist erst ganz geschrieben, wenn sie die volle Länge hat.
        /// </summary>
        public static bool ganzGeladen(DownloadQueueEintrag eintrag, string pfad, int laenge)
        {
            return eintrag.getStatus() == "DONE" && Form1.holeDateiGroesse(pfad) == laenge;
        }

        /// <summary>
        /// Wartet, bis die Bedingung gilt, und arbeitet derweil die Nachrichten des Fensters ab.
        /// </summary>
        public static bool warte(Func<bool> bedingung, int sekunden = 30)
        {
            DateTime ende = DateTime.Now.AddSeconds(sekunden);
            while (!bedingung())
            {
                if (DateTime.Now > ende) return false;
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return true;
        }
    }
}
