/*
 * Exports text to the clipboard, to Notepad through a temp file, or to a chosen file, each
 * optionally followed by a notice with the current time and product version. Only the Notepad and
 * file paths catch errors; CopyTo lets clipboard exceptions reach the caller.
 */
using MelsaRa.Shared.Lib.Base.Logging;
using static System.Environment;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;

namespace MelsaRa.StartupManager.WinApp.Support
{
    public class ClipboardEx
    {
        /// <summary>
        /// Text in Zwischenablage kopieren
        /// </summary>
        /// <param name="text">zu kopierender Text</param>
        /// <param name="addCopyrightNotice">Soll eine Copyright-Zeile hinzugefügt werden?</param>
        public static void CopyTo(string text, bool addCopyrightNotice = true)
        {
            // Empty text gets no notice, so an empty export stays empty; null text throws here
            // when the notice is requested.
            if (addCopyrightNotice && text.Length > 0)
                text += CopyrightNotice;

            Clipboard.Clear();
            Clipboard.SetText(text);
        }

        /// <summary>
        /// Text in Notepad öffnen
        /// </summary>
        /// <param name="text">Text</param>
        /// <param name="addCopyrightNotice">Copyright-Zeile hinzufügen</param>
        public static void SendTextToNotepad(string text, bool addCopyrightNotice = true)
        {
            try
            {
                if (addCopyrightNotice && text.Length > 0)
                    text += CopyrightNotice;

                string filename = Globals.ExportFileForNotepadPath;

                // Writes the one temp file from Globals each time, so a second export replaces the
                // first one's content.
                File.WriteAllText(filename, text);

                Process.Start("notepad.exe", filename);
            }
            catch (Exception ex)
            {
                Shared.Lib.Base.Logging.Internals.Log?.Error("Could not start notepad", ex);
            }
        }

        public static bool SendTextToFile(string text, string filePath, bool addCopyrightNotice = true)
        {
            try
            {
                if (addCopyrightNotice && text.Length > 0)
                    text += CopyrightNotice;

                // CreateText truncates an existing file, and WriteLine adds a newline after the
                // text. Any failure returns false without logging.
                using (StreamWriter sw = File.CreateText(filePath))
                {
                    Shared.Lib.Base.Logging.Internals.Log?.Debug($"Saving to file '{filePath}'");
                    sw.WriteLine(text);
                    sw.Close();
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Two line breaks separate the notice from the text; DateTime.Now is formatted in the
        /// current culture.
        /// </summary>
        private static string CopyrightNotice => Environment.NewLine + Environment.NewLine + string.Format(Properties.Resources.Clipboard_Notice, DateTime.Now.ToString(), Shared.Lib.Base.Config.Product.VersionString);
    }
}
