/*
 * Shows a PDF file in a WebView2 control. Once the window has loaded, it initialises the browser
 * core, copies an existing file to a uniquely named temporary file and navigates to that copy. If
 * the path does not exist as a file, it navigates to the path itself. On close it blanks and
 * disposes the viewer, then deletes the temporary copy.
 */
using System;
using System.IO;
using System.Windows;

namespace PrinoNex
{
    public partial class PdfPreviewWindow : Window
    {
        private readonly string pdfPath;
        /// <summary>
        /// Stays null until Loaded builds the name, and Closed checks it before deleting anything.
        /// </summary>
        private string? tempPreviewFile;

        public PdfPreviewWindow(string path, string? windowTitle = null)
        {
            InitializeComponent();
            if (!string.IsNullOrWhiteSpace(windowTitle)) Title = windowTitle;
            pdfPath = path;
            this.Loaded += PdfPreviewWindow_Loaded;
            this.Closed += PdfPreviewWindow_Closed;
        }

        private async void PdfPreviewWindow_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // CoreWebView2 is not usable until this completes, so both Navigate calls must
                // come after it.
                await pdfViewer.EnsureCoreWebView2Async();
                var tempFolder = Path.Combine(Path.GetTempPath(), "FakturkiPdfPreview");
                Directory.CreateDirectory(tempFolder);
                // A GUID in "N" format (32 hex digits) gives each preview its own file, so open
                // previews do not overwrite each other's copies.
                tempPreviewFile = Path.Combine(tempFolder, $"preview_{Guid.NewGuid():N}.pdf");
                if (File.Exists(pdfPath))
                {
                    File.Copy(pdfPath, tempPreviewFile, true);
                    pdfViewer.CoreWebView2.Navigate(new Uri(tempPreviewFile).AbsoluteUri);
                }
                else
                {
                    // A path that cannot form an absolute URI throws here and ends up in the catch
                    // below.
                    pdfViewer.CoreWebView2.Navigate(new Uri(pdfPath).AbsoluteUri);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including browser initialisation, only shows a warning; the window
                // stays open and empty.
                MessageBox.Show("Nie udało się załadować podglądu PDF: " + ex.Message, "Błąd podglądu", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void PdfPreviewWindow_Closed(object? sender, EventArgs e)
        {
            try
            {
                // The null-conditional covers a window closed before initialisation finished. The
                // viewer is shut down before the copy is deleted below.
                pdfViewer.CoreWebView2?.Navigate("about:blank");
                pdfViewer.Dispose();
            }
            catch
            {
                // Browser child host may already be disposed.
            }

            // Nothing is deleted if Loaded never set the name; File.Exists also covers a copy that
            // failed.
            if (!string.IsNullOrWhiteSpace(tempPreviewFile) && File.Exists(tempPreviewFile))
            {
                try { File.Delete(tempPreviewFile); }
                catch { /* plik tymczasowy nie powinien blokować zamknięcia podglądu */ }
            }
        }
    }
}
