/*
 * Reads key=value settings from the file named by the first argument, then runs the one remote
 * operation that the Fonction setting names against the base URL in UrlSDFI. Each operation method
 * builds its own HttpClient with Basic authentication and an Accept type, then waits for the call
 * by reading Result. The upload and the three listing methods parse the reply as XML and save it
 * under a fixed name in CheminXmlRetour. The download instead writes the raw reply bytes to a file
 * named after the identifier.
 */
using System;
using System.Text;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Xml;
using System.Net;

namespace SDFI
{
    public class Program
    {
        /// <summary>
        /// Reads the whole export file before any network call, so a bad CheminFichierAExport fails
        /// before anything is sent. The reply must be well-formed XML, or LoadXml throws and
        /// RetourDepot.xml is not written.
        /// </summary>
        private static void DepotSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string NomFichierExport, string CheminFichierAExport , string CheminXmlRetour)
        {
            // The file's bytes are sent as they are on disk.
            byte[] Contenubyte = File.ReadAllBytes(CheminFichierAExport);
            HttpClient httpClient = new HttpClient();
            // Credentials become "login:password" in ASCII, then Base64. For example, login "a"
            // and password "b" give "a:b", which is sent as "Basic YTpi". Any non-ASCII character
            // is encoded as '?'.
            var authToken = Encoding.ASCII.GetBytes(LogSDFI + ":" + PassSDFI);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            httpClient.BaseAddress = new Uri(UrlSDFI);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            var byteContent = new ByteArrayContent(Contenubyte);

            MultipartFormDataContent form = new MultipartFormDataContent();
            // "filename" is the form field name, and NomFichierExport is the file name sent in
            // that part's Content-Disposition.
            form.Add(byteContent, "filename", NomFichierExport);

            // Blocks until the reply arrives. The body is read whatever the status code, so an
            // error reply also reaches LoadXml.
            HttpResponseMessage response = httpClient.PostAsync("fichiers?", form).Result;

            HttpContent content = response.Content;
            string stringresponse = content.ReadAsStringAsync().Result;

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(stringresponse);
            // The path is joined with "/", and each run replaces the previous RetourDepot.xml.
            xmlDoc.Save(CheminXmlRetour + "/RetourDepot.xml");
        }

        /// <summary>
        /// Requests the file with this identifier and writes the response's bytes, as they came, to
        /// CheminXmlRetour under the identifier's name.
        /// </summary>
        private static void TelechargementSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string IdentifiantFichier, string CheminXmlRetour)
        {
            HttpClient httpClient = new HttpClient();
            var authToken = Encoding.ASCII.GetBytes(LogSDFI + ":" + PassSDFI);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            httpClient.BaseAddress = new Uri(UrlSDFI);
            // Asks for binary content, since the body is stored as bytes and not parsed.
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/octet-stream"));
            HttpResponseMessage response = httpClient.GetAsync("fichier/" + IdentifiantFichier).Result;
            HttpContent content = response.Content;
            // The identifier serves both as the URL segment and as the output file name, and an
            // existing file of that name is replaced.
            File.WriteAllBytes(CheminXmlRetour + "/" + IdentifiantFichier, content.ReadAsByteArrayAsync().Result);
        }

        /// <summary>
        /// Follows the same steps as the upload's reply handling, but as a GET with sens=depot, and
        /// saves the reply to RetourListeDepot.xml.
        /// </summary>
        private static void ListeDepotSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string CheminXmlRetour)
        {
            HttpClient httpClient = new HttpClient();
            var authToken = Encoding.ASCII.GetBytes(LogSDFI + ":" + PassSDFI);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            httpClient.BaseAddress = new Uri(UrlSDFI);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            HttpResponseMessage response = httpClient.GetAsync("fichiers?sens=depot").Result;
            HttpContent content = response.Content;
            string stringresponse = content.ReadAsStringAsync().Result;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(stringresponse);
            xmlDoc.Save( CheminXmlRetour + "/RetourListeDepot.xml");
        }

        /// <summary>
        /// Same as the deposit journal, but with sens=retrait, and saves the reply to
        /// RetourListeRetrait.xml.
        /// </summary>
        private static void ListeRetraitSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string CheminXmlRetour )
        {
            HttpClient httpClient = new HttpClient();
            var authToken = Encoding.ASCII.GetBytes(LogSDFI + ":" + PassSDFI);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            httpClient.BaseAddress = new Uri(UrlSDFI);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            HttpResponseMessage response = httpClient.GetAsync("fichiers?sens=retrait").Result;
            HttpContent content = response.Content;
            string stringresponse = content.ReadAsStringAsync().Result;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(stringresponse);
            xmlDoc.Save( CheminXmlRetour + "/RetourListeRetrait.xml");
        }

        /// <summary>
        /// Requests the file list with version=2 and saves the reply to RetourListeFichier.xml.
        /// </summary>
        private static void ListeFichierSDFI(string LogSDFI, string PassSDFI, string UrlSDFI, string CheminXmlRetour)
        {
            HttpClient httpClient = new HttpClient();
            var authToken = Encoding.ASCII.GetBytes(LogSDFI + ":" + PassSDFI);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(authToken));
            httpClient.BaseAddress = new Uri(UrlSDFI);
            httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/xml"));
            HttpResponseMessage response = httpClient.GetAsync("fichiers?liste&version=2").Result;
            HttpContent content = response.Content;
            string stringresponse = content.ReadAsStringAsync().Result;
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(stringresponse);
            xmlDoc.Save( CheminXmlRetour + "/RetourListeFichier.xml");
        }

        /// <summary>
        /// args[0] must be the path of the settings file; no other argument is read.
        /// </summary>
        private static void Main (string[] args)
        {
            string[] FichierParamsSplit;
            string[] FichierParams;
            string LogSDFI = "";
            string PassSDFI = "";
            string UrlSDFI = "";
            string NomFichierExport = "";
            string CheminFichierAExport = "";
            string NomFonction = "";
            string IdentifiantFichier = "";
            string CheminXmlRetour = "";

            FichierParams = File.ReadAllLines(args[0]);

            foreach (string read in FichierParams)
            {
                FichierParamsSplit = read.Split(new[] { '=' }, 2);
                // Keys match exactly, with no trimming or case folding. So "LogSDFI = x" has the
                // key "LogSDFI " and is ignored, as is any unknown key. If a key appears twice,
                // its last line wins.
                switch (FichierParamsSplit[0])
                {
                    case "LogSDFI":
                        LogSDFI = FichierParamsSplit[1];
                        break;
                    case "PassSDFI":
                        PassSDFI = FichierParamsSplit[1];
                        break;
                    case "UrlSDFI":
                        UrlSDFI = FichierParamsSplit[1];
                        break;
                    case "CheminFichierAExport":
                        CheminFichierAExport = FichierParamsSplit[1];
                        break;
                    case "Fonction":
                        NomFonction = FichierParamsSplit[1];
                        break;
                    case "NomFichierExport":
                        NomFichierExport = FichierParamsSplit[1];
                        break;
                    case "CheminXmlRetour":
                        CheminXmlRetour = FichierParamsSplit[1];
                        break;
                    case "IdentifiantFichier":
                        IdentifiantFichier = FichierParamsSplit[1];
                        break;
                }
            }
            // A Fonction value that is absent or unrecognised matches no case, so the program ends
            // without calling the service or writing a file.
            switch (NomFonction)
            {
                case "Depot":
                    DepotSDFI( LogSDFI,  PassSDFI,  UrlSDFI,  NomFichierExport,  CheminFichierAExport,  CheminXmlRetour);
                    break;
                case "JournalDepot":
                    ListeDepotSDFI(LogSDFI, PassSDFI, UrlSDFI, CheminXmlRetour);
                    break;
                case "JournalRetrait":
                    ListeRetraitSDFI(LogSDFI, PassSDFI, UrlSDFI, CheminXmlRetour);
                    break;
                case "ListeFichier":
                    ListeFichierSDFI(LogSDFI, PassSDFI, UrlSDFI, CheminXmlRetour);
                    break;
                case "Telechargement":
                    TelechargementSDFI(LogSDFI, PassSDFI, UrlSDFI, IdentifiantFichier, CheminXmlRetour);
                    break;
            }
            
        }
    }
}
