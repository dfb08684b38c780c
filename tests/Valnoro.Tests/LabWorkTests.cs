/*
 * End-to-end checks of the lab's daily work against the running test server: selling tests,
 * queuing a sale offline, listing orders, entering results, producing reports and PDFs, changing
 * catalogue prices and reading the finance statement. Each test signs in through TestLab, which
 * supplies a session with its API client, local database and sync, then adds a patient and sells
 * through TestLab.SellAsync. The tests compare server JSON and the HTML or text built from it.
 * Amounts are whole paisa throughout and are shown only through LabFormat.Rupees, so every
 * expected string is built with the same formatter.
 */
using System.Text.Json;
using Valnoro.ApiClient;
using Valnoro.Desktop.Services;
using Xunit;

namespace Valnoro.Tests;

public class LabWorkTests
{
    /// <summary>
    /// Builds the exact label-and-amount span pair that the receipt markup must contain, so a
    /// receipt that changes this span layout fails every amount check below.
    /// </summary>
    private static string Row(string label, int paisa) => $"<span>{label}</span><span>{LabFormat.Rupees(paisa)}</span>";

    [Fact]
    public async Task New_sale_gives_a_receipt_with_its_total_discount_paid_and_balance()
    {
        var session = await TestLab.SignInAsync();
        var patient = await TestLab.AddPatientAsync("Zara Hussain");
        // The subtotal check only holds if SellAsync, asked for two tests, sells these same first
        // two active catalogue tests.
        var tests = session.Db.ListActiveTests().Take(2).ToList();

        // Worked case: tests priced 50000 and 30000 give a subtotal of 80000, a discount of 5000,
        // a total and paid amount of 75000 and a balance of 0, because this sale is paid in full.
        var order = await TestLab.SellAsync(session, patient.ServerPatientId!.Value, 2, discountPaisa: 5000);
        // The receipt is fetched by the invoice id nested under "invoice" in the sale response,
        // not by the order id.
        var html = await DocumentService.GetReceiptHtmlAsync(session.Api, order.GetProperty("invoice").GetProperty("id").GetInt32());

        var subtotal = tests.Sum(t => t.PricePaisa);
        Assert.Contains(Row("Subtotal", subtotal), html);
        Assert.Contains(Row("Discount", 5000), html);
        Assert.Contains(Row("Total", subtotal - 5000), html);
        Assert.Contains(Row("Paid", subtotal - 5000), html);
        Assert.Contains(Row("Balance", 0), html);
        Assert.Contains(Row(tests[0].Name, tests[0].PricePaisa), html);
        Assert.Contains("Zara Hussain", html);
    }

    [Fact]
    public async Task Offline_sale_uploads_after_its_offline_patient_with_the_patient_server_id()
    {
        var session = await TestLab.SignInAsync();
        // The server stops after sign-in, so the session exists but the patient below is saved
        // only locally, with no server id yet.
        await TestServer.StopAsync();
        var patient = await TestLab.AddPatientAsync("Offline Patient");
        var test = session.Db.ListActiveTests()[0];
        // PosView.Pay_OnClick, when the order cannot reach the server
        var sale = OfflineWriteService.QueuePosOrder(0, patient.LocalPatientId, patient.MrId + " — " + patient.FullName,
            session.BranchId, [test.Id], 0, test.PricePaisa, 0, null!, "");
        // A queued order has no server number yet, so it carries a "PENDING-" placeholder until it
        // uploads.
        Assert.StartsWith("PENDING-", sale.OrderNumber);

        await TestServer.StartAsync();
        // The push must upload the offline patient before the sale, because the sale's payload has
        // to carry the server id that the patient receives on upload.
        await session.Sync.PushAsync();

        Assert.Equal(0, session.Db.PendingOutboxCount());
        var serverId = session.Db.GetPatientServerId(patient.LocalPatientId);
        var uploaded = Assert.Single(session.Db.ListSyncedOrders());
        Assert.Equal("Offline Patient", uploaded.PatientName);
        // The stored payload is parsed again to prove that patient_id was rewritten from the local
        // id to the server id.
        Assert.Equal(serverId, JsonDocument.Parse(uploaded.PayloadJson).RootElement.GetProperty("patient_id").GetInt32());
    }

    [Fact]
    public async Task Orders_list_and_detail_show_the_tests_and_the_invoice()
    {
        var session = await TestLab.SignInAsync();
        var patient = await TestLab.AddPatientAsync("Hamza Tariq");
        var placed = await TestLab.SellAsync(session, patient.ServerPatientId!.Value, 1, discountPaisa: 0);

        var list = LabJson.Array(await session.Api.GetJsonAsync("api/v1/orders"), "orders");
        // Assert.Single holds only while this signed-in lab has no other orders, so each session
        // is expected to start with a lab of its own.
        Assert.Equal("Hamza Tariq", LabJson.PatientName(Assert.Single(list)));
        var detail = OrderDetailFormatter.Format(await session.Api.GetJsonAsync($"api/v1/orders/{LabJson.Int(placed, "id")}"));

        var test = session.Db.ListActiveTests()[0];
        // The item shows as pending because no result has been entered for it.
        Assert.Contains($"• {test.Name} ({test.Code}) — pending", detail);
        Assert.Contains("Invoice " + LabJson.Text(placed, "invoice_number"), detail);
        Assert.Contains("Total   " + LabFormat.Rupees(test.PricePaisa), detail);
        Assert.Contains("Doctor: Dr Walk-in", detail);
        // A JSON null gives the fallback text instead of an exception.
        Assert.Equal("No order detail.", OrderDetailFormatter.Format(JsonDocument.Parse("null").RootElement));

        // OrdersView offline: the copy stored by the sync formats as the server's detail does.
        await session.Sync.PullAsync();
        // After the pull, the order's stored payload must format character for character like the
        // live server detail, so the offline orders view matches the online one.
        Assert.Equal(detail, OrderDetailFormatter.Format(JsonDocument.Parse(Assert.Single(session.Db.ListSyncedOrders()).PayloadJson).RootElement));
    }

    [Fact]
    public async Task Entering_results_empties_the_pending_list_and_the_draft_shows_an_unsaved_edit()
    {
        var session = await TestLab.SignInAsync();
        var patient = await TestLab.AddPatientAsync("Noor Fatima");
        var placed = await TestLab.SellAsync(session, patient.ServerPatientId!.Value, 2, discountPaisa: 0);
        // The ready-reports pack is fetched before any result exists; here it serves only as the
        // template source for the draft compiler.
        var pack = await session.Api.GetReadyReportsAsync();
        // With pending=1, the list holds only orders that still have items without results.
        var pending = Assert.Single(LabJson.Array(await session.Api.GetJsonAsync("api/v1/orders?pending=1"), "orders"));
        var items = LabJson.Array(pending, "items");

        // Entered text is keyed by item id; the first item's text is wrapped in a paragraph, and
        // the second item, which has no entry, falls back to its own template_html.
        var draft = ReportHtmlCompiler.CompileReportDraft(pending, pack, new Dictionary<int, string> { [LabJson.Int(items[0], "id")] = "Hb 13.2 g/dL" });
        Assert.Contains("<p>Hb 13.2 g/dL</p>", draft);
        Assert.Contains(LabJson.Text(items[1], "template_html"), draft);

        foreach (var item in items)
        {
            // Each item's result is posted separately, and only when every item has a result does
            // the order leave the pending list.
            await session.Api.PostJsonAsync($"api/v1/orders/{LabJson.Int(placed, "id")}/items/{LabJson.Int(item, "id")}/results",
                new { report_html = "<p>Result of " + LabJson.Text(item, "name") + "</p>" });
        }
        Assert.Empty(LabJson.Array(await session.Api.GetJsonAsync("api/v1/orders?pending=1"), "orders"));
    }

    [Fact]
    public async Task Reports_list_the_ready_order_with_a_verification_QR_and_a_server_PDF()
    {
        var session = await TestLab.SignInAsync();
        var patient = await TestLab.AddPatientAsync("Iqra Aslam");
        var placed = await TestLab.SellAsync(session, patient.ServerPatientId!.Value, 1, discountPaisa: 0);
        var fileName = DocumentService.ReportPdfFileName(placed);

        // Asking for the PDF before every result is confirmed fails with a readable ApiException
        // message instead of giving a file.
        var early = await Assert.ThrowsAsync<ApiException>(() =>
            DocumentService.SavePdfAsync(session.Api, DocumentService.ReportPdfRelativePath(placed), fileName));
        Assert.Equal("The report is not ready yet: confirm every result first.", early.Message);

        var item = LabJson.Array(placed, "items")[0];
        // The order has one item, so this single result makes the whole order ready and gives it a
        // report id.
        await session.Api.PostJsonAsync($"api/v1/orders/{LabJson.Int(placed, "id")}/items/{LabJson.Int(item, "id")}/results",
            new { report_html = "<p>TSH 2.1 mIU/L</p>" });
        var pack = await session.Api.GetReadyReportsAsync();
        var ready = Assert.Single(LabJson.Array(pack, "orders"));
        Assert.True(LabJson.Int(ready, "report_id") > 0);

        // ReportsView.ResolveVerifyUrlAsync, then the preview
        var report = await session.Api.GetJsonAsync($"api/v1/orders/{LabJson.Int(ready, "id")}/report");
        // The report's verification_path is relative; AbsoluteUrl joins it to the API base, giving
        // the test server address followed by /verify/.
        var verifyUrl = QrCodeHelper.AbsoluteUrl(session.ApiBase, LabJson.Text(report.GetProperty("report"), "verification_path"));
        Assert.StartsWith(TestServer.Url + "/verify/", verifyUrl);
        var preview = DocumentService.CompileReport(ready, pack, verifyUrl);
        // The QR code is embedded in the preview as an inline base64 PNG, so the preview needs no
        // separate image file.
        Assert.Contains("<img class='report-qr' src='data:image/png;base64,", preview);
        Assert.Contains("TSH 2.1 mIU/L", preview);
        // A pack with no laboratory entry still compiles.
        Assert.Contains("TSH 2.1 mIU/L", DocumentService.CompileReport(ready, JsonDocument.Parse("{}").RootElement, verifyUrl));

        // SavePdfAsync writes into the temporary folder under the name derived from the order.
        await DocumentService.SavePdfAsync(session.Api, DocumentService.ReportPdfRelativePath(ready), fileName);
        var pdf = File.ReadAllBytes(Path.Combine(Path.GetTempPath(), fileName));
        // A PDF file starts with the bytes %PDF.
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
        // This check passes only if the result text is stored in the PDF as plain, uncompressed
        // bytes.
        Assert.Contains("TSH 2.1 mIU/L", System.Text.Encoding.ASCII.GetString(pdf));
    }

    [Fact]
    public async Task A_price_and_a_template_change_show_in_the_list_and_the_price_reaches_the_local_catalogue()
    {
        var session = await TestLab.SignInAsync();
        var test = session.Db.ListActiveTests()[0];

        // Price and report template are changed through two separate endpoints.
        await session.Api.PostJsonAsync($"api/v1/laboratory-tests/{test.Id}/price", new { price_paisa = 99900 });
        await session.Api.PostJsonAsync($"api/v1/laboratory-tests/{test.Id}/report", new { report_html = "<h2>Revised</h2>" });

        var listed = LabJson.Array(await session.Api.GetJsonAsync("api/v1/laboratory-tests"), "tests").Single(t => LabJson.Int(t, "id") == test.Id);
        Assert.Equal(99900, LabJson.Int(listed, "price_paisa"));
        Assert.Equal("<h2>Revised</h2>", LabJson.Text(listed.GetProperty("report"), "html"));
        await session.Sync.PullAsync();
        // The new price reaches the local catalogue only through the pull, not through the edit
        // itself.
        Assert.Equal(99900, session.Db.ListActiveTests().Single(t => t.Id == test.Id).PricePaisa);
    }

    [Fact]
    public async Task Statement_and_open_bills_add_up_the_days_sales()
    {
        var session = await TestLab.SignInAsync();
        var patient = await TestLab.AddPatientAsync("Daily Patient");
        var full = await TestLab.SellAsync(session, patient.ServerPatientId!.Value, 1, discountPaisa: 0);
        // The second sale has a discount of 1000 and is only part paid: 50000 is taken against a
        // total that must exceed 50000 for the open-bill check to pass.
        var part = await TestLab.SellAsync(session, patient.ServerPatientId!.Value, 2, discountPaisa: 1000, amountPaisa: 50000);
        var fullTotal = LabJson.Int(full.GetProperty("invoice"), "total_paisa");
        var partTotal = LabJson.Int(part.GetProperty("invoice"), "total_paisa");

        var statement = (await session.Api.GetJsonAsync("api/v1/finance/statement")).GetProperty("statement");
        var totals = statement.GetProperty("totals");
        Assert.Equal(fullTotal + partTotal, LabJson.Int(totals, "invoiced_paisa"));
        Assert.Equal(2, LabJson.Int(totals, "invoice_count"));
        // Worked case: if fullTotal is 40000 and partTotal is 70000, the statement takes 90000,
        // carries a balance of 20000, and counts one open bill, because the first sale has nothing
        // outstanding.
        Assert.Equal(fullTotal + 50000, LabJson.Int(totals, "taken_paisa"));
        Assert.Equal(partTotal - 50000, LabJson.Int(totals, "balance_paisa"));
        Assert.Equal(1, LabJson.Int(totals, "open_count"));
        // One statement section carries the 1000 discount given on the second sale.
        Assert.Contains(LabJson.Array(statement, "sections"), s => LabJson.Int(s, "amount_paisa") == 1000);

        // DashboardView keeps the bills whose balance is above zero.
        var open = LabJson.Array(await session.Api.GetJsonAsync("api/v1/finance/invoices"), "invoices")
            .Where(i => LabJson.Int(i, "balance_paisa") > 0).ToList();
        // Only the part-paid sale is still owed, so it is the single bill left once zero balances
        // are filtered out.
        Assert.Equal(LabJson.Text(part, "invoice_number"), LabJson.Text(Assert.Single(open), "invoice_number"));
    }
}
