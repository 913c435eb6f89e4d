/*
 * Drives the window's in-place overlays: info popups, the confirm popup, the help center and the
 * update offer, each shown and hidden by toggling Visibility. PokazInfoPopup and HideInfoPopup
 * share _restoreCostPdfAfterInfoPopup, which hides the cost PDF viewer while a popup is open and
 * restores it afterwards. PokazConfirmPopupAsync stores a TaskCompletionSource in _confirmTcs, and
 * the Yes and No buttons complete it, so callers await the user's answer. Help topics load lazily
 * into _helpTopics, and the search box filters them; selecting a topic builds a FlowDocument for
 * the viewer. The file also holds a field-by-field invoice comparison and a background update
 * check that sets _dostepnaAktualizacja and shows the update overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Markup;
using Fakturki.Models;
using Fakturki.Services;
using PrinoNex.Models;
using PrinoNex.Services;
using System.Windows.Interop;

namespace PrinoNex
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shows the info overlay with header and text styled by type. If the cost editor's PDF
        /// viewer is showing, it is collapsed for the popup's lifetime and HideInfoPopup puts it
        /// back.
        /// </summary>
        private void PokazInfoPopup(
                PopupType type,
                string header,
                string tekst)
        {
            _restoreCostPdfAfterInfoPopup = CostEditorOverlay.Visibility == Visibility.Visible &&
                costPdfViewer.Visibility == Visibility.Visible;

            if (_restoreCostPdfAfterInfoPopup)
                costPdfViewer.Visibility = Visibility.Collapsed;

            InfoPopupHeader.Text =
                header;

            InfoPopupText.Text =
                tekst;

            string color;
            string iconBackground;
            Geometry icon;

            // Each case picks an accent colour, a badge background and an icon geometry. The
            // default case covers Info and any other PopupType value.
            switch (type)
            {
                case PopupType.Success:
                    color = "#2F855A";
                    iconBackground = "#F0FFF4";
                    icon = Geometry.Parse("M24,2 A22,22 0 1 0 24,46 A22,22 0 1 0 24,2 M14,24 L21,31 L35,16 L38,19 L21,36 L11,27 Z");
                    break;

                case PopupType.Warning:
                    color = "#D69E2E";
                    iconBackground = "#FFFAF0";
                    icon = Geometry.Parse("M24,3 L45,43 L3,43 Z M22,15 L26,15 L26,30 L22,30 Z M22,34 L26,34 L26,38 L22,38 Z");
                    break;

                case PopupType.Error:
                    color = "#C53030";
                    iconBackground = "#FFF5F5";
                    icon = Geometry.Parse("M24,2 A22,22 0 1 0 24,46 A22,22 0 1 0 24,2 M16,16 L32,32 M32,16 L16,32");
                    break;

                default:
                    color = "#3182CE";
                    iconBackground = "#EBF8FF";
                    icon = Geometry.Parse("M24,2 A22,22 0 1 0 24,46 A22,22 0 1 0 24,2 M22,10 L26,10 L26,28 L22,28 Z M22,32 L26,32 L26,36 L22,36 Z");
                    break;
            }

            // The hex strings are parsed by ColorConverter, and the result is cast to Color before
            // it is wrapped in a brush.
            var brush =
                new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(color));

            var iconBackgroundBrush =
                new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(iconBackground));

            InfoPopupAccent.Background =
                brush;

            InfoPopupIcon.Fill =
                brush;

            InfoPopupIcon.Data =
                icon;

            // The badge is the nearest Border ancestor of the icon. If there is none, only the
            // badge background is left unchanged.
            var iconBadge = FindVisualParent<System.Windows.Controls.Border>(InfoPopupIcon);
            if (iconBadge != null)
                iconBadge.Background = iconBackgroundBrush;

            btnInfoOk.Background =
                brush;

            InfoOverlay.Visibility =
                Visibility.Visible;

            // Focus is queued at Input priority rather than called directly. It then runs after
            // the dispatcher has processed the overlay becoming visible.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                btnInfoOk.Focus();
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Walks upward starting from child itself, so a child that is already a T is returned.
        /// Visuals use the visual tree and other elements use the logical tree. Null is returned
        /// when the root is passed without finding a T.
        /// </summary>
        private static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null && child is not T)
                child = child is Visual ? VisualTreeHelper.GetParent(child) : LogicalTreeHelper.GetParent(child);

            return child as T;
        }

        private void btnInfoOk_Click(
            object sender,
            RoutedEventArgs e)
        {
            HideInfoPopup();
        }

        /// <summary>
        /// Restores the PDF viewer only if it was hidden by the popup and the cost editor is still
        /// open. The flag is then reset so a later popup starts clean.
        /// </summary>
        private void HideInfoPopup()
        {
            InfoOverlay.Visibility =
                Visibility.Collapsed;

            if (_restoreCostPdfAfterInfoPopup && CostEditorOverlay.Visibility == Visibility.Visible)
                costPdfViewer.Visibility = Visibility.Visible;

            _restoreCostPdfAfterInfoPopup = false;
        }

        /// <summary>
        /// Escape closes the help center first and otherwise the info popup, one overlay per key
        /// press. Other overlays and other keys are left unhandled.
        /// </summary>
        private void MainWindow_KeyDown(
            object sender,
            KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (HelpCenterOverlay.Visibility == Visibility.Visible)
                {
                    HideHelp();
                    e.Handled = true;
                    return;
                }

                if (InfoOverlay.Visibility == Visibility.Visible)
                {
                    HideInfoPopup();
                    e.Handled = true;
                    return;
                }
            }
        }

        /// <summary>
        /// Topics load on first use. If GetTopics returns an empty list, it is called again on the
        /// next open. Setting SelectedIndex to 0 raises HelpTopic_SelectionChanged, which builds
        /// the first topic's document.
        /// </summary>
        private void OpenHelp_Click(object sender, RoutedEventArgs e)
        {
            if (_helpTopics.Count == 0)
                _helpTopics = HelpContentService.GetTopics();

            HelpSearchBox.Text = string.Empty;
            HelpTopicsList.ItemsSource = _helpTopics;
            HelpCenterOverlay.Visibility = Visibility.Visible;
            HelpTopicsList.SelectedIndex = 0;
            HelpSearchBox.Focus();
        }

        private void CloseHelp_Click(object sender, RoutedEventArgs e)
        {
            HideHelp();
        }

        private void HideHelp()
        {
            HelpCenterOverlay.Visibility = Visibility.Collapsed;
        }

        private void HelpSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers the event firing before the list field is assigned, for
            // example during initialization. An empty topic list leaves nothing to filter.
            if (HelpTopicsList == null || _helpTopics.Count == 0)
                return;

            string query = HelpSearchBox.Text.Trim();
            // A blank query shows all topics. Otherwise the trimmed query is matched as a
            // case-insensitive substring of SearchText, so " vat " finds a topic whose SearchText
            // contains "VAT".
            List<HelpTopic> filtered = string.IsNullOrWhiteSpace(query)
                ? _helpTopics.ToList()
                : _helpTopics.Where(topic => topic.SearchText.Contains(query, StringComparison.CurrentCultureIgnoreCase)).ToList();

            HelpTopicsList.ItemsSource = filtered;
            HelpEmptyText.Visibility = filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            HelpDocumentViewer.Visibility = filtered.Count == 0 ? Visibility.Collapsed : Visibility.Visible;

            // Selecting the first result rebuilds the document. When nothing matches, no selection
            // is made, and the empty-state text replaces the viewer.
            if (filtered.Count > 0)
                HelpTopicsList.SelectedIndex = 0;
        }

        private void HelpTopic_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the filtered list is empty. The old document is then kept
            // but stays hidden by the search handler.
            if (HelpTopicsList.SelectedItem is not HelpTopic topic)
                return;

            HelpDocumentViewer.Document = BuildHelpDocument(topic);
        }

        /// <summary>
        /// Builds the title and summary, then one Section per help section in this order: heading,
        /// paragraphs, a disc list only when bullets exist, and a shaded box only when Warning is
        /// non-blank. Sections, Paragraphs and Bullets must be non-null because they are enumerated
        /// or counted directly.
        /// </summary>
        private static FlowDocument BuildHelpDocument(HelpTopic topic)
        {
            var document = new FlowDocument
            {
                PagePadding = new Thickness(2, 0, 18, 20),
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 13,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(51, 65, 85)),
                LineHeight = 21
            };

            document.Blocks.Add(new Paragraph(new Run(topic.Title))
            {
                FontSize = 26,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 58, 95)),
                Margin = new Thickness(0, 0, 0, 8)
            });

            document.Blocks.Add(new Paragraph(new Run(topic.Summary))
            {
                FontSize = 14,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 0, 20)
            });

            foreach (HelpSection section in topic.Sections)
            {
                var container = new Section
                {
                    Margin = new Thickness(0, 0, 0, 16)
                };

                container.Blocks.Add(new Paragraph(new Run(section.Heading))
                {
                    FontSize = 18,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 118, 110)),
                    Margin = new Thickness(0, 0, 0, 7)
                });

                foreach (string paragraphText in section.Paragraphs)
                {
                    container.Blocks.Add(new Paragraph(new Run(paragraphText))
                    {
                        Margin = new Thickness(0, 0, 0, 8)
                    });
                }

                if (section.Bullets.Count > 0)
                {
                    var list = new List
                    {
                        Margin = new Thickness(18, 2, 0, 8),
                        MarkerStyle = TextMarkerStyle.Disc
                    };

                    foreach (string bullet in section.Bullets)
                    {
                        list.ListItems.Add(new ListItem(new Paragraph(new Run(bullet))
                        {
                            Margin = new Thickness(0, 1, 0, 4)
                        }));
                    }

                    container.Blocks.Add(list);
                }

                if (!string.IsNullOrWhiteSpace(section.Warning))
                {
                    var warningBox = new Section
                    {
                        Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(254, 243, 199)),
                        Padding = new Thickness(13, 10, 13, 10),
                        Margin = new Thickness(0, 5, 0, 4)
                    };

                    warningBox.Blocks.Add(new Paragraph(new Run(section.Warning))
                    {
                        Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(146, 64, 14)),
                        Margin = new Thickness(0)
                    });

                    container.Blocks.Add(warningBox);
                }

                document.Blocks.Add(container);
            }

            return document;
        }

        /// <summary>
        /// Returns a task that btnConfirmYes_Click completes with true and btnConfirmNo_Click
        /// completes with false. isDanger takes precedence over successStyle for colours. The icon
        /// is a check only with successStyle; in every other case, including isDanger, it is the
        /// warning triangle. Only one confirmation can be pending: a second call before an answer
        /// replaces _confirmTcs, and the buttons no longer complete the earlier task.
        /// </summary>
        private Task<bool> PokazConfirmPopupAsync(
            string naglowek,
            string tekst,
            string tekstPotwierdzenia = "Potwierdź",
            string tekstAnulowania = "Anuluj",
            bool successStyle = false,
            bool showCancelButton = true,
            bool isDanger = false)
        {
            ConfirmPopupHeader.Text = naglowek;
            ConfirmPopupText.Text = tekst;
            btnConfirmYes.Content = tekstPotwierdzenia;
            btnConfirmNo.Content = tekstAnulowania;
            btnConfirmNo.Visibility = showCancelButton ? Visibility.Visible : Visibility.Collapsed;
            // Without the Cancel button, the right margin of Yes is dropped so it is not offset.
            btnConfirmYes.Margin = showCancelButton ? new Thickness(0, 0, 10, 0) : new Thickness(0);

            var accentColor = isDanger
                ? System.Windows.Media.Color.FromRgb(197, 48, 48)
                : successStyle
                ? System.Windows.Media.Color.FromRgb(22, 163, 74)
                : System.Windows.Media.Color.FromRgb(214, 158, 46);

            ConfirmAccentBar.Background = new SolidColorBrush(accentColor);
            ConfirmIconBorder.Background = new SolidColorBrush(
                isDanger
                ? System.Windows.Media.Color.FromRgb(255, 245, 245)
                : successStyle
                ? System.Windows.Media.Color.FromRgb(236, 253, 245)
                : System.Windows.Media.Color.FromRgb(255, 250, 240));
            ConfirmIconPath.Fill = new SolidColorBrush(accentColor);
            ConfirmIconPath.Data = Geometry.Parse(
                successStyle
                ? "M9,16.17 L4.83,12 L3.41,13.41 L9,19 L21,7 L19.59,5.59 Z"
                : "M24,3 L45,43 L3,43 Z M22,15 L26,15 L26,30 L22,30 Z M22,34 L26,34 L26,38 L22,38 Z");
            btnConfirmYes.Background = new SolidColorBrush(accentColor);

            _confirmTcs = new TaskCompletionSource<bool>();
            ConfirmOverlay.Visibility = Visibility.Visible;
            btnConfirmYes.Focus();

            return _confirmTcs.Task;
        }

        private void btnConfirmYes_Click(object sender, RoutedEventArgs e)
        {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
            // TrySetResult followed by clearing the field makes a repeated click a no-op.
            _confirmTcs?.TrySetResult(true);
            _confirmTcs = null;
        }

        private void btnConfirmNo_Click(object sender, RoutedEventArgs e)
        {
            ConfirmOverlay.Visibility = Visibility.Collapsed;
            _confirmTcs?.TrySetResult(false);
            _confirmTcs = null;
        }

        /// <summary>
        /// Returns true only when every listed header, party and item field is equal. A null
        /// invoice on either side gives false. Missing parties compare as all-null fields, so a
        /// null Sprzedawca equals one whose compared fields are all null. Fields not listed, such
        /// as PozycjeKaucji, do not affect the result.
        /// </summary>
        private bool CzyFakturySaTakieSame(Faktura a, Faktura b)
        {
            if (a == null || b == null)
                return false;

            if (a.Numer != b.Numer)
                return false;

            if (a.DataWystawienia != b.DataWystawienia)
                return false;

            if (a.DataSprzedazy != b.DataSprzedazy)
                return false;

            if (a.MiejsceWystawienia != b.MiejsceWystawienia)
                return false;

            if (a.TerminPlatnosci != b.TerminPlatnosci)
                return false;

            if (a.RodzajPlatnosci != b.RodzajPlatnosci)
                return false;

            if (a.Sprzedawca?.Nazwa != b.Sprzedawca?.Nazwa ||
                a.Sprzedawca?.NIP != b.Sprzedawca?.NIP ||
                a.Sprzedawca?.Adres != b.Sprzedawca?.Adres ||
                a.Sprzedawca?.Bank != b.Sprzedawca?.Bank ||
                a.Sprzedawca?.Konto != b.Sprzedawca?.Konto)
            {
                return false;
            }

            if (a.Nabywca?.Nazwa != b.Nabywca?.Nazwa ||
                a.Nabywca?.NIP != b.Nabywca?.NIP ||
                a.Nabywca?.Adres != b.Nabywca?.Adres)
            {
                return false;
            }

            if (a.WartoscOpakowanWydanych != b.WartoscOpakowanWydanych ||
                a.WartoscOpakowanZwroconych != b.WartoscOpakowanZwroconych)
            {
                return false;
            }

            // Items are checked last. Two null lists count as equal, and one null list makes the
            // invoices differ.
            if (a.Pozycje == null || b.Pozycje == null)
                return a.Pozycje == b.Pozycje;

            if (a.Pozycje.Count != b.Pozycje.Count)
                return false;

            for (int i = 0; i < a.Pozycje.Count; i++)
            {
                var x = a.Pozycje[i];
                var y = b.Pozycje[i];

                // Items are compared by position, so lists [A, B] and [B, A] differ even with the
                // same contents.
                if (x.Lp != y.Lp ||
                    x.Nazwa != y.Nazwa ||
                    x.Ilosc != y.Ilosc ||
                    x.JednostkaMiary != y.JednostkaMiary ||
                    x.CenaNetto != y.CenaNetto ||
                    x.StawkaVat != y.StawkaVat)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Any exception ends the check silently. No popup appears when there is no update or it is
        /// not newer. _dostepnaAktualizacja is set before the change list is fetched, so a failure
        /// in that fetch leaves the field set without showing the overlay.
        /// </summary>
        private async Task SprawdzAktualizacjeAsync()
        {
            try
            {
                var updateService =
                    new UpdateService();

                var update =
                    await updateService.SprawdzAktualizacjeAsync();

                if (update == null)
                    return;

                bool nowsza =
                    UpdateService
                        .CzyNowszaWersja(
                            update.Version);

                if (!nowsza)
                    return;

                _dostepnaAktualizacja = update;

                var changes =
                    await updateService
                        .PobierzZmianyOdWersjiAsync(
                            AktualnaWersja,
                            update);

                // An empty change array adds nothing. Otherwise a heading line is added, followed
                // by each change on its own line prefixed with a bullet.
                string changesText =
                    changes.Length == 0
                    ? string.Empty
                    : "\n\nCo zmieniło się od Twojej wersji:\n" +
                      string.Join("\n",
                          changes.Select(x =>
                              "• " + x));

                // Invoke runs the UI updates on the dispatcher thread, whichever thread the
                // preceding awaits resumed on.
                Dispatcher.Invoke(() =>
                {
                    UpdatePopupHeader.Text =
                        "Dostępna aktualizacja";

                    UpdatePopupText.Text =
                        $"Dostępna jest nowa wersja aplikacji.\n\n" +
                        $"Obecna wersja: {AktualnaWersja}\n" +
                        $"Nowa wersja: {update.Version}" +
                        changesText;

                    // Re-enables both buttons and hides the download progress so the overlay
                    // always opens in its offer state.
                    btnUpdateNow.Content = "Aktualizuj";
                    btnUpdateNow.IsEnabled = true;
                    btnUpdateLater.IsEnabled = true;
                    UpdateButtonsPanel.Visibility = Visibility.Visible;
                    UpdateDownloadProgressPanel.Visibility = Visibility.Collapsed;
                    UpdateDownloadProgress.IsIndeterminate = false;

                    UpdateOverlay.Visibility =
                        Visibility.Visible;

                    btnUpdateNow.Focus();
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hides the update overlay and clears _dostepnaAktualizacja, so the update is offered
        /// again only after a later check sets it.
        /// </summary>
        private void btnUpdateLater_Click(
            object sender,
            RoutedEventArgs e)
        {
            UpdateOverlay.Visibility =
                Visibility.Collapsed;

            _dostepnaAktualizacja = null;
        }
    }
}
