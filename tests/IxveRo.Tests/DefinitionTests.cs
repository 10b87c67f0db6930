/*
 * Runs the back office on its own data folder and drives the user definitions page in a browser,
 * checking stored user rows through a direct database context. BackOfficeApp gives each test a
 * context on the program's SQLite file and a page already moved inside the app. The single test
 * relies on the seeded cashier being the only active user when it starts, and its steps build on
 * each other in order.
 */
using IxveRo.Data;
using IxveRo.Services.Cloud;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>The program on its own data folder with nobody logged in, for users, shifts and the sales records.</summary>
public sealed class BackOfficeApp : AppHost
{
    /// <summary>
    /// Opens a new context on the same SQLite file the running program uses; the shared cache and a
    /// 15 second default timeout let it read alongside the program's own connection, and the caller
    /// must dispose it.
    /// </summary>
    public PelvaZaDbContext Db() => new(new DbContextOptionsBuilder<PelvaZaDbContext>()
        .UseSqlite($"Filename={Path.Combine(DataDir, "PelvaZa.db3")};Cache=Shared;Default Timeout=15").Options);

    public Task<IPage> InsideAsync(string path) => ReportsApp.InsideAsync(this, path);
}

[CollectionDefinition("backoffice")]
public sealed class BackOfficeCollection : ICollectionFixture<BackOfficeApp>;

[Collection("backoffice")]
public class DefinitionTests(BackOfficeApp app)
{
    [Fact]
    public async Task A_user_added_on_definitions_logs_in_and_the_last_active_user_stays_active()
    {
        var page = await app.InsideAsync("/definitions");
        // Deactivating the seeded cashier while it is the only active user must be refused with a
        // snackbar; cancelling keeps it active for the later steps.
        await page.ClickAsync("tr:has-text('Kasiyer 1')");
        await page.ClickAsync("button:has-text('Düzenle')");
        await page.Locator(".mud-switch input").UncheckAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await page.Locator(".mud-snackbar", new() { HasText = "Son aktif kullanıcı pasif yapılamaz." }).WaitForAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "İptal" }).ClickAsync();

        await page.GetByRole(AriaRole.Button, new() { Name = "Yeni Kullanıcı" }).ClickAsync();
        await page.GetByLabel("Ad Soyad").FillAsync("Ayşe Kasa");
        await page.GetByLabel("Kullanıcı Adı").FillAsync("ayse");
        await page.GetByLabel("Şifre").FillAsync("4321");
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        await page.Locator("tr:has-text('Ayşe Kasa')").WaitForAsync();
        // The stored password is the PIN hash of the typed value rather than the plain text, so
        // the comparison goes through PosPinHashHelper.
        await using (var db = app.Db())
            Assert.Equal(PosPinHashHelper.ComputeHash("4321"), (await db.AppUsers.SingleAsync(u => u.Username == "ayse")).Password);

        // Logging in on the sales page as the new user shows that the hash stored above is the one
        // the login accepts.
        await ReportsApp.GoAsync(page, "/sales");
        await page.GetByLabel("Kullanıcı Adı").FillAsync("ayse");
        await page.GetByLabel("Şifre").FillAsync("4321");
        await page.GetByRole(AriaRole.Button, new() { Name = "GİRİŞ YAP" }).ClickAsync();
        await page.Locator(".nx-sales").WaitForAsync();

        // With Ayşe made inactive, Kasiyer 1 is the last active user and is not deleted.
        await ReportsApp.GoAsync(page, "/definitions");
        await page.ClickAsync("tr:has-text('Ayşe Kasa')");
        await page.ClickAsync("button:has-text('Düzenle')");
        await page.Locator(".mud-switch input").UncheckAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Kaydet" }).ClickAsync();
        // Waiting for the passive chip makes sure the save has landed before the delete is tried.
        await page.Locator("tr:has-text('Ayşe Kasa') .nx-status-chip.passive").WaitForAsync();
        await page.ClickAsync("tr:has-text('Kasiyer 1')");
        await page.ClickAsync(".nx-acc-btn-delete");
        await page.Locator(".mud-snackbar", new() { HasText = "Sistemde en az bir kullanıcı kalmalıdır." }).WaitForAsync();
    }
}
