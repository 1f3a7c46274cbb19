/*
 * Sets up process-wide state before the main window loads. It registers the code-page encodings so
 * legacy text encodings resolve, plugs the image decoder into the loader, and routes unhandled
 * exceptions from the UI thread and from the app domain into one localized warning box.
 */
using System;
using System.Text;
using System.Windows;
using nfo_viewer.Images;

namespace nfo_viewer;

/// <summary>Last-resort error trap: without it a pre-window exception dies silently.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        ArtDocumentLoader.ExternalImageDecoder = ModernImageDecoder.Decode;
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        base.OnStartup(e);
    }

    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Report(e.Exception);
        // Marking the exception handled keeps the app running after the message instead of letting
        // it terminate.
        e.Handled = true;
    }

    private void OnDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex) Report(ex);
    }

    private static void Report(Exception ex)
    {
        try
        {
            MessageBox.Show(Localization.Format("UnhandledErrorText", ex.Message),
                Localization.Get("UnhandledErrorTitle"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch
        {
            // The window may be gone - there is nothing left to report to.
        }
    }
}
