/*
 * Builds a branch statement page from one API response: four stat cards for the day's totals and
 * one gradient card per reported section. RefreshAsync clears both panels, then RefreshCoreAsync
 * fetches the statement JSON and fills them. It reads fields through LabJson and formats paisa
 * amounts through LabFormat. Any exception during loading becomes a hint line in the section panel
 * instead of reaching the caller. Stat cards take their style and brushes from resources, while
 * hero cards are styled entirely in code and cycle through a fixed gradient table.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaBrushes = System.Windows.Media.Brushes;
using Valnoro.Desktop.Services;

namespace Valnoro.Desktop.Views;

public partial class StatementView : UserControl, IRefreshableView
{
    public StatementView()
    {
        InitializeComponent();
    }

    public async Task RefreshAsync()
    {
        // Both panels are emptied before loading so that a repeated refresh does not stack new
        // cards on top of old ones.
        TotalsGrid.Children.Clear();
        SectionCardsPanel.Children.Clear();
        try
        {
            // ConfigureAwait(true) resumes on the UI thread, which the catch block needs because
            // it adds a control to SectionCardsPanel.
            await RefreshCoreAsync().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            SectionCardsPanel.Children.Add(new TextBlock { Text = "Could not load statement: " + ex.Message, Style = (Style)FindResource("PageSectionHint") });
        }
    }

    private async Task RefreshCoreAsync()
    {
        var response = await AppSession.Current.Api.GetJsonAsync("api/v1/finance/statement");
        // A missing statement, or one that is not a JSON object, shows a hint and stops, so no
        // totals or sections are drawn.
        if (!response.TryGetProperty("statement", out var statement)
            || statement.ValueKind != JsonValueKind.Object)
        {
            SectionCardsPanel.Children.Add(new TextBlock { Text = "Statement not available.", Style = (Style)FindResource("PageSectionHint") });
            return;
        }

        var date = LabJson.Text(statement, "date");
        StatementDateLine.Text = "Branch totals · " + date;

        // Totals are optional: without an object here the grid stays empty, but the sections below
        // are still rendered.
        if (statement.TryGetProperty("totals", out var totals) && totals.ValueKind == JsonValueKind.Object)
        {
            TotalsGrid.Children.Add(MakeDashStatCard("Billed today", LabFormat.Rupees(LabJson.Int(totals, "invoiced_paisa")),
                LabJson.Int(totals, "invoice_count") + " invoice(s)", Color.FromRgb(0x25, 0x63, 0xEB)));
            TotalsGrid.Children.Add(MakeDashStatCard("Cash received", LabFormat.Rupees(LabJson.Int(totals, "taken_paisa")),
                LabJson.Int(totals, "taken_count") + " receipt(s)", Color.FromRgb(0x16, 0xA3, 0x4A)));
            TotalsGrid.Children.Add(MakeDashStatCard("Still owed", LabFormat.Rupees(LabJson.Int(totals, "balance_paisa")),
                LabJson.Int(totals, "open_count") + " open bill(s)", Color.FromRgb(0xEA, 0x58, 0x0C)));
            TotalsGrid.Children.Add(MakeDashStatCard("Expenses", LabFormat.Rupees(LabJson.Int(totals, "expense_paisa")),
                "Drawer / petty cash", Color.FromRgb(0x7C, 0x3A, 0xED)));
        }

        // A missing or non-array sections value ends the refresh with only the totals shown.
        if (!statement.TryGetProperty("sections", out var sections) || sections.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        var accentIndex = 0;
        foreach (var row in sections.EnumerateArray())
        {
            var title = LabJson.Text(row, "title");
            var summary = LabJson.Text(row, "summary");
            // A section with a non-null amount_paisa shows a rupee amount; otherwise it falls back
            // to its count, so count 3 gives "3 item(s)". GetInt32 throws on a value that is not a
            // 32-bit integer, which ends the loop and makes RefreshAsync append its error hint
            // after the cards already added.
            var amount = row.TryGetProperty("amount_paisa", out var amt) && amt.ValueKind != JsonValueKind.Null
                ? LabFormat.Rupees(amt.GetInt32())
                : LabJson.Int(row, "count") + " item(s)";
            // The index wraps over the five gradient pairs, so the sixth section (index 5, 5 % 5 =
            // 0) reuses the first pair.
            var (from, to) = CardGradients[accentIndex % CardGradients.Length];
            SectionCardsPanel.Children.Add(MakeHeroCard(title, amount, summary, from, to));
            accentIndex++;
        }
    }

    /// <summary>
    /// Instance method because the card style and the text brushes are looked up with FindResource
    /// from this control.
    /// </summary>
    private Border MakeDashStatCard(string title, string amount, string note, Color accent)
    {
        var card = new Border { Style = (Style)FindResource("DashStatCard") };
        var accentBar = new Border
        {
            Width = 5,
            Background = new SolidColorBrush(accent),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(0, 0, 12, 0)
        };
        var content = new StackPanel();
        content.Children.Add(new TextBlock
        {
            Text = title.ToUpperInvariant(),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("BrushMuted"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        content.Children.Add(new TextBlock
        {
            Text = amount,
            FontSize = 24,
            FontWeight = FontWeights.Bold,
            Foreground = (Brush)FindResource("BrushText")
        });
        content.Children.Add(new TextBlock
        {
            Text = note,
            FontSize = 12,
            Foreground = (Brush)FindResource("BrushMuted"),
            Margin = new Thickness(0, 6, 0, 0)
        });
        // The accent bar is added first and docked left, so with LastChildFill the content stack,
        // as the last child, takes the remaining width; reversing the order would make the bar
        // fill instead.
        var inner = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(accentBar, Dock.Left);
        inner.Children.Add(accentBar);
        inner.Children.Add(content);
        card.Child = inner;
        return card;
    }

    /// <summary>
    /// Start and end colours for the section cards, taken in order by RefreshCoreAsync and reused
    /// cyclically.
    /// </summary>
    private static readonly (Color From, Color To)[] CardGradients =
    {
        (Color.FromRgb(0x25, 0x63, 0xEB), Color.FromRgb(0x4F, 0x46, 0xE5)),
        (Color.FromRgb(0x16, 0xA3, 0x4A), Color.FromRgb(0x05, 0x96, 0x69)),
        (Color.FromRgb(0xD9, 0x77, 0x06), Color.FromRgb(0xEA, 0x58, 0x0C)),
        (Color.FromRgb(0x7C, 0x3A, 0xED), Color.FromRgb(0xBE, 0x18, 0x5D)),
        (Color.FromRgb(0x0E, 0xA5, 0xE9), Color.FromRgb(0x25, 0x63, 0xEB))
    };

    /// <summary>
    /// Static because every visual value is set in code and nothing is read from resources.
    /// </summary>
    private static Border MakeHeroCard(string title, string amount, string summary, Color gradientFrom, Color gradientTo)
    {
        // Relative points (0,0) to (1,1) run the gradient diagonally from the card's top-left to
        // its bottom-right.
        var gradient = new LinearGradientBrush(gradientFrom, gradientTo, new Point(0, 0), new Point(1, 1));
        var border = new Border
        {
            Width = 280,
            MinHeight = 150,
            Margin = new Thickness(0, 0, 14, 14),
            CornerRadius = new CornerRadius(18),
            Background = gradient,
            Padding = new Thickness(20, 18, 20, 18),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = Colors.Black,
                Opacity = 0.25,
                BlurRadius = 20,
                ShadowDepth = 4
            }
        };
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = MediaBrushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(new TextBlock
        {
            Text = amount,
            Foreground = MediaBrushes.White,
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 12, 0, 8)
        });
        // Alpha 220 of 255 makes the summary slightly translucent white, so it reads as secondary
        // to the title and amount.
        stack.Children.Add(new TextBlock
        {
            Text = summary,
            Foreground = new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap
        });
        border.Child = stack;
        return border;
    }
}
