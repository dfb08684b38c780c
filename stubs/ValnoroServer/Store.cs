// In-memory data of the laboratory web API stand-in (see Program.cs). Every row carries the version
// of its last change, which sync pull pages through; ids and versions come from one counter each.
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValnoroServer;

public sealed record Plan(string Code, string Name, int PricePaisa, int TrialDays);

public sealed record StarterTest(string Code, string Name, string Category, int PricePaisa, string ReportHtml);

public sealed record Seed(List<Plan> Plans, List<string> AdminPermissions, List<StarterTest> Tests);

public abstract class Row
{
    public int Id = Store.NextId();
    public long Version = Store.Tick();

    public void Touch() => Version = Store.Tick();
}

public sealed class Account : Row
{
    public string Email = "", Password = "", FullName = "";
}

public sealed class Membership : Row
{
    public Account Account = null!;
    public Laboratory Lab = null!;
    public List<string> Permissions = new();
}

public sealed class Session
{
    public string Access = Store.Token(), Refresh = Store.Token();
    public Membership Member = null!;
}

public sealed class Branch : Row
{
    public string Code = "", Name = "", Status = "active";
}

public sealed class LabTest : Row
{
    public string Code = "", Name = "", Category = "", Status = "active", ReportHtml = "";
    public int PricePaisa;
}

public sealed class Patient : Row
{
    public string MrId = "", FullName = "", Gender = "", City = "", Mobile = "";
    public string? DateOfBirth;
    public int AgeYears;
}

public sealed class Doctor : Row
{
    public string FullName = "", Status = "active";
}

public sealed class OrderItem : Row
{
    public LabTest Test = null!;
    public string Status = "pending", ResultStatus = "", ReportHtml = "", TemplateHtml = "";
    public int PricePaisa;
}

public sealed class Invoice : Row
{
    public string Number = "";
    public int SubtotalPaisa, DiscountPaisa, TotalPaisa, PaidPaisa, BalancePaisa;
    public DateTime IssuedAt = DateTime.UtcNow;
}

public sealed class Report : Row
{
    public string Number = "";
    public int Revision = 1;
}

public sealed class Order : Row
{
    public string Number = "", Status = "pending", DoctorName = "", IdempotencyKey = "";
    public string VerifyCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    public Patient Patient = null!;
    public int BranchId;
    public DateTime OrderedAt = DateTime.UtcNow;
    public List<OrderItem> Items = new();
    public Invoice Invoice = null!;
    public Report? Report;
}

public sealed class Laboratory : Row
{
    public string Name = "", City = "", Phone = "", PublicCode = "", PlanCode = "";
    public string HeaderHtml = "", FooterHtml = "", LogoUrl = "", Footnote = "Verify this report with its QR code.";
    /// <summary>Last day of the subscription. Nothing here marks a laboratory paid: it runs on its trial.</summary>
    public DateOnly EndsOn;
    public List<Branch> Branches = new();
    public List<LabTest> Tests = new();
    public List<Patient> Patients = new();
    public List<Doctor> Doctors = new();
    public List<Order> Orders = new();
    public Dictionary<string, string> Devices = new();
    public Dictionary<string, object> AcceptedMutations = new();
    private readonly Dictionary<string, int> _numbers = new();

    public bool Expired => DateOnly.FromDateTime(DateTime.UtcNow) > EndsOn;

    public string NextNumber(string prefix)
    {
        _numbers[prefix] = _numbers.GetValueOrDefault(prefix) + 1;
        return $"{prefix}-{_numbers[prefix]:000000}";
    }

    /// <summary>The fields of PatientRegisterDialog.Body and of a queued patient.register payload.</summary>
    public Patient AddPatient(JsonElement body)
    {
        var patient = new Patient
        {
            MrId = NextNumber("MR"),
            FullName = Api.Text(body, "full_name").Trim(),
            Gender = Api.Text(body, "gender") is { Length: > 0 } g ? g : "male",
            City = Api.Text(body, "city").Trim(),
            Mobile = Api.Text(body, "mobile").Trim(),
            AgeYears = Api.Int(body, "age_years"),
        };
        Patients.Add(patient);
        return patient;
    }

    /// <summary>A doctor of the same name is reused.</summary>
    public Doctor RememberDoctor(string fullName)
    {
        var doctor = Doctors.Find(d => d.FullName.Equals(fullName.Trim(), StringComparison.OrdinalIgnoreCase));
        if (doctor is null)
            Doctors.Add(doctor = new Doctor { FullName = fullName.Trim() });
        return doctor;
    }

    /// <summary>
    /// One item a test, starting with the test's template; the invoice is the sum of the prices less
    /// the discount, with the amount taken as paid and the rest as balance. A repeated key gives back
    /// the first order.
    /// </summary>
    public (Order? Order, string Error) PlaceOrder(int branchId, JsonElement body, string idempotencyKey)
    {
        if (idempotencyKey != "" && Orders.Find(o => o.IdempotencyKey == idempotencyKey) is { } first)
            return (first, "");
        var patient = Patients.Find(p => p.Id == Api.Int(body, "patient_id"));
        if (patient is null)
            return (null, "The patient is not registered on the server.");
        var testIds = body.TryGetProperty("test_ids", out var ids) && ids.ValueKind == JsonValueKind.Array
            ? ids.EnumerateArray().Select(i => i.GetInt32()).ToList()
            : new List<int>();
        var tests = testIds.Select(id => Tests.Find(t => t.Id == id && t.Status == "active")).ToList();
        if (tests.Count == 0 || tests.Contains(null))
            return (null, "Choose at least one active test.");

        var subtotal = tests.Sum(t => t!.PricePaisa);
        var total = subtotal - Math.Clamp(Api.Int(body, "discount_paisa"), 0, subtotal);
        var paid = Math.Clamp(Api.Int(body, "amount_paisa"), 0, total);
        var doctorName = Doctors.Find(d => d.Id == Api.Int(body, "referring_doctor_id"))?.FullName
            ?? Api.Text(body, "referring_doctor_name").Trim();
        var order = new Order
        {
            Number = NextNumber("ORD"),
            Patient = patient,
            BranchId = Branches.Exists(b => b.Id == branchId) ? branchId : Branches[0].Id,
            DoctorName = doctorName,
            IdempotencyKey = idempotencyKey,
            Items = tests.Select(t => new OrderItem { Test = t!, PricePaisa = t!.PricePaisa, TemplateHtml = t.ReportHtml }).ToList(),
            Invoice = new Invoice
            {
                Number = NextNumber("INV"),
                SubtotalPaisa = subtotal,
                DiscountPaisa = subtotal - total,
                TotalPaisa = total,
                PaidPaisa = paid,
                BalancePaisa = total - paid,
            },
        };
        Orders.Add(order);
        return (order, "");
    }

    /// <summary>Confirms one result; the last one completes the order and issues its report.</summary>
    public void ConfirmResult(Order order, OrderItem item, string reportHtml)
    {
        item.ReportHtml = reportHtml;
        item.ResultStatus = "confirmed";
        item.Status = "completed";
        if (order.Items.All(i => i.ResultStatus == "confirmed"))
        {
            order.Status = "completed";
            order.Report = new Report { Number = NextNumber("RPT") };
        }
        order.Touch();
    }
}

public sealed class Store
{
    private static int _ids;
    private static long _versions;

    public static int NextId() => Interlocked.Increment(ref _ids);
    public static long Tick() => Interlocked.Increment(ref _versions);
    public static string Token() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    public Seed Seed { get; }
    public List<Account> Accounts { get; } = new();
    public List<Membership> Memberships { get; } = new();
    public List<Laboratory> Laboratories { get; } = new();
    public Dictionary<string, Session> Sessions { get; } = new();
    public Dictionary<string, Account> Selections { get; } = new();

    public Store()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("seed.json")!;
        Seed = JsonSerializer.Deserialize<Seed>(stream, new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
    }

    /// <summary>A new laboratory with one branch, the starter catalogue and its plan's trial.</summary>
    public Laboratory Register(string name, string city, string phone, Plan plan, Account admin)
    {
        var lab = new Laboratory
        {
            Name = name,
            City = city,
            Phone = phone,
            PlanCode = plan.Code,
            EndsOn = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(plan.TrialDays),
            Branches = { new Branch { Code = "MAIN", Name = "Main branch" } },
            Tests = Seed.Tests.Select(t => new LabTest
            {
                Code = t.Code, Name = t.Name, Category = t.Category, PricePaisa = t.PricePaisa, ReportHtml = t.ReportHtml,
            }).ToList(),
        };
        lab.PublicCode = $"LAB-{lab.Id:00000}";
        Laboratories.Add(lab);
        if (!Accounts.Contains(admin))
            Accounts.Add(admin);
        Memberships.Add(new Membership { Account = admin, Lab = lab, Permissions = Seed.AdminPermissions.ToList() });
        return lab;
    }

    public Session StartSession(Membership member)
    {
        var session = new Session { Member = member };
        Sessions[session.Access] = session;
        return session;
    }
}
