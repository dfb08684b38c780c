/*
 * Builds complete HTML documents from API JSON: a full laboratory report, two draft previews and
 * an 80 mm thermal receipt. CompileReport and CompileReportDraft share BuildReportInner for the
 * letterhead, patient table and one section per order item. The published report also adds a
 * print-only fixed header (PrintPageChrome), a fixed footer and body data attributes. The CSS
 * blocks decide what each audience sees: the screen view shows the inline letterhead, while print
 * hides it in favour of the fixed chrome. Every entry point ends in WrapDocument, and text values
 * pass through Escape, while fields named *_html are inserted as given.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace Valnoro.Desktop.Services;

/// <summary>
/// Turns API JSON into draft/report HTML and a thermal receipt page.
/// Field reads use <see cref="LabJson"/> helpers.
/// </summary>
public static class ReportHtmlCompiler
{
    /// <summary>
    /// Gives the preview pane a styled page even when there is nothing to render, using the same
    /// report CSS so its look matches a real report.
    /// </summary>
    public static string WrapEmpty(string message)
    {
        return WrapDocument("Preview", ReportCss(),
            "<article class='sheet report-sheet'><p class='muted center' style='padding:48px;text-align:center'>" + Escape(message) + "</p></article>");
    }

    /// <summary>
    /// Both order and pack must be JSON objects, because JsonElement.TryGetProperty throws on any
    /// other kind. A missing branding object yields a default element, which the LabJson reads
    /// receive unchanged.
    /// </summary>
    public static string CompileReport(JsonElement order, JsonElement pack, string? verifyUrl = null)
    {
        var footnote = ResolveFootnote(pack);
        var branding = pack.TryGetProperty("branding", out var bEl) ? bEl : default;
        var footerHtml = LabJson.Text(branding, "footer_html");
        // Passing verifyUrl here puts the QR in the on-screen letterhead. The same URL is also
        // given to the footer and print chrome, so a printed page still carries the QR after print
        // CSS hides the letterhead.
        var inner = BuildReportInner(order, pack, null, verifyUrl);
        var sheetFooter = SheetFooter(footerHtml, verifyUrl, footnote);
        var bodyAttrs = BodyAttributes(verifyUrl, footnote);
        var printChrome = PrintPageChrome(pack, verifyUrl);
        // The invoice number is escaped here because WrapDocument inserts the title without
        // encoding.
        return WrapDocument(Escape(LabJson.Text(order, "invoice_number")) + " — Report", ReportCss(), bodyAttrs,
            printChrome + "<article class='sheet'>" + inner + sheetFooter + "</article>");
    }

    /// <summary>
    /// Passing a non-null dictionary, even an empty one, switches RenderTestSection into editing
    /// mode. Unsaved editor text keyed by item id replaces stored HTML. No verify URL, footer or
    /// print chrome is added, so the draft carries no QR.
    /// </summary>
    public static string CompileReportDraft(
        JsonElement order,
        JsonElement pack,
        IReadOnlyDictionary<int, string>? editorTextByItemId)
    {
        var inner = new StringBuilder();
        inner.Append("<div class='draft-badge'>Draft preview</div>");
        inner.Append(BuildReportInner(order, pack, editorTextByItemId));
        return WrapDocument("Result preview", ReportCss(), "",
            "<article class='sheet'>" + inner + "</article>");
    }

    /// <summary>
    /// Produces the shared body: letterhead, optional branding header, a two-column meta table,
    /// then one section per element of the order's items array, in array order.
    /// </summary>
    private static string BuildReportInner(
        JsonElement order,
        JsonElement pack,
        IReadOnlyDictionary<int, string>? editorTextByItemId,
        string? verifyUrl = null)
    {
        var lab = pack.TryGetProperty("laboratory", out var l) ? l : default;
        var branding = pack.TryGetProperty("branding", out var br) ? br : default;
        var address = LabJson.Text(lab, "address");
        if (address == "" && lab.ValueKind == JsonValueKind.Object && lab.TryGetProperty("city", out var cityEl))
            address = cityEl.GetString() ?? "";

        var head = new StringBuilder();
        head.Append(Letterhead(lab, branding, verifyUrl));

        var header = LabJson.Text(branding, "header_html");
        // header_html is branding markup, so it is appended as given rather than escaped.
        if (header != "")
            head.Append("<div class='report-header'>").Append(header).Append("</div>");

        var patientName = PatientName(order);
        var patientMr = PatientMr(order);
        var sex = LabJson.Text(order, "sex");
        // Each patient field prefers the live value and falls back to the *_snapshot copy stored
        // on the order when the live one reads as empty.
        if (sex == "")
            sex = LabJson.Text(order, "patient_sex_snapshot");
        var age = AgeText(order);
        // Joins sex and age with a middle dot only when both exist. "F" and "34 years" give "F ·
        // 34 years"; an empty sex leaves just "34 years"; an empty age leaves just the sex.
        var sexAge = sex;
        if (sexAge != "" && age != "") sexAge += " · " + age;
        else if (age != "") sexAge = age;
        var invoice = LabJson.Text(order, "invoice_number");
        if (invoice == "")
            invoice = LabJson.Text(order, "order_number");

        head.Append("<hr/><table class='meta'><tbody>");
        head.Append("<tr><td>Patient</td><td>").Append(Escape(patientName)).Append("</td>");
        head.Append("<td>MR</td><td>").Append(Escape(patientMr)).Append("</td></tr>");
        head.Append("<tr><td>Sex / age</td><td>").Append(Escape(sexAge)).Append("</td>");
        head.Append("<td>Invoice</td><td>").Append(Escape(invoice)).Append("</td></tr>");
        var reportNo = LabJson.Text(order, "report_number");
        // The Report/Issued row appears only once a report number exists. Revision 2 of "R-12"
        // shows "R-12 revision 2", while revision 0 or less leaves the number unchanged.
        if (reportNo != "")
        {
            var revision = LabJson.Int(order, "revision_no");
            if (revision > 0)
                reportNo += " revision " + revision;
            head.Append("<tr><td>Report</td><td>").Append(Escape(reportNo)).Append("</td>");
            head.Append("<td>Issued</td><td>").Append(Escape(LabJson.Text(order, "ordered_at"))).Append("</td></tr>");
        }
        var doctor = LabJson.Text(order, "doctor_name");
        if (doctor == "")
            doctor = LabJson.Text(order, "referring_doctor_name");
        if (doctor != "")
            head.Append("<tr><td>Refer by</td><td colspan='3'>").Append(Escape(doctor)).Append("</td></tr>");
        head.Append("</tbody></table>");

        var output = head.ToString();
        foreach (var item in LabJson.Array(order, "items"))
            output += RenderTestSection(item, editorTextByItemId);

        return output;
    }

    /// <summary>
    /// The branding footnote wins over the pack-level footnote; the top-level value is used only
    /// when the branding one reads as empty.
    /// </summary>
    private static string ResolveFootnote(JsonElement pack)
    {
        var branding = pack.TryGetProperty("branding", out var bEl) ? bEl : default;
        var footnote = LabJson.Text(branding, "footnote");
        if (footnote == "")
            footnote = LabJson.Text(pack, "footnote");
        return footnote;
    }

    /// <summary>
    /// Each attribute starts with a leading space so the result can be appended directly after
    /// "&lt;body". Values are HTML-encoded, which also encodes apostrophes, so they cannot end the
    /// single-quoted attribute early. data-footer-note is always written, even when empty.
    /// </summary>
    private static string BodyAttributes(string? verifyUrl, string footnote)
    {
        var attrs = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(verifyUrl))
            attrs.Append(" data-verify-url='").Append(Escape(verifyUrl.Trim())).Append('\'');
        attrs.Append(" data-footer-note='").Append(Escape(footnote)).Append('\'');
        return attrs.ToString();
    }

    /// <summary>
    /// Screen letterhead: logo, lab name, address and phone on the left, optional QR on the right.
    /// Print CSS hides it together with the rule below it.
    /// </summary>
    private static string Letterhead(JsonElement lab, JsonElement branding, string? verifyUrl)
    {
        var address = LabJson.Text(lab, "address");
        // The ValueKind check must come first because TryGetProperty throws when lab is the
        // default element, which happens when the pack has no laboratory.
        if (address == "" && lab.ValueKind == JsonValueKind.Object && lab.TryGetProperty("city", out var cityEl))
            address = cityEl.GetString() ?? "";

        var sb = new StringBuilder();
        sb.Append("<header class='report-letterhead'><div class='report-letterhead__brand'>");
        var logoUrl = LabJson.Text(branding, "logo_url");
        if (logoUrl is { Length: > 0 })
            sb.Append("<img class='report-logo' src='").Append(Escape(logoUrl)).Append("' alt=''/>");
        sb.Append("<div class='report-letterhead__text'><h1>").Append(Escape(LabJson.Text(lab, "name"))).Append("</h1>");
        if (address != "")
            sb.Append("<p class='report-contact'>").Append(Escape(address)).Append("</p>");
        if (LabJson.Text(lab, "phone") != "")
            sb.Append("<p class='report-contact'>").Append(Escape(LabJson.Text(lab, "phone"))).Append("</p>");
        sb.Append("</div></div>");

        var qr = QrImg(verifyUrl);
        if (qr != "")
            sb.Append("<div class='report-letterhead__qr'>").Append(qr).Append("</div>");
        sb.Append("</header><hr class='report-rule'/>");
        return sb.ToString();
    }

    /// <summary>Fixed bottom footer on every printed page (HTML/CSS running element).</summary>
    private static string SheetFooter(string footerHtml, string? verifyUrl, string footnote)
    {
        var sb = new StringBuilder();
        sb.Append("<footer class='report-sheet-footer'><div class='report-sheet-footer__inner'>");
        if (footerHtml != "")
            sb.Append("<div class='report-footer'>").Append(footerHtml).Append("</div>");
        if (footnote != "")
            sb.Append("<p class='foot'>").Append(Escape(footnote)).Append("</p>");
        // The QR appears here as well as in the header chrome, so every printed page carries it at
        // the bottom.
        var qr = QrImg(verifyUrl);
        if (qr != "")
            sb.Append("<div class='report-sheet-footer__qr'>").Append(qr).Append("</div>");
        sb.Append("</div></footer>");
        return sb.ToString();
    }

    /// <summary>
    /// Repeats the letterhead inside a block that the CSS hides on screen and fixes to the top of
    /// each printed page. The 38 mm top page margin leaves room for it.
    /// </summary>
    private static string PrintPageChrome(JsonElement pack, string? verifyUrl)
    {
        var lab = pack.TryGetProperty("laboratory", out var l) ? l : default;
        var branding = pack.TryGetProperty("branding", out var br) ? br : default;
        var logoUrl = LabJson.Text(branding, "logo_url");
        var qr = QrImg(verifyUrl);
        // Returns nothing when there is no logo, name or QR, so print never shows an empty fixed
        // bar.
        if (logoUrl == "" && LabJson.Text(lab, "name") == "" && qr == "")
            return "";

        var sb = new StringBuilder();
        sb.Append("<div class='report-print-chrome' aria-hidden='true'><div class='report-letterhead__brand'>");
        if (logoUrl != "")
            sb.Append("<img class='report-logo' src='").Append(Escape(logoUrl)).Append("' alt=''/>");
        sb.Append("<div class='report-letterhead__text'><h1>").Append(Escape(LabJson.Text(lab, "name"))).Append("</h1>");
        var address = LabJson.Text(lab, "address");
        if (address == "" && lab.ValueKind == JsonValueKind.Object && lab.TryGetProperty("city", out var cityEl))
            address = cityEl.GetString() ?? "";
        if (address != "")
            sb.Append("<p class='report-contact'>").Append(Escape(address)).Append("</p>");
        if (LabJson.Text(lab, "phone") != "")
            sb.Append("<p class='report-contact'>").Append(Escape(LabJson.Text(lab, "phone"))).Append("</p>");
        sb.Append("</div></div>");
        if (qr != "")
            sb.Append("<div class='report-letterhead__qr'>").Append(qr).Append("</div>");
        sb.Append("</div>");
        return sb.ToString();
    }

    /// <summary>
    /// Returns an img tag only when a non-blank URL yields a non-empty data URL. The data URL is
    /// placed unescaped because it is generated, not taken from the JSON.
    /// </summary>
    private static string QrImg(string? verifyUrl)
    {
        if (string.IsNullOrWhiteSpace(verifyUrl))
            return "";
        var dataUrl = QrCodeHelper.DataUrl(verifyUrl.Trim());
        return dataUrl == "" ? "" : "<img class='report-qr' src='" + dataUrl + "' alt='Verify report'/>";
    }

    /// <summary>
    /// In draft mode, non-blank editor text wins. Text containing '&lt;' is trusted as HTML;
    /// otherwise it is escaped and wrapped as a paragraph. Without editor text, stored item HTML is
    /// used, and the fallback message differs between draft and published output.
    /// </summary>
    private static string RenderTestSection(JsonElement item, IReadOnlyDictionary<int, string>? editorTextByItemId)
    {
        var inner = new StringBuilder();
        string bodyHtml;
        if (editorTextByItemId is not null)
        {
            var itemId = LabJson.Int(item, "id");
            if (editorTextByItemId.TryGetValue(itemId, out var draftText) && !string.IsNullOrWhiteSpace(draftText))
                bodyHtml = draftText.Trim().Contains('<') ? draftText.Trim() : PlainToHtml(draftText);
            else
                bodyHtml = ResolveItemHtml(item, "<p class='muted'>Edit the default template for this test.</p>");
        }
        else
        {
            bodyHtml = ResolveItemHtml(item, "<p class='muted'>Result confirmed.</p>");
        }

        inner.Append("<section class='report-test'><div class='report-body'>");
        inner.Append(bodyHtml);
        inner.Append("</div></section>");
        return inner.ToString();
    }

    /// <summary>
    /// Escapes first and then swaps newlines, so the inserted &lt;br/&gt; tags are not encoded. "Hb
    /// 13.2\nNormal" becomes "&lt;p&gt;Hb 13.2&lt;br/&gt;Normal&lt;/p&gt;".
    /// </summary>
    private static string PlainToHtml(string text)
    {
        var trimmed = text.Trim();
        if (trimmed.Contains('<')) return trimmed;
        return "<p>" + Escape(trimmed).Replace("\n", "<br/>") + "</p>";
    }

    /// <summary>
    /// Live single-test preview. The names are escaped, but editorHtml is inserted as markup, and
    /// blank or whitespace-only input shows a placeholder prompt instead.
    /// </summary>
    public static string CompileResultDraft(
        string laboratoryName,
        string patientLabel,
        string testName,
        string editorHtml)
    {
        var inner = new StringBuilder();
        inner.Append("<div class='draft-badge'>Live preview — not published</div>");
        inner.Append("<h1>").Append(Escape(laboratoryName)).Append("</h1>");
        inner.Append("<p class='meta'><strong>").Append(Escape(patientLabel)).Append("</strong></p>");
        inner.Append("<section class='report-test'><h2>").Append(Escape(testName)).Append("</h2>");
        inner.Append(string.IsNullOrWhiteSpace(editorHtml) ? "<p class='muted'>Type your result text on the left.</p>" : editorHtml);
        inner.Append("</section>");
        return WrapDocument("Result preview", ReportCss(), "",
            "<article class='sheet report-sheet'>" + inner + "</article>");
    }

    /// <summary>
    /// Unlike laboratory, invoice and patient are read with GetProperty, which throws
    /// KeyNotFoundException when either is absent, so a receipt needs both. Money values are
    /// integer paisa passed to LabFormat.Rupees for display.
    /// </summary>
    public static string CompileReceipt(JsonElement receipt)
    {
        var lab = receipt.TryGetProperty("laboratory", out var l) ? l : default;
        var invoice = receipt.GetProperty("invoice");
        var patient = receipt.GetProperty("patient");
        var onlineUrl = LabJson.Text(receipt, "online_url");
        // Inline the QR as a data url so the receipt renders (and is saveable
        // as self-contained HTML) with no network access.
        var qr = QrCodeHelper.DataUrl(onlineUrl);

        var sb = new StringBuilder();
        sb.Append("<article class='slip'>");
        sb.Append("<h1>").Append(Escape(LabJson.Text(lab, "name"))).Append("</h1>");
        if (LabJson.Text(lab, "address") != "")
            sb.Append("<p class='center'>").Append(Escape(LabJson.Text(lab, "address"))).Append("</p>");
        if (LabJson.Text(lab, "phone") != "")
            sb.Append("<p class='center'>").Append(Escape(LabJson.Text(lab, "phone"))).Append("</p>");
        sb.Append("<div class='rule'></div>");
        sb.Append("<div class='row'><span>Invoice</span><span>").Append(Escape(LabJson.Text(invoice, "number"))).Append("</span></div>");
        sb.Append("<div class='row'><span>Date</span><span>").Append(Escape(LabJson.Text(invoice, "issued_at"))).Append("</span></div>");
        sb.Append("<div class='row'><span>Patient</span><span>").Append(Escape(LabJson.Text(patient, "name"))).Append("</span></div>");
        sb.Append("<div class='row'><span>MR</span><span>").Append(Escape(LabJson.Text(patient, "mr_id"))).Append("</span></div>");
        if (LabJson.Text(patient, "referred_by") != "")
            sb.Append("<div class='row'><span>Refer by</span><span>").Append(Escape(LabJson.Text(patient, "referred_by"))).Append("</span></div>");
        sb.Append("<div class='rule'></div>");
        // One row per line item shows its own price; the totals block below is read from the
        // invoice, not summed from these rows.
        foreach (var line in LabJson.Array(receipt, "items"))
            sb.Append("<div class='row'><span>").Append(Escape(LabJson.Text(line, "name"))).Append("</span><span>")
                .Append(LabFormat.Rupees(LabJson.Int(line, "price_paisa"))).Append("</span></div>");
        sb.Append("<div class='rule'></div>");

        // Subtotal / discount / total / paid / balance block.
        sb.Append("<div class='row'><span>Subtotal</span><span>")
            .Append(LabFormat.Rupees(LabJson.Int(invoice, "subtotal_paisa"))).Append("</span></div>");
        sb.Append("<div class='row'><span>Discount</span><span>")
            .Append(LabFormat.Rupees(LabJson.Int(invoice, "discount_paisa"))).Append("</span></div>");
        sb.Append("<div class='row'><span>Total</span><span>")
            .Append(LabFormat.Rupees(LabJson.Int(invoice, "total_paisa"))).Append("</span></div>");
        sb.Append("<div class='row'><span>Paid</span><span>")
            .Append(LabFormat.Rupees(LabJson.Int(invoice, "paid_paisa"))).Append("</span></div>");
        sb.Append("<div class='row'><span>Balance</span><span>")
            .Append(LabFormat.Rupees(LabJson.Int(invoice, "balance_paisa"))).Append("</span></div>");
        sb.Append("<div class='rule'></div>");

        sb.Append("<p class='center'>Scan for the online report</p>");
        if (qr != "")
            sb.Append("<img src='").Append(qr).Append("' alt='Online report'/>");
        // The URL is also printed as text so the report can be reached when the QR is missing or
        // cannot be scanned.
        if (onlineUrl != "")
            sb.Append("<p class='center link'>").Append(Escape(onlineUrl)).Append("</p>");
        sb.Append("<p class='footnote'>").Append(Escape(LabJson.Text(receipt, "footnote"))).Append("</p>");
        sb.Append("</article>");
        // The receipt uses its own CSS and no body attributes, so none of the report's print
        // chrome or footer rules apply.
        return WrapDocument("Receipt", ReceiptCss(), sb.ToString());
    }

    // Prefer report_html, fall back to template_html.
    private static string ResolveItemHtml(JsonElement item, string emptyFallback)
    {
        var rendered = LabJson.Text(item, "report_html");
        if (string.IsNullOrWhiteSpace(rendered))
            rendered = LabJson.Text(item, "template_html");
        return string.IsNullOrWhiteSpace(rendered) ? emptyFallback : rendered;
    }

    private static string PatientName(JsonElement order)
    {
        var name = LabJson.Text(order, "patient_name");
        return name != "" ? name : LabJson.Text(order, "patient_name_snapshot");
    }

    private static string PatientMr(JsonElement order)
    {
        var mr = LabJson.Text(order, "mr_id");
        return mr != "" ? mr : LabJson.Text(order, "patient_mr_id_snapshot");
    }

    /// <summary>
    /// Screen and print layouts differ on purpose. An A4 page with 12 mm side margins leaves 186
    /// mm, so the 180 mm sheet fits. Print hides the inline letterhead and draft badge, turns on
    /// the fixed chrome, and keeps each test section from splitting across pages.
    /// </summary>
    private static string ReportCss()
    {
        return
@"body{margin:0;color:#1a1a1a;font-family:Arial,'Segoe UI',sans-serif}
.sheet{max-width:180mm;margin:0 auto;padding:0 0 28mm}
.report-letterhead{display:flex;align-items:flex-start;justify-content:space-between;gap:12px;margin-bottom:8px}
.report-letterhead__brand{display:flex;align-items:flex-start;gap:12px;flex:1;min-width:0}
.report-logo{max-height:72px;max-width:120px;object-fit:contain;flex-shrink:0}
.report-letterhead__text{flex:1;min-width:0}
.report-letterhead__text h1{margin:0 0 4px;font-size:20px;text-align:left;color:#14532d;line-height:1.2}
.report-contact{margin:0 0 2px;font-size:12px;color:#475569;text-align:left;line-height:1.35}
.report-letterhead__qr{flex-shrink:0;text-align:center}
.report-qr{width:88px;height:88px;display:block;margin:0 auto}
.report-rule{border:none;border-top:2px solid #e2e7ec;margin:10px 0 12px}
.muted{color:#64748b}
.center{margin:0;text-align:center;font-size:13px;color:#475569}
.report-header{margin:8px 0 12px;font-size:13px}
table.meta{width:100%;border-collapse:collapse;margin:0 0 16px;border:1px solid #e2e7ec;border-radius:6px;overflow:hidden}
table.meta td{border:1px solid #e2e7ec;padding:7px 10px;font-size:13px;vertical-align:top}
table.meta td:nth-child(odd){background:#f0fdf4;font-weight:700;width:18%;color:#166534}
.report-test{break-inside:avoid;page-break-inside:avoid;margin:0 0 16px;border:1px solid #e2e7ec;border-radius:8px;overflow:hidden;background:#fff}
.report-body{padding:10px 14px 14px}
.report-body h2{margin:6px 0 12px;font-size:17px;text-align:center;letter-spacing:.06em;text-transform:uppercase;color:#0f766e;border-bottom:2px solid #99f6e4;padding-bottom:8px}
.report-body h3{margin:12px 0 0;padding:7px 10px;font-size:11px;letter-spacing:.05em;text-transform:uppercase;background:#ecfdf5;border:1px solid #d1fae5;border-bottom:0;color:#047857}
.report-body table{width:100%;border-collapse:collapse;margin:0 0 8px}
.report-body td,.report-body th{border:1px solid #e2e7ec;padding:7px 10px;font-size:13px}
.report-body thead th{background:#f8fafc;font-size:11px;text-transform:uppercase;letter-spacing:.04em;color:#334155}
.report-body tbody td:first-child{font-weight:600;background:#fafafa}
.report-body td:nth-child(2){background:#fffbeb;font-weight:600}
.report-sheet-footer{position:fixed;left:0;right:0;bottom:0;padding:8px 12mm 10mm;background:#fff;border-top:1px solid #e2e7ec}
.report-sheet-footer__inner{max-width:180mm;margin:0 auto;display:flex;flex-wrap:wrap;align-items:flex-end;justify-content:space-between;gap:8px}
.report-footer{flex:1;min-width:200px;font-size:12px;color:#334155}
.foot{margin:0;font-size:11px;color:#64748b;text-align:left}
.report-sheet-footer__qr{flex-shrink:0}
.draft-badge{display:block;text-align:center;background:#fffbeb;color:#a16207;font-size:10px;font-weight:700;letter-spacing:.08em;text-transform:uppercase;padding:5px 0;margin:0 0 10px;border-bottom:1px solid #fde68a}
.link{word-break:break-all;font-size:11px}
.report-print-chrome{display:none}
@page{size:A4;margin:38mm 12mm 32mm}
@media screen{
html{overflow-y:auto}
body{background:#f1f5f9;padding:12px;scrollbar-face-color:#cbd5e1;scrollbar-track-color:#f1f5f9}
.sheet{background:#fff;padding:18px 22px;box-shadow:0 12px 32px rgba(15,23,42,.08);border-radius:10px}
.report-sheet-footer{position:static;margin-top:20px;border-radius:8px}
}
@media print{
body{background:#fff;padding:0}
.sheet{box-shadow:none;border:0;padding:0 0 28mm}
.draft-badge{display:none}
.report-test{break-inside:avoid;page-break-inside:avoid}
.report-sheet-footer{position:fixed}
.report-letterhead,.report-rule{display:none!important}
.report-print-chrome{display:flex;position:fixed;top:0;left:0;right:0;padding:6px 12mm 8px;background:#fff;border-bottom:1px solid #e2e7ec;justify-content:space-between;align-items:flex-start;gap:12px;z-index:6}
.report-print-chrome .report-logo{max-height:52px;max-width:90px}
.report-print-chrome .report-qr{width:72px;height:72px}
.sheet{padding-top:4mm}
}";
    }

    /// <summary>
    /// Sized for 80 mm roll paper: a 4 mm margin on each side leaves 72 mm, which is the slip
    /// width. The page height is auto so the slip prints at whatever length its rows need.
    /// </summary>
    private static string ReceiptCss()
    {
        return
@"@page { size: 80mm auto; margin: 4mm; }
html, body { margin: 0; background: #fff; color: #000; }
body { padding: 8px; display: flex; justify-content: center; }
.slip { width: 72mm; margin: 0 auto; font-family: 'Courier New', Courier, monospace;
        font-size: 12px; line-height: 1.35; padding: 2mm 0 6mm; }
.slip h1 { margin: 0; font-size: 16px; text-align: center; text-transform: uppercase; }
.center { text-align: center; }
.rule { border-top: 1px dashed #000; margin: 6px 0; }
.row { display: flex; justify-content: space-between; gap: 8px; }
.row span:last-child { text-align: right; }
.footnote { margin-top: 8px; text-align: center; font-size: 11px; }
.slip img { display: block; width: 34mm; height: 34mm; margin: 6px auto; }
.link { word-break: break-all; font-size: 10px; }";
    }

    /// <summary>
    /// The title and body are inserted raw, so callers must escape any data in them. bodyAttributes
    /// must be empty or begin with a space.
    /// </summary>
    private static string WrapDocument(string title, string css, string bodyAttributes, string bodyHtml)
    {
        return "<!DOCTYPE html><html lang='en'><head><meta charset='utf-8'/><title>" + title +
               "</title><style>" + css + "</style></head><body" + bodyAttributes + ">" + bodyHtml + "</body></html>";
    }

    private static string WrapDocument(string title, string css, string bodyHtml)
    {
        return WrapDocument(title, css, "", bodyHtml);
    }

    /// <summary>
    /// Uses whole years by integer division: 800 days gives "2 years" and 365 gives "1 years".
    /// Anything below 365, including negatives, gives "under 1 year". A missing or null age gives
    /// an empty string, and a non-numeric value makes GetInt32 throw.
    /// </summary>
    private static string AgeText(JsonElement order)
    {
        if (!order.TryGetProperty("age_days", out var ageEl) || ageEl.ValueKind == JsonValueKind.Null)
            return "";
        var days = ageEl.GetInt32();
        if (days >= 365)
            return (days / 365) + " years";
        return "under 1 year";
    }

    /// <summary>
    /// Null becomes an empty string. HtmlEncode handles &lt;, &gt;, &amp;, and both quote
    /// characters, so the result is usable in text and in single-quoted attributes.
    /// </summary>
    private static string Escape(string? value) => WebUtility.HtmlEncode(value ?? "");
}
