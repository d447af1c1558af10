/*
 * Keeps the program's settings and login accounts in one shared instance, each in a Hashtable, and
 * moves them to and from XML files. Both read methods remember their path and run the same parser,
 * which fills settings and accounts from whatever sections the file holds. The save methods are
 * split: one writes only the settings, the other only the accounts. Their parameterless forms
 * write to the path set by the matching read call and do nothing before it. Account changes are
 * written at once, while settings changes stay in memory until the caller saves.
 */
using System;
using System.Collections;
using System.Text;
using System.Net.Sockets;
using System.Web;
using System.Xml;
using System.IO;
using System.Windows.Forms;
using CalreVo.Properties;

namespace CalreVo
{
    /**
     * diese Klasse dient zur Speicherung veränderlicher Anwendungseinstellungen
     * 
     * */
    public sealed class Anwendungsdaten
    {
        /// <summary>
        /// Created once when the type is first used; every caller shares this object and its two
        /// tables.
        /// </summary>
        private static Anwendungsdaten instance = new Anwendungsdaten();
        public static Anwendungsdaten Instance
        {
            get
            {
                return instance;
            }
        }

        private bool userdatenOK = true;
        public bool UserdatenOK
        {
            get
            {
                return userdatenOK;
            }
            set
            {
                userdatenOK = value;
            }
        }

        /// <summary>
        /// Settings by name; values read from a file are strings, while the defaults also hold
        /// ints, so readers go through ToString.
        /// </summary>
        private Hashtable daten = new Hashtable();
        /// <summary>
        /// Accounts by login; each value is a Hashtable with the keys login, passwort, aktiv and
        /// statustext, where aktiv is a bool after speicherLoginDaten but a string after reading a
        /// file.
        /// </summary>
        private Hashtable logindaten = new Hashtable();
        /// <summary>
        /// Paths set by leseZustandInXMLDatei and leseAccountInXMLDatei; while empty, the matching
        /// parameterless save writes nothing.
        /// </summary>
        private string dateiEinstellungen = "";
        private string dateiAccount = "";

        public int maxAccountAnzahl = 1;


        public string getEinstellungen(string name)
        {
            return getEinstellungen(name, "");
        }

        public string getEinstellungen(string name, string vorwahl)
        {
            if (daten.ContainsKey(name))
                return daten[name].ToString();
            return vorwahl;
        }

        public int getEinstellungenAsInt(string name)
        {
            return getEinstellungenAsInt(name, 0);
        }

        /// <summary>
        /// Unknown names parse vorwahl itself, and text that is no number also falls back: "abc"
        /// with vorwahl 5 gives 5, while "60" gives 60.
        /// </summary>
        public int getEinstellungenAsInt(string name, int vorwahl)
        {
            try
            {
                return Int32.Parse(getEinstellungen(name, vorwahl.ToString()));
            }
            catch
            {
                return vorwahl;
            }
        }

        /// <summary>
        /// A missing name yields "", which Boolean.Parse rejects, so the result is false; "True"
        /// and "true" both give true because the parse ignores case.
        /// </summary>
        public bool getEinstellungenAsBool(string name)
        {
            try
            {
                return Boolean.Parse(getEinstellungen(name));
            }
            catch
            {
                return false;
            }
        }

        public void setEinstellungen(string name, string wert)
        {
            daten[name] = wert;
        }

        public void setEinstellungen(string name, int wert)
        {
            this.setEinstellungen(name, wert.ToString());
        }

        /// <summary>
        /// Returns a new table with at most maxAccountAnzahl entries, but the account tables inside
        /// are the stored objects, so changing them changes the stored accounts. The limit is
        /// checked after each copy, so a limit of 0 still returns one account; with more accounts
        /// than the limit, which ones come back depends on the Hashtable's order.
        /// </summary>
        public Hashtable getLoginDaten()
        {
            int counter = 0;
            Hashtable ergebnis = new Hashtable();

            foreach (DictionaryEntry eintrag in logindaten)
            {
                ergebnis[eintrag.Key.ToString()] = eintrag.Value;

                counter += 1;
                if (counter >= maxAccountAnzahl)
                    break;
            }

            return ergebnis;
        }

        /// <summary>
        /// Hands out the stored account table itself, or null for an unknown login.
        /// </summary>
        public Hashtable getLoginDaten(String login)
        {
            if (logindaten.ContainsKey(login))
                return (Hashtable)logindaten[login];
            return null;
        }

        /// <summary>
        /// Empties only the memory; unlike the other account changes, nothing is written to the
        /// file.
        /// </summary>
        public void loescheLoginDaten()
        {
            logindaten.Clear();
        }

        public void loescheLoginDaten(string login)
        {
            logindaten.Remove(login);
            this.speicherAccountInXMLDatei();
        }

        /// <summary>
        /// Removing first makes a renamed account a new entry with an empty statustext; if
        /// neuerlogin already exists, that account gets the new password and active flag.
        /// </summary>
        public void changeLoginDaten(string login, string neuerlogin, string passwort, bool aktiv)
        {
            logindaten.Remove(login);
            this.speicherLoginDaten(neuerlogin, passwort, aktiv);
        }

        /// <summary>
        /// Either way statustext is cleared and the account file is rewritten at once.
        /// </summary>
        public void speicherLoginDaten(string login, string passwort, bool aktiv)
        {
            Hashtable account;
            if (logindaten.ContainsKey(login))
            {
                // bereits vorhandener Login, ändere nur das Passwort bzw. den Aktivstatus
                account = (Hashtable)logindaten[login];
                account["passwort"] = passwort;
                account["aktiv"] = aktiv;
                account["statustext"] = "";
            }
            else
            {
                // neuer Login-Account wird angelegt
                account = new Hashtable();
                account["login"] = login;
                account["passwort"] = passwort;
                account["aktiv"] = aktiv;
                account["statustext"] = "";
                logindaten[login] = account;
            }
            this.speicherAccountInXMLDatei();
        }

        /// <summary>
        /// Unknown logins are ignored. The text lives only in memory, because the account save
        /// writes no statustext.
        /// </summary>
        public void setStatusZuAccount(string login, string text)
        {
            if (!logindaten.ContainsKey(login))
                return;
            Hashtable account = (Hashtable)logindaten[login];
            account["statustext"] = text;
        }

        /// <summary>
        /// Defaults are used only when the file does not exist or can't be loaded. Integer values work because saving
        /// calls ToString on every value.
        /// </summary>
        private void initialisieren()
        {
            daten["zeigeabbruchtrafficwarnung"] = "true";
            daten["zeigemissinglocalfilewarnung"] = 0;
            daten["spielesoundfinisheddownload"] = "true";
            daten["autonextstart"] = "true";
            daten["autonextstartupload"] = "true";
            daten["createdesktopicon"] = "true";
            daten["defaultspeicherort"] = System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory);
            daten["installprotocolhandler"] = "true";
            daten["secondssecurelink"] = 60;
        }

        private void leseInXMLDatei(String dateiname)
        {
            // Defaults are set only here or after a failed load; a file that loads sets none, so
            // settings it lacks fall back to the value the getter is given.
            if (!File.Exists(dateiname))
            {
                // es existieren noch keine Voreinstellungen -> initialisere
                this.initialisieren();
                return;
            }
            XmlDocument XmlDok = new XmlDocument();
            // A file that can't be loaded is treated like a missing one: the defaults are set.
            try
            {
                XmlDok.Load(dateiname);
            }
            catch
            {
                this.initialisieren();
                return;
            }
            XmlNodeList abschnitte;

            // Section names carry the rs prefix that the save methods declare on the root. Each
            // child becomes a string entry keyed by its name, so aktiv reads back as "True" or
            // "False"; a section without login is stored under the empty key, and a repeated login
            // replaces the earlier one.
            abschnitte = XmlDok.GetElementsByTagName("rs:logindaten");
            foreach (XmlNode node in abschnitte)
            {
                Hashtable wert = new Hashtable();
                foreach (XmlNode knoten in node.ChildNodes)
                {
                    wert[knoten.Name] = knoten.InnerText;
                }
                string login = "";
                if (wert.ContainsKey("login"))
                    login = wert["login"].ToString();
                logindaten[login] = wert;
            }

            // Settings from the file replace entries of the same name, such as ones read earlier
            // from the other file.
            abschnitte = XmlDok.GetElementsByTagName("rs:einstellungen");
            foreach (XmlNode node in abschnitte)
            {
                foreach (XmlNode knoten in node.ChildNodes)
                {
                    daten[knoten.Name] = knoten.InnerText;
                }
            }
        }

        public void leseZustandInXMLDatei(String dateiname)
        {
            dateiEinstellungen = dateiname;
            this.leseInXMLDatei(dateiname);
        }

        public void leseAccountInXMLDatei(String dateiname)
        {
            dateiAccount = dateiname;
            this.leseInXMLDatei(dateiname);
        }

        public void speicherZustandInXMLDatei()
        {
            this.speicherZustandInXMLDatei(dateiEinstellungen);
        }

        public void speicherZustandInXMLDatei(String dateiname)
        {
            // The empty path means no read call has set a file, so nothing is written.
            if (dateiname == "")
                return;
            // The parent folder is created so saving into a folder that does not exist yet works.
            String pfad = Directory.GetParent(dateiname).ToString();
            if (!Directory.Exists(pfad))
                Directory.CreateDirectory(pfad);
            String Namespace = "velsaria.com";

            XmlWriterSettings XmlWriterEinstellungen = new XmlWriterSettings();
            XmlWriterEinstellungen.Indent = true;
            XmlWriterEinstellungen.IndentChars = "    ";
            XmlWriterEinstellungen.Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");

            XmlWriter WriteXmlDok;
            WriteXmlDok = XmlWriter.Create(dateiname, XmlWriterEinstellungen);
            WriteXmlDok.WriteStartDocument();
            WriteXmlDok.WriteStartElement("rs", "Account", Namespace);

            if (daten != null)
            {
                WriteXmlDok.WriteStartElement("einstellungen", Namespace);

                // Each key becomes an element name, so keys must be valid XML names; each value is
                // written via ToString, which is how the int defaults become text.
                foreach (DictionaryEntry eintrag in daten)
                {
                    WriteXmlDok.WriteElementString(eintrag.Key.ToString(), eintrag.Value.ToString());
                }

                WriteXmlDok.WriteEndElement();
            }

            WriteXmlDok.WriteEndElement();
            WriteXmlDok.Flush();
            WriteXmlDok.Close();
        }

        public void speicherAccountInXMLDatei()
        {
            this.speicherAccountInXMLDatei(dateiAccount);
        }

        /// <summary>
        /// Writes only the accounts, so this file holds no einstellungen section, just as the
        /// settings file holds no logindaten.
        /// </summary>
        public void speicherAccountInXMLDatei(String dateiname)
        {
            if (dateiname == "")
                return;
            String pfad = Directory.GetParent(dateiname).ToString();
            if (!Directory.Exists(pfad))
                Directory.CreateDirectory(pfad);
            String Namespace = "velsaria.com";

            XmlWriterSettings XmlWriterEinstellungen = new XmlWriterSettings();
            XmlWriterEinstellungen.Indent = true;
            XmlWriterEinstellungen.IndentChars = "    ";
            XmlWriterEinstellungen.Encoding = System.Text.Encoding.GetEncoding("iso-8859-1");

            XmlWriter WriteXmlDok;
            WriteXmlDok = XmlWriter.Create(dateiname, XmlWriterEinstellungen);
            WriteXmlDok.WriteStartDocument();
            WriteXmlDok.WriteStartElement("rs", "Account", Namespace);

            if (logindaten != null)
            {
                String login, passwort;
                bool aktiv;
                
                // Anmeldedaten/Accounts
                foreach (DictionaryEntry eintrag in logindaten)
                {
                    Hashtable account;
                    account = (Hashtable)eintrag.Value;
                    if (account == null)
                        continue;

                    WriteXmlDok.WriteStartElement("logindaten", Namespace);
                    login = "";
                    if (account.ContainsKey("login"))
                        login = account["login"].ToString();
                    passwort = "";
                    if (account.ContainsKey("passwort"))
                        passwort = account["passwort"].ToString();
                    
                    aktiv = true;  // im Zweifel alle Accounts auf aktiv setzen
                    if (account.ContainsKey("aktiv"))
                    {
                        // A stored bool true is written as "True", and "True" read from a file
                        // parses the same; a value like "yes" becomes false.
                        try
                        {
                            aktiv = Boolean.Parse(account["aktiv"].ToString());
                        }
                        catch
                        {
                            aktiv = false; // falls der Wert im Account kein bool beinhaltet
                        }
                    }

                    WriteXmlDok.WriteElementString("login", login);
                    WriteXmlDok.WriteElementString("passwort", passwort);
                    WriteXmlDok.WriteElementString("aktiv", aktiv.ToString());

                    WriteXmlDok.WriteEndElement();
                }
            }

            WriteXmlDok.WriteEndElement();
            WriteXmlDok.Flush();
            WriteXmlDok.Close();
        }
    }
}
