// Stand-in for the laboratory web API that Valnoro Desktop calls: the /api/v1 endpoints of
// ValnoroApiClient and of the desktop's views, in their envelope and field names. An ASP.NET Core
// minimal API holding its data in memory (Store.cs); each answer is computed from what it was sent
// and holds. Billing is not rebuilt: a new laboratory runs on its plan's trial and nothing marks it
// paid. Start: dotnet run --project stubs/ValnoroServer -- --urls http://127.0.0.1:5080
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using ValnoroServer;

await Api.Build(args, new Store()).RunAsync();

namespace ValnoroServer
{
    public static class Api
    {
        private static readonly JsonSerializerOptions Json = new();

        public static string Text(JsonElement body, string key) =>
            body.ValueKind == JsonValueKind.Object && body.TryGetProperty(key, out var v)
                ? v.ValueKind switch
                {
                    JsonValueKind.String => v.GetString() ?? "",
                    JsonValueKind.Number => v.GetRawText(),
                    _ => "",
                }
                : "";

        public static int Int(JsonElement body, string key) => int.TryParse(Text(body, key), out var n) ? n : 0;

        private static IResult Envelope(bool ok, int code, string message, object data, int httpStatus) =>
            Results.Json(new { STATUS = ok, MESSAGE = message, CODE = code, DATA = data, TIMESTAMP = DateTime.UtcNow.ToString("o") },
                Json, statusCode: httpStatus);

        private static IResult Ok(object data) => Envelope(true, 200, "OK", data, 200);

        private static IResult Fail(int code, string message, object? data = null, int? httpStatus = null) =>
            Envelope(false, code, message, data ?? new { }, httpStatus ?? code);

        private static Session Me(HttpContext http) => (Session)http.Items["session"]!;

        private static Laboratory Lab(HttpContext http) => Me(http).Member.Lab;

        private static int BranchHeader(HttpContext http) =>
            int.TryParse(http.Request.Headers["X-Branch-Id"], out var branchId) ? branchId : 0;

        /// <summary>The branch named by X-Branch-Id; without the header every branch counts.</summary>
        private static bool InBranch(HttpContext http, Order order) => BranchHeader(http) is var b && (b == 0 || order.BranchId == b);

        public static WebApplication Build(string[] args, Store store)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var app = builder.Build();

            // One request at a time keeps the in-memory lists consistent.
            var oneAtATime = new SemaphoreSlim(1);
            app.Use(async (http, next) =>
            {
                await oneAtATime.WaitAsync();
                try { await next(http); }
                finally { oneAtATime.Release(); }
            });

            MapPublic(app, store);
            MapAuth(app, store);

            var api = app.MapGroup("api/v1").AddEndpointFilter(async (ctx, next) =>
            {
                var header = ctx.HttpContext.Request.Headers.Authorization.ToString();
                if (!header.StartsWith("Bearer ") || !store.Sessions.TryGetValue(header[7..], out var session))
                    return Fail(401, "Your session has ended. Sign in again.");
                ctx.HttpContext.Items["session"] = session;
                return await next(ctx);
            });
            // Writes are refused once the subscription is over.
            var write = api.MapGroup("").AddEndpointFilter(async (ctx, next) =>
                Lab(ctx.HttpContext).Expired
                    ? Fail(403, "The subscription has ended. Renew it to save changes.")
                    : await next(ctx));

            MapSession(api, store);
            MapDesktop(api, write);
            MapRecords(api, write);
            MapOrders(api, write);
            MapDocuments(api);

            app.MapGet("lab/home.html", () => Results.Content(
                "<!DOCTYPE html><html><head><meta charset='utf-8'/><title>Valnoro laboratory portal</title></head>"
                + "<body><h1>Valnoro laboratory portal</h1><p>Sign in with your laboratory account to manage "
                + "staff, branches, tests and reports.</p></body></html>", "text/html"));
            return app;
        }

        private static void MapPublic(WebApplication app, Store store)
        {
            app.MapGet("api/v1/public/plans", () => Ok(new
            {
                plans = store.Seed.Plans.Select(p => new { code = p.Code, name = p.Name, price_paisa = p.PricePaisa, trial_days = p.TrialDays }),
            }));

            app.MapPost("api/v1/public/laboratories/register", (JsonElement body) =>
            {
                var name = Text(body, "name").Trim();
                var adminName = Text(body, "admin_name").Trim();
                var email = Text(body, "admin_email").Trim();
                var password = Text(body, "admin_password");
                var plan = store.Seed.Plans.Find(p => p.Code == Text(body, "plan_code"));
                var account = store.Accounts.Find(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase));
                var errors = new Dictionary<string, string>();
                if (name == "")
                    errors["name"] = "Laboratory name is required.";
                if (adminName == "")
                    errors["admin_name"] = "Admin full name is required.";
                if (!Regex.IsMatch(email, @"^[^\s@]+@[^\s@]+\.[^\s@]+$"))
                    errors["admin_email"] = "Enter a valid admin email address.";
                else if (account is not null && account.Password != password)
                    errors["admin_email"] = "This email already has an account: register with its password.";
                if (password.Length < 8)
                    errors["admin_password"] = "Password must be at least 8 characters.";
                if (plan is null)
                    errors["plan_code"] = "Choose one of the offered plans.";
                if (errors.Count > 0)
                    return Fail(422, "The registration has errors.", new { errors });

                account ??= new Account { Email = email, Password = password, FullName = adminName };
                var lab = store.Register(name, Text(body, "city").Trim(), Text(body, "phone").Trim(), plan!, account);
                return Ok(new
                {
                    laboratory = new { id = lab.Id, name = lab.Name, public_code = lab.PublicCode },
                    subscription = new { plan_code = lab.PlanCode, ends_on = lab.EndsOn.ToString("yyyy-MM-dd") },
                    admin_email = account.Email,
                });
            });
        }

        private static IResult Tokens(Store store, Membership member)
        {
            var session = store.StartSession(member);
            return Ok(new
            {
                access_token = session.Access,
                refresh_token = session.Refresh,
                membership = new { laboratory_id = member.Lab.Id, laboratory_name = member.Lab.Name },
            });
        }

        private static void MapAuth(WebApplication app, Store store)
        {
            app.MapPost("api/v1/auth/login", (JsonElement body) =>
            {
                var account = store.Accounts.Find(a =>
                    a.Email.Equals(Text(body, "email").Trim(), StringComparison.OrdinalIgnoreCase) && a.Password == Text(body, "password"));
                if (account is null)
                    return Fail(401, "Wrong email or password.");
                var members = store.Memberships.FindAll(m => m.Account == account);
                if (members.Count == 1)
                    return Tokens(store, members[0]);

                var selection = Store.Token();
                store.Selections[selection] = account;
                return Ok(new
                {
                    selection_required = true,
                    selection_token = selection,
                    memberships = members.Select(m => new
                    {
                        membership_type = "laboratory", membership_id = m.Id, laboratory_id = m.Lab.Id, label = m.Lab.Name,
                    }),
                });
            });

            app.MapPost("api/v1/auth/select", (JsonElement body) =>
            {
                if (!store.Selections.Remove(Text(body, "selection_token"), out var account))
                    return Fail(401, "Sign in again to choose a laboratory.");
                var member = store.Memberships.Find(m => m.Account == account && m.Id == Int(body, "membership_id"));
                return member is null ? Fail(422, "Choose one of your laboratories.") : Tokens(store, member);
            });

            app.MapPost("api/v1/auth/refresh", (JsonElement body) =>
            {
                var session = store.Sessions.Values.FirstOrDefault(s => s.Refresh == Text(body, "refresh_token"));
                if (session is null)
                    return Fail(401, "Your session has ended. Sign in again.");
                store.Sessions.Remove(session.Access);
                session.Access = Store.Token();
                store.Sessions[session.Access] = session;
                return Ok(new { access_token = session.Access });
            });
        }

        private static void MapSession(RouteGroupBuilder api, Store store)
        {
            api.MapGet("auth/me", (HttpContext http) =>
            {
                var member = Me(http).Member;
                return Ok(new
                {
                    account = new { full_name = member.Account.FullName, email = member.Account.Email },
                    permissions = member.Permissions,
                    membership = new { laboratory_id = member.Lab.Id, laboratory_name = member.Lab.Name },
                });
            });

            api.MapPost("auth/logout", (HttpContext http) =>
            {
                store.Sessions.Remove(Me(http).Access);
                return Ok(new { });
            });
        }

        private static object PatientJson(Patient p) => new
        {
            id = p.Id, mr_id = p.MrId, full_name = p.FullName, gender = p.Gender, date_of_birth = p.DateOfBirth, city = p.City,
        };

        private static object DoctorJson(Doctor d) => new { id = d.Id, full_name = d.FullName, status = d.Status };

        private static object TestJson(LabTest t) => new
        {
            id = t.Id, code = t.Code, name = t.Name, category_name = t.Category, price_paisa = t.PricePaisa, status = t.Status,
            report = t.ReportHtml == "" ? null : new { html = t.ReportHtml },
        };

        /// <summary>Every field that sync, push, the order list, order detail and ready reports read.</summary>
        private static object OrderJson(Order o) => new
        {
            id = o.Id, order_number = o.Number, status = o.Status, ordered_at = o.OrderedAt.ToString("o"),
            patient_id = o.Patient.Id, branch_id = o.BranchId, patient_name_snapshot = o.Patient.FullName,
            invoice_id = o.Invoice.Id, invoice_number = o.Invoice.Number,
            patient_name = o.Patient.FullName, mr_id = o.Patient.MrId, sex = o.Patient.Gender,
            age_days = o.Patient.AgeYears > 0 ? o.Patient.AgeYears * 365 : (int?)null,
            referring_doctor_name = o.DoctorName,
            items = o.Items.Select(i => new
            {
                id = i.Id, code = i.Test.Code, name = i.Test.Name, status = i.Status, result_status = i.ResultStatus,
                report_html = i.ReportHtml, template_html = i.TemplateHtml,
            }),
            invoice = new
            {
                id = o.Invoice.Id, invoice_number = o.Invoice.Number, total_paisa = o.Invoice.TotalPaisa,
                paid_paisa = o.Invoice.PaidPaisa, balance_paisa = o.Invoice.BalancePaisa,
            },
            report_id = o.Report?.Id ?? 0, report_number = o.Report?.Number ?? "", revision_no = o.Report?.Revision ?? 0,
        };

        private static void MapDesktop(RouteGroupBuilder api, RouteGroupBuilder write)
        {
            api.MapPost("desktop/devices/register", (HttpContext http, JsonElement body) =>
            {
                var uuid = Text(body, "device_uuid");
                if (uuid == "" || Text(body, "public_key_pem") == "")
                    return Fail(422, "The device needs a uuid and a public key.");
                Lab(http).Devices[uuid] = Text(body, "public_key_pem");
                return Ok(new { device = new { device_uuid = uuid, label = Text(body, "label") } });
            });

            api.MapGet("desktop/entitlement", (HttpContext http) =>
            {
                var lab = Lab(http);
                return Ok(new
                {
                    entitlement = new
                    {
                        laboratory_id = lab.Id, status = lab.Expired ? "expired" : "trial", plan_code = lab.PlanCode,
                        ends_on = lab.EndsOn.ToString("yyyy-MM-dd"), server_time = DateTime.UtcNow.ToString("o"),
                    },
                    laboratory_name = lab.Name,
                });
            });

            api.MapPost("desktop/sync/pull", (HttpContext http, JsonElement body) =>
            {
                var lab = Lab(http);
                var cursors = body.TryGetProperty("cursors", out var c) ? c : default;
                var changes = new Dictionary<string, object>();
                var next = new Dictionary<string, string>();
                void Page<T>(string table, List<T> rows, Func<T, object> json) where T : Row
                {
                    var since = long.TryParse(Text(cursors, table), out var v) ? v : 0;
                    var page = rows.Where(r => r.Version > since).OrderBy(r => r.Version).Take(100).ToList();
                    changes[table] = page.Select(json);
                    next[table] = (page.Count > 0 ? page[^1].Version : since).ToString();
                }
                Page("patients", lab.Patients, PatientJson);
                Page("catalog_tests", lab.Tests, TestJson);
                Page("branches", lab.Branches, b => new { id = b.Id, code = b.Code, name = b.Name, status = b.Status });
                Page("orders", lab.Orders, OrderJson);
                Page("doctors", lab.Doctors, DoctorJson);
                return Ok(new { changes, cursors = next });
            });

            write.MapPost("desktop/sync/push", (HttpContext http, JsonElement body) =>
            {
                var lab = Lab(http);
                var accepted = new List<object>();
                var rejected = new List<object>();
                foreach (var m in body.GetProperty("mutations").EnumerateArray())
                {
                    var id = Text(m, "client_mutation_id");
                    var type = Text(m, "entity_type");
                    var error = "";
                    if (!lab.AcceptedMutations.TryGetValue(id, out var result))
                        (result, error) = Apply(lab, type, m.GetProperty("payload"));

                    if (result is null)
                    {
                        rejected.Add(new { client_mutation_id = id, entity_type = type, message = error });
                        continue;
                    }
                    lab.AcceptedMutations[id] = result;
                    accepted.Add(new { client_mutation_id = id, entity_type = type, result });
                }
                return Ok(new { accepted, rejected });
            });
        }

        /// <summary>Applies one queued change: patient.register, doctor.remember or order.place.</summary>
        private static (object? Result, string Error) Apply(Laboratory lab, string type, JsonElement payload)
        {
            if (type == "patient.register")
                return Text(payload, "full_name").Trim() == ""
                    ? (null, "The patient's name is required.")
                    : (new { patient = PatientJson(lab.AddPatient(payload)) }, "");
            if (type == "doctor.remember")
            {
                if (Text(payload, "full_name").Trim() == "")
                    return (null, "The doctor's name is required.");
                return (DoctorJson(lab.RememberDoctor(Text(payload, "full_name"))), "");
            }
            if (type != "order.place")
                return (null, $"Unknown change type {type}.");
            if (Int(payload, "patient_id") < 1)
                return (null, "The order's patient has not been uploaded yet.");
            var (order, error) = lab.PlaceOrder(Int(payload, "branch_id"), payload, Text(payload, "client_order_id"));
            return order is null ? (null, error) : (new { order = OrderJson(order) }, "");
        }

        private static void MapRecords(RouteGroupBuilder api, RouteGroupBuilder write)
        {
            api.MapGet("patients", (HttpContext http, string? q) => Ok(new
            {
                patients = Lab(http).Patients
                    .Where(p => string.IsNullOrWhiteSpace(q) || p.FullName.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)
                        || p.MrId.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase))
                    .OrderBy(p => p.FullName).Take(80).Select(PatientJson),
            }));

            write.MapPost("patients", (HttpContext http, JsonElement body) =>
                Text(body, "full_name").Trim() == ""
                    ? Fail(422, "The patient's name is required.", new { errors = new { full_name = "Enter the patient name." } })
                    : Ok(new { patient = PatientJson(Lab(http).AddPatient(body)) }));

            api.MapGet("doctors", (HttpContext http) => Ok(new
            {
                doctors = Lab(http).Doctors.Where(d => d.Status == "active").OrderBy(d => d.FullName)
                    .Select(DoctorJson),
            }));

            write.MapPost("doctors", (HttpContext http, JsonElement body) =>
            {
                if (Text(body, "full_name").Trim() == "")
                    return Fail(422, "The doctor's name is required.", new { errors = new { full_name = "Enter the doctor's name." } });
                return Ok(new { doctor = DoctorJson(Lab(http).RememberDoctor(Text(body, "full_name"))) });
            });

            api.MapGet("laboratory-tests", (HttpContext http) => Ok(new { tests = Lab(http).Tests.OrderBy(t => t.Name).Select(TestJson) }));

            IResult EditTest(HttpContext http, int id, Func<LabTest, string?> edit)
            {
                if (!Me(http).Member.Permissions.Contains("catalog.manage"))
                    return Fail(403, "You need catalog.manage to change tests.");
                var test = Lab(http).Tests.Find(t => t.Id == id);
                if (test is null)
                    return Fail(404, "No such test.");
                if (edit(test) is { } error)
                    return Fail(422, error);
                test.Touch();
                return Ok(new { test = TestJson(test) });
            }

            write.MapPost("laboratory-tests/{id:int}/price", (HttpContext http, int id, JsonElement body) => EditTest(http, id, t =>
            {
                if (Int(body, "price_paisa") < 0)
                    return "The price cannot be negative.";
                t.PricePaisa = Int(body, "price_paisa");
                return null;
            }));

            write.MapPost("laboratory-tests/{id:int}/report", (HttpContext http, int id, JsonElement body) => EditTest(http, id, t =>
            {
                t.ReportHtml = Text(body, "report_html");
                return null;
            }));
        }

        private static void MapOrders(RouteGroupBuilder api, RouteGroupBuilder write)
        {
            write.MapPost("orders", (HttpContext http, JsonElement body) =>
            {
                var (order, error) = Lab(http).PlaceOrder(BranchHeader(http), body, http.Request.Headers["Idempotency-Key"].ToString());
                return order is null
                    ? Fail(422, error)
                    : Ok(new { order = new { id = order.Id, order_number = order.Number, invoice = new { id = order.Invoice.Id, invoice_number = order.Invoice.Number } } });
            });

            api.MapGet("orders", (HttpContext http, int? pending) => Ok(new
            {
                orders = Lab(http).Orders
                    .Where(o => InBranch(http, o) && (pending != 1 || o.Items.Exists(i => i.ResultStatus != "confirmed")))
                    .OrderByDescending(o => o.Id).Select(OrderJson),
            }));

            api.MapGet("orders/{id:int}", (HttpContext http, int id) =>
                Lab(http).Orders.Find(o => o.Id == id) is { } order ? Ok(new { order = OrderJson(order) }) : Fail(404, "No such order."));

            write.MapPost("orders/{id:int}/items/{itemId:int}/results", (HttpContext http, int id, int itemId, JsonElement body) =>
            {
                if (!Me(http).Member.Permissions.Contains("result.enter"))
                    return Fail(403, "You need result.enter to save results.");
                var order = Lab(http).Orders.Find(o => o.Id == id);
                var item = order?.Items.Find(i => i.Id == itemId);
                if (item is null)
                    return Fail(404, "No such test on this order.");
                if (item.ResultStatus == "confirmed")
                    return Fail(422, "This result is already confirmed.");
                Lab(http).ConfirmResult(order!, item, Text(body, "report_html"));
                return Ok(new { item = new { id = item.Id, result_status = item.ResultStatus } });
            });
        }

        private static void MapDocuments(RouteGroupBuilder api)
        {
            api.MapGet("reports/ready", (HttpContext http) =>
            {
                var lab = Lab(http);
                return Ok(new
                {
                    orders = lab.Orders.Where(o => o.Report is not null && InBranch(http, o)).OrderByDescending(o => o.Id).Select(OrderJson),
                    laboratory = new { name = lab.Name, city = lab.City, phone = lab.Phone },
                    branding = new { header_html = lab.HeaderHtml, footer_html = lab.FooterHtml, footnote = lab.Footnote, logo_url = lab.LogoUrl },
                    footnote = lab.Footnote,
                });
            });

            api.MapGet("orders/{id:int}/report", (HttpContext http, int id) =>
                Lab(http).Orders.Find(o => o.Id == id) is { Report: { } report } order
                    ? Ok(new { report = new { id = report.Id, report_number = report.Number, revision_no = report.Revision, verification_path = "/verify/" + order.VerifyCode } })
                    : Fail(404, "The report is not ready yet."));

            api.MapGet("invoices/{id:int}/receipt", (HttpContext http, int id) =>
            {
                var lab = Lab(http);
                if (lab.Orders.Find(o => o.Invoice.Id == id) is not { } o)
                    return Fail(404, "No such invoice.");
                return Ok(new
                {
                    receipt = new
                    {
                        laboratory = new { name = lab.Name, address = lab.City, phone = lab.Phone },
                        invoice = new
                        {
                            number = o.Invoice.Number, issued_at = o.Invoice.IssuedAt.ToString("yyyy-MM-dd HH:mm"),
                            subtotal_paisa = o.Invoice.SubtotalPaisa, discount_paisa = o.Invoice.DiscountPaisa, total_paisa = o.Invoice.TotalPaisa,
                            paid_paisa = o.Invoice.PaidPaisa, balance_paisa = o.Invoice.BalancePaisa,
                        },
                        patient = new { name = o.Patient.FullName, mr_id = o.Patient.MrId, referred_by = o.DoctorName },
                        items = o.Items.Select(i => new { name = i.Test.Name, price_paisa = i.PricePaisa }),
                        online_url = $"{http.Request.Scheme}://{http.Request.Host}/verify/{o.VerifyCode}",
                        footnote = lab.Footnote,
                    },
                });
            });

            api.MapGet("invoices/{id:int}/report/pdf", (HttpContext http, int id) => ReportPdf(Lab(http), Lab(http).Orders.Find(o => o.Invoice.Id == id)));
            api.MapGet("orders/{id:int}/report/pdf", (HttpContext http, int id) => ReportPdf(Lab(http), Lab(http).Orders.Find(o => o.Id == id)));

            api.MapGet("finance/statement", (HttpContext http) =>
            {
                var today = DateTime.UtcNow.Date;
                var orders = Lab(http).Orders.Where(o => InBranch(http, o) && o.Invoice.IssuedAt.Date == today).ToList();
                var invoices = orders.Select(o => o.Invoice).ToList();
                return Ok(new
                {
                    statement = new
                    {
                        date = today.ToString("yyyy-MM-dd"),
                        totals = new
                        {
                            invoiced_paisa = invoices.Sum(i => i.TotalPaisa), invoice_count = invoices.Count,
                            taken_paisa = invoices.Sum(i => i.PaidPaisa), taken_count = invoices.Count(i => i.PaidPaisa > 0),
                            balance_paisa = invoices.Sum(i => i.BalancePaisa), open_count = invoices.Count(i => i.BalancePaisa > 0),
                            expense_paisa = 0,
                        },
                        sections = new object[]
                        {
                            new { title = "Discounts given", summary = invoices.Count(i => i.DiscountPaisa > 0) + " invoice(s) with a discount", amount_paisa = invoices.Sum(i => i.DiscountPaisa) },
                            new { title = "Tests ordered", summary = "Across today's invoices", count = orders.Sum(o => o.Items.Count) },
                        },
                    },
                });
            });

            api.MapGet("finance/invoices", (HttpContext http) => Ok(new
            {
                invoices = Lab(http).Orders.Where(o => InBranch(http, o)).OrderByDescending(o => o.Id).Select(o => new
                {
                    id = o.Invoice.Id, invoice_number = o.Invoice.Number, patient_name = o.Patient.FullName,
                    total_paisa = o.Invoice.TotalPaisa, paid_paisa = o.Invoice.PaidPaisa, balance_paisa = o.Invoice.BalancePaisa,
                }),
            }));
        }

        /// <summary>
        /// The report's text on one PDF page once every result is confirmed; before that an envelope
        /// (HTTP 200) whose message says why, which the desktop shows in place of the file.
        /// </summary>
        private static IResult ReportPdf(Laboratory lab, Order? order)
        {
            if (order is null)
                return Fail(404, "No such order.");
            if (order.Report is null)
                return Fail(422, "The report is not ready yet: confirm every result first.", httpStatus: 200);

            var lines = new List<string>
            {
                lab.Name, $"Report {order.Report.Number} revision {order.Report.Revision}",
                $"Patient: {order.Patient.FullName}   MR: {order.Patient.MrId}", $"Invoice: {order.Invoice.Number}", "",
            };
            foreach (var item in order.Items)
            {
                var text = Regex.Replace(item.ReportHtml, @"<br\s*/?>|</(p|tr|h\d|div|li)>", "\n", RegexOptions.IgnoreCase);
                text = WebUtility.HtmlDecode(Regex.Replace(text, "<[^>]+>", " "));
                lines.AddRange(text.Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()).Where(l => l != ""));
                lines.Add("");
            }
            return Results.File(Pdf(lines), "application/pdf", order.Invoice.Number + ".pdf");
        }

        private static byte[] Pdf(IEnumerable<string> lines)
        {
            var content = new StringBuilder("BT /F1 11 Tf 50 800 Td 14 TL\n");
            foreach (var line in lines.Take(55))
            {
                var safe = new string(line.Select(ch => ch is < ' ' or > '~' ? '?' : ch).ToArray());
                content.Append('(').Append(safe.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
            }
            content.Append("ET");
            string[] objects =
            [
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
                $"<< /Length {content.Length} >>\nstream\n{content}\nendstream",
            ];
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (var i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
            }
            var xref = pdf.Length;
            pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
            foreach (var offset in offsets)
                pdf.Append($"{offset:D10} 00000 n \n");
            pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
            return Encoding.ASCII.GetBytes(pdf.ToString());
        }
    }
}
