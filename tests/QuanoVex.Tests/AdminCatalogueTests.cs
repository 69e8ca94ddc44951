/*
 * Drives the admin pages through the Browser helper and checks the outcome in the database through
 * Db. A wrong password and a signed-in user without the admin role both get the login page. The
 * admin adds, edits and deletes products and blog articles with uploaded images. Names carry a
 * fresh Guid, so rows from other runs never match the queries.
 */
using System.Net;

namespace QuanoVex.Tests;

public class AdminCatalogueTests
{
    /// <summary>
    /// Image bytes sent as uploads; the tests compare them byte for byte with the files the site
    /// serves back.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    /// <summary>
    /// Product form fields; Categoria "0" is Bouquet, the first member of the Categoria enum, and
    /// the price defaults to 35.
    /// </summary>
    private static (string, string)[] Fields(string nome, string prezzo = "35") =>
        new[] { ("Nome", nome), ("Descrizione", "Gigli bianchi."), ("Prezzo", prezzo), ("Categoria", "0"), ("Attivo", "true"), ("Promo", "false") };

    [Fact]
    public async Task AWrongPasswordIsRefusedAndAdminPagesStayClosed()
    {
        var browser = new Browser();

        var page = await browser.PostForm("/Account/Login", "/Account/Login", ("email", Browser.AdminEmail), ("password", "sbagliata"));

        Assert.Contains("Email o password non validi.", page);
        // An admin page answers with the login page instead of the page asked for.
        Assert.Contains("<h1>Accedi</h1>", await browser.Page("/Admin/ProductList"));
    }

    [Fact]
    public async Task ASignedInUserWithoutTheAdminRoleIsSentToTheLoginForAdminPages()
    {
        var email = $"utente{Guid.NewGuid():N}@example.com";
        // The new user copies the admin's PasswordHash, so it signs in with the admin's password
        // but has no role rows. Its UserName equals its email, which the login needs.
        Db.Rows("INSERT INTO AspNetUsers (Id, UserName, Email, PasswordHash) SELECT $id, $e, $e, PasswordHash FROM AspNetUsers WHERE UserName = $admin",
            ("$id", Guid.NewGuid().ToString()), ("$e", email), ("$admin", Browser.AdminEmail));
        var browser = await Browser.SignedIn(email);

        var page = await browser.Page("/Admin/Dashboard");

        Assert.Contains("<h1>Accedi</h1>", page);
        // Even the user's own profile page stays closed, and the home page shows no link to the
        // partner list.
        Assert.Contains("<h1>Accedi</h1>", await browser.Page($"/Admin/UserProfile/{Db.Scalar("SELECT Id FROM AspNetUsers WHERE UserName = $e", ("$e", email))}"));
        Assert.DoesNotContain("/Admin/PartnerList", await browser.Page("/"));
    }

    [Fact]
    public async Task TheAdminAddsEditsAndDeletesProductsWithTheirImages()
    {
        var admin = await Browser.SignedIn();
        var nome = $"Gigli {Guid.NewGuid():N}";

        // Differs from Png by one added zero byte, so the two stored files can be told apart.
        var altra = Png.Append((byte)0).ToArray();
        var page = await admin.PostFormWithFiles("/Admin/AddProdotto", "/Admin/AddProdotto", Fields(nome), ("Immagine", $"{nome}.png", Png));
        Assert.Contains("Prodotto aggiunto con successo!", page);
        // This upload reuses the file name of the first product. The checks below show that stored
        // names carry a prefix before "_" and that each product serves its own bytes.
        page = await admin.PostFormWithFiles("/Admin/AddProdotto", "/Admin/AddProdotto", Fields(nome + " bis", "70"), ("Immagine", $"{nome}.png", altra), ("Immagine1", $"{nome}-3.png", Png));
        Assert.Contains(nome + " bis", page);
        Assert.Contains($"_{nome}.png", page);
        string Immagine(string n) => (string)Db.Scalar("SELECT Immagine FROM Prodottoes WHERE Nome = $n", ("$n", n));
        Assert.Equal(Png, await (await admin.Get(Immagine(nome))).Content.ReadAsByteArrayAsync());
        Assert.Equal(altra, await (await admin.Get(Immagine(nome + " bis"))).Content.ReadAsByteArrayAsync());

        page = await admin.PostFormWithFiles("/Admin/AddProdotto", "/Admin/AddProdotto", Fields(nome + " ter"));
        // Without an image the product is refused; the decode is needed because the page encodes
        // the accented letter.
        Assert.Contains("Il campo Immagine è obbligatorio.", WebUtility.HtmlDecode(page));

        var id = (string)Db.Scalar("SELECT Id FROM Prodottoes WHERE Nome = $n", ("$n", nome + " bis"));
        var immagine = Immagine(nome + " bis");
        // The edit sends only Immagine1, so Immagine must keep its old path while Immagine1 gets a
        // new one ending in "_nuova.png".
        page = await admin.PostFormWithFiles($"/Admin/EditProdotto/{id}", "/Admin/EditProdotto", Fields(nome + " modificato", "80").Append(("Id", id)).ToArray(), ("Immagine1", "nuova.png", Png));
        Assert.Contains("Prodotto modificato con successo!", page);
        var row = Db.Rows("SELECT Nome, Prezzo, Immagine, Immagine1 FROM Prodottoes WHERE Id = $id", ("$id", id)).Single();
        Assert.Equal(nome + " modificato", row["Nome"]);
        Assert.Equal(80.0, Convert.ToDouble(row["Prezzo"]));
        Assert.Equal(immagine, row["Immagine"]);
        Assert.EndsWith("_nuova.png", (string)row["Immagine1"]);

        page = await admin.PostForm(null, $"/Admin/DeleteProdotto/{id}");
        Assert.Contains("Prodotto eliminato con successo!", page);
        // Of the three names starting with nome, the "bis" product was renamed and then deleted,
        // and the "ter" product was refused, so only the first remains.
        Assert.Equal(1L, Db.Scalar("SELECT COUNT(*) FROM Prodottoes WHERE Nome LIKE $n", ("$n", nome + "%")));
    }

    [Fact]
    public async Task TheAdminAddsEditsAndDeletesArticles()
    {
        var admin = await Browser.SignedIn();
        var titolo = $"Fiori invernali {Guid.NewGuid():N}";

        await admin.PostFormWithFiles("/Admin/AddArticle", "/Admin/AddArticle", new[] { ("Titolo", titolo), ("Testo", "<p>Elleboro</p>") }, ("Immagine", "inverno.png", Png));
        var page = await admin.PostFormWithFiles("/Admin/AddArticle", "/Admin/AddArticle", new[] { ("Titolo", titolo + " 2"), ("Testo", "<p>Calicanto</p>") }, ("Immagine", "inverno2.png", Png));
        Assert.Contains("Articolo aggiunto con successo!", page);
        Assert.Contains(titolo + " 2", page);
        Assert.Contains(titolo, await admin.Page("/Home/Blog"));

        var id = (string)Db.Scalar("SELECT Id FROM ArticoloBlogs WHERE Titolo = $t", ("$t", titolo));
        // The edit sends no image, so the article keeps the file name of its first upload.
        page = await admin.PostFormWithFiles($"/Admin/EditArticle/{id}", "/Admin/EditArticle", new[] { ("Id", id), ("Titolo", titolo + " rivisto"), ("Testo", "<p>Bucaneve</p>") });
        Assert.Contains("Articolo modificato con successo!", page);
        Assert.EndsWith("_inverno.png", (string)Db.Scalar("SELECT Immagine FROM ArticoloBlogs WHERE Id = $id", ("$id", id)));
        Assert.Contains("<p>Bucaneve</p>", await admin.Page($"/Home/Article/{id}"));

        page = await admin.PostForm(null, $"/Admin/DeleteArticle/{id}");
        Assert.Contains("Articolo eliminato con successo!", page);
        Assert.Equal(0L, Db.Scalar("SELECT COUNT(*) FROM ArticoloBlogs WHERE Id = $id", ("$id", id)));
    }
}
