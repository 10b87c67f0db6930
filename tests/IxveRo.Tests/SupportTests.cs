/*
 * Checks support tickets against the cloud firm 7/3 the program is connected to. Tickets come from
 * two sources: another device, through the cloud's POS API, and this program's support pages. The
 * cloud's data, read through InCloud, confirms what reached it. One test also adds a reply through
 * the cloud's admin route and follows it as an unread notice, first in the shell and then in the
 * thread.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Microsoft.Playwright;

namespace IxveRo.Tests;

/// <summary>Support tickets through the program started with its cloud connection saved (the cloud stand-in's firm 7/3).</summary>
[Collection("cloud")]
public class SupportTests(CloudHost app)
{
    /// <summary>A ticket opened by another device of the same firm, through the cloud's POS API.</summary>
    async Task<Guid> TicketFromAnotherDeviceAsync(string subject)
    {
        // Sent through app.Admin with the API key and tenant 7 / firm 3, the same firm the program
        // is connected as, so the ticket shows in this program's list.
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/pos/support/tickets")
        {
            Content = JsonContent.Create(new { subject, type = "Billing", priority = "High", description = "Fatura tutarı hatalı görünüyor." }),
        };
        request.Headers.Add("X-Api-Key", CloudHost.ApiKey);
        request.Headers.Add("X-Tenant-Id", "7");
        request.Headers.Add("X-Firma-Id", "3");
        var reply = await (await app.Admin.SendAsync(request)).Content.ReadFromJsonAsync<JsonObject>();
        // The returned ticketId is the id later used in the thread route /support/{id}.
        return reply!["ticketId"]!.GetValue<Guid>();
    }

    [Fact]
    public async Task The_drawer_leads_to_the_list_of_the_firms_tickets()
    {
        await TicketFromAnotherDeviceAsync("Fatura sorusu");
        var page = await app.OpenAsync("/support");
        // The gate first sends /support to /activate, so the list can only be reached through the
        // drawer.
        await page.WaitForURLAsync("**/activate", new() { Timeout = 30000 });
        await page.GetByLabel("Menü").ClickAsync();
        await page.ClickAsync(".mud-drawer a:has-text('Destek Taleplerim')");
        await page.WaitForURLAsync("**/support");
        // The subject and the Açık status must appear on the same ticket element.
        await page.Locator(".nx-support-ticket:has-text('Fatura sorusu'):has-text('Açık')").WaitForAsync();
    }

    [Fact]
    public async Task A_new_ticket_reaches_the_cloud_and_opens_its_thread_and_one_without_a_subject_is_refused()
    {
        var page = await app.InsideAsync("/support/new");
        await Assertions.Expect(page.Locator("h1")).ToBeFocusedAsync(); // where the page puts the focus once it is shown
        // Counts the cloud tickets first, to show that the refused submit created none.
        var before = app.InCloud(f => f.Tickets.Count);
        await page.GetByLabel("Mesaj").FillAsync("Kasada satışlar buluta gitmiyor.");
        await page.ClickAsync("button:has-text('Sohbeti Başlat')");
        // Only the message is filled in, so the missing subject must bring up the snackbar.
        await page.Locator(".mud-snackbar:has-text('Konu ve mesaj zorunludur.')").WaitForAsync();
        Assert.Equal(before, app.InCloud(f => f.Tickets.Count));

        await page.GetByLabel("Konu").FillAsync("POS senkron hatası");
        await page.ClickAsync("button:has-text('Sohbeti Başlat')");
        // A successful start moves to /support/ followed by a 36-character GUID, which is then
        // read from the end of the URL.
        await page.WaitForURLAsync(new System.Text.RegularExpressions.Regex("/support/[0-9a-f-]{36}$"));
        await page.Locator(".nx-support-message:has-text('Kasada satışlar buluta gitmiyor.')").WaitForAsync();

        var id = Guid.Parse(page.Url[^36..]);
        // Only the subject and message were typed, so Technical and Normal are what the cloud
        // stores when type and priority are left unchanged.
        Assert.Equal(("POS senkron hatası", "Technical", "Normal"), app.InCloud(f => f.Tickets.Where(t => t.Id == id).Select(t => (t.Subject, t.Type, t.Priority)).Single()));
    }

    [Fact]
    public async Task A_thread_shows_its_messages_and_a_reply_is_sent()
    {
        var id = await TicketFromAnotherDeviceAsync("Fiyat farkı");
        var page = await app.InsideAsync($"/support/{id:D}");
        await page.Locator(".nx-support-message:has-text('Fatura tutarı hatalı görünüyor.')").WaitForAsync();
        // The ticket was created as Billing and High, and the thread header must show its type,
        // priority and status as Turkish labels.
        await page.Locator(":text('Fatura / Ödeme · Yüksek · Açık')").WaitForAsync();

        await page.GetByLabel("Yanıtınız").FillAsync("Fiş numarası SF000012.");
        await page.ClickAsync("button:has-text('Gönder')");
        await page.Locator(".nx-support-message:has-text('Fiş numarası SF000012.')").WaitForAsync();
        // Two messages in the cloud: the ticket's original description plus the reply just sent.
        Assert.Equal(2, app.InCloud(f => f.Tickets.Single(t => t.Id == id).Messages.Count));
    }

    [Fact]
    public async Task A_reply_added_in_the_cloud_shows_as_unread_in_the_shell_clear_of_the_payment_button_and_in_the_thread()
    {
        var id = await TicketFromAnotherDeviceAsync("Yazarkasa bağlantısı");
        // The reply goes in through the cloud's admin route for firm 7/3, not through the program.
        await app.Admin.PostAsJsonAsync($"/admin/firms/7/3/tickets/{id:D}/replies", new { message = "Cihazı yeniden başlatıp deneyin.", senderName = "Elif (Destek)" });

        var page = await app.InsideAsync("/sales");
        await page.GetByLabel("Kullanıcı Adı").FillAsync("Kasiyer 1");
        await page.GetByLabel("Şifre").FillAsync("1234");
        await page.GetByRole(AriaRole.Button, new() { Name = "GİRİŞ YAP" }).ClickAsync();
        // The monitor asks the cloud once a minute.
        var notice = page.Locator(".nx-support-unread:has-text('Destek: 1 okunmamış yanıt')");
        // The 90 s wait covers one full check interval plus some margin.
        await notice.WaitForAsync(new() { Timeout = 90000 });
        // Hit-tests the centre of the ÖDEME AL button. The topmost element there must not lie
        // inside the notice, so the notice cannot cover the button.
        Assert.False(await page.GetByRole(AriaRole.Button, new() { Name = "ÖDEME AL" }).EvaluateAsync<bool>(
            "b => { const r = b.getBoundingClientRect(); return !!document.elementFromPoint(r.x + r.width / 2, r.y + r.height / 2).closest('.nx-support-unread'); }"));
        await notice.ClickAsync();
        await page.WaitForURLAsync("**/support");
        // The ticket list must mark this ticket with 1 unread reply.
        await page.ClickAsync(".nx-support-ticket:has-text('Yazarkasa bağlantısı'):has-text('1 okunmamış')");
        await page.Locator(".nx-support-message:has-text('Elif (Destek)'):has-text('Yeni'):has-text('Cihazı yeniden başlatıp deneyin.')").WaitForAsync();
        // Opening the thread marks the reply as read in the cloud, leaving no unread replies on
        // any ticket.
        Assert.Equal(0, app.InCloud(f => f.Tickets.Sum(t => t.UnreadCount)));
    }
}
