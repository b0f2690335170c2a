/*
 * The program's start: reads the command line, the language, the log and the settings, opens the
 * main window and writes the settings back on exit.
 */
using System;
using System.Globalization;
using System.Windows;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.StartupManager.WinApp.Configuration;
using MelsaRa.StartupManager.WinApp.Logic;

namespace MelsaRa.StartupManager.WinApp
{
    public partial class App : Application
    {
        private Settings settings;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The base call runs before the parameters are parsed.
            base.OnStartup(e);

            var parameters = new Parameters();
            // An invalid result does not stop the start. The unknown arguments are only logged,
            // and only once the logger exists.
            bool argumentsValid = parameters.ParseParameters(e.Args);
            // The culture must be set before any resource string is read, because every Resources
            // property passes it to the ResourceManager. A null or empty code leaves the culture
            // unset, so lookups use the thread's UI culture.
            if (!string.IsNullOrEmpty(parameters.LangCode))
                WinApp.Properties.Resources.Culture = new CultureInfo(parameters.LangCode);

            Internals.Log = new Logger(Globals.LoggingFilenamePath);
            if (!argumentsValid)
                Internals.Log.Debug("Unknown arguments: " + string.Join(" ", e.Args));

            // The settings object is kept in a field so that OnExit saves the same object that the
            // main window changes.
            settings = Settings.Load(Globals.SettingsFilenamePath);
            new MainWindow(settings).Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            try
            {
                // The null check covers an exit that happens before OnStartup reached Load. A
                // failed save is logged instead of thrown, so base.OnExit still runs.
                settings?.Save(Globals.SettingsFilenamePath);
            }
            catch (Exception ex)
            {
                Internals.Log?.Error("Could not save the settings", ex);
            }
            base.OnExit(e);
        }
    }
}
