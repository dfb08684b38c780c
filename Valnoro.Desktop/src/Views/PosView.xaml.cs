/*
 * Runs a point-of-sale screen for lab tests. It loads the test catalogue and the referring doctors
 * from the server API and falls back to the local database when a call throws. The user filters
 * tests, builds a cart, picks or registers a patient and a doctor, and takes cash. Typing in the
 * test, doctor and patient boxes is debounced by DispatcherTimers, and ignore flags stop the
 * code's own text writes from re-running those handlers. UpdateTotals recomputes the totals, the
 * auto-filled cash and the cart header after every cart, discount or cash change. Paying posts an
 * order online with a fresh idempotency key, or queues the sale locally when the offline service
 * accepts the failure, and both paths clear the screen.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Valnoro.Core;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class PosView : UserControl, IRefreshableView
{
    /// <summary>
    /// Read-only catalogue row for the test list. The price is held in paisa, and PriceText formats
    /// it for binding.
    /// </summary>
    public sealed class TestLine
    {
        public TestLine(int id, string code, string name, int pricePaisa)
        {
            Id = id;
            Code = code;
            Name = name;
            PricePaisa = pricePaisa;
        }

        public int Id { get; }

        public string Code { get; }

        public string Name { get; }

        public int PricePaisa { get; }

        public string PriceText => LabFormat.Rupees(PricePaisa);
    }

    /// <summary>
    /// One test in the cart. LineNo is its only mutable member and raises PropertyChanged, so the
    /// grid's row numbers update when ReindexCart renumbers the rows after a removal.
    /// </summary>
    public sealed class CartLine : INotifyPropertyChanged
    {
        private int _lineNo;

        public CartLine(int lineNo, int id, string code, string name, int pricePaisa)
        {
            LineNo = lineNo;
            Id = id;
            Code = code;
            Name = name;
            PricePaisa = pricePaisa;
        }

        public int LineNo
        {
            get => _lineNo;
            set
            {
                // Skipping equal values means ReindexCart raises events only for rows whose
                // position actually moved.
                if (_lineNo == value)
                {
                    return;
                }

                _lineNo = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LineNo)));
            }
        }

        public int Id { get; }

        public string Code { get; }

        public string Name { get; }

        public int PricePaisa { get; }

        public string PriceText => LabFormat.Rupees(PricePaisa);

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// A patient choice. ServerId is 0 when the patient has no server id. CanCheckout needs a
    /// positive ServerId or a non-empty LocalPatientId, so ServerId 0 with a null local id cannot
    /// be charged.
    /// </summary>
    private sealed record PatientPick(int ServerId, string? LocalPatientId, string Label)
    {
        public bool CanCheckout => ServerId > 0 || !string.IsNullOrEmpty(LocalPatientId);
    }

    /// <summary>
    /// LocalId is the identity used to match doctors. Server-loaded doctors get "srv-" plus their
    /// id, so doctor 12 becomes "srv-12".
    /// </summary>
    private sealed record DoctorPick(int ServerId, string LocalId, string FullName);
    /// <summary>
    /// _tests, _patients and _doctors are the lists bound to the UI. _tests and _doctors are
    /// rebuilt by filtering the full lists _allTests and _allDoctors.
    /// </summary>
    private readonly ObservableCollection<TestLine> _tests = new();
    private readonly ObservableCollection<CartLine> _cart = new();
    private readonly ObservableCollection<PatientPick> _patients = new();
    private readonly ObservableCollection<DoctorPick> _doctors = new();
    private readonly List<TestLine> _allTests = new();
    private readonly List<DoctorPick> _allDoctors = new();
    /// <summary>
    /// True only while UpdateTotals writes CashBox, so that write is not counted as a user edit.
    /// </summary>
    private bool _updatingCash;
    private DispatcherTimer? _patientSearchTimer;
    /// <summary>
    /// Incremented for each patient search that is sent, so a reply can tell whether a newer search
    /// has started since.
    /// </summary>
    private int _patientSearchNumber;
    private DispatcherTimer? _doctorSearchTimer;
    private DispatcherTimer? _testFilterTimer;
    /// <summary>
    /// The payable amount from the previous UpdateTotals run. While the cash box still shows
    /// exactly this amount, it is treated as auto-filled and follows the new payable.
    /// </summary>
    private int _lastPayablePaisa;
    private bool _cashEdited;
    /// <summary>
    /// Set while code writes a combo's Text or SelectedItem, so the TextChanged and filter handlers
    /// ignore those writes.
    /// </summary>
    private bool _ignorePatientTextChange;
    private bool _ignoreDoctorTextChange;
    /// <summary>
    /// The remembered picks, kept apart from the combos' SelectedItem. That selection is lost
    /// whenever the bound list is cleared and refilled.
    /// </summary>
    private PatientPick? _selectedPatient;
    private DoctorPick? _selectedDoctor;

    public PosView()
    {
        InitializeComponent();
        TestsItems.ItemsSource = _tests;
        CartGrid.ItemsSource = _cart;
        PatientCombo.ItemsSource = _patients;
        DoctorCombo.ItemsSource = _doctors;
        PatientCombo.IsEditable = true;
        DoctorCombo.IsEditable = true;
        // handledEventsToo is true, so the editable combo's inner text box delivers TextChanged
        // even when the event is already marked handled.
        PatientCombo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(PatientCombo_TextChanged), true);
        DoctorCombo.AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(DoctorCombo_TextChanged), true);
        TestSearchBox.TextChanged += (_, _) => QueueTestFilter();
        DiscountBox.TextChanged += (_, _) => UpdateTotals();
        // Typing marks the cash as edited unless the change came from UpdateTotals itself.
        CashBox.TextChanged += (_, _) =>
        {
            if (!_updatingCash)
            {
                _cashEdited = true;
            }

            UpdateTotals();
        };
        // Focus alone counts as an edit. UpdateTotals still refills the box while it is blank or
        // equals the last payable.
        CashBox.GotFocus += (_, _) => _cashEdited = true;
        // Every add, remove or clear refreshes the header, which also renumbers the rows, and the
        // empty-cart placeholder.
        _cart.CollectionChanged += (_, _) =>
        {
            UpdateCartHeader();
            UpdateCartEmptyState();
        };
        UpdateCartEmptyState();
    }

    /// <summary>
    /// Tests are loaded and then filtered by the current search text. Doctors are loaded next,
    /// which also applies the doctor filter, and totals and header come last.
    /// </summary>
    public async Task RefreshAsync()
    {
        await LoadAllTestsAsync();
        ApplyTestFilter();
        await LoadDoctorsAsync();
        UpdateTotals();
        UpdateCartHeader();
    }

    private void UpdateCartEmptyState()
    {
        var empty = _cart.Count == 0;
        CartEmptyText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        CartGrid.Visibility = empty ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Example: two tests at 50000 and 30000 paisa show "2 test(s) · Rs " followed by the rupee
    /// text for 80000 paisa.
    /// </summary>
    private void UpdateCartHeader()
    {
        CartCountText.Text = _cart.Count == 0
            ? "No tests yet — double-click to add"
            : $"{_cart.Count} test(s) · Rs {LabFormat.Rupees(_cart.Sum(c => c.PricePaisa))}";
        ReindexCart();
    }

    private void ReindexCart()
    {
        for (var i = 0; i < _cart.Count; i++)
        {
            _cart[i].LineNo = i + 1;
        }
    }

    /// <summary>
    /// Each keystroke stops and restarts the 200 ms timer, so the filter runs once after typing
    /// pauses. The handler is removed before it is added so it stays attached once, however often
    /// this runs.
    /// </summary>
    private void QueueTestFilter()
    {
        _testFilterTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _testFilterTimer.Stop();
        _testFilterTimer.Tick -= TestFilterTimer_OnTick;
        _testFilterTimer.Tick += TestFilterTimer_OnTick;
        _testFilterTimer.Start();
    }

    private void TestFilterTimer_OnTick(object? sender, EventArgs e)
    {
        // Stopping here makes the timer fire once per pause instead of repeating.
        _testFilterTimer?.Stop();
        ApplyTestFilter();
    }

    /// <summary>
    /// Rebuilds the catalogue. Online rows whose status is non-empty and not "active" are skipped,
    /// while rows with no status are kept. Any exception switches to the local list of active
    /// tests, and the result is sorted by name ignoring case.
    /// </summary>
    private async Task LoadAllTestsAsync()
    {
        _allTests.Clear();
        try
        {
            var root = await AppSession.Current.Api.GetJsonAsync("api/v1/laboratory-tests");
            foreach (var t in LabJson.Array(root, "tests"))
            {
                if (LabJson.Text(t, "status") is { Length: > 0 } st && st != "active")
                {
                    continue;
                }

                _allTests.Add(new TestLine(
                    LabJson.Int(t, "id"),
                    LabJson.Text(t, "code"),
                    LabJson.Text(t, "name"),
                    LabJson.Int(t, "price_paisa")));
            }
        }
        catch
        {
            foreach (var t in AppSession.Current.Db.ListActiveTests())
            {
                _allTests.Add(new TestLine(t.Id, t.Code, t.Name, t.PricePaisa));
            }
        }

        _allTests.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
    }

    private void ApplyTestFilter()
    {
        // A blank query shows every test. Otherwise a test stays if its name or code contains the
        // query ignoring case, so "cbc" matches the code "CBC".
        var q = TestSearchBox.Text.Trim();
        _tests.Clear();
        foreach (var t in _allTests)
        {
            if (q != "" &&
                !t.Name.Contains(q, StringComparison.OrdinalIgnoreCase) &&
                !t.Code.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _tests.Add(t);
        }

        // Produces text such as "12 shown · 80 total". The total part appears only when the filter
        // hides some tests.
        TestCountText.Text = _tests.Count + " shown" + (_allTests.Count != _tests.Count ? $" · {_allTests.Count} total" : "");
    }

    /// <summary>
    /// Each server doctor with a positive id is upserted into the local database, so the offline
    /// fallback can list it later. The fallback uses ServerId 0 for local doctors that have none.
    /// </summary>
    private async Task LoadDoctorsAsync()
    {
        _allDoctors.Clear();
        try
        {
            var root = await AppSession.Current.Api.GetJsonAsync("api/v1/doctors");
            foreach (var d in LabJson.Array(root, "doctors"))
            {
                var id = LabJson.Int(d, "id");
                var name = LabJson.Text(d, "full_name");
                if (id > 0)
                {
                    AppSession.Current.Db.UpsertDoctorFromServer(id, name, "active");
                }

                _allDoctors.Add(new DoctorPick(id, "srv-" + id, name));
            }
        }
        catch
        {
            foreach (var d in AppSession.Current.Db.ListDoctors(""))
            {
                _allDoctors.Add(new DoctorPick(d.ServerId ?? 0, d.LocalId, d.FullName));
            }
        }

        ApplyDoctorFilter();
    }

    private void DoctorCombo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_ignoreDoctorTextChange)
        {
            return;
        }

        // Editing the text away from the picked doctor's name drops the pick. Pay then sends the
        // text as a typed name with doctor id 0.
        if (_selectedDoctor != null && DoctorCombo.Text.Trim() != _selectedDoctor.FullName)
        {
            _selectedDoctor = null;
            DoctorCombo.SelectedItem = null;
        }

        // A dropped pick, or a typed name with no pick, shows in the hint at once.
        UpdateDoctorHint();
        QueueDoctorFilter();
    }

    private void QueueDoctorFilter()
    {
        // Same debounce pattern as the test filter, at 200 ms.
        _doctorSearchTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _doctorSearchTimer.Stop();
        _doctorSearchTimer.Tick -= DoctorFilterTimer_OnTick;
        _doctorSearchTimer.Tick += DoctorFilterTimer_OnTick;
        _doctorSearchTimer.Start();
    }

    private void DoctorFilterTimer_OnTick(object? sender, EventArgs e)
    {
        _doctorSearchTimer?.Stop();
        ApplyDoctorFilter();
    }

    private void ApplyDoctorFilter()
    {
        // Does nothing while SelectDoctor or RestoreDoctorSelectionAfterFilter is writing the
        // combo.
        if (_ignoreDoctorTextChange)
        {
            return;
        }

        // A blank query lists every doctor. Otherwise names containing the query, ignoring case,
        // are kept.
        var q = DoctorCombo.Text.Trim();
        _doctors.Clear();
        foreach (var d in _allDoctors)
        {
            if (q == "" || d.FullName.Contains(q, StringComparison.OrdinalIgnoreCase))
            {
                _doctors.Add(d);
            }
        }

        RestoreDoctorSelectionAfterFilter();
    }

    /// <summary>
    /// Clearing _doctors drops the combo selection. If the text still equals the picked name, the
    /// pick is put back, inserted at the top when the filter left it out. If the text differs,
    /// TextChanged is left to drop the pick.
    /// </summary>
    private void RestoreDoctorSelectionAfterFilter()
    {
        if (_selectedDoctor == null)
        {
            return;
        }

        if (DoctorCombo.Text.Trim() != _selectedDoctor.FullName)
        {
            return;
        }

        var match = _doctors.FirstOrDefault(d => d.LocalId == _selectedDoctor.LocalId);
        if (match == null)
        {
            _doctors.Insert(0, _selectedDoctor);
            match = _selectedDoctor;
        }

        // The flag keeps the Text write from re-entering DoctorCombo_TextChanged and dropping or
        // refiltering the pick.
        _ignoreDoctorTextChange = true;
        DoctorCombo.SelectedItem = match;
        DoctorCombo.Text = _selectedDoctor.FullName;
        _ignoreDoctorTextChange = false;
        UpdateDoctorHint();
    }

    private void PatientCombo_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_ignorePatientTextChange)
        {
            return;
        }

        // The hint is refreshed only when a pick is dropped. Typing with no pick leaves the hint
        // hidden.
        if (_selectedPatient != null && PatientCombo.Text.Trim() != _selectedPatient.Label)
        {
            _selectedPatient = null;
            PatientCombo.SelectedItem = null;
            UpdatePatientHint();
        }

        QueuePatientSearch();
    }

    private void QueuePatientSearch()
    {
        // Patient lookups wait 250 ms, longer than the local filters, because each one is a server
        // or database search.
        _patientSearchTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _patientSearchTimer.Stop();
        _patientSearchTimer.Tick -= PatientSearchTimer_OnTick;
        _patientSearchTimer.Tick += PatientSearchTimer_OnTick;
        _patientSearchTimer.Start();
    }

    private async void PatientSearchTimer_OnTick(object? sender, EventArgs e)
    {
        _patientSearchTimer?.Stop();
        if (_ignorePatientTextChange)
        {
            return;
        }

        var query = PatientCombo.Text.Trim();
        // An empty box clears both the results and the pick.
        if (query.Length < 1)
        {
            _patients.Clear();
            _selectedPatient = null;
            return;
        }

        // Skips searching for the label of the current pick, which SelectPatient has just written
        // into the box.
        if (_selectedPatient != null && _selectedPatient.Label == query)
        {
            return;
        }

        // A search that a newer one overtook while it waited adds nothing.
        var number = ++_patientSearchNumber;
        _patients.Clear();
        try
        {
            var root = await AppSession.Current.Api.GetJsonAsync("api/v1/patients?q=" + Uri.EscapeDataString(query));
            if (number != _patientSearchNumber) return;
            foreach (var p in LabJson.Array(root, "patients"))
            {
                // Online results have no local id. The offline fallback below keeps the local id
                // and uses ServerId 0 when the patient has no server id.
                _patients.Add(new PatientPick(
                    LabJson.Int(p, "id"),
                    null,
                    $"{LabJson.Text(p, "mr_id")} — {LabJson.Text(p, "full_name")}"));
            }
        }
        catch
        {
            if (number != _patientSearchNumber) return;
            foreach (var p in AppSession.Current.Db.SearchPatients(query))
            {
                var label = $"{p.MrId} — {p.FullName}";
                _patients.Add(new PatientPick(p.ServerId ?? 0, p.LocalId, label));
            }
        }

        // Opens the results only when something was found and nothing is selected yet.
        if (_patients.Count > 0 && PatientCombo.SelectedItem == null)
        {
            PatientCombo.IsDropDownOpen = true;
        }
    }

    private void PatientCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (PatientCombo.SelectedItem is PatientPick pick)
        {
            SelectPatient(pick);
        }
    }

    /// <summary>
    /// Rebuilds the list from the current text when it is empty but doctors are loaded.
    /// </summary>
    private void DoctorCombo_OnDropDownOpened(object? sender, EventArgs e)
    {
        if (_doctors.Count == 0 && _allDoctors.Count > 0)
        {
            ApplyDoctorFilter();
        }
    }

    private void DoctorCombo_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (DoctorCombo.SelectedItem is DoctorPick pick)
        {
            SelectDoctor(pick);
        }
    }

    /// <summary>
    /// The pick is stored before any writes so later text comparisons see it. SelectedItem is set
    /// only when it differs, because that assignment raises SelectionChanged, which calls back into
    /// this method.
    /// </summary>
    private void SelectPatient(PatientPick pick)
    {
        _selectedPatient = pick;
        _ignorePatientTextChange = true;
        if (PatientCombo.SelectedItem != pick)
        {
            PatientCombo.SelectedItem = pick;
        }

        PatientCombo.Text = pick.Label;
        PatientCombo.IsDropDownOpen = false;
        _ignorePatientTextChange = false;
        UpdatePatientHint();
    }

    private void SelectDoctor(DoctorPick pick)
    {
        _selectedDoctor = pick;
        _ignoreDoctorTextChange = true;
        // The pick is inserted at the top when the current filter has hidden it, so the combo can
        // select it.
        if (!_doctors.Any(d => d.LocalId == pick.LocalId))
        {
            _doctors.Insert(0, pick);
        }

        if (DoctorCombo.SelectedItem != pick)
        {
            // Selects the list's own instance with the same LocalId, and falls back to the pick
            // itself.
            var match = _doctors.FirstOrDefault(d => d.LocalId == pick.LocalId) ?? pick;
            DoctorCombo.SelectedItem = match;
        }

        DoctorCombo.Text = pick.FullName;
        DoctorCombo.IsDropDownOpen = false;
        _ignoreDoctorTextChange = false;
        UpdateDoctorHint();
    }

    private void UpdatePatientHint()
    {
        PatientPickHint.Text = _selectedPatient == null ? "" : "✓ " + _selectedPatient.Label;
        PatientPickHint.Visibility = _selectedPatient == null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateDoctorHint()
    {
        // A pick shows "✓ Dr. " plus the name, and typed text with no pick shows "✓ " plus the
        // text plus " (typed)". A blank box hides the hint.
        DoctorPickHint.Text = _selectedDoctor == null
            ? DoctorCombo.Text.Trim() == "" ? "" : "✓ " + DoctorCombo.Text.Trim() + " (typed)"
            : "✓ Dr. " + _selectedDoctor.FullName;
        DoctorPickHint.Visibility = string.IsNullOrWhiteSpace(DoctorPickHint.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Registers through the dialog, preferring the server. A missing server id becomes 0 and an
    /// empty local id becomes null, so CanCheckout depends on whichever id came back.
    /// </summary>
    private async void NewPatient_OnClick(object sender, RoutedEventArgs e)
    {
        var dlg = new PatientRegisterDialog { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var reg = await OfflineWriteService.RegisterPatientPreferOnlineAsync(dlg.Body);
            var pick = new PatientPick(
                reg.ServerPatientId ?? 0,
                string.IsNullOrEmpty(reg.LocalPatientId) ? null : reg.LocalPatientId,
                $"{reg.MrId} — {reg.FullName}");
            SelectPatient(pick);
            OfflineWriteService.TryPushIfOnlineAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Could not register patient", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private async void NewDoctor_OnClick(object sender, RoutedEventArgs e)
    {
        // The dialog starts with whatever name is already typed in the doctor box.
        var dlg = new QuickTextDialog("New referring doctor", "Doctor full name", DoctorCombo.Text.Trim())
        {
            Owner = Window.GetWindow(this)
        };
        if (dlg.ShowDialog() != true)
        {
            return;
        }

        try
        {
            var reg = await OfflineWriteService.RememberDoctorPreferOnlineAsync(dlg.Value);
            var pick = new DoctorPick(reg.ServerDoctorId ?? 0, reg.LocalDoctorId, reg.FullName);
            // The doctor is added only when its LocalId is new, and the full list is re-sorted by
            // name. Filtering before selecting ensures the list is rebuilt before SelectDoctor
            // looks for the pick.
            if (_allDoctors.All(d => d.LocalId != pick.LocalId))
            {
                _allDoctors.Add(pick);
                _allDoctors.Sort((a, b) => string.Compare(a.FullName, b.FullName, StringComparison.OrdinalIgnoreCase));
            }

            ApplyDoctorFilter();
            SelectDoctor(pick);
            OfflineWriteService.TryPushIfOnlineAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Could not save doctor", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearSearch_OnClick(object sender, RoutedEventArgs e)
    {
        TestSearchBox.Text = "";
    }

    private void TestCard_OnClick(object sender, RoutedEventArgs e)
    {
        // The clicked card's DataContext is the TestLine it shows.
        if (sender is FrameworkElement { DataContext: TestLine line })
        {
            AddToCart(line);
        }
    }

    private void AddToCart(TestLine line)
    {
        // Tests are unique in the cart by Id, and a second add only shows a message.
        if (_cart.Any(c => c.Id == line.Id))
        {
            MessageBox.Show(line.Name + " is already in the cart.", "POS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Count + 1 matches the new row's position. Later removals are renumbered by ReindexCart.
        _cart.Add(new CartLine(_cart.Count + 1, line.Id, line.Code, line.Name, line.PricePaisa));
        UpdateTotals();
    }

    private void RemoveCart_OnClick(object sender, RoutedEventArgs e)
    {
        // The remove button's Tag carries the test Id of its row.
        if (sender is not Button { Tag: int id })
        {
            return;
        }

        var line = _cart.FirstOrDefault(c => c.Id == id);
        if (line != null)
        {
            _cart.Remove(line);
            UpdateTotals();
        }
    }

    private void ExactCash_OnClick(object sender, RoutedEventArgs e)
    {
        var total = _cart.Sum(c => c.PricePaisa);
        // The discount is capped at the total. A total of 50000 with a discount of 60000 gives
        // 50000, so exact cash becomes Rs 0.
        var disc = Math.Min(LabFormat.PaisaFromRupees(DiscountBox.Text), total);
        CashBox.Text = LabFormat.Rupees(total - disc);
    }

    private void AddCash_OnClick(object sender, RoutedEventArgs e)
    {
        // The Tag holds whole rupees. Tag "500" adds 50000 paisa to the current cash.
        if (sender is not Button { Tag: string tag })
        {
            return;
        }

        var add = int.Parse(tag, CultureInfo.InvariantCulture);
        var cash = LabFormat.PaisaFromRupees(CashBox.Text);
        CashBox.Text = LabFormat.Rupees(cash + add * 100);
    }

    /// <summary>
    /// Example: the cart totals 80000 and the cash box shows the auto-filled 80000. A discount of
    /// 10000 then refills the cash with the new payable of 70000. If the cashier had typed 100000,
    /// it would stay, and the change would show 30000.
    /// </summary>
    private void UpdateTotals()
    {
        var total = _cart.Sum(c => c.PricePaisa);
        var disc = Math.Min(LabFormat.PaisaFromRupees(DiscountBox.Text), total);
        var payable = total - disc;

        // Cash is overwritten when it was not edited, is blank, or still equals the previous
        // payable.
        if (!_cashEdited ||
            string.IsNullOrWhiteSpace(CashBox.Text) ||
            LabFormat.PaisaFromRupees(CashBox.Text) == _lastPayablePaisa)
        {
            _updatingCash = true;
            CashBox.Text = LabFormat.Rupees(payable);
            _updatingCash = false;
            _cashEdited = false;
        }

        // Updated after the comparison above, so that comparison always uses the payable from the
        // previous run.
        _lastPayablePaisa = payable;
        var cash = LabFormat.PaisaFromRupees(CashBox.Text);
        TotalsText.Text =
            $"Subtotal Rs {LabFormat.Rupees(total)}  ·  Discount Rs {LabFormat.Rupees(disc)}\n" +
            $"Payable Rs {LabFormat.Rupees(payable)}  ·  Change Rs {LabFormat.Rupees(Math.Max(0, cash - payable))}";
        UpdateCartHeader();
    }

    /// <summary>
    /// Checks in order: a non-empty cart; a chargeable patient whose label still matches the box; a
    /// payable of at least 1 paisa that the cash covers; and the write gate for the current UTC
    /// time. Any failure shows a message and returns before the button is disabled.
    /// </summary>
    private async void Pay_OnClick(object sender, RoutedEventArgs e)
    {
        if (_cart.Count == 0)
        {
            MessageBox.Show("Add at least one test.", "POS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var patient = PatientCombo.SelectedItem as PatientPick ?? _selectedPatient;
        if (patient == null || !patient.CanCheckout || PatientCombo.Text.Trim() != patient.Label)
        {
            MessageBox.Show("Search and pick a patient from the list, or tap + New to register.", "POS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var total = _cart.Sum(c => c.PricePaisa);
        var discount = Math.Min(LabFormat.PaisaFromRupees(DiscountBox.Text), total);
        var payable = total - discount;
        var cash = LabFormat.PaisaFromRupees(CashBox.Text);
        if (payable < 1 || cash < payable)
        {
            MessageBox.Show("Check payable amount and cash received.", "POS", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        if (!AppSession.Current.Gate.CanWrite(DateTime.UtcNow))
        {
            MessageBox.Show(EntitlementGate.Describe(AppSession.Current.Gate.Evaluate(DateTime.UtcNow)), "Locked", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var doctorId = 0;
        var doctorName = "";
        var doctorPick = DoctorCombo.SelectedItem as DoctorPick ?? _selectedDoctor;
        string? doctorLocalId = null;
        // A pick that still matches the text sends its server id, plus its local id only when it
        // has no server id. Otherwise, non-blank text is sent as a typed name with id 0.
        if (doctorPick != null && DoctorCombo.Text.Trim() == doctorPick.FullName)
        {
            doctorId = doctorPick.ServerId;
            doctorLocalId = doctorPick.ServerId > 0 ? null : doctorPick.LocalId;
            doctorName = doctorPick.FullName;
        }
        else if (DoctorCombo.Text.Trim() != "")
        {
            doctorName = DoctorCombo.Text.Trim();
        }

        PayButton.IsEnabled = false;
        try
        {
            // Falls back to the first active local branch when the session has none, and stops
            // with a message if there is still none.
            var branchId = AppSession.Current.BranchId;
            if (branchId <= 0)
            {
                var branches = AppSession.Current.Db.ListActiveBranches();
                branchId = branches.Count > 0 ? branches[0].Id : 0;
            }

            if (branchId <= 0)
            {
                throw new InvalidOperationException("Choose a branch in the title bar before taking payment.");
            }

            try
            {
                // Gives each Pay click its own key: "ord-" plus the first 16 hex characters of a
                // new GUID.
                var idemKey = "ord-" + Guid.NewGuid().ToString("N")[..16];
                // A local-only patient throws here, so the sale goes to the catch below, whose
                // filter decides whether it is queued.
                var patientServerId = patient.ServerId > 0
                    ? patient.ServerId
                    : throw new HttpRequestException("Patient is local-only; queue offline sale.");
                var orderReq = new
                {
                    patient_id = patientServerId,
                    test_ids = _cart.Select(c => c.Id).ToArray(),
                    discount_paisa = discount,
                    method = "cash",
                    amount_paisa = payable,
                    referring_doctor_id = doctorId,
                    referring_doctor_name = doctorName
                };
                var result = await AppSession.Current.Api.PostJsonAsync(
                    "api/v1/orders",
                    orderReq,
                    idemKey);
                // Reads order.order_number from the reply, or falls back to "Order".
                var num = result.TryGetProperty("order", out var ord)
                    ? LabJson.Text(ord, "order_number")
                    : "Order";
                var invoiceId = 0;
                if (result.TryGetProperty("order", out var ord2) && ord2.TryGetProperty("invoice", out var inv))
                {
                    invoiceId = LabJson.Int(inv, "id");
                }

                // A receipt is previewed only when the reply has a positive invoice id. A preview
                // error shows a warning, and the sale is still cleared.
                if (invoiceId > 0)
                {
                    try
                    {
                        await DocumentService.ShowReceiptPreviewAsync(
                            Window.GetWindow(this),
                            AppSession.Current.Api,
                            invoiceId,
                            "Payment accepted · " + num,
                            "Sale — " + num);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "Receipt", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }

                ClearPosAfterSale();
                return;
            }
            catch (Exception apiEx) when (OfflineWriteService.CanWriteNow() && OfflineWriteService.LooksLikeOffline(apiEx))
            {
                // The local patient id is sent only when there is no server id, in the same way as
                // the doctor ids.
                var localPatientId = patient.ServerId > 0 ? null : patient.LocalPatientId;
                var saved = OfflineWriteService.QueuePosOrder(
                    patient.ServerId,
                    localPatientId,
                    patient.Label,
                    branchId,
                    _cart.Select(c => c.Id).ToArray(),
                    discount,
                    payable,
                    doctorId,
                    doctorLocalId,
                    doctorName);
                OfflineWriteService.TryPushIfOnlineAsync();
                MessageBox.Show(
                    $"Sale saved on this PC as {saved.OrderNumber}.\nIt will upload when you are online.",
                    "Offline sale",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                ClearPosAfterSale();
                return;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "Not placed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Re-enables Pay on every path after the validations, including failures and both
            // kinds of sale.
            PayButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The cart is cleared first so totals compute to zero. Writing the blank CashBox marks it
    /// edited, but UpdateTotals refills blank cash with the payable. The emptied patient and doctor
    /// texts reset their searches through the normal TextChanged handlers.
    /// </summary>
    private void ClearPosAfterSale()
    {
        _cart.Clear();
        DiscountBox.Text = "0";
        CashBox.Text = "";
        _selectedPatient = null;
        _selectedDoctor = null;
        PatientCombo.SelectedItem = null;
        PatientCombo.Text = "";
        DoctorCombo.SelectedItem = null;
        DoctorCombo.Text = "";
        UpdatePatientHint();
        UpdateDoctorHint();
        UpdateTotals();
    }
}
