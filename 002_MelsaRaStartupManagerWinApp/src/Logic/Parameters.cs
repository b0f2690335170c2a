/*
 * Turns command-line arguments into flags and values used at startup. ParseParameters compares
 * each argument case-insensitively with the known switches, takes an argument naming an existing
 * file as the import file, and returns false if any argument was unrecognized or a language code
 * was empty. Parsing never stops early, so valid switches after a bad one still take effect.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MelsaRa.Shared.Lib.Base.Logging;


namespace MelsaRa.StartupManager.WinApp.Logic
{
  public class Parameters
  {
    private const string PARAMETER_FORCE = "/force";
    private const string PARAMETER_IGNOREOS = "/ignoreos";
    private const string PARAMETER_LANGUAGE = "/lang:";
    private const string PARAMETER_ADMIN = "/admin";
    private const string PARAMETER_QUIET = "/quiet";
    private const string PARAMETER_USER = "/asuser";
    private const string PARAMETER_NOSRP = "/nosrp";
    private const string PARAMETER_EXPORTLANGUAGEFILE = "/exportlng";
    private const string PARAMETER_IGNOREREADONLYCONFIGFILE = "/ignorereadonlycfg";

    public List<string> Args { get; set; } = new List<string>();
    public bool StartForced { get; set; }
    public bool IgnoreOS { get; set; }
    public string LangCode { get; set; }
    public bool Admin { get; set; }
    public bool AsUser { get; set; }
    public bool Quiet { get; set; }
    public string ImportFile { get; set; }
    public bool NoSRP { get; set; }
    public bool ExportLanguage { get; set; }
    public bool IgnoreReadOnlyConfigFile { get; set; }

    public bool ParseParameters(string[] args)
    {

      Args = args.ToList();
      bool ret = true;

      // No arguments leaves every flag at its default and returns true.
      if (Args.Count >= 1)
      {
        foreach (string arg in Args)
        {
          // Lowercasing happens before every comparison, so /FORCE matches, and the import path
          // and language code are stored lowercased as well.
          var lowcaseArg = arg.ToLower();
          if (lowcaseArg == PARAMETER_FORCE)
          {
            StartForced = true;
          }
          else if (lowcaseArg == PARAMETER_IGNOREOS)
          {
            IgnoreOS = true;
          }
          else if (lowcaseArg == PARAMETER_ADMIN)
          {
            Admin = true;
          }
          else if (lowcaseArg == PARAMETER_USER)
          {
            AsUser = true;
          }
          else if (lowcaseArg == PARAMETER_QUIET)
          {
            Quiet = true;
          }
          else if (lowcaseArg == PARAMETER_NOSRP)
          {
            NoSRP = true;
          }
          else if (lowcaseArg == PARAMETER_EXPORTLANGUAGEFILE)
          {
            ExportLanguage = true;
          }
          else if (lowcaseArg.IndexOf(PARAMETER_LANGUAGE) >= 0)
          {
            var langArg = lowcaseArg.Split(':');
            LangCode = langArg[1];

            if (string.IsNullOrEmpty(LangCode))
            {
              ret = false;
            }
          }
          else if (lowcaseArg == PARAMETER_IGNOREREADONLYCONFIGFILE)
          {
            IgnoreReadOnlyConfigFile = true;
          }
          else if (File.Exists(lowcaseArg))
          {
            ImportFile = lowcaseArg;
          }
          else
          {
            ret = false;
          }
        }
      }

      return ret;
    }
  }
}
