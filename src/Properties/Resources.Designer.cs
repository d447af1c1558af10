//------------------------------------------------------------------------------
// Stark typisierte Ressourcenklasse zu Resources.resx.
//------------------------------------------------------------------------------

namespace CalreVo.Properties
{
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new global::System.Resources.ResourceManager("CalreVo.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static string Netzwerkfehler
        {
            get { return ResourceManager.GetString("Netzwerkfehler"); }
        }

        internal static string Titelleiste
        {
            get { return ResourceManager.GetString("Titelleiste"); }
        }

        internal static string NeedLoginData
        {
            get { return ResourceManager.GetString("NeedLoginData"); }
        }

        internal static string PasswortFehlt
        {
            get { return ResourceManager.GetString("PasswortFehlt"); }
        }

        internal static string PasswordDifferent
        {
            get { return ResourceManager.GetString("PasswordDifferent"); }
        }

        internal static string Zugriffverweigert
        {
            get { return ResourceManager.GetString("Zugriffverweigert"); }
        }

        internal static string RSMKommentar
        {
            get { return ResourceManager.GetString("RSMKommentar"); }
        }

        internal static string Datei
        {
            get { return ResourceManager.GetString("Datei"); }
        }

        internal static string Datei2
        {
            get { return ResourceManager.GetString("Datei2"); }
        }

        internal static string NoEntfernt
        {
            get { return ResourceManager.GetString("NoEntfernt"); }
        }

        internal static string PremiumDeleteLink
        {
            get { return ResourceManager.GetString("PremiumDeleteLink"); }
        }
    }
}
