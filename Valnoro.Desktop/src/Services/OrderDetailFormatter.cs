/*
 * Renders an order JSON, either wrapped under "order" or bare, as a plain-text summary for
 * display. The summary has a number and status header, patient, MR number, order time and doctor
 * lines, a test list, and an optional invoice block. Field access goes through LabJson and money
 * through LabFormat.Rupees.
 */
using System.Text;
using System.Text.Json;
using Valnoro.Core;

namespace Valnoro.Desktop.Services;

public static class OrderDetailFormatter
{
    public static string Format(JsonElement data)
    {
        // If data is not an object, it is used as-is and fails the next check.
        var order = data.ValueKind == JsonValueKind.Object && data.TryGetProperty("order", out var o) ? o : data;
        if (order.ValueKind != JsonValueKind.Object)
        {
            return "No order detail.";
        }

        var sb = new StringBuilder();
        sb.AppendLine($"{LabJson.Text(order, "order_number")} · {LabJson.Text(order, "status")}");
        sb.AppendLine($"Patient: {LabJson.PatientName(order)}");
        sb.AppendLine($"MR: {LabJson.PatientMr(order)}");
        sb.AppendLine($"Ordered: {LabJson.Text(order, "ordered_at")}");
        // The doctor line appears only when the name is non-empty.
        if (LabJson.Text(order, "referring_doctor_name") != "")
        {
            sb.AppendLine($"Doctor: {LabJson.Text(order, "referring_doctor_name")}");
        }
        sb.AppendLine();
        sb.AppendLine("Tests");
        // Each test is one bullet. The code is added only when non-empty, then the status, then
        // the result status when present.
        foreach (var item in LabJson.Array(order, "items"))
        {
            sb.Append($"  • {LabJson.Text(item, "name")}");
            if (LabJson.Text(item, "code") != "")
            {
                sb.Append($" ({LabJson.Text(item, "code")})");
            }
            sb.Append($" — {LabJson.Text(item, "status")}");
            var rs = LabJson.Text(item, "result_status");
            if (rs != "")
            {
                sb.Append($", result: {rs}");
            }
            sb.AppendLine();
        }

        // The invoice block is added only when "invoice" exists and is an object. All three
        // amounts are paisa values converted to rupees.
        if (order.TryGetProperty("invoice", out var inv) && inv.ValueKind == JsonValueKind.Object)
        {
            sb.AppendLine();
            sb.AppendLine($"Invoice {LabJson.Text(inv, "invoice_number")}");
            sb.AppendLine($"  Total   {LabFormat.Rupees(LabJson.Int(inv, "total_paisa"))}");
            sb.AppendLine($"  Paid    {LabFormat.Rupees(LabJson.Int(inv, "paid_paisa"))}");
            sb.AppendLine($"  Balance {LabFormat.Rupees(LabJson.Int(inv, "balance_paisa"))}");
        }

        // TrimEnd drops the newline left by the final AppendLine.
        return sb.ToString().TrimEnd();
    }
}
