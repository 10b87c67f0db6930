/*
 * Seeds a day-old active shift with six sales, then checks three things: the totals in the shifts
 * list, closing the shift from the reports page, and the totals stored on the shift. A partial
 * sale's cash and card parts count separately, while cancelled and returned sales count toward
 * nothing.
 */
using IxveRo.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Playwright;

namespace IxveRo.Tests;

[Collection("backoffice")]
public class ShiftTests(BackOfficeApp app)
{
    [Fact]
    public async Task Shift_totals_count_the_parts_of_a_partial_sale_leave_out_cancelled_and_returned_ones_and_closing_from_the_reports_stores_them()
    {
        int shiftId;
        await using (var db = app.Db())
        {
            var shift = new Shift { StartTime = DateTime.Now.AddDays(-1), IsActive = true };
            db.Shifts.Add(shift);
            await db.SaveChangesAsync();
            shiftId = shift.Id;
            // A local helper that dates every sale at the shift's start and ties it to the new
            // shift. Sales are neither cancelled nor returned unless a flag says so.
            Sale Sale(PaymentMethod method, decimal total, decimal? cash = null, decimal? card = null, bool cancelled = false, bool returned = false)
                => new() { Date = shift.StartTime, ShiftId = shiftId, PaymentMethod = method, TotalAmount = total, CashAmount = cash, CreditCardAmount = card, IsCancelled = cancelled, IsReturn = returned };
            // Expected totals: cash 100 + 20 = 120, card 50 + 10 = 60, total 100 + 50 + 30 + 40 =
            // 220 over four sales. The cancelled 70 and the returned 60 add nothing, and the 40 on
            // credit account shows only as VERESİYE.
            db.Sales.AddRange(Sale(PaymentMethod.Cash, 100m), Sale(PaymentMethod.CreditCard, 50m), Sale(PaymentMethod.Partial, 30m, 20m, 10m),
                Sale(PaymentMethod.CreditAccount, 40m), Sale(PaymentMethod.Cash, 70m, cancelled: true), Sale(PaymentMethod.CreditCard, 60m, returned: true));
            await db.SaveChangesAsync();
        }

        var page = await app.InsideAsync("/shifts");
        // The row is found by the id padded to four digits after a dash, so shift 7 matches
        // "-0007".
        var row = page.Locator(".mud-table-body tr", new() { HasText = $"-{shiftId:D4}" });
        Assert.Contains("₺120,00 ₺60,00 ₺220,00", ReportsApp.Flat(await row.InnerTextAsync()));

        await ReportsApp.GoAsync(page, "/reports");
        await page.GetByRole(AriaRole.Button, new() { Name = "Rapor Al" }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Vardiya Kapat" }).ClickAsync();
        await page.GetByRole(AriaRole.Button, new() { Name = "Evet, Kapat" }).ClickAsync();
        var report = page.Locator(".mud-dialog", new() { HasText = "VARDIYA KAPANIŞ" });
        Assert.Contains("TOPLAM SATIŞ ₺220,00 NAKİT TAHSİLAT ₺120,00 KREDİ KARTI ₺60,00 VERESİYE (AÇIK) ₺40,00 TOPLAM İŞLEM ADEDİ 4",
            ReportsApp.Flat(await report.InnerTextAsync()));
        await using (var db = app.Db())
        {
            var shift = await db.Shifts.SingleAsync(s => s.Id == shiftId);
            // After closing, the shift is inactive and stores the same totals the closing report
            // printed.
            Assert.Equal((false, 220m, 120m, 60m), (shift.IsActive, shift.TotalSales, shift.CashSales, shift.CreditSales));
        }
    }
}
