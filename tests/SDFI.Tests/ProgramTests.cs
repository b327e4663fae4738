using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Xml;
using Xunit;

namespace SDFI.Tests
{
    /// <summary>
    /// Starts the SDFI stand-in of stubs/ on a free loopback port, with a password holding '=',
    /// so that every test also checks that the settings keep the value after the first '='.
    /// </summary>
    public sealed class ServeurSdfi : IDisposable
    {
        public const string Login = "utilisateur";
        public const string Password = "mot=de=passe";
        public readonly string Dossier = Directory.CreateTempSubdirectory("sdfi").FullName;
        public readonly string Url;
        private readonly Process serveur;

        public ServeurSdfi()
        {
            // Binding port 0 lets the operating system pick a free port; the listener is stopped
            // at once so the server process can bind that same port.
            var ecoute = new TcpListener(IPAddress.Loopback, 0);
            ecoute.Start();
            int port = ((IPEndPoint)ecoute.LocalEndpoint).Port;
            ecoute.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            var info = new ProcessStartInfo("dotnet");
            foreach (string arg in new[] { Path.Combine(AppContext.BaseDirectory, "SdfiServeur.dll"), "--login", Login,
                "--password", Password, "--dossier", Dossier, "--urls", Url, "--Logging:LogLevel:Default=Warning" })
                info.ArgumentList.Add(arg);
            serveur = Process.Start(info);
            // Polls until the server accepts a connection: failures on tries 0 to 99 are caught
            // and followed by a 200 ms wait (about 20 s in all), and the failure on try 100 no
            // longer matches the filter, so it propagates and fails the fixture.
            for (int essai = 0; ; essai++)
            {
                try { using (new TcpClient("127.0.0.1", port)) return; }
                catch (SocketException) when (essai < 100) { Thread.Sleep(200); }
            }
        }

        /// <summary>
        /// Kill(true) ends the whole process tree started through the dotnet host, not just the top
        /// process.
        /// </summary>
        public void Dispose() => serveur.Kill(true);
    }

    public class ProgramTests : IClassFixture<ServeurSdfi>
    {
        private readonly ServeurSdfi serveur;
        /// <summary>
        /// xUnit builds a new instance for each test, so this initializer gives every test an empty
        /// folder of its own; the last test's Empty checks rely on that.
        /// </summary>
        private readonly string retour = Directory.CreateTempSubdirectory("retour").FullName;

        public ProgramTests(ServeurSdfi serveur) => this.serveur = serveur;

        /// <summary>Writes a settings file and runs the program's entry point on it.</summary>
        private void Lancer(string fonction, string autres = "", string pass = ServeurSdfi.Password)
        {
            string parametres = Path.Combine(retour, "parametres.txt");
            // Extra keys in autres are appended after the fixed ones, each already ending its line
            // with "\n".
            File.WriteAllText(parametres, "LogSDFI=" + ServeurSdfi.Login + "\nPassSDFI=" + pass + "\nUrlSDFI=" + serveur.Url
                + "\nFonction=" + fonction + "\nCheminXmlRetour=" + retour + "\n" + autres);
            // Exceptions thrown by the entry point arrive wrapped in TargetInvocationException,
            // which the last test unwraps through InnerException.
            typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { new[] { parametres } });
        }

        private string Deposer(string nom, byte[] contenu)
        {
            // The same source path is reused and overwritten on each call, so the returned path
            // only reflects the latest upload.
            string chemin = Path.Combine(retour, "a_exporter.txt");
            File.WriteAllBytes(chemin, contenu);
            Lancer("Depot", "CheminFichierAExport=" + chemin + "\nNomFichierExport=" + nom);
            return chemin;
        }

        private XmlDocument Lire(string nom)
        {
            var xml = new XmlDocument();
            xml.Load(Path.Combine(retour, nom));
            return xml;
        }

        [Fact]
        public void Depot_EnvoieLeFichierEtGardeLaReponseDansCheminXmlRetour()
        {
            // A file that is not UTF-8 (here Latin-1) is sent byte for byte.
            string chemin = Deposer("export_été.txt", System.Text.Encoding.Latin1.GetBytes("Numéro 42"));

            Assert.Equal("export_été.txt", Lire("RetourDepot.xml").SelectSingleNode("//nom").InnerText);
            Assert.Equal(File.ReadAllBytes(chemin), File.ReadAllBytes(Path.Combine(serveur.Dossier, "depots", "export_été.txt")));
        }

        [Fact]
        public void JournalDepot_ListeLesDepots()
        {
            // Entries from other tests may already be in the shared journal, so only the presence
            // of both names is checked.
            Deposer("journal1.txt", "un"u8.ToArray());
            Deposer("journal2.txt", "deux"u8.ToArray());
            Lancer("JournalDepot");

            var noms = Lire("RetourListeDepot.xml").SelectNodes("//nom").Cast<XmlNode>().Select(n => n.InnerText).ToList();
            Assert.Contains("journal1.txt", noms);
            Assert.Contains("journal2.txt", noms);
        }

        [Fact]
        public void Telechargement_EcritLesOctetsTelsQuels()
        {
            // If any step decoded these bytes as text, the file written back would differ from
            // them.
            byte[] octets = { 0xFF, 0xFE, 0x00, 0xC3, 0x28, 0x80 };
            File.WriteAllBytes(Path.Combine(serveur.Dossier, "binaire.dat"), octets);
            Lancer("Telechargement", "IdentifiantFichier=binaire.dat");

            // The download is saved in the return folder under the identifier given in
            // IdentifiantFichier.
            Assert.Equal(octets, File.ReadAllBytes(Path.Combine(retour, "binaire.dat")));
        }

        [Fact]
        public void JournalRetrait_ListeLesTelechargements()
        {
            File.WriteAllText(Path.Combine(serveur.Dossier, "retrait1.txt"), "1");
            File.WriteAllText(Path.Combine(serveur.Dossier, "retrait2.txt"), "2");
            Lancer("Telechargement", "IdentifiantFichier=retrait1.txt");
            Lancer("Telechargement", "IdentifiantFichier=retrait2.txt");
            Lancer("JournalRetrait");

            var ids = Lire("RetourListeRetrait.xml").SelectNodes("//identifiant").Cast<XmlNode>().Select(n => n.InnerText).ToList();
            Assert.Contains("retrait1.txt", ids);
            Assert.Contains("retrait2.txt", ids);
        }

        [Fact]
        public void ListeFichier_ListeLesFichiersDuService()
        {
            File.WriteAllText(Path.Combine(serveur.Dossier, "liste1.txt"), "abc");
            File.WriteAllText(Path.Combine(serveur.Dossier, "liste2.txt"), "abcdef");
            Lancer("ListeFichier");

            var xml = Lire("RetourListeFichier.xml");
            // The sizes are the byte lengths of "abc" (3) and "abcdef" (6); each file is picked by
            // its identifier because the listing also holds files written by other tests.
            Assert.Equal("3", xml.SelectSingleNode("//fichier[identifiant='liste1.txt']/taille").InnerText);
            Assert.Equal("6", xml.SelectSingleNode("//fichier[identifiant='liste2.txt']/taille").InnerText);
        }

        [Fact]
        public void Parametres_FonctionInconnueOuMauvaisMotDePasse_NeSauventRien()
        {
            // An unknown Fonction value makes the program save no XML, and the run raises nothing.
            Lancer("Inconnue");
            Assert.Empty(Directory.GetFiles(retour, "*.xml"));

            // The password cut at its first '=' is refused: the 401 body is no XML.
            var erreur = Assert.Throws<TargetInvocationException>(() => Lancer("ListeFichier", pass: "mot"));
            Assert.IsType<XmlException>(erreur.InnerException);
            // The folder belongs to this test alone, so an empty result shows that neither run
            // saved a file.
            Assert.Empty(Directory.GetFiles(retour, "*.xml"));
        }
    }
}
