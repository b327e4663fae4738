// Stand-in for the SDFI file-exchange service, which can't be had here: it serves only what
// src/Program.cs calls. Started with --login, --password, --dossier and --urls; journals are kept
// in memory for its run.
using System.Text;
using System.Xml.Linq;

// Serves a few XML routes behind one fixed Basic authorization check: uploads saved under depots,
// upload and download journals kept in lists for the run, a listing of the folder's top-level
// files, and downloads by file name.
var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
string attendu = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(app.Configuration["login"] + ":" + app.Configuration["password"]));
string dossier = Path.GetFullPath(app.Configuration["dossier"]);
string dossierDepots = Path.Combine(dossier, "depots");
var depots = new List<XElement>();
var retraits = new List<XElement>();
string Maintenant() => DateTime.Now.ToString("s");

app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != attendu)
    {
        context.Response.StatusCode = 401;
        return;
    }
    await next(context);
});

app.MapPost("/fichiers", async (HttpRequest request) =>
{
    IFormFile fichier = (await request.ReadFormAsync()).Files["filename"];
    if (fichier == null) return Results.BadRequest();
    string nom = Path.GetFileName(fichier.FileName);
    Directory.CreateDirectory(dossierDepots);
    using (var flux = File.Create(Path.Combine(dossierDepots, nom))) await fichier.CopyToAsync(flux);
    XElement depot;
    lock (depots)
    {
        depot = new XElement("fichier", new XElement("identifiant", depots.Count + 1), new XElement("nom", nom),
            new XElement("taille", fichier.Length), new XElement("date", Maintenant()));
        depots.Add(depot);
    }
    return Results.Text(new XElement("depot", depot.Elements()).ToString(), "application/xml");
});

app.MapGet("/fichiers", (HttpRequest request) =>
{
    XElement liste;
    if (request.Query["sens"] == "depot")
        lock (depots) liste = new XElement("depots", depots);
    else if (request.Query["sens"] == "retrait")
        lock (retraits) liste = new XElement("retraits", retraits);
    else if (request.Query.ContainsKey("liste") && request.Query["version"] == "2")
        liste = new XElement("fichiers", Directory.GetFiles(dossier).Select(chemin => new XElement("fichier",
            new XElement("identifiant", Path.GetFileName(chemin)), new XElement("taille", new FileInfo(chemin).Length))));
    else return Results.BadRequest();
    return Results.Text(liste.ToString(), "application/xml");
});

app.MapGet("/fichier/{id}", (string id) =>
{
    string chemin = Path.Combine(dossier, Path.GetFileName(id));
    if (!File.Exists(chemin)) return Results.NotFound();
    lock (retraits)
        retraits.Add(new XElement("fichier", new XElement("identifiant", id), new XElement("nom", Path.GetFileName(chemin)),
            new XElement("date", Maintenant())));
    return Results.File(File.ReadAllBytes(chemin), "application/octet-stream");
});

app.Run();
